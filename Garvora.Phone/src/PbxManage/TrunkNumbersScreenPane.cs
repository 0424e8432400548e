/*
 * Shows one trunk's numbers and lets the user edit a line inline, add a number, or confirm or
 * ignore discovered numbers. Render rebuilds the whole pane from the view on each call. Pane state
 * (_editing, _adding) decides which editor is inserted, and editor objects are kept across renders
 * so typed text survives a refresh. Row taps go through Toggle. Save and Cancel in the nested
 * editors call CloseEditors before passing the values to the actions record. Enabled states come
 * from PbxHubModel and are forced off with the busy reason while the view is busy.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

internal sealed class TrunkNumbersScreenPane {
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Id of the line whose inline editor is open; at most one line is edited at a time.
    /// </summary>
    private string? _editing;
    private LineEditor? _editor;
    private bool _adding;
    private AddEditor? _add;
    private PmTrunkNumbersView? _view;
    private readonly PmTrunkNumbersActions _a;

    public TrunkNumbersScreenPane(PmTrunkNumbersActions actions) {
        Root = new StackPanel { Margin = new Thickness(Kit.ColumnPadH, 8, Kit.ColumnPadH, Kit.ColumnPadH) };
        _a = actions;
    }

    public StackPanel Root { get; }

    /// <summary>
    /// Opening the add form closes any line editor and discards an earlier add form, so it starts
    /// with empty fields.
    /// </summary>
    public void StartAdding() { _adding = true; _add = null; _editing = null; if (_view is { } v) Render(v); }

    /// <summary>
    /// Clears editor state without rendering; the next Render then shows the plain list.
    /// </summary>
    public void Reset() { _editing = null; _editor = null; _adding = false; _add = null; }

    public void Render(PmTrunkNumbersView v) {
        _view = v;
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmTrunkNumbersTitle")));
        Root.Children.Add(Kit.Caption(v.Trunk.Name, 2));
        if (v.Error is { } e) Root.Children.Add(PmKit.Error(SsText.T(e), "pm_trunk_numbers_error"));
        // Busy overrides the hub state so every edit control greys out with the busy reason while
        // a request is in flight.
        PbxElementState state = v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.lines", v.Ctx, v.Overview);
        var list = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkNumbersList));
        if (v.Lines.Count == 0) list.Children.Add(Kit.Text(SsText.T("pmNumEmpty")));
        // If the edited line is gone from the new view, its editor is dropped instead of hanging
        // under no row.
        if (_editing is not null && v.Lines.All(l => l.Id != _editing)) _editing = null;
        foreach (PbxLine l in v.Lines) {
            string desc = l.Label is {} la ? la + " · " + l.Number : l.Number;
            Button row = Kit.NavRow(desc, PbxTrunkModel.LineState(l, v.Goes, PmKit.T), "pm_trunk_line_" + l.Id, () => Toggle(l.Id));
            row.Margin = new Thickness(0, 4, 0, 0);
            // The status is stated in text. An enabled line with no entry in Goes is "warn", an
            // enabled line with a destination is "ok", and a disabled line is "off".
            AutomationProperties.SetItemStatus(row, l.Enabled && !v.Goes.ContainsKey(l.Id) ? "warn" : l.Enabled ? "ok" : "off");
            list.Children.Add(row);
            if (_editing == l.Id) {
                // The existing editor is reused only when it belongs to this line, which keeps
                // half-typed values across re-renders; Toggle clears _editor, so opening a line
                // always builds a fresh one.
                _editor = _editor?.Line.Id == l.Id ? _editor : new LineEditor(l, this);
                // The editor keeps the latest line object, so Save sends the current data rather
                // than the data from when the editor opened.
                _editor.Line = l;
                _editor.SetEnabled(state);
                // A reused editor root is still a child of the list panel from the previous
                // render, and a control can have only one parent, so it is detached first.
                list.Children.Add(Detach(_editor.Root));
            }
        }
        if (_adding) {
            _add ??= new AddEditor(this);
            _add.SetEnabled(state);
            list.Children.Add(Detach(_add.Root));
        } else {
            list.Children.Add(PmKit.Action(SsText.T("pmNumAdd"), state, "pm_trunk_line_add", false, () => { _adding = true; Render(v); }, _a.Why));
        }
        // The reason line appears only while a form is open and the cause is not busy, because
        // busy is temporary and the greyed Save already covers it.
        if (!state.IsEnabled && state.Why is {} w && w != "pmWhyBusy" && (_adding || _editing is not null))
            list.Children.Add(PmKit.WhyLine(w, _a.Why, "pm_trunk_lines_why"));
        Root.Children.Add(list);

        PbxElementState foundState = v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.discovered", v.Ctx, v.Overview);
        var found = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunkNumbersFound));
        IReadOnlyList<PbxDiscovered> disc = v.Discovered;
        if (disc is { Count: > 0 }) {
            found.Children.Add(Kit.Label(SsText.T("pmNumFound")));
            foreach (PbxDiscovered d in disc) {
                var inner = new StackPanel();
                inner.Children.Add(Kit.Text(d.Number));
                var actions = new WrapPanel();
                // When a discovered number offers both confirm and create, a single button sends
                // "confirm".
                if (d.Actions.Contains("confirm") || d.Actions.Contains("create")) {
                    string kind = d.Actions.Contains("confirm") ? "confirm" : "create";
                    actions.Children.Add(PmKit.Action(SsText.T("pmNumConfirm"), foundState, "pm_trunk_found_confirm", false, () => _a.Found(d.Number, kind), _a.Why));
                }
                if (d.Actions.Contains("ignore")) {
                    actions.Children.Add(PmKit.Action(SsText.T("pmNumIgnore"), foundState, "pm_trunk_found_ignore", false, () => _a.Found(d.Number, "ignore"), _a.Why));
                }
                inner.Children.Add(actions);
                // Only the digits are kept for the test id, e.g. "+1 202-555" becomes "1202555",
                // so formatting does not change the id.
                string digits = new(d.Number.Where(char.IsDigit).ToArray());
                found.Children.Add(Kit.Card(inner).TestId("pm_trunk_found_" + digits));
            }
        }
        Root.Children.Add(found);
    }

    private static Control Detach(Control e) {
        (e.Parent as Panel)?.Children.Remove(e);
        return e;
    }

    private void Toggle(string id) {
        // Tapping the open line again closes its editor; tapping another line moves the editor
        // there.
        _editing = _editing == id ? null : id;
        _editor = null;
        if (_view is { } v) Render(v);
    }

    /// <summary>
    /// Closes both editors and re-renders; callers invoke it before raising actions so the form is
    /// already gone when the update starts.
    /// </summary>
    private void CloseEditors() {
        _editing = null;
        _editor = null;
        _adding = false;
        _add = null;
        if (_view is { } v) Render(v);
    }

    private sealed class LineEditor {
        private readonly Garvora.Phone.Compat.WpfTextBox _label, _lang;
        private readonly Garvora.Phone.Compat.WpfCheckBox _on;
        private readonly Button _save;
        private readonly StackPanel _why = new();
        private bool _enabled = true;

        public LineEditor(PbxLine line, TrunkNumbersScreenPane pane) {
            Line = line;
            Root = new IdStack { Margin = new Thickness(12, 4, 0, 8) }
                .TestId("pm_trunk_line_edit");
            Root.Children.Add(PmKit.FieldLabel(SsText.T("pmNumLabel")));
            _label = PmKit.Field(line.Label, "pm_trunk_line_label");
            AutomationProperties.SetName(_label, SsText.T("pmNumLabel"));
            Root.Children.Add(_label);
            // The switch handler does nothing; the checked state is read only when Save is
            // pressed.
            _on = Kit.Switch(SsText.T("pmNumEnabled"), null, line.Enabled, "pm_trunk_line_enabled", _ => { });
            _on.Margin = new Thickness(0, 8, 0, 0);
            Root.Children.Add(_on);
            Root.Children.Add(PmKit.FieldLabel(SsText.T("pmTrkCallerLang")));
            _lang = PmKit.Field(line.Language, "pm_trunk_line_lang", 8);
            AutomationProperties.SetName(_lang, SsText.T("pmTrkCallerLang"));
            Root.Children.Add(_lang);
            var row = new WrapPanel();
            _save = Kit.Button(SsText.T("pmSave"), true, "pm_trunk_line_save", () => {
                PbxLine l = Line;
                pane.CloseEditors();
                // Language is trimmed and lowercased before sending, e.g. " EN " becomes "en"; the
                // enabled flag is true only when the switch is checked.
                pane._a.Update(l, _label.Text, _on.IsChecked == true, (_lang.Text ?? "").Trim().ToLowerInvariant());
            });
            _save.Margin = new Thickness(0, 6, 8, 0);
            row.Children.Add(_save);
            row.Children.Add(Kit.TextButton(SsText.T("pmCancel"), "pm_trunk_line_cancel", pane.CloseEditors));
            Root.Children.Add(row);
            Root.Children.Add(_why);
            _lang.TextChanged += (_, _) => Validate();
            // Focus waits for Loaded because the field cannot take focus before it is in the
            // visual tree.
            _label.Loaded += (_, _) => _label.Focus();
        }

        public PbxLine Line { get; set; }
        public StackPanel Root { get; }

        public void SetEnabled(PbxElementState s) {
            _enabled = s.IsEnabled;
            _label.IsEnabled = _on.IsEnabled = _lang.IsEnabled = s.IsEnabled;
            // Greying passes the state so the reason is attached; Validate then keeps Save off
            // because _enabled is false.
            if (!s.IsEnabled) _save.Grey(s);
            Validate();
        }

        private void Validate() {
            bool langOk = PbxTrunkModel.LangOk(_lang.Text ?? "");
            PmKit.Mark(_lang, !langOk);
            // Save needs both an enabled state and a valid language, so a bad language blocks
            // saving even when editing is allowed.
            _save.IsEnabled = _enabled && langOk;
        }
    }

    private sealed class AddEditor {
        private readonly Garvora.Phone.Compat.WpfTextBox _number, _label;
        private readonly Button _save;
        private bool _enabled = true;

        public AddEditor(TrunkNumbersScreenPane pane) {
            Root = new IdStack { Margin = new Thickness(0, 8, 0, 8) }
                .TestId("pm_trunk_line_new");
            Root.Children.Add(Kit.Label(SsText.T("pmNumAdd")));
            Root.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPhoneNumber")));
            _number = PmKit.Field("", "pm_trunk_line_new_number", 24);
            AutomationProperties.SetName(_number, SsText.T("pmFieldPhoneNumber"));
            Root.Children.Add(_number);
            Root.Children.Add(PmKit.FieldLabel(SsText.T("pmNumLabel")));
            _label = PmKit.Field("", "pm_trunk_line_new_label");
            AutomationProperties.SetName(_label, SsText.T("pmNumLabel"));
            Root.Children.Add(_label);
            var row = new WrapPanel();
            _save = Kit.Button(SsText.T("pmSave"), true, "pm_trunk_line_new_save", () => {
                string number = _number.Text ?? "";
                // A blank or whitespace-only label is sent as null rather than as an empty label.
                string? label = string.IsNullOrWhiteSpace(_label.Text) ? null : _label.Text;
                pane.CloseEditors();
                pane._a.Add(number, label);
            });
            _save.Margin = new Thickness(0, 6, 8, 0);
            row.Children.Add(_save);
            row.Children.Add(Kit.TextButton(SsText.T("pmCancel"), "pm_trunk_line_new_cancel", pane.CloseEditors));
            Root.Children.Add(row);
            _number.TextChanged += (_, _) => Validate();
            _number.Loaded += (_, _) => _number.Focus();
            // Runs once at construction so Save reflects the empty number before any typing.
            Validate();
        }
        public StackPanel Root { get; }
        public void SetEnabled(PbxElementState s) {
            _enabled = s.IsEnabled;
            _number.IsEnabled = _label.IsEnabled = s.IsEnabled;
            if (!s.IsEnabled) _save.Grey(s);
            Validate();
        }

        private void Validate() {
            string number = _number.Text ?? "";
            bool ok = PbxTrunkModel.NumberOk(number);
            // The field is marked only when it holds text that fails the check, so an empty field
            // is not flagged, though Save still depends on NumberOk.
            PmKit.Mark(_number, number.Length > 0 && !ok);
            _save.IsEnabled = _enabled && ok;
        }
    }
}
