/*
 * Builds the three-step wizard for adding a trunk: pick a provider, enter connection data, then
 * watch the check results. Render clears Root and rebuilds it from the view record it is given,
 * and sends every user action to the PmTrunkAddActions callbacks. The search box, operator list,
 * field set and password field outlive a single render and are moved into each new layout, so
 * typed text is kept. StartData must run before the Data step can show inputs, and Reset or Wipe
 * clear the password. The last view is kept so that search typing and form edits can refresh the
 * screen without a new view from outside.
 */
using System.Globalization;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui.PbxManage;
/// <summary>Пошаговое добавление транка: поставщик → параметры → проверка.</summary>
internal sealed class TrunkAddScreenPane
{
    public const string HeaderBack = "\uF15C";
    private readonly PmTrunkAddActions _a;
    private readonly WpfTextBox _query;
    /// <summary>
    /// Holds the operator rows. RenderOperators refills it on every render and on every keystroke
    /// in the search box.
    /// </summary>
    private readonly StackPanel _ops = new();
    /// <summary>
    /// Created by StartData and null until then. While either of these is null, the Data step
    /// renders no inputs.
    /// </summary>
    private PmTrunkFields _fields;
    private PmPasswordField _password;
    /// <summary>
    /// The last view given to Render. The search handler and Changed use it to redraw.
    /// </summary>
    private PmTrunkAddView _view;
    public StackPanel Root { get; } = new() { Margin = new Avalonia.Thickness(16, 8, 16, 16) };
    /// <summary>
    /// False before StartData and after Reset, because the field is null then.
    /// </summary>
    public bool HasPassword => _password?.Present == true;
    public TrunkAddScreenPane(PmTrunkAddActions actions)
    {
        _a = actions;
        _query = PmKit.Field("", "pm_trunk_add_search");
        AutomationProperties.SetName(_query, SsText.T("pmTrkSearchProvider"));
        // Filters again only after a first render has stored a view. RenderOperators leaves the
        // list empty on any step other than Provider.
        _query.TextChanged += (_, _) => { if (_view != null) RenderOperators(_view); };
    }
    public void Reset()
    {
        // The old password field is wiped before it is dropped. After this, the Data step shows
        // nothing until StartData runs again.
        _password?.Wipe();
        _password = null;
        _fields = null;
        _query.Text = "";
    }
    public void StartData(PbxTrunkForm form, bool hostKnown)
    {
        // Any earlier password field is wiped before fresh fields replace it. Both new objects
        // report edits to Changed.
        _password?.Wipe();
        _fields = new PmTrunkFields(form, hostKnown, Changed);
        _password = new PmPasswordField("pm_trunk_add_password", Changed);
    }
    public void Wipe() => _password?.Wipe();
    public void Render(PmTrunkAddView v)
    {
        _view = v;
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmTrunkAddTitle")));
        Root.Children.Add(Steps(v.Step));
        // This "trunk.add" state is computed once and reused for the reason line, the provider
        // rows, field enablement and the Next button.
        var add = PbxHubModel.State("trunk.add", v.Ctx, v.Overview);
        if (!add.IsEnabled && add.Why is { } addWhy) Root.Children.Add(PmKit.WhyLine(addWhy, _a.Why, "pm_trunk_add_why"));
        if (v.Error is { } err) Root.Children.Add(PmKit.Error(SsText.T(err), "pm_trunk_add_error"));
        if (v.Step == PmAddStep.Provider)
        {
            var p = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_provider");
            p.Children.Add(PmKit.FieldLabel(SsText.T("pmTrkCountry")));
            p.Children.Add(CountryPicker(v));
            p.Children.Add(PmKit.FieldLabel(SsText.T("pmTrkSearchProvider")));
            // An Avalonia control can belong to only one panel. The kept search box and list are
            // still children of the previous layout, so they are detached first.
            p.Children.Add(Detach(_query));
            p.Children.Add(Detach(_ops));
            RenderOperators(v);
            var manual = Kit.NavRow(SsText.T("pmTrkOtherProvider"), null, "pm_trunk_add_manual", () =>
            { if (add.IsEnabled) _a.Choose(null); else if (add.Why is { } w) _a.Why(w); });
            manual.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            PmKit.Grey(manual, add);
            p.Children.Add(manual);
            Root.Children.Add(p);
        }
        if (v.Step == PmAddStep.Data && _fields is { } f && _password is { } pw)
        {
            var d = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_creds");
            if (v.Operator?.GuideUrl is { } g)
            {
                var guide = Kit.TextButton(SsText.T("pmTrkGuide"), "pm_trunk_add_guide", () => _a.Guide(g));
                guide.HorizontalAlignment = HorizontalAlignment.Left;
                d.Children.Add(guide);
            }
            // A trunk that does not register needs IP access. The card shows the PBX address for
            // the provider, with a copy button.
            if (!f.Register)
            {
                var sip = new StackPanel();
                sip.Children.Add(Kit.Label(SsText.T("pmTrkIpTitle"), 0));
                sip.Children.Add(Kit.Caption(SsText.T("pmTrkIpHint"), 2));
                if (v.PbxAddress is { } addr)
                {
                    sip.Children.Add(Kit.Text($"{SsText.T("pmSecAddress")}: {addr}", "Garvora.Text.Body", 6));
                    var copy = Kit.TextButton(SsText.T("pmCopy"), "pm_trunk_add_ip_copy", () => _a.Copy(addr));
                    copy.HorizontalAlignment = HorizontalAlignment.Left;
                    sip.Children.Add(copy);
                }
                d.Children.Add(Kit.Card(sip, 4).TestId("pm_trunk_add_ip"));
            }
            // Fields are disabled while saving or when adding is not allowed. The add state is
            // passed as the reason only in the second case.
            f.SetEnabled(add.IsEnabled && !v.Saving, add.IsEnabled ? null : add);
            f.SetError(v.ErrorField);
            d.Children.Add(Detach(f.Root));
            // The password is shown only in registration mode. If that mode changes, Changed
            // redraws the step.
            if (f.Register)
            {
                if (v.Erased) d.Children.Add(PmKit.Error(SsText.T("pmPwdErased"), "pm_trunk_add_erased"));
                pw.SetEnabled(add.IsEnabled && !v.Saving);
                pw.SetError(v.ErrorField == "password");
                d.Children.Add(Detach(pw.Root));
            }
            var row = new WrapPanel();
            // While saving, the button gets a busy Off state instead of the add state, so it
            // explains why it cannot be used.
            var act = v.Saving ? PbxElementState.Off("pmWhyBusy") : add;
            row.Children.Add(PmKit.Action(SsText.T(v.Saving ? "pmSaving" : "pmNext"), act, "pm_trunk_add_save", true, Save, _a.Why));
            // Going back to the provider step is offered only while the view carries no TrunkId.
            if (v.TrunkId is null)
            {
                var back = Kit.TextButton(SsText.T("pmBackStep"), "pm_trunk_add_back", _a.BackStep);
                back.Margin = new Avalonia.Thickness(0, 6, 0, 0);
                row.Children.Add(back);
            }
            d.Children.Add(row);
            Root.Children.Add(d);
        }
        if (v.Step == PmAddStep.Check)
        {
            var c = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_check");
            c.Children.Add(CheckRow(SsText.T("pmSaved"), v.Saved, "pm_trunk_add_check_saved"));
            c.Children.Add(CheckRow(SsText.T("pmTrkProbeOk"), v.Answers, "pm_trunk_add_check_answers"));
            // The third row checks registration or IP access, depending on the view's Register
            // flag.
            c.Children.Add(CheckRow(SsText.T(v.Register ? "pmTrkRegistered" : "pmTrkIpAccess"), v.Registered, "pm_trunk_add_check_registered"));
            if (v.Registered == PbxStep.Waiting)
                c.Children.Add(Kit.Caption(SsText.T(v.Applying ? "pmPbxApplying" : "pmTrkWaitReport"), 4));
            // Rounded to whole seconds with invariant digits. For example, 2.6 seconds shows as "⏱
            // 3 s".
            if (v.AppliedAfter is { } waited) c.Children.Add(Kit.Caption($"⏱ {Math.Round(waited.TotalSeconds).ToString(CultureInfo.InvariantCulture)} s", 4).TestId("pm_trunk_add_check_ms"));
            if (v.Registered == PbxStep.Fail)
            {
                // The failure key is formatted with FailCode as its "code" parameter, and the
                // result is wrapped in the refused-reason text.
                if (v.FailKey is { } fail) c.Children.Add(PmKit.Error(SsText.F("pmRefusedReason", ("reason", PmKit.T(fail, ("code", v.FailCode)))), "pm_trunk_add_fail"));
                if (v.FixKey is { } fix) c.Children.Add(Kit.Text(SsText.T(fix), "Garvora.Text.Body", 4));
                if (v.FixKey == "pmTrkFixData") c.Children.Add(Kit.Button(SsText.T("pmTrkFixData"), testId: "pm_trunk_add_fix", onClick: _a.FixData));
                c.Children.Add(Kit.Caption(SsText.T("pmTrkLeftSaved"), 4));
            }
            // The check counts as finished when registration has a definite Ok or Fail result, or
            // when the probe failed.
            var fixStep = v.Registered is PbxStep.Ok or PbxStep.Fail || v.Answers == PbxStep.Fail;
            // Busy means a step is still waiting, or the trunk is saved but the check has not
            // finished. Saved Ok, Answers Ok, Registered Waiting is busy; Registered Ok is not.
            var busy = v.Registered == PbxStep.Waiting || v.Answers == PbxStep.Waiting || (v.Saved == PbxStep.Ok && !fixStep);
            // Retry uses the "trunk.test" state only when nothing is busy.
            var retryAct = busy ? PbxElementState.Off("pmWhyBusy") : PbxHubModel.State("trunk.test", v.Ctx, v.Overview);
            var retryId = PhoneUiElements.Id(PhoneUiElement.PbxManageTrunkAddCheckRetry);
            c.Children.Add(PmKit.Action(SsText.T("pmRetry"), retryAct, retryId, false, _a.Recheck, _a.Why));
            if (v.Registered == PbxStep.Ok)
                c.Children.Add(Kit.Text(SsText.T("pmTrkConnected"), "Garvora.Text.Section", 8).TestId("pm_trunk_add_connected"));
            // The follow-up actions appear only once a trunk id exists and the check has settled.
            if (v.TrunkId is not null && !busy)
            {
                c.Children.Add(Kit.Button(SsText.T("pmTrkAddNumber"), testId: "pm_trunk_add_next_number", onClick: _a.AddNumber));
                c.Children.Add(Kit.Button(SsText.T("pmTrkWhereInbound"), testId: "pm_trunk_add_next_inbound", onClick: _a.Inbound));
                c.Children.Add(Kit.Button(SsText.T("pmTrkTestCall"), testId: "pm_trunk_add_next_call", onClick: _a.TestCall));
                c.Children.Add(Kit.Button(SsText.T("pmDone"), primary: true, testId: "pm_trunk_add_done", onClick: _a.Done));
            }
            // Gives every direct child that is a Button the same top spacing.
            foreach (var b in c.Children.OfType<Button>()) b.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            Root.Children.Add(c);
        }
    }
    private void Save()
    {
        // Without fields nothing is saved. Take hands the entered password to the Save callback.
        if (_fields is null || _password is null) return;
        _a.Save(_fields.Form, _password.Take());
    }
    /// <summary>Правка формы: при смене режима регистрации перерисовывает шаг, иначе снимает отметки ошибок.</summary>
    private void Changed()
    {
        // Acts only while the Data step is shown and fields exist.
        if (_view is not { Step: PmAddStep.Data } v || _fields is null) return;
        var pw = _password;
        // Finds out whether the password is currently displayed by searching Root's direct
        // StackPanel children for its control.
        var shown = pw != null && Root.Children.OfType<StackPanel>().Any(p => p.Children.Contains(pw.Root));
        if (_fields.Register != shown)
        {
            // The registration mode no longer matches the layout. Redraw, and drop the error marks
            // at the same time.
            Render(v with { ErrorField = null, Erased = false });
            return;
        }
        // There are no marks to clear.
        if (v.ErrorField is null && !v.Erased) return;
        // Clears the marks in place without rebuilding the controls. The stored view is updated so
        // later redraws do not bring them back.
        _view = v with { ErrorField = null, Erased = false };
        _fields.SetError(null);
        _password?.SetError(false);
    }
    /// <summary>Каталог операторов, отфильтрованный поиском и выбранной страной.</summary>
    private void RenderOperators(PmTrunkAddView v)
    {
        _ops.Children.Clear();
        if (v.Step != PmAddStep.Provider) return;
        var add = PbxHubModel.State("trunk.add", v.Ctx, v.Overview);
        if (v.Operators is null)
        {
            _ops.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Avalonia.Thickness(0, 8, 0, 0) }.TestId("pm_trunk_add_loading"));
            return;
        }
        // The query is trimmed and matched inside names, ignoring case under the current culture.
        // An empty query lists every operator, and " sip " matches "MySip".
        var q = (_query.Text ?? "").Trim();
        var rows = v.Operators.Where(o => q.Length == 0 || o.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // An empty result reads as offline if the catalog failed to load, and as nothing found
        // otherwise.
        if (rows.Count == 0) _ops.Children.Add(Kit.Caption(SsText.T(v.CatalogFailed ? "pmErrOffline" : "pmNothingFound"), 8));
        foreach (var o in rows)
        {
            // Operators that register show their host as the subtitle. The others show the
            // IP-access label.
            var row = Kit.NavRow(o.Name, o.Register ? o.Host : SsText.T("pmTrkIpAccess"), "pm_trunk_add_op_" + o.Id, () =>
            { if (add.IsEnabled) _a.Choose(o); else if (add.Why is { } w) _a.Why(w); });
            row.Margin = new Avalonia.Thickness(0, 4, 0, 0);
            PmKit.Grey(row, add);
            _ops.Children.Add(row);
        }
    }
    private ComboBox CountryPicker(PmTrunkAddView v)
    {
        var cb = new ComboBox { MinHeight = 32, Margin = new Avalonia.Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }.TestId("pm_trunk_add_country");
        AutomationProperties.SetName(cb, SsText.T("pmTrkCountry"));
        // A non-empty current country that is missing from the list is appended, so it can still
        // be shown as selected.
        IReadOnlyList<string> shown = !v.Countries.Contains(v.Country) && v.Country.Length > 0 ? v.Countries.Append(v.Country).ToList() : v.Countries;
        // Entries are sorted by display name. The code is kept in Tag.
        foreach (var c in shown.OrderBy(Name, StringComparer.CurrentCultureIgnoreCase)) cb.Items.Add(new ComboBoxItem { Content = Name(c), Tag = c }.TestId("pm_trunk_add_country_" + c));
        cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == v.Country);
        // A single choice leaves the picker disabled.
        cb.IsEnabled = shown.Count > 1;
        // Attached after the initial selection, so only a user pick of a different code calls
        // Country.
        cb.SelectionChanged += (_, _) => { if ((cb.SelectedItem as ComboBoxItem)?.Tag as string is { } c && c != v.Country) _a.Country(c); };
        return cb;
    }
    /// <summary>
    /// RegionInfo throws ArgumentException for codes it does not know. In that case the raw code is
    /// shown.
    /// </summary>
    private static string Name(string cc) { try { return new RegionInfo(cc).DisplayName; } catch (ArgumentException) { return cc; } }
    private static StackPanel Steps(PmAddStep step)
    {
        var row = new WrapPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        string[] keys = ["pmTrkStepProvider", "pmTrkStepData", "pmTrkStepCheck"];
        for (var i = 0; i < keys.Length; i++)
        {
            // The highlighted label is the one whose index equals the numeric value of step, so
            // the keys must follow the enum's order.
            var tb = Kit.Text($"{i + 1}. {SsText.T(keys[i])}", i == (int)step ? "Garvora.Text.Section" : "Garvora.Text.Caption");
            tb.Margin = new Avalonia.Thickness(0, 0, 16, 0);
            if (i == (int)step) AutomationProperties.SetItemStatus(tb, "current");
            row.Children.Add(tb);
        }
        var steps = new IdStack().TestId("pm_trunk_add_steps");
        steps.Children.Add(row);
        return steps;
    }
    /// <summary>Состояние одного пункта проверки: «…» идёт, «✓» да, «✕» нет.</summary>
    private static DockPanel CheckRow(string label, PbxStep state, string testId)
    {
        var row = new IdDock { Margin = new Avalonia.Thickness(0, 4, 0, 0) }.TestId(testId);
        // Any other state gets a muted hollow circle.
        var (mark, color) = state switch
        {
            PbxStep.Waiting => ("…", "Garvora.Brand.TextMuted.Brush"),
            PbxStep.Ok => ("✓", "Garvora.Brand.Brand.Brush"),
            PbxStep.Fail => ("✕", "Garvora.Brand.Danger.Brush"),
            _ => ("○", "Garvora.Brand.TextMuted.Brush"),
        };
        var dot = Kit.Colored(Kit.Text(mark, "Garvora.Text.Body"), color);
        dot.Width = 20;
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        row.Children.Add(Kit.Text(label, "Garvora.Text.Body"));
        AutomationProperties.SetName(row, label);
        // The status is exposed as the lowercase state name, so Ok becomes "ok".
        AutomationProperties.SetItemStatus(row, state.ToString().ToLowerInvariant());
        return row;
    }
    private static Control Detach(Control e)
    {
        (e.Parent as Panel)?.Children.Remove(e);
        return e;
    }
}
