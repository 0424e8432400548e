/*
 * Builds a two-step sheet for adding a staff member into Root, clearing and rebuilding all of its
 * children on every Render call from a PmStaffAddView. Step 1 collects a name, an extension, an
 * optional outside number and trunk, and a person binding, then hands them to the actions object's
 * Create. Step 2 offers three ways to get the new entry signed in: an email invite, self-install,
 * or one-time login details for this phone. The input controls are kept in fields so that their
 * typed text and selections carry over into each rebuild. Some local changes, such as switching
 * the kind or rejecting a bad extension, re-render from the cached view.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>添加（和，来自卡片时，接入说明）模块。</summary>
internal sealed class StaffAddSheetPane
{
    /// <summary>
    /// Callbacks for every button and link; the pane itself only builds controls and re-renders.
    /// </summary>
    private readonly PmStaffAddActions _a;
    /// <summary>
    /// Chosen kind (outside number or app), kept here rather than in the view so it survives
    /// re-renders and is passed to Create.
    /// </summary>
    private bool _external;
    /// <summary>
    /// Controls from the most recent render; null before the first one, and read at the top of
    /// Render to carry values into the new controls.
    /// </summary>
    private WpfTextBox? _name, _ext, _number, _email;
    private ComboBox? _person, _trunk;
    /// <summary>
    /// Last rendered view; it stays unset until the first Render, so the handlers guard with
    /// pattern checks before reusing it.
    /// </summary>
    private PmStaffAddView _view = null!;

    public StaffAddSheetPane(PmStaffAddActions actions)
    {
        _a = actions;
        Root = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    public void Render(PmStaffAddView v)
    {
        // 重绘时保留已填的值。
        var name = _name?.Text;
        var ext = _ext?.Text;
        var person = (_person?.SelectedItem as ComboBoxItem)?.Tag as string;
        var number = _number?.Text;
        var trunk = (_trunk?.SelectedItem as ComboBoxItem)?.Tag as string;
        var email = _email?.Text;
        // 内线号被占用时服务器可能给出新的建议号，框里要换成它。
        if (v.ErrorField == "extension" && _view?.Suggested != v.Suggested) ext = v.Suggested;
        _view = v;
        Root.Children.Clear();
        // Close is docked right and added first so the title fills the remaining width of the
        // DockPanel.
        var close = Kit.TextButton(SsText.T("pmCancel"), "pm_staff_add_close", _a.Close);
        DockPanel.SetDock(close, Dock.Right);
        Root.Children.Add(new DockPanel { Children = { close, PmKit.Title(SsText.T("pmStaffAddTitle")) } });

        if (v.Step == 1)
        {
            var who = new IdStack();
            who.Children.Add(Kit.Label(SsText.T("pmAddWho"), 4));
            // Switching kind re-renders from the cached view, which adds or drops the number and
            // trunk fields while keeping typed text.
            who.Children.Add(Kit.Segmented(new[] { false, true }, _external, x => SsText.T(x ? "pmKindExternal" : "pmKindApp"), x =>
            {
                _external = x;
                if (_view is { } vv) Render(vv);
            }, "pm_staff_add_kind", x => x ? "pm_staff_add_kind_external" : "pm_staff_add_kind_app"));

            _name = PmKit.Field(name, "pm_staff_add_name", 120);
            AutomationProperties.SetName(_name, SsText.T("pmFieldName"));
            who.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldName")));
            who.Children.Add(_name);

            // ext is null only when no extension box existed yet, so the suggestion fills it then;
            // an existing box's text, even an empty one, wins over the suggestion.
            _ext = PmKit.Field(ext ?? v.Suggested, "pm_staff_add_ext", 6);
            AutomationProperties.SetName(_ext, SsText.T("pmFieldExtension"));
            who.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldExtension")));
            who.Children.Add(_ext);
            who.Children.Add(Kit.Caption(SsText.T("pmFieldExtensionHint"), 2));
            PmKit.Mark(_ext, v.ErrorField == "extension");

            if (_external)
            {
                _number = PmKit.Field(number, "pm_staff_add_number", 32);
                AutomationProperties.SetName(_number, SsText.T("pmFieldPhoneNumber"));
                who.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPhoneNumber")));
                who.Children.Add(_number);
                PmKit.Mark(_number, v.ErrorField == "externalNumber");

                _trunk = new ComboBox { MinHeight = 32, Margin = new(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }.TestId("pm_staff_add_trunk");
                AutomationProperties.SetName(_trunk, SsText.T("pmFieldViaTrunk"));
                foreach (var (id, n0) in v.Trunks) _trunk.Items.Add(new ComboBoxItem { Content = n0, Tag = id });
                // Reselect the previous trunk by its Tag id, otherwise the first trunk; with no
                // trunks the selection stays null.
                _trunk.SelectedItem = _trunk.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == trunk)
                    ?? _trunk.Items.OfType<ComboBoxItem>().FirstOrDefault();
                who.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldViaTrunk")));
                who.Children.Add(_trunk);
                PmKit.Mark(_trunk, v.ErrorField == "via");
                // With an empty trunk list the combo still shows, plus a caption explaining there
                // are none.
                if (v.Trunks.Count == 0) who.Children.Add(Kit.Caption(SsText.T("pmTrkEmpty"), 2).TestId("pm_staff_add_no_trunks"));
            }
            Root.Children.Add(who.TestId("pm_staff_add_who"));

            // Decides whether the person combo is usable and why not, also given whether the
            // people list has loaded.
            var st = PbxStaffModel.BindState(v.Ctx, v.Overview, v.People is not null);
            var line = new StackPanel();
            _person = new ComboBox { MinHeight = 32, Margin = new(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }.TestId(PhoneUiElements.Id(PhoneUiElement.PmStaffAddBindNone));
            AutomationProperties.SetName(_person, SsText.T("pmFieldPerson"));
            // A "none" entry with a null Tag comes first, so choosing it sends a null person to
            // Create.
            _person.Items.Add(new ComboBoxItem { Content = SsText.T("pmFieldPersonNone"), Tag = null });
            foreach (var p in v.People ?? [])
                _person.Items.Add(new ComboBoxItem { Content = p.Name, Tag = p.Sub });
            // Falls back to index 0, the "none" entry, when the earlier choice is no longer in the
            // list.
            _person.SelectedItem = _person.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == person) ?? _person.Items[0];
            line.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldPerson")));
            line.Children.Add(_person);
            PmKit.Grey(_person, st);
            if (!st.IsEnabled && st.Why is { } why) line.Children.Add(PmKit.WhyLine(why, _a.Why, "pm_staff_add_bind_why"));
            PmKit.Mark(_person, v.ErrorField == "person");
            Root.Children.Add(line);

            if (v.Error is { } e) Root.Children.Add(PmKit.Error(SsText.T(e), "pm_staff_add_error"));
            var create = Kit.Button(v.Busy ? SsText.T("pmSaving") : SsText.T("pmAddCreate"), true, "pm_staff_add_create", () =>
            {
                // An empty extension is not checked here and goes to Create as "", while a
                // non-empty one must pass ValidExtension.
                var extDigits = _ext?.Text?.Trim() ?? "";
                if (extDigits.Length > 0 && !PbxStaffModel.ValidExtension(extDigits))
                {
                    // Shows the error by re-rendering a copy of the cached view without calling
                    // Create; the typed extension stays because the suggestion has not changed.
                    if (_view is { } vv) Render(vv with { Error = "pmErrInvalidField", ErrorField = "extension" });
                    return;
                }
                _a.Create(
                    _external,
                    _name?.Text ?? "",
                    extDigits,
                    (_person?.SelectedItem as ComboBoxItem)?.Tag as string,
                    _number?.Text ?? "",
                    (_trunk?.SelectedItem as ComboBoxItem)?.Tag as string);
            });
            create.Margin = new Thickness(0, 12, 0, 0);
            // Disabled while a save is in progress or when the staff.add state is off.
            create.IsEnabled = !v.Busy && PbxStaffModel.State("staff.add", v.Ctx, v.Overview).IsEnabled;
            Root.Children.Add(create);
            // Step 1 ends here so none of the step 2 content is built.
            return;
        }

        // ── 第 2 步：这位怎么登进来 ────────────────────────────────────
        var connect = new IdStack();
        // Heading of the form "extension · display name" for the entry just created.
        if (v.Created is { } c)
            connect.Children.Add(Kit.Text(c.Extension + " · " + c.Display, "Garvora.Text.Section", 4));

        connect.Children.Add(Kit.Label(SsText.T("pmAddHow"), 8));

        // ① 发邀请。
        var invite = PbxStaffModel.State("staff.invite", v.Ctx, v.Overview);
        var howInvite = new StackPanel { Margin = new(0, 6, 0, 0) };
        howInvite.Children.Add(Kit.Text(SsText.T("pmHowInvite"), "Garvora.Text.Body", 0));
        howInvite.Children.Add(Kit.Caption(SsText.T("pmHowInviteHint"), 0));
        // After an invite is sent, the email field and send action are replaced by a waiting line.
        if (v.InviteSent)
            howInvite.Children.Add(PmKit.DotLine(PbxLevel.Amber, SsText.T("pmInviteWaiting")).TestId("pm_staff_add_invite_waiting"));
        else
        {
            _email = PmKit.Field(email, "pm_staff_add_email", 254);
            AutomationProperties.SetName(_email, SsText.T("pmFieldEmail"));
            howInvite.Children.Add(PmKit.FieldLabel(SsText.T("pmFieldEmail")));
            howInvite.Children.Add(_email);
            PmKit.Grey(_email, invite);
            PmKit.Mark(_email, v.ErrorField == "email");
            howInvite.Children.Add(PmKit.Action(SsText.T("pmInviteSend"),
                v.Busy ? PbxElementState.Off("pmWhyBusy") : invite, PhoneUiElements.Id(PhoneUiElement.PmStaffAddSendInvite), true,
                () => _a.Invite(_email?.Text ?? ""), _a.Why));
        }
        connect.Children.Add(Kit.Card(howInvite, 4));

        // ② 自装。
        var howSelf = new StackPanel();
        howSelf.Children.Add(Kit.Text(SsText.T("pmHowSelf"), "Garvora.Text.Body", 0));
        howSelf.Children.Add(Kit.Caption(SsText.T(v.SelfOff ? "pmHowSelfOff" : "pmHowSelfHint"), 0));
        connect.Children.Add(Kit.Card(howSelf, 8));

        // ③ 这台已登录的电话：一次性的登录名/服务器/密码。
        var desk = new StackPanel();
        desk.Children.Add(Kit.Text(SsText.T("pmHowDesk"), "Garvora.Text.Body", 0));
        if (v.OneTime is { } ot)
        {
            if (ot.Login is { } dl) desk.Children.Add(Line(SsText.T("pmFieldLogin"), dl, "pm_staff_add_login"));
            if (ot.Server is { } ds) desk.Children.Add(Line(SsText.T("pmFieldServer"), ds, "pm_staff_add_server"));
            // A wiped password is left out, while the login and server still show.
            if (ot.Password is { IsWiped: false } dp) desk.Children.Add(Line(SsText.T("pmDeskPassword"), dp.Reveal(), "pm_staff_add_password"));
            // Reminds the user that these details are shown only once.
            desk.Children.Add(Kit.Caption(SsText.T("pmDeskShownOnce"), 4));
        }
        else if (v.FromCard && v.Created is { Kind: not "external" })
        {
            desk.Children.Add(Kit.Caption(SsText.T("pmNewPasswordDone"), 2));
            desk.Children.Add(PmKit.Action(SsText.T("pmNewPassword"),
                v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxStaffModel.State("staff.resetPassword", v.Ctx, v.Overview),
                "pm_staff_add_desk_reset", false, _a.DeskPassword, _a.Why));
        }
        connect.Children.Add(Kit.Card(desk, 8));

        Root.Children.Add(connect.TestId("pm_staff_add_connect"));
        // Step 2 errors appear below the connect cards, above Done.
        if (v.Error is { } e2) Root.Children.Add(PmKit.Error(SsText.T(e2), "pm_staff_add_error"));
        var done = Kit.Button(SsText.T("pmDone"), true, "pm_staff_add_done", _a.Done);
        done.Margin = new Thickness(0, 12, 0, 0);
        Root.Children.Add(done);
    }

    /// <summary>
    /// Row with a borderless read-only text box, so the value can be selected, plus a copy button
    /// that passes the same value to the Copy callback.
    /// </summary>
    private Avalonia.Controls.DockPanel Line(string label, string value, string testId)
    {
        var row = new Avalonia.Controls.DockPanel { Margin = new Thickness(0, 4, 0, 0) };
        var copy = Kit.TextButton(SsText.T("pmCopy"), testId + "_copy", () => _a.Copy(value));
        DockPanel.SetDock(copy, Dock.Right);
        row.Children.Add(copy);
        var col = new StackPanel();
        col.Children.Add(Kit.Caption(label, 0));
        col.Children.Add(new WpfTextBox { Text = value, IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent }.TestId(testId));
        row.Children.Add(col);
        return row;
    }
}

/// <summary>只显示一次的登录名、服务器和密码。</summary>
internal sealed record PmOneTime(string? Login, string? Server, PbxSecret? Password);
