/*
 * Builds the staff card as one scrolling stack from a PmStaffCardView, and rebuilds all of it on
 * each Render. The order is head, one-time credentials, phones, ring switches, translate, access
 * actions, calls and the fire row. Each user action goes to the PmStaffCardActions passed in at
 * construction. The pane itself keeps only the edit flag, the last view and the three edit
 * controls. Switching Editing re-renders from the last view. While editing, Render reads the typed
 * values back from the old controls before it clears them, so a re-render keeps what the user
 * typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Automation;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// The staff card. ONE scroll area: head (state, person line, inline edit of
/// name, extension and the linked person); phones with their registration
/// and health; ring switches; translate; one-time password (+copy), new
/// password or re-enable, disable (reversible) / delete; calls; fire (web).
internal sealed class StaffCardScreenPane
{
    public const string HeaderBack = "\uF15C";
    public Avalonia.Controls.StackPanel Root { get; } = new IdStack { Margin = new Avalonia.Thickness(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.ScreenPaneStack));
    private readonly PmStaffCardActions _a;
    public StaffCardScreenPane(PmStaffCardActions actions) { _a = actions; }
    private bool _editing;
    /// <summary>
    /// Leaving edit mode drops the three edit controls, so the next edit starts again from the
    /// member's stored values. The re-render happens only once a view has been rendered; before the
    /// first Render it only sets the flag.
    /// </summary>
    public bool Editing { get => _editing; set { if (!value) { _name = null!; _ext = null!; _person = null!; } _editing = value; if (_view is { } cur) Render(cur); } }
    private Garvora.Phone.Compat.WpfTextBox _name = null!, _ext = null!;
    private Avalonia.Controls.ComboBox _person = null!;
    private PmStaffCardView _view = null!;

    /// <summary>
    /// Called with each new view and on every Editing change. It clears Root and adds every card
    /// again, so no control from an earlier render survives.
    /// </summary>
    public void Render(PmStaffCardView v)
    {
        // These reads must happen before Root is cleared and the fields are replaced, so a
        // re-render during editing (busy, error) keeps the typed text. Outside edit mode they stay
        // null, and the fields fall back to op values.
        string? head_name = _editing ? _name?.Text : null, head_ext = _editing ? _ext?.Text : null;
        string? person_sub = _editing ? (_person?.SelectedItem as Avalonia.Controls.ComboBoxItem)?.Tag as string : null;
        // The combo's Tag records whether the user changed the person. It carries over between
        // renders, so a re-render does not lose the change.
        bool person_dirty = _editing && _person?.Tag is true;
        _view = v; Root.Children.Clear(); var r = v.Row; var op = r.Op;
        static Garvora.Phone.Manage.Pbx.PbxElementState State(string id, Garvora.Phone.SelfServe.PhoneSsContext ctx, Garvora.Phone.Manage.Pbx.PbxOverview? ov)
            => Garvora.Phone.Manage.Pbx.PbxStaffModel.State(id, ctx, ov);

        // Head — state, person line, rename field or the edit actions.
        var head = new Avalonia.Controls.StackPanel();
        head.Children.Add(PmKit.Title(op.Extension + " · " + op.Display));
        if (Garvora.Phone.Manage.Pbx.PbxStaffModel.StateText(r, PmKit.T, v.Zone) is { } hst) head.Children.Add(Kit.Caption(hst, 2));
        if (Garvora.Phone.Manage.Pbx.PbxStaffModel.PersonText(r, PmKit.T) is { } hp) head.Children.Add(Kit.Caption(hp, 2));
        var rename = State("staff.rename", v.Ctx, v.Overview);
        var bind = Garvora.Phone.Manage.Pbx.PbxStaffModel.BindState(v.Ctx, v.Overview, v.People is not null);
        if (!_editing)
            head.Children.Add(PmKit.Action(SsText.T("pmRename"), rename, PhoneUiElements.Id(PhoneUiElement.PbxStaffCardRename), false, () => Editing = true, _a.Why));
        else
        {
            _name = PmKit.Field(head_name ?? op.Name, "pm_staff_card_name", 120); AutomationProperties.SetName(_name, SsText.T("pmFieldName"));
            _ext = PmKit.Field(head_ext ?? op.Extension, "pm_staff_card_ext", 6); AutomationProperties.SetName(_ext, SsText.T("pmFieldExtension"));
            head.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldName"))); head.Children.Add(_name);
            head.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldExtension"))); head.Children.Add(_ext); PmKit.Mark(_ext, v.ErrorField == "extension");
            _person = new Avalonia.Controls.ComboBox { MinHeight = 32, Margin = new Avalonia.Thickness(0, 4, 0, 0), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }.TestId(PhoneUiElements.Id(PhoneUiElement.PbxStaffCardPerson));
            AutomationProperties.SetName(_person, SsText.T("pmFieldPerson"));
            _person.Items.Add(new Avalonia.Controls.ComboBoxItem { Content = SsText.T("pmFieldPersonNone"), Tag = null });
            // The user's unsaved choice wins only if they touched the combo; otherwise the stored
            // link op.StaffSub is shown.
            string? current = person_dirty ? person_sub : op.StaffSub;
            foreach (var p in v.People ?? System.Array.Empty<Garvora.Phone.Manage.Pbx.PbxPerson>())
                _person.Items.Add(new Avalonia.Controls.ComboBoxItem { Content = p.Name, Tag = p.Sub });
            // If the linked person is missing from the loaded list, or the list is not loaded at
            // all, a fallback item with the current sub is added so the selection can still be
            // shown. Its label is the row's person text, or a placeholder when that is null.
            if (current is not null && (v.People is null || !v.People.Any(p => p.Sub == current)))
                _person.Items.Add(new Avalonia.Controls.ComboBoxItem { Content = v.Row.Person ?? SsText.F("pmStaffPerson", ("name", "…")), Tag = current });
            // If no item's Tag matches, selection falls back to the first item, "none" (Tag null).
            // A null current therefore also selects "none".
            _person.SelectedItem = _person.Items.OfType<Avalonia.Controls.ComboBoxItem>().FirstOrDefault(i => i.Tag as string == current) ?? (object)_person.Items[0];
            // Tag is set and SelectedItem is assigned before the handler is attached, so filling
            // the combo does not count as a user change.
            _person.Tag = person_dirty;
            _person.SelectionChanged += (_, _) => _person.Tag = true;
            head.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPerson"))); head.Children.Add(_person);
            // The combo is greyed by the bind state, and the reason line is shown under it only
            // when binding is off.
            PmKit.Grey(_person, bind);
            if (!bind.IsEnabled && bind.Why is { } wb) head.Children.Add(PmKit.WhyLine(wb, _a.Why, "pm_staff_card_bind_why"));
            if (v.Error is { } e) head.Children.Add(PmKit.Error(SsText.T(e), "pm_staff_card_error"));
            var row_btns = new Avalonia.Controls.WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            // The lambda reads the current controls when clicked. Null text becomes an empty
            // string. The dirty flag tells SaveHead whether the person was touched; if it was not,
            // a selected sub is the stored one.
            var save = Kit.Button(v.Busy ? SsText.T("pmSaving") : SsText.T("pmSave"), true, "pm_staff_card_save", () => _a.SaveHead(_name.Text ?? "", _ext.Text ?? "", (_person.SelectedItem as Avalonia.Controls.ComboBoxItem)?.Tag as string, _person.Tag is true));
            save.IsEnabled = !v.Busy; row_btns.Children.Add(save); row_btns.Children.Add(Kit.TextButton(SsText.T("pmCancel"), "pm_staff_card_cancel", () => Editing = false));
            head.Children.Add(row_btns);
        }
        Root.Children.Add(Kit.Card(head, 0).TestId("pm_staff_card_head"));
        if (v.Message is { } okm) Root.Children.Add(Kit.Caption(okm, 8).TestId("pm_staff_card_message"));
        // In edit mode the error is already shown inside the head, so it is added here only
        // outside edit mode.
        if (!_editing && v.Error is { } e2) Root.Children.Add(PmKit.Error(SsText.T(e2), "pm_staff_card_error"));
        if (v.OneTime is { } once)
            Root.Children.Add(OneTimeBlock(once));
        // Phones.
        var devs = new Avalonia.Controls.StackPanel();
        devs.Children.Add(Kit.Label(SsText.T("pmLightPhones")));
        // A member that is not migrated has no connection list. One connection is built from the
        // member's own fields: Kind "external" gives "external", and any other kind gives
        // "account".
        var conns = op.Migrated ? op.Connections : (IReadOnlyList<Garvora.Phone.Manage.Pbx.PbxStaffConn>)
            new[] { new Garvora.Phone.Manage.Pbx.PbxStaffConn(op.Id, op.Kind == "external" ? "external" : "account", op.Enabled, null, null, op.ExternalNumber) };
        foreach (var c in conns)
        {
            // Lookup by connection id only — never label/platform.
            var health = v.Health?.FirstOrDefault(h => h.ConnectionId == c.Id);
            var dev = v.Regs?.FirstOrDefault(x => x.ConnectionId == c.Id);
            // A plain number is titled by its number; a phone is titled by its label, or by its
            // platform name when there is no label.
            string title = !c.IsAccount ? (c.Number ?? SsText.T("pmKindExternal")) : (c.Label ?? PmKit.Platform(c.Platform));
            var states = new List<string>();
            // Disabled hides the registration state. Registration is shown only for enabled
            // account connections that have a matching registration record.
            if (!c.Enabled) states.Add(SsText.T("pmStateDisabled"));
            else if (c.IsAccount && dev is not null) states.Add(SsText.T(dev.Registered ? "pmDevRegistered" : "pmDevNotRegistered"));
            // Any health value other than ok, degraded or broken shows the unknown text.
            if (health is not null) states.Add(SsText.T(health.Health switch { "ok" => "pmDevHealthOk", "degraded" => "pmDevHealthDegraded", "broken" => "pmDevHealthBroken", _ => "pmWhyUnknown" }));
            if (!c.IsAccount)
            {
                // A mere number: the connection is not openable, so this
                // row must not look like a link (a Button with no Click).
                devs.Children.Add(Kit.InfoRow(title, states.Count > 0 ? string.Join(" · ", states) : null).TestId("pm_staff_card_device_" + c.Id));
            }
            else
            {
                // A real phone: the WHOLE ROW opens its connected-phone card.
                var nav = Kit.NavRow(title, states.Count > 0 ? string.Join(" · ", states) : null, "pm_staff_card_device_" + c.Id, () => _a.OpenDevice(c.Id));
                // A phone without health data shows an unknown zone.
                if (nav.Content is Avalonia.Controls.DockPanel pane)
                {
                    // The colour dot is added only when the NavRow content is a DockPanel. It is
                    // inserted at index 0 and docked left, so it comes before the title.
                    var zone = PmKit.Dot(health is null ? Garvora.Phone.Manage.Pbx.PbxLevel.Unknown
                        : Garvora.Phone.Manage.Pbx.PbxStaffModel.LevelOf(health.Health), 10);
                    zone.Margin = new Avalonia.Thickness(0, 0, 10, 0);
                    Avalonia.Controls.DockPanel.SetDock(zone, Avalonia.Controls.Dock.Left);
                    pane.Children.Insert(0, zone);
                }
                devs.Children.Add(nav);
            }
        }
        // An empty migrated list shows the "no phone" caption. A non-migrated member always has
        // its one built connection.
        if (conns.Count == 0) devs.Children.Add(Kit.Caption(SsText.T("pmFilterNoPhone"), 4));
        devs.Children.Add(PmKit.Action(SsText.T("pmCardConnectMore"), State("staff.add", v.Ctx, v.Overview), "pm_staff_card_connect_more", false, _a.ConnectMore, _a.Why));
        Root.Children.Add(Kit.Card(devs, 12).TestId("pm_staff_card_devices"));

        // Rings.
        var rings = new Avalonia.Controls.StackPanel();
        rings.Children.Add(Kit.Label(SsText.T("pmCardRings")));
        rings.Children.Add(Kit.Caption(SsText.T("pmRingAll"), 2));
        // One state for all switches; computed once from the member, not per connection.
        var ring_state = Garvora.Phone.Manage.Pbx.PbxStaffModel.RingToggleState(op, v.Ctx, v.Overview);
        var toggles = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PbxStaffCardRing));
        // Switches come from op.Connections, not conns, so a non-migrated member's built
        // connection gets no switch here.
        foreach (var c in op.Connections)
        {
            // Rendered ONLY from its own fields.
            string name = !c.IsAccount ? (c.Number ?? SsText.T("pmKindExternal")) : (c.Label ?? PmKit.Platform(c.Platform));
            string cid = c.Id;
            var box = Kit.Switch(name, null, c.Enabled, "pm_staff_ring_" + cid, on => _a.RingToggle(cid, on));
            // While busy, every switch is greyed with the busy reason instead of the ring state.
            PmKit.Grey(box, v.Busy ? Garvora.Phone.Manage.Pbx.PbxElementState.Off("pmWhyBusy") : ring_state);
            toggles.Children.Add(box);
        }
        rings.Children.Add(toggles);
        // The reason line needs a connection count above zero. A non-migrated member adds one for
        // its built connection, so with ring off and a reason set, the line always shows for that
        // member.
        if (!ring_state.IsEnabled && ring_state.Why is { } rw && (op.Connections.Count + (op.Migrated ? 0 : 1)) > 0)
            rings.Children.Add(PmKit.WhyLine(rw, _a.Why, "pm_staff_ring_why"));
        rings.Children.Add(Kit.Caption(SsText.T("pmScheduleWeb"), 4));
        Root.Children.Add(Kit.Card(rings, 12).TestId("pm_staff_card_ring"));

        // Translate.
        string translateText = SsText.T(v.Translate.Key) + (v.Translate.WhyKey is { } tw ? " — " + SsText.T(tw) : "");
        Root.Children.Add(Kit.NavRow(SsText.T("pmCardTranslate"), translateText, "pm_staff_card_translate", _a.Translate));

        // Access.
        var acc = new Avalonia.Controls.StackPanel();
        acc.Children.Add(Kit.Label(SsText.T("pmCardAccess")));
        var acts = new Avalonia.Controls.WrapPanel();
        var reset_once = State("staff.resetPassword", v.Ctx, v.Overview);
        // A disabled member only offers reversible re-enable.
        acts.Children.Add(PmKit.Action(SsText.T(op.Enabled ? "pmNewPassword" : "pmEnableBack"), v.Busy ? Garvora.Phone.Manage.Pbx.PbxElementState.Off("pmWhyBusy") : reset_once, PhoneUiElements.Id(PhoneUiElement.PbxStaffCardPassword), false, _a.ResetPassword, _a.Why));
        // Disable is offered only to an enabled member.
        if (op.Enabled)
            acts.Children.Add(PmKit.Action(SsText.T("pmDisableReversible"), v.Busy ? Garvora.Phone.Manage.Pbx.PbxElementState.Off("pmWhyBusy") : State("staff.disable", v.Ctx, v.Overview), PhoneUiElements.Id(PhoneUiElement.PbxStaffCardDisable), false, _a.Disable, _a.Why));
        Avalonia.Controls.Control del;
        del = PmKit.Action(SsText.T("pmDeleteForever"), v.Busy ? Garvora.Phone.Manage.Pbx.PbxElementState.Off("pmWhyBusy") : State("staff.delete", v.Ctx, v.Overview), PhoneUiElements.Id(PhoneUiElement.PbxStaffCardDelete), false, _a.Delete, _a.Why);
        // The danger colour is applied only when PmKit.Action returns a Button.
        if (del is Avalonia.Controls.Button dbtn)
            Garvora.Phone.Compat.WpfCompat.SetResourceReference(dbtn, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        acts.Children.Add(del);
        acc.Children.Add(acts);
        Root.Children.Add(Kit.Card(acc, 12).TestId("pm_staff_card_access"));

        Root.Children.Add(Kit.NavRow(SsText.T("pmCardCalls"), null, PhoneUiElements.Id(PhoneUiElement.PbxStaffCardCallsNav), _a.Calls));
        // Employment — firing is done on the web.
        var fire = Garvora.Phone.Manage.Pbx.PbxStaffModel.FireState(v.Ctx, v.Overview);
        // Clicking opens the web when the reason is pmWhyWebOnly, shows any other reason, and does
        // nothing when there is no reason.
        var fire_btn = Kit.NavRow(SsText.T("pmStaffFireWeb"), fire.Why is { } fw ? SsText.T(fw) : null, Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.StaffFireBanner), () => { if (fire.Why == "pmWhyWebOnly") _a.FireWeb(); else if (fire.Why is { } fw2) _a.Why(fw2); });
        // The row is always dimmed, whatever the fire state.
        fire_btn.Opacity = 0.55;
        // Only the help text depends on the reason; the row is added to Root every time.
        if (fire.Why is { } fw3) AutomationProperties.SetHelpText(fire_btn, SsText.T(fw3)); Root.Children.Add(fire_btn);
    }

    /// <summary>
    /// Login and server are shown when present. The password is shown only while it is not wiped.
    /// </summary>
    private Avalonia.Controls.Border OneTimeBlock(PmOneTime once)
    {
        var s = new Avalonia.Controls.StackPanel();
        s.Children.Add(Kit.Label(SsText.T("pmDeskPassword")));
        if (once.Login is { } ol) s.Children.Add(Line(SsText.T("pmFieldLogin"), ol, "pm_staff_once_login"));
        if (once.Server is { } os2) s.Children.Add(Line(SsText.T("pmFieldServer"), os2, "pm_staff_once_server"));
        if (once.Password is { } sp && !sp.IsWiped) s.Children.Add(Line(SsText.T("pmFieldPassword"), sp.Reveal(), "pm_staff_once_password"));
        s.Children.Add(Kit.Caption(SsText.T("pmDeskShownOnce"), 6));
        return Kit.Card(s, 12).TestId("pm_staff_once");
    }
    /// <summary>
    /// Copy is docked right before the text is added, so the text fills the remaining width. The
    /// copy lambda captures this value.
    /// </summary>
    private Avalonia.Controls.DockPanel Line(string label, string value, string testId)
    {
        var d = new Avalonia.Controls.DockPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        var copy = Kit.TextButton(SsText.T("pmCopy"), testId + "_copy", () => _a.Copy(value));
        Avalonia.Controls.DockPanel.SetDock(copy, Avalonia.Controls.Dock.Right); d.Children.Add(copy);
        var sp = new Avalonia.Controls.StackPanel();
        sp.Children.Add(Kit.Caption(label, 0));
        // A borderless read-only text box, so the value can be selected but not edited.
        sp.Children.Add(new Garvora.Phone.Compat.WpfTextBox { Text = value, IsReadOnly = true, BorderThickness = new Avalonia.Thickness(0), Background = Avalonia.Media.Brushes.Transparent }.TestId(testId));
        d.Children.Add(sp); return d;
    }
}
