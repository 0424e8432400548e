using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// The edit-trunk screen's mounted shell: a StackPanel whose sections are
/// rebuilt in place by Render.
///
/// The name comes from the trunk, the password section from whether the
/// trunk registers. Switching the register choice rebuilds the form in
/// place; any other change stands down a held finding.
///
/// The save itself belongs to the edit actions, and Render is the form's
/// only writer.
/// </summary>
internal sealed class TrunkEditScreenPane
{
    public const string HeaderBack = "\uF15C";

    /// <summary>The pane's actions — save, web edit and why.</summary>
    private PmTrunkEditActions _actions;
    private PmTrunkFields? _fields;
    private PmPasswordField? _password;

    public TrunkEditScreenPane(PmTrunkEditActions a)
    {
        _actions = a;
        _fieldsHost = new Border();
        _top = new StackPanel();
        _editWhy = new StackPanel();
        _pwd = new StackPanel();
        _cid = new StackPanel();
        _bottom = new StackPanel();
        Root = new StackPanel { Margin = new Avalonia.Thickness(16, 8, 16, 16) };
    }

    /// <summary>The mounted shell; the caller rebinds its content between states.</summary>
    public StackPanel Root { get; }

    /// <summary>Whether the mounted form still holds an entered password.</summary>
    public bool HasPassword => _password?.Present ?? false;

    private readonly Border _fieldsHost;
    private readonly StackPanel _top, _editWhy, _pwd, _cid, _bottom;
    private bool _replacing;
    private bool _renderedRegister;
    private Avalonia.Controls.TextBlock? _erased;
    private PmTrunkEditView _view = null!;

    /// <summary>
    /// Seats the held form over the given trunk. The one place the form's
    /// callbacks are wired, so a rebuild never doubles the input path.
    /// </summary>
    public void Open(PbxTrunk trunk)
    {
        _password?.Wipe();
        _replacing = false;
        _fields = new PmTrunkFields(
            PbxTrunkForm.Of(trunk),
            hostKnown: false,
            changed: () => Changed());
        _password = new PmPasswordField("pm_trunk_edit_password",  () => Changed());
        _fieldsHost.Child = _fields.Root;
        if (Root.Children.Count > 0) return;

        Root.Children.Add(_top);
        var fieldsStack = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkEditFields));
        fieldsStack.Children.Add(_fieldsHost);
        fieldsStack.Children.Add(_editWhy);
        Root.Children.Add(fieldsStack);
        Root.Children.Add(Kit.Card(_pwd, 10).TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkConnection)));
        Root.Children.Add(Kit.Card(_cid, 10).TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkAcl)));
        Root.Children.Add(_bottom);
    }

    /// <summary>Drops the held password with the pane leaving the tree.</summary>
    public void Wipe() => _password?.Wipe();

    /// <summary>
    /// Writes the held state into the mounted form; a no-op until Open has
    /// seated it. The sections are rebuilt on every Render. Without
    /// registration the password section states why it is absent rather than
    /// standing empty.
    /// </summary>
    public void Render(PmTrunkEditView v)
    {
        _view = v;
        if (_fields == null || _password == null) return;
        var t = v.Trunk;

        _top.Children.Clear();
        _top.Children.Add(PmKit.Title(SsText.T("pmTrunkEditTitle")));
        _top.Children.Add(Kit.Caption(t.Name, 2));
        if (v.Error != null) _top.Children.Add(PmKit.Error(SsText.T(v.Error), "pm_trunk_edit_error"));

        // One state adjudicated through the model decides whether the fields
        // are editable and, if not, names why.
        var save = PbxHubModel.State("trunk.edit", v.Ctx, v.Overview);
        _fields.SetEnabled(save.IsEnabled && !v.Busy,
            save.IsEnabled ? null : save);
        _fields.SetError(v.ErrorField);
        _editWhy.Children.Clear();
        if (!save.IsEnabled && save.Why != null)
            _editWhy.Children.Add(PmKit.WhyLine(save.Why, _actions.Why, "pm_trunk_edit_why"));

        // The replacement gate is its own state: the access edit is not its guard.
        var pwd = PbxHubModel.State("trunk.passwordReplace", v.Ctx, v.Overview);

        _pwd.Children.Clear();
        _erased = null;
        _renderedRegister = _fields.Register;
        if (_fields.Register)
        {
            _pwd.Children.Add(Kit.Label(SsText.T(t.PasswordSet ? "pmPwdSaved" : "pmFieldPassword"), 0));
            _pwd.Children.Add(Kit.Caption(SsText.T("pmPwdNotShown"), 2));
            if (v.Erased)
            {
                // Erasure is never silent — even after replacing.
                _pwd.Children.Add(_erased = PmKit.Error(SsText.T("pmPwdErased"), "pm_trunk_edit_erased"));
            }

            if (_replacing || !t.PasswordSet)
            {
                _password.SetEnabled(pwd.IsEnabled && !v.Busy);
                _password.SetError(v.ErrorField == "password");
                _pwd.Children.Add(_password.Root);
            }
            else
            {
                _pwd.Children.Add(PmKit.Action(SsText.T("pmPwdReplace"), pwd, "pm_trunk_edit_replace",
                    false, () =>
                    {
                        _replacing = true;
                        if (_view is { } cur) Render(cur);
                    }, _actions.Why));
            }
            if (!pwd.IsEnabled && pwd.Why is { } pwdWhy && (_replacing || !t.PasswordSet))
            {
                _pwd.Children.Add(PmKit.WhyLine(pwdWhy, _actions.Why, "pm_trunk_edit_replace_why"));
            }
        }
        else
        {
            _pwd.Children.Add(Kit.Text(SsText.T("pmTrkIpAccess"), "Garvora.Text.Body", 0));
        }

        // The access lists are stated here, not edited per entry; editing
        // them goes to the web.
        _cid.Children.Clear();
        _cid.Children.Add(Kit.Text(SsText.T("pmTrkCidRules") + ": " + t.CidRules, "Garvora.Text.Body", 0));
        _cid.Children.Add(Kit.Text(SsText.T("pmTrkAllowedIps") + ": " + t.AllowedIps, "Garvora.Text.Body", 2));
        _cid.Children.Add(Kit.Text(SsText.T("pmTrkDidSource") + ": " + (t.DidSource ?? "—"), "Garvora.Text.Body", 2));
        _cid.Children.Add(Kit.Caption(SsText.T("pmTrkAclRealm"), 4));
        var web = Kit.TextButton(SsText.T("pmEditWeb"), "pm_trunk_edit_web", _actions.EditWeb);
        web.HorizontalAlignment = HorizontalAlignment.Left;
        _cid.Children.Add(web);

        _bottom.Children.Clear();
        var until = v.Busy ? "pmWhyBusy" : null;
        var saveState = v.Busy ? PbxElementState.Off(until!) : save;
        _bottom.Children.Add(PmKit.Action(
            SsText.T(v.Busy ? "pmSaving" : "pmSave"),
            saveState, "pm_trunk_edit_save", true, () => Save(), _actions.Why));
    }

    /// <summary>
    /// Hands the held form and the taken password to the edit actions.
    /// </summary>
    private void Save()
    {
        if (_fields == null || _password == null) return;
        _actions.Save(_fields.Form, _password.Take());
    }

    /// <summary>
    /// A field changed after the screen rendered. A changed register choice
    /// rebuilds the form; otherwise any held finding is stood down, since it
    /// says nothing about what the fields now hold. The same read view
    /// stays in place.
    /// </summary>
    private void Changed()
    {
        if (_view is not { } v || _fields == null || _password == null) return;
        if (_fields.Register != _renderedRegister)
        {
            Render(v with { ErrorField = null, Erased = false });
            return;
        }
        if (v.ErrorField == null && !v.Erased) return;
        _view = v with { ErrorField = null, Erased = false };
        _fields.SetError(null);
        _password.SetError(false);
        if (_erased != null) _erased.Visibility = Visibility.Collapsed;
    }
}
