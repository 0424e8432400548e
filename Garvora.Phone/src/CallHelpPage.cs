/*
 * Builds the help screen from the current network, telephony line, microphone, sound-check and
 * incoming-call state, and redraws it whenever the device reporter or the check hub raises
 * Changed. Attach and Detach pair those subscriptions, and both events go through the dispatcher
 * into RenderAsync. RenderAsync runs one pass at a time; a change during a pass causes exactly one
 * more pass. Each pass computes row results, lets HelpCenter.Summarize choose the verdict and the
 * row to show, picks a fix action for that row, then rebuilds the body from scratch. The _techOpen
 * flag carries the disclosure state from one rebuild to the next.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Api;
using Garvora.Phone.Check;
using Garvora.Phone.Compat;
using Garvora.Phone.Diag;
using Garvora.Phone.Platform;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// <summary>
/// The help page: a summary of the latest checks with a fix for the current
/// problem, the sound check, the connection check, the support button and
/// technical details kept apart.
/// </summary>
public sealed class CallHelpPage : PhonePage
{
    /// <summary>
    /// The page's Body panel; every pass clears and refills it.
    /// </summary>
    private readonly StackPanel _body;
    /// <summary>
    /// Created once and re-added on every pass, so its parent must be detached before each add.
    /// </summary>
    private readonly SupportButton _support;
    private readonly CheckHub _checks;
    private readonly DeviceReporter _reporter;
    /// <summary>
    /// _rendering is true while a render loop runs; _again records that another change arrived
    /// during it.
    /// </summary>
    private bool _rendering;
    private bool _again;
    /// <summary>
    /// Kept outside the rebuilt controls so the technical details stay open or closed across
    /// redraws.
    /// </summary>
    private bool _techOpen;

    public CallHelpPage(PhoneShell shell) : base(shell, PhoneScreen.Help, "call_help")
    {
        _body = Body;
        _support = new SupportButton(shell, "call-help", null, true);
        _checks = CheckHub.For(shell.Host);
        _reporter = DeviceReports.For(shell.Host);
    }

    public static void Open(PhoneShell shell) => shell.Pages.Push(new CallHelpPage(shell));

    protected override void Attach()
    {
        // Detach must remove these same handlers, or the hubs keep referencing the page and keep
        // redrawing it after it leaves.
        _reporter.Changed += OnChanged;
        _checks.Changed += OnChanged;
    }

    protected override void Detach()
    {
        _reporter.Changed -= OnChanged;
        _checks.Changed -= OnChanged;
    }

    /// <summary>
    /// The task is discarded, so Render returns before the body is rebuilt.
    /// </summary>
    protected override void Render() => _ = RenderAsync();
    /// <summary>Any state change elsewhere redraws, coalesced and never overlapping.</summary>
    private void OnChanged() => WpfCompat.BeginInvoke(Dispatcher, async () => await RenderAsync());

    private async Task RenderAsync()
    {
        // Example: two changes arrive while a pass awaits the device list; both only set _again,
        // and the running loop does one extra pass. Without this guard, two passes could
        // interleave their Clear and Add calls on _body.
        if (_rendering) { _again = true; return; }
        _rendering = true;
        // The finally block resets the flag even if a pass throws, so later changes can still
        // render.
        try { do { _again = false; await RenderOnceAsync(); } while (_again); }
        finally { _rendering = false; }
    }

    private async Task RenderOnceAsync()
    {
        var host = Shell.Host;
        // Online needs both an available OS network and the app not marked offline.
        var online = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() && !Shell.Data.Offline;
        var line = host.Engine?.Line;
        // Checked in order: no account gives NeedsFix; a Registered line gives Works; Registering,
        // revoked or PIN mismatch gives NeedsFix; otherwise NotRun when online, NotVerified when
        // offline. Example: an account with no engine line while offline yields NotVerified.
        var telephony = host.Connector.Account == null ? HelpRowResult.NeedsFix
                        : line?.State == SipUaRegistrationState.Registered ? HelpRowResult.Works
                        : line?.State == SipUaRegistrationState.Registering
                          || line?.Revoked == true || line?.PinMismatch == true
                            ? HelpRowResult.NeedsFix
                        : online ? HelpRowResult.NotRun : HelpRowResult.NotVerified;
        // Stays NotRun without a media layer; NeedsFix when no device is an input. Only the three
        // listed exception types become NotVerified, and any other exception leaves the pass.
        var mic = HelpRowResult.NotRun;
        try
        {
            if (host.Media != null)
                mic = (await host.Media.DevicesAsync()).Any(d => d.IsInput)
                    ? HelpRowResult.Works : HelpRowResult.NeedsFix;
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException or VoipException)
        {
            mic = HelpRowResult.NotVerified;
        }
        var internet = online ? HelpRowResult.Works : HelpRowResult.NeedsFix;
        var run = _checks.Sound.Run;
        var soundResult = run?.Result ?? HelpRowResult.NotRun;
        var incomingState = _checks.Incoming.State;
        var soundActive = run?.Active ?? false;
        var soundAllowed = _checks.SoundAllowed;
        // Asking for a test call needs an account, no call-me request in progress, no pending
        // incoming check, and a place in the ring plan.
        var incomingAllowed = host.Connector.Account != null && !_checks.CallMeBusy
                              && !incomingState.Waiting && !incomingState.NotInRingPlan;
        // The row tags given to Summarize are the same strings the fix switch and SummaryCard
        // match on. The `when` guard covers both the internet and mic tags, and a fix applies only
        // if a settings URI exists. Telephony rows and disallowed checks get no fix here.
        var summary = HelpCenter.Summarize(
            [("check_internet_result", internet), ("check_telephony_result", telephony),
             ("check_mic_result", mic), ("check_sound_result", soundResult),
             ("check_incoming_result", incomingState.Result)],
            DeviceReports.For(host).LastRun, "windows");
        (string Title, System.Action Run)? fix = summary.RowTag switch
        {
            "check_internet_result" or "check_mic_result" when CheckFixes.RowUri(summary.RowTag) is { } uri
                => (PhoneStrings.ChkFix, () => OpenUri(uri)),
            "check_sound_result" when soundAllowed => (PhoneStrings.CheckSound, StartSound),
            "check_incoming_result" when incomingAllowed => (PhoneStrings.CheckIncoming, CallMe),
            _ => null,
        };
        // Children are added in display order: summary, quality card, connection check, support,
        // optional question, then the details group.
        _body.Children.Clear();
        _body.Children.Add(SummaryCard(summary, fix, PhoneUiElements.Id(PhoneUiElement.HelpSummary)));
        // The quality card gets a start callback only when a sound check is allowed.
        _body.Children.Add(QualityCardView.Build(run?.Loop, DeviceReports.For(host).LastRun, soundActive,
            soundAllowed ? StartSound : null));
        // base.Open is called explicitly because the static Open(PhoneShell) on this class has the
        // same name.
        var check = Kit.Button(PhoneStrings.CheckConnection, primary: true,
                               testId: "help-run-check", onClick: () => base.Open(new CheckPage(Shell, true)));
        check.HorizontalAlignment = HorizontalAlignment.Left;
        check.MinHeight = 48d;
        check.Margin = new Avalonia.Thickness(0d, 12d, 0d, 8d);
        _body.Children.Add(check);
        // The support button is moved here, never duplicated.
        (_support.Parent as Panel)?.Children.Remove(_support);
        _body.Children.Add(_support);
        // Ask only while the sound check waits for an answer.
        if (run is { Phase: SoundCheckPhase.Ask })
            _body.Children.Add(AskCard("sound_check_ask"));
        // The details content is a factory, and toggled writes _techOpen so the next rebuild
        // restores it.
        _body.Children.Add(Kit.Group(null,
        [
            Kit.Disclosure(PhoneStrings.TechDetails, PhoneUiElements.Id(PhoneUiElement.HelpTechDetails),
                content: () => new StackPanel
                {
                    Margin = new Avalonia.Thickness(16d, 0d, 16d, 0d),
                    Children = { TechLines.Panel(host).TestId("help_tech") },
                },
                open: _techOpen, toggled: open => _techOpen = open),
            Kit.NavRow(PhoneStrings.SettingsDiagnostics, null, "help_diagnostics",
                () => Shell.Pages.Push(new DiagnosticsPage(Shell))),
        ], 12d));
    }
    private void StartSound()
    {
        // Start returns false when the check cannot begin, and the user then gets a toast instead
        // of silence.
        if (!_checks.Sound.Start(ringNow: false))
            GarvoraToasts.Show(this, PhoneStrings.SoundCheckNoConnect);
    }

    private async void CallMe()
    {
        // On failure, a known error maps to a string-table key. Otherwise the generic message
        // shows a non-empty API code, or else the exception type name. If ok is false and the
        // error is null, nothing is shown.
        var (ok, error) = await _checks.CallMeAsync();
        if (ok)
        {
            GarvoraToasts.Show(this, PhoneStrings.IncomingCheckSoon);
        }
        else if (error != null)
        {
            var key = IncomingCheck.CallMeErrorKey(error);
            GarvoraToasts.Show(this, key == null
                ? PhoneStrings.AppErrGeneric(error is PhoneApiException api && api.Code.Length > 0
                    ? api.Code : error.GetType().Name)
                : PhoneStrings.Table.Get(key));
        }
    }

    /// <summary>The sound check question: two equal buttons, Yes focused.</summary>
    private Control AskCard(string testId)
    {
        var card = new StackPanel();
        card.Children.Add(Kit.Text(PhoneStrings.HeardYourself, "Garvora.Text.Section"));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0d, 8d, 0d, 0d) };
        var yes = Kit.Button(PhoneStrings.Yes, primary: true, testId: "sound_heard_yes",
            onClick: () => _checks.Sound.Answer(true));
        yes.MinHeight = 40d; yes.MinWidth = 96d;
        var no = Kit.Button(PhoneStrings.No, primary: false, testId: "sound_heard_no",
            onClick: () => _checks.Sound.Answer(false));
        no.MinHeight = 40d; no.MinWidth = 96d; no.Margin = new Avalonia.Thickness(12d, 0d, 0d, 0d);
        row.Children.Add(yes);
        row.Children.Add(no);
        card.Children.Add(row);
        // Focus is queued at Input priority because the button is not yet in the visual tree when
        // AskCard returns.
        WpfCompat.BeginInvoke(Dispatcher, () => yes.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        return TaskGroup.Card(card, testId, PhoneStrings.HeardYourself, 12d);
    }

    /// <summary>The one summary: the verdict, the current result row, and its
    /// fix button when one exists.</summary>
    private Control SummaryCard(HelpSummary s, (string Title, System.Action Run)? rowFix, string testId)
    {
        // Without a timestamp the time is empty, so the warn and works texts get an empty time.
        var time = s.AtMs.HasValue ? DeviceReportSection.Time(s.AtMs.Value) : "";
        // A state not listed here falls back to the gray not-checked text.
        var (word, brush) = s.State switch
        {
            HelpState.NowWorking => (PhoneStrings.HelpNow, Kit.Red),
            HelpState.WorkingBefore => (PhoneStrings.HelpWarnAt(time), Kit.Amber),
            HelpState.Working => (PhoneStrings.HelpWorksAt(time), Kit.Green),
            _ => (PhoneStrings.HelpNotChecked, Kit.Gray),
        };
        var card = new StackPanel();
        var state = Kit.Text(word, "Garvora.Text.Section");
        state.Foreground = brush;
        card.Children.Add(state);
        (string Title, System.Action Run)? fix = rowFix;
        // A result row takes precedence. A Problem is shown only when there is no row, and its
        // settings URI then supplies the fix, because rowFix is null in that case.
        if (s.RowTag is { } rowTag)
        {
            // Any tag not listed, including the mic row, is labelled as the microphone.
            card.Children.Add(Kit.Text(rowTag switch
            {
                "check_internet_result" => PhoneStrings.CheckInternet,
                "check_telephony_result" => PhoneStrings.CheckTelephony,
                "check_sound_result" => PhoneStrings.CheckSoundHeadset,
                "check_incoming_result" => PhoneStrings.CheckBackgroundIncoming,
                _ => PhoneStrings.Mic,
            }, "Garvora.Text.Body", 4d));
        }
        else if (s.Problem is { } problem)
        {
            card.Children.Add(Kit.Text(PhoneStrings.Table.Get(problem.TitleKey), "Garvora.Text.Body", 4d));
            card.Children.Add(Kit.Caption(PhoneStrings.Table.Get(problem.FixKey)));
            if (CheckFixes.SettingsUri(problem) is { } uri)
                fix = (PhoneStrings.ChkFix, () => OpenUri(uri));
        }
        // The fix button appears only when the row switch or the Problem supplied an action.
        if (fix is { } f)
        {
            var button = Kit.Button(f.Title, primary: false, testId: "help-summary-fix", onClick: f.Run);
            button.Margin = new Avalonia.Thickness(0d, 8d, 0d, 0d);
            card.Children.Add(button);
        }
        return TaskGroup.Card(card, testId, word);
    }
    private static Control Row(string title, HelpRowResult result, string? note, (string Title, System.Action Run)? action,
                               string tag, string? actionTag = null)
    {
        // Any result not listed, including NotRun, shows gray not-run-yet text.
        var (word, brush) = result switch
        {
            HelpRowResult.Works => (PhoneStrings.CheckWorks, Kit.Green),
            HelpRowResult.NeedsFix => (PhoneStrings.CheckNeedsFix, Kit.Red),
            HelpRowResult.NotVerified => (PhoneStrings.CheckNotVerified, Kit.Amber),
            _ => (PhoneStrings.CheckNotRunYet, Kit.Gray),
        };
        var value = Kit.Text(word, "Garvora.Text.Section");
        value.Foreground = brush;
        value.Margin = new Avalonia.Thickness(12d, 0d, 0d, 0d);
        var group = new StackPanel { Margin = new Avalonia.Thickness(0d, 6d, 0d, 0d) };
        group.Children.Add(Kit.Row(null, title, note, value));
        if (action is { } a)
            group.Children.Add(Kit.TextButton(a.Title, actionTag ?? tag + "_action", a.Run));
        // The action tag defaults to tag plus "_action", so tag "mic" gives "mic_action". The
        // group's label reads "title: word", with ". note" appended when there is a note.
        return TaskGroup.Of(group, tag, note == null ? title + ": " + word : $"{title}: {word}. {note}");
    }
    private void OpenUri(string? uri)
    {
        // A null URI does nothing, so callers can pass a lookup result straight through.
        if (uri == null) return;
        SystemSettings.Open(uri, Shell.Host.Log);
    }
}
