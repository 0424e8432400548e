/*
 * Builds the ring group section of the routes screen as a control tree that is cleared and rebuilt
 * on each Render call from a PmRoutesState snapshot. Render lists the groups found in the
 * canonical route data. When the state carries a group draft, it adds an edit form, and for an
 * existing group a delete box. Each form edit goes through Set, which reports the new draft to the
 * injected PmRouteActions and then re-renders locally with that draft swapped in. Handlers read
 * the latest draft through Cur rather than the draft they captured, since several edits can happen
 * before a fresh state arrives.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Ring group section over <c>ringGroups</c>.</summary>
internal sealed class RingGroupsScreenPane
{
    /// <summary>
    /// Receives every draft change, selection, save, delete and explanation request; beyond the
    /// last snapshot and the name box, the pane holds no edit state of its own.
    /// </summary>
    private PmRouteActions _actions;
    public const string HeaderBack = "\uF15C";
    /// <summary>
    /// Snapshot from the most recent Render, read by Set and Cur; it is null until the first
    /// Render.
    /// </summary>
    private PmRoutesState? _s;
    /// <summary>
    /// Name box of the form currently shown, kept so the next Render can check whether it had
    /// keyboard focus; reset to null on each rebuild.
    /// </summary>
    private WpfTextBox? _name;

    public RingGroupsScreenPane(PmRouteActions a)
    {
        _actions = a;
        // Root is created once, and only its children are replaced per render, so a host can
        // attach it a single time.
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_ring_groups");
    }

    public StackPanel Root { get; }

    public void Render(PmRoutesState s)
    {
        _s = s;
        // Focus must be read before the children are cleared and the old box discarded, otherwise
        // a rebuild caused by typing in the name would lose the caret; it is restored near the end
        // of Form.
        var focusName = (_name as InputElement)?.IsKeyboardFocusWithin == true;
        Root.Children.Clear();
        _name = null;
        var c = s.Canon;
        // Without canonical data, the section stays empty after the clear.
        if (c is null) return;
        // Element state for group editing; its IsEnabled and Why drive greying and the explanation
        // lines below.
        var e = s.S("ringGroups.edit", "group");
        var head = new DockPanel();
        var back = PmKit.Action(SsText.T("pmGrpNew"), s.S("ringGroups.edit"), "pm_groups_add", false,
            () => _actions.SelectGroup(null), _actions.Why);
        DockPanel.SetDock(back, Dock.Right);
        head.Children.Add(back);
        head.Children.Add(PmKit.Title(SsText.T("pmRingGroupsTitle")));
        Root.Children.Add(head);

        var list = new IdStack { Margin = new Thickness(0, 8, 0, 0) }
            .TestId(PhoneUiElements.Id(PhoneUiElement.RtSecGroup));
        var groups = PbxRingGroups.Groups(c);
        if (groups.Count == 0)
            list.Children.Add(Kit.Caption(SsText.T("pmGrpEmpty"), 2).TestId("pm_groups_empty"));
        foreach (var g in groups)
        {
            // Example: a sequential group with members 101 and 102 gives "in turn · 101, 102";
            // with no members the empty part is filtered out, so no dangling separator appears.
            // Any strategy other than "sequential" reads as all at once.
            var sub = string.Join(" · ", new[]
            {
                SsText.T(g.Strategy == "sequential" ? "pmGrpInTurn" : "pmGrpAllAtOnce"),
                string.Join(", ", g.Members),
            }.Where(x => x.Length > 0));
            if (!g.Simple) sub += " · " + SsText.T("pmWhyWebOnly");
            if (!g.Enabled) sub += " · " + SsText.T("pmWhyOff");
            // The id is copied into a local so each row's click handler keeps its own group's id.
            var gid = g.Id;
            var row = Kit.NavRow(g.Ext + " · " + g.Name, sub, "pm_group_row_" + g.Id,
                () => _actions.SelectGroup(gid));
            // The selected group gets a 2-pixel brand border, while the others get zero thickness,
            // so the shared brush shows on the selected row only.
            row.BorderThickness = new Thickness(s.GroupId == g.Id ? 2 : 0);
            WpfCompat.SetResourceReference(row, TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
            list.Children.Add(row);
        }
        if (e.Why is { } why) list.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_groups_why"));
        if (s.GroupDraft is { } d)
            list.Children.Add(Kit.Card(Form(s, c, d, focusName), 12));
        Root.Children.Add(list);
    }

    private void Set(PbxRingGroupDraft d)
    {
        _actions.GroupDraft(d);
        var st = _s;
        // Rebuilding with the new draft lets the save state and member rows reflect the edit
        // immediately, without waiting for a new state from outside.
        if (st is not null) Render(st with { GroupDraft = d });
    }

    private StackPanel Form(PmRoutesState s, PbxRouteCanon c, PbxRingGroupDraft d, bool focusName)
    {
        var p = new IdStack().TestId("pm_group_form");
        // A draft id is matched back to its group; a null id or an unmatched id is treated as a
        // new group, so no delete box is added.
        var ex = d.Id is null ? null : PbxRingGroups.Groups(c).FirstOrDefault(x => x.Id == d.Id);
        var e = s.S("ringGroups.edit", "group");
        // Groups not marked Simple are not editable here, so an otherwise enabled state is
        // replaced by a web-only reason that greys every input.
        if (e.IsEnabled && ex is { Simple: false })
            e = PbxElementState.Off("pmWhyWebOnly");
        p.Children.Add(Kit.Label(ex is null ? SsText.T("pmSecNew") : ex.Ext + " · " + ex.Name));
        if (s.Error is { } err)
        {
            p.Children.Add(PmKit.Error(SsText.T(err), "pm_group_error"));
            if (s.ErrorWeb)
                p.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_group_error_web", _actions.EditWeb));
        }

        p.Children.Add(PmKit.FieldLabel(SsText.T("pmFName")));
        _name = PmKit.Field(d.Name, "pm_group_name", 60);
        AutomationProperties.SetName(_name, SsText.T("pmFName"));
        var name = _name;
        // Comparing with the current draft skips changes that leave the name equal, so a rebuild
        // does not call Set again with the same text.
        name.TextChanged += (_, _) =>
        {
            if (_s?.GroupDraft is { } cur && cur.Name != name.Text) Set(cur with { Name = name.Text });
        };
        PmKit.Grey(name, e);
        p.Children.Add(name);

        // Any strategy other than "sequential" preselects "all", and picking the value the draft
        // already has does nothing.
        var modes = Kit.Segmented(
            new[] { "all", "sequential" },
            d.Strategy == "sequential" ? "sequential" : "all",
            x => SsText.T(x == "all" ? "pmGrpAllAtOnce" : "pmGrpInTurn"),
            x => { if (x != d.Strategy) Set(Cur(d) with { Strategy = x }); },
            "pm_group_strategy", x => "pm_group_strategy_" + x);
        modes.TestId("pm_group_strategy");
        foreach (var b in modes.Children.OfType<Control>()) PmKit.Grey(b, e);
        p.Children.Add(modes);

        p.Children.Add(PmKit.FieldLabel(SsText.T("pmGrpWaitLabel")));
        var timeout = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160 }
            .TestId("pm_group_timeout");
        AutomationProperties.SetName(timeout, SsText.T("pmGrpWaitLabel"));
        // Offers 5 to 120 seconds in steps of 5, which is 24 entries.
        for (int sec = 5; sec <= 120; sec += 5)
            timeout.Items.Add(new ComboBoxItem
            {
                Content = SsText.F("pmRtWaitSec", ("sec", sec)), Tag = sec,
            });
        // A draft timeout outside that list, such as 7, is inserted at the top, so the First call
        // below finds a match and the shown value equals the draft.
        if (!timeout.Items.OfType<ComboBoxItem>().Any(i =>
                i.Tag is int sec && sec == d.TimeoutSec))
        {
            timeout.Items.Insert(0, new ComboBoxItem
            {
                Content = SsText.F("pmRtWaitSec", ("sec", d.TimeoutSec)),
                Tag = d.TimeoutSec,
            });
        }
        timeout.SelectedItem = timeout.Items.OfType<ComboBoxItem>().First(i =>
            i.Tag is int sec && sec == d.TimeoutSec);
        timeout.SelectionChanged += (_, _) =>
        {
            // Ignores a selection equal to the draft's timeout, so only a real change produces a
            // new draft.
            if (timeout.SelectedItem is ComboBoxItem { Tag: int t } && t != d.TimeoutSec)
                Set(Cur(d) with { TimeoutSec = t });
        };
        PmKit.Grey(timeout, e);
        p.Children.Add(timeout);
        if (e.Why is { } wg)
        {
            p.Children.Add(PmKit.WhyLine(wg, _actions.Why, "pm_group_why"));
            if (wg == "pmWhyWebOnly")
                p.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_group_web", _actions.EditWeb));
        }

        p.Children.Add(Kit.Label(SsText.T("pmGrpMembers"), 12));
        var staff = PbxRoutes.StaffChoices(c);
        // One checkbox per staff choice; checking appends the extension with Distinct so it is
        // never listed twice, and unchecking removes every copy.
        foreach (var (ext, name2) in staff)
        {
            var chosen = d.Members.Contains(ext);
            var cb = new WpfCheckBox
            {
                Content = name2, IsChecked = chosen, Margin = new Thickness(0, 4, 0, 0), MinHeight = 28,
            }.TestId("pm_group_member_" + ext);
            // The accessible name announces the action the box offers, based on its state at
            // render time.
            AutomationProperties.SetName(cb, name2 + ", " + SsText.T(chosen ? "pmGrpRemoveMember" : "pmGrpAddMember"));
            var x = ext;
            cb.Checked += (_, _) => Set(Cur(d) with
            {
                Members = Cur(d).Members.Append(x).Distinct().ToList(),
            });
            cb.Unchecked += (_, _) => Set(Cur(d) with
            {
                Members = Cur(d).Members.Where(m => m != x).ToList(),
            });
            PmKit.Grey(cb, e);
            p.Children.Add(cb);
        }
        // Members that match no staff choice get a muted row with a remove button, so they can
        // still be dropped from the group.
        foreach (var ext in d.Members.Where(m => staff.All(x => x.Item1 != m)))
        {
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var gone = ext;
            var rm = Kit.TextButton(SsText.T("pmGrpRemoveMember"), "pm_group_member_remove_" + ext,
                () => Set(Cur(d) with
                {
                    Members = Cur(d).Members.Where(x => x != gone).ToList(),
                }));
            PmKit.Grey(rm, e);
            DockPanel.SetDock(rm, Dock.Right);
            row.Children.Add(rm);
            row.Children.Add(Kit.Colored(Kit.Text(ext), "Garvora.Brand.TextMuted.Brush"));
            p.Children.Add(row);
        }

        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // An enabled but invalid draft disables Save with an invalid-field reason; an already
        // disabled state keeps its own reason.
        var save = e.IsEnabled && !d.Valid ? PbxElementState.Off("pmErrInvalidField") : e;
        buttons.Children.Add(PmKit.Action(SsText.T("pmSave"), save, "pm_group_save", true,
            _actions.SaveGroup, _actions.Why));
        buttons.Children.Add(Kit.TextButton(SsText.T("pmCancel"), "pm_group_cancel", () =>
            _actions.SelectGroup(d.Id)));
        p.Children.Add(buttons);

        if (focusName) PmKit.FocusWhenShown(name);
        // Only a group that already exists gets the delete box.
        if (ex is not null) p.Children.Add(Delete(s, c, ex));
        return p;
    }

    /// <summary>Current draft. The snapshot from the last completed render.</summary>
    private PbxRingGroupDraft Cur(PbxRingGroupDraft d) => _s?.GroupDraft ?? d;

    private Control Delete(PmRoutesState s, PbxRouteCanon c, PbxRingGroup g)
    {
        var e = s.S("ringGroups.edit", "group");
        // Number of rules using this group's extension; when above zero, a warning says how many
        // rules will be turned off.
        var uses = PbxRingGroups.RulesUsing(c, g.Ext);
        var box = new IdStack { Margin = new Thickness(0, 16, 0, 0) }.TestId("pm_group_delete_box");
        box.Children.Add(Kit.Label(SsText.F("pmGrpDeleteTitle", ("name", g.Name))));
        box.Children.Add(Kit.Caption(SsText.T("pmDelWhatHappens"), 4));
        box.Children.Add(Kit.Caption(SsText.F("pmDelNumberFreed", ("ext", g.Ext)), 2));
        if (uses > 0)
            box.Children.Add(Kit.Colored(Kit.Caption(SsText.F("pmDelRulesOff", ("n", uses)), 2),
                    "Garvora.Brand.Warning.Brush")
                .TestId("pm_group_delete_rules"));
        // Deleting needs a hold on the button, which is greyed by the same element state as the
        // form.
        var del = new PmHoldButton(SsText.T("pmDeleteForever"), "pm_group_delete", _actions.DeleteGroup);
        PmKit.Grey(del.Button, e);
        box.Children.Add(del);
        if (e.Why is { } why) box.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_group_delete_why"));
        return box;
    }
}
