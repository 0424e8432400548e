/*
 * Edits one lamp, or adds one. The form picks a local line, a target to watch and a display name,
 * and Save writes the lamp through the host's local store, closing the page on success. Render
 * rebuilds the body each time but reuses the controls made in the constructor, so typed text
 * survives a redraw while the line list is refilled from the store.
 */
using Avalonia.Controls;
using Avalonia.Threading;

using Garvora.Phone.LocalSip;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.UiModel;
using Garvora.Voip.Local;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

public sealed class LampEditPage : PhonePage
{
    private readonly LocalSip.LampRow? _row;
    private readonly Compat.WpfTextBox _target;

    private readonly Compat.WpfTextBox _name;

    private readonly Avalonia.Controls.ComboBox _line;

    private readonly TextBlock _error;

    /// <summary>Edits <paramref name="row"/>, or adds a new local lamp when it is null.</summary>
    public LampEditPage(PhoneHost host, LocalSip.LampRow? row) : base(host, PhoneScreen.Blf, "blf_edit")
    {
        _row = row;
        _target = new Compat.WpfTextBox { Text = row?.Target ?? "", MaxLength = 64 };
        _name = new Compat.WpfTextBox { Text = row?.Name ?? "", MaxLength = 64 };
        _line = new Avalonia.Controls.ComboBox { MinWidth = 240 };
        _error = Kit.Colored(Kit.Caption(""), "Garvora.Brand.Danger.Brush");
    }

    protected override string PageTitle => _row == null ? PhoneStrings.SaLampAdd : PhoneStrings.SaActEdit;

    protected override void Render()
    {
        Body.Children.Clear();
        var lines = Host.Local.Store.List();
        _line.Items.Clear();
        foreach (var l in lines)
        {
	        _line.Items.Add(new ComboBoxItem { Content = l.Title, Tag = l.Id });
        }
        // FindIndex returns -1 for a new lamp (null _row) or a line no longer listed. Math.Max
        // then picks the first line.
        _line.SelectedIndex = Math.Max(0, lines.ToList().FindIndex(l => l.Id == _row?.LineId));
        Body.Children.Add(Kit.Label(PhoneStrings.SaLampLine));
        Body.Children.Add(_line.TestId("blf_edit_line"));
        Body.Children.Add(Kit.Label(PhoneStrings.SaLampTarget, 12));
        Body.Children.Add(_target.TestId("blf_edit_target"));
        Body.Children.Add(Kit.Label(PhoneStrings.SaLampName, 12));
        Body.Children.Add(_name.TestId("blf_edit_name"));
        Body.Children.Add(Kit.Caption(PhoneStrings.SaLampLimit(60), 8));
        Body.Children.Add(_error);
        Body.Children.Add(Kit.Button(PhoneStrings.Save, true, "blf_edit_save", Save)
            .With(b => b.Margin = new(0, 12, 0, 0)));
    }

    private void Save()
    {
        // With no line selected, for example when the store has no lines, Save returns without
        // showing an error.
        if (_line.SelectedItem is not ComboBoxItem { Tag: string lineId }) return;
        var target = _target.Text.Trim();
        // Line and target are what RemoveLamp is given, so a local lamp moved to another line or
        // target has its old entry removed first. A name-only change skips the removal. Lamps from
        // other sources are never removed here.
        if (_row is { Source: LocalSip.LampSource.Local } before
            && (before.LineId != lineId || before.Target != target))
        {
            Host.Local.RemoveLamp(before.LineId, before.Target);
        }
        // A false result keeps the page open and says why: no number to watch, or the sixty-lamp limit.
        if (!Host.Local.PutLamp(new LocalSip.LocalLamp(lineId, target, _name.Text.Trim())))
        {
            _error.Text = target.Length == 0 ? PhoneStrings.SaLampNoTarget : PhoneStrings.SaLampLimit(60);
            return;
        }
        Stack?.Pop(this);
    }
}
