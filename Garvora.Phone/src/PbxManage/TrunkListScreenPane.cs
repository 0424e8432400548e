/*
 * Builds and rebuilds the trunk list screen from a PmTrunkListView, with a fixed root holding a
 * header panel and a rows panel. Each Render clears both panels. It rebuilds the header with the
 * title and the add action, then fills the rows according to the load state. Row buttons are
 * indexed by trunk id in _rowById. Render uses that index to put keyboard focus back after
 * rebuilding, and FocusSelected uses it to focus the selected trunk. Row taps and the add action
 * are handed to the PmTrunkListActions record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Keypad;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/* “My trunks”: the tenant’s SIP trunks. A row tap selects that trunk; the header action adds a
   new trunk. */

internal sealed class TrunkListScreenPane
{
    public const string HeaderBack = "\xF15C";
    /// <summary>
    /// Callbacks for select, add, retry and the reason link; the pane only raises them and never
    /// changes the view itself.
    /// </summary>
    private readonly PmTrunkListActions _a;
    /// <summary>
    /// Last rendered view, kept so FocusSelected can read the selection between renders; null until
    /// the first Render.
    /// </summary>
    private PmTrunkListView? _view;
    private readonly StackPanel _head = new();
    private readonly StackPanel _rows = new IdStack();
    /// <summary>
    /// Maps trunk id to its row button for the current render only; Render clears it and RowOf
    /// refills it, so entries never point at removed buttons.
    /// </summary>
    private readonly Dictionary<string, Button> _rowById = new(StringComparer.Ordinal);

    public TrunkListScreenPane(PmTrunkListActions actions)
    {
        _a = actions;
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTrunksScreen));
        Root.Children.Add(_head);
        // The rows panel carries the screen title as its accessible name, so assistive tech
        // announces the list as the trunk list.
        Root.Children.Add(_rows.TestId("pm_trunks_rows").A11yName(SsText.T("pmTrunksTitle")));
    }

    public StackPanel Root { get; }

    public void Render(PmTrunkListView v)
    {
        _view = v;
        // The header is rebuilt from scratch on each render because the add action's enabled state
        // depends on the new view's context and overview.
        _head.Children.Clear();
        // Capture the in-screen focus BEFORE the clear, so it survives this render.
        var restoreId = _rows.IsKeyboardFocusWithin ? _rowById.FirstOrDefault(kv => kv.Value.IsKeyboardFocusWithin).Key : null;
        _rows.Children.Clear();
        _rowById.Clear();
        // The one trunk-add path, keyed trunk.add, shared by the header and the empty state.
        var addState = PbxHubModel.State("trunk.add", v.Ctx, v.Overview);
        // With LastChildFill the last child added fills the remaining width, so the add button is
        // docked right first and the title is added after it.
        var addRow = new DockPanel { LastChildFill = true };
        var add = PmKit.Action(SsText.T("pmTrunkAddTitle"), addState, PhoneUiElements.Id(PhoneUiElement.PmTrunkAddForm), true, _a.Add, _a.Why);
        DockPanel.SetDock(add, Dock.Right);
        addRow.Children.Add(add);
        addRow.Children.Add(PmKit.Title(SsText.T("pmTrunksTitle")));
        _head.Children.Add(addRow);
        // Only the loaded case (default) lists trunks; loading, unavailable and revoked replace
        // the rows with a single status, so no row buttons exist and focus is not restored.
        switch (v.Load)
        {
            case PbxHubLoad.Loading:
                _rows.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0) }.TestId("pm_trunks_loading"));
                break;
            case PbxHubLoad.Unavailable:
                _rows.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8).TestId("pm_trunks_unavailable"));
                // Retry asks the actions to reload; the pane shows the new state only when a later
                // Render arrives.
                _rows.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_trunks_retry", _a.Retry));
                break;
            case PbxHubLoad.AccessRevoked:
                _rows.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8).TestId("pm_trunks_revoked"));
                break;
            default:
                if (v.Rows.Count == 0)
                {
                    // An empty tenant must not look blank: offer adding the first trunk.
                    _rows.Children.Add(Kit.Text(SsText.T("pmTrkEmpty"), "Garvora.Text.Body", 12).TestId("pm_trunks_empty"));
                    _rows.Children.Add(PmKit.Action(SsText.T("pmTrunkAddTitle"), addState, "pm_trunks_empty_add", true, _a.Add, _a.Why));
                    break;
                }
                foreach (var r in v.Rows)
                    _rows.Children.Add(RowOf(r, v));
                // Restore the focus captured before the clear.
                if (restoreId is not null && _rowById.TryGetValue(restoreId, out var keep))
                    keep.Focus();
                break;
        }
    }

    // Focus the selected trunk’s row.
    public void FocusSelected()
    {
        // Does nothing before the first Render, when nothing is selected, or when the selected id
        // is not among the rendered rows.
        var sel = _view?.Selected;
        if (sel is not null && _rowById.TryGetValue(sel, out var btn))
            btn.Focus();
    }

    private Button RowOf(PbxTrunkRow r, PmTrunkListView v)
    {
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Text(r.Trunk.Name, "Garvora.Text.Body"));
        // The caption text is reused below as part of the accessible name, so screen readers hear
        // the same summary that is shown.
        var sub = PbxTrunkModel.RowText(r, PmKit.T);
        text.Children.Add(Kit.Caption(sub));
        var line = new DockPanel();
        var dot = PmKit.Dot(r.Status.Level, 12);
        dot.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(dot, Dock.Left);
        line.Children.Add(dot);
        line.Children.Add(text);
        // The selected trunk's row is outlined.
        var btn = new Button
        {
            Content = line,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 2, 0, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(r.Trunk.Id == v.Selected ? 2 : 0)
        }.TestId("pm_trunk_row_" + r.Trunk.Id);
        // The brand border brush is always set, but it only shows on the selected row because
        // other rows have a border thickness of 0.
        WpfCompat.SetResourceReference(btn, TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        global::Avalonia.Automation.AutomationProperties.SetName(btn, r.Trunk.Name + ", " + sub);
        // The status level stated in text, not only as a dot (shape/colour is never the only carrier).
        global::Avalonia.Automation.AutomationProperties.SetItemStatus(btn, r.Status.Off ? "off" : r.Status.Level.ToString().ToLowerInvariant());
        var id = r.Trunk.Id;
        btn.Click += (_, _) => _a.Select(id);
        // If two rows share an id, the later button overwrites the earlier one, so focus restore
        // and FocusSelected reach only the last.
        _rowById[id] = btn;
        return btn;
    }
}
