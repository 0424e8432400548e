/*
 * Keeps a password in only one of two controls at a time: the masked box while hidden and the
 * plain text box while shown. Toggle moves the text between them and clears the one it came from.
 * Edits in either control call the caller's changed callback. Take reads whichever control is
 * active, wipes both and returns null when the field is empty. Paste trims the fetched text and
 * writes it into the active control.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using System;
using System.Threading.Tasks;
using static Garvora.Phone.Compat.WpfCompat;
using static Garvora.UI.Controls.TestIdExtensions;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// A password box, hidden by default, with show/hide and paste.
/// </summary>
internal sealed class PmPasswordField
{
    private readonly PasswordBox _box;
    private readonly WpfTextBox _shown;
    private readonly Button _eye;
    private readonly Button _paste;
    private bool _visible;

    public StackPanel Root { get; }

    /// <summary>Whether the password has been typed in.</summary>
    public bool Present => (_visible ? _shown.Text?.Length : _box.Password.Length) > 0;

    public PmPasswordField(string testId, Action changed)
    {
        Root = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        Root.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPassword")));

        _box = new PasswordBox { MinHeight = 32, MaxLength = 128, Margin = new Thickness(0, 4, 0, 0) }.TestId(testId);
        AutomationProperties.SetName(_box, SsText.T("pmFieldPassword"));
        _shown = new WpfTextBox { MinHeight = 32, MaxLength = 128, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed }
                 .TestId(testId + "_shown");
        AutomationProperties.SetName(_shown, SsText.T("pmFieldPassword"));
        // With undo off, text cleared by Toggle or Wipe leaves no undo history that could bring it
        // back.
        _shown.IsUndoEnabled = false;
        // Toggle sets and clears both controls, so switching views also raises changed.
        _box.PasswordChanged += (_, _) => changed();
        _shown.TextChanged += (_, _) => changed();
        Root.Children.Add(_box);
        Root.Children.Add(_shown);

        var row = new WrapPanel();
        _eye = Kit.TextButton(SsText.T("pmPwdShow"), testId + "_eye", Toggle);
        _paste = Kit.TextButton(SsText.T("pmPaste"), testId + "_paste", () => _ = PasteAsync());
        row.Children.Add(_eye);
        row.Children.Add(_paste);
        Root.Children.Add(row);
    }

    /// <summary>Takes the password and wipes the boxes.</summary>
    public PbxSecret? Take()
    {
        // The text is read before Wipe, which empties both controls.
        var text = _visible ? _shown.Text ?? "" : _box.Password;
        Wipe();
        return text.Length == 0 ? null
            : new PbxSecret(text.AsSpan());
    }

    public void Wipe()
    {
        _box.Clear();
        _shown.Clear();
        // Switching back after both clears copies an empty string and leaves the next use hidden.
        if (_visible) Toggle();
    }

    public void SetEnabled(bool on)
    {
        _box.IsEnabled = _shown.IsEnabled = _eye.IsEnabled = _paste.IsEnabled = on;
    }

    public void SetError(bool error)
    {
        PmKit.Mark(_box, error);
        PmKit.Mark(_shown, error);
    }

    private void Toggle()
    {
        _visible = !_visible;
        if (_visible) { _shown.Text = _box.Password; _box.Clear(); }
        else { _box.Password = _shown.Text ?? ""; _shown.Clear(); }
        _box.Visibility = _visible ? Visibility.Collapsed : Visibility.Visible;
        _shown.Visibility = _visible ? Visibility.Visible : Visibility.Collapsed;
        _eye.Content = SsText.T(_visible ? "pmPwdHide" : "pmPwdShow");
    }

    private async Task PasteAsync()
    {
        var text = await PmSecureScreen.PasteTextAsync(Root);
        // A null result leaves the current contents untouched.
        if (text is null) return;

        text = text.Trim();
        if (_visible) _shown.Text = text;
        else _box.Password = text;
    }
}
