/*
 * Builds the PBX setup wizard pane: a list card with a progress header and one row per step, and a
 * detail card holding the form of the open step. Render is the only repaint path. It reads the
 * store's setup, load state and canon, decides which step is open, then rebuilds both cards from
 * scratch. Every click handler changes a field and calls Render again, and the hours and voicemail
 * forms get Render as their callback. Moving forward always goes through the store (AdvanceAsync,
 * SaveInboundAsync, CreateOwnerExtensionAsync), and the open step follows the server's step
 * whenever that step changes. The inbound form keeps a local draft keyed by canon revision and
 * form epoch, and the test-call card runs a ten-second timer that reloads progress until the
 * server confirms the call or two minutes pass.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Automation;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Avalonia.Threading;
using Garvora.Phone.UiModel;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>The pane's engine. The server decides what is open, what is needed and in what order.
/// Progress lives on the server too, so closing the app loses nothing.</summary>
internal sealed class PbxWizardScreenPane
{
    /// <summary>Navbutton icon glyph (private-use area).</summary>
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Source of every fact the pane shows (setup, load state, canon, element states) and the only
    /// path by which the pane writes anything.
    /// </summary>
    private readonly PmSetupStore _store;
    private readonly PmWizardHost _host;
    private readonly PmHoursForm _hours;
    private readonly PmVoicemailForm _voicemail;
    /// <summary>
    /// Created stopped; it runs only while a test call is awaited. StartWaiting starts it, and
    /// PollAsync, Reset and Stop stop it.
    /// </summary>
    private readonly DispatcherTimer _tcPoll = new() { Interval = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// The step whose card is shown. Null makes the next Render take the step PbxWizard.Resume
    /// picks from the server setup.
    /// </summary>
    private PbxWizStep? _open;
    /// <summary>
    /// The server step seen at the previous Render. A change in it is what overrides a step the
    /// user opened by hand.
    /// </summary>
    private PbxWizStep? _lastServerStep;

    /// <summary>Inbound is the only form in this pane holding an editable route. Its edits write
    /// into this draft rather than through the store. Rebuilt whenever the canon arrives with a new
    /// revision or for another tenant.</summary>
    private PbxSimpleRoute _inbound = PbxSimpleRoute.Default;
    /// <summary>
    /// Revision the draft was built from. It is null before the first build, so the first
    /// InboundCard always builds one.
    /// </summary>
    private long? _inboundRev;

    /// <summary>Which tenant the draft was built for. Loading tenant B after tenant A can land the same
    /// rev number and the same line id, so the rev alone does not tell whose draft it is.</summary>
    private int _inboundEpoch = -1;

    /// <summary>The chosen line, null until the tenant has several.</summary>
    private string? _inboundLine;

    /// <summary>
    /// Deadline of the current test-call wait, set only while waiting. _polled becomes true when a
    /// wait ends, and the card uses it to show the not-yet caption.
    /// </summary>
    private DateTime? _waitingUntil;
    private bool _polled;


    /// <summary>
    /// Both forms get advance: true, Render as the repaint callback, and a completion action that
    /// advances past their own step through GoNext.
    /// </summary>
    public PbxWizardScreenPane(PmSetupStore store, PmWizardHost host)
    {
        _store = store;
        _host = host;
        _hours = new PmHoursForm(store, advance: true, host.Why, OpenWeb, Render,
            () => GoNext(PbxWizStep.Hours));
        _voicemail = new PmVoicemailForm(store, advance: true, host.Why, Render,
            () => GoNext(PbxWizStep.Voicemail));
        // The tick starts PollAsync and discards the task, so the timer never awaits a poll.
        _tcPoll.Tick += (_, _) => _ = PollAsync();
    }

    /// <summary>The white card in the list: title, step rows, footnote.</summary>
    public StackPanel ListPart { get; } =
        new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_wizard").A11yName(SsText.T("ssWizardTitle"));

    /// <summary>The form of the open step, the top card on the detail page.</summary>
    public ContentControl CardPart { get; } = new() { Margin = new Thickness(16, 8, 16, 16) };

    /// <summary>
    /// Clears the open and server steps so the next Render resumes from the server, and ends any
    /// test-call wait. The inbound draft and chosen line are kept; InboundCard's rev, epoch and
    /// line checks decide whether they still apply.
    /// </summary>
    public void Reset()
    {
        _open = null;
        _lastServerStep = null;
        _waitingUntil = null;
        _polled = false;
        _tcPoll.Stop();
    }

    /// <summary>
    /// Halts polling only. _waitingUntil and _polled keep their values.
    /// </summary>
    public void Stop() => _tcPoll.Stop();


    /// <summary>
    /// Syncs the open step first, then either shows a load-state message with an empty detail card
    /// or rebuilds the progress header, all step rows and the open card.
    /// </summary>
    public void Render()
    {
        var setup = _store.Setup;
        if (setup is not null)
        {
            // Follow the server step when nothing is open or the server moved on.
            if (_open is null || (_lastServerStep is not null && setup.Step != _lastServerStep))
                _open = PbxWizard.Resume(setup, _store.IsOwner);
            // Recorded on every pass so the next comparison is against the latest server step.
            _lastServerStep = setup.Step;
        }

        // Rows are rebuilt every time, so each click handler captures the state of this pass.
        ListPart.Children.Clear();
        // Any other load value falls through to the full list. Setup may still be null there: the
        // header then shows only the footnote, and no row is marked current.
        switch (_store.Load)
        {
            case PbxHubLoad.Loading:
                ListPart.Children.Add(Kit.Caption(SsText.T("pmLoading")));
                CardPart.Content = null;
                return;

            case PbxHubLoad.Unavailable:
                ListPart.Children.Add(Kit.Text(SsText.T("pmErrOffline")));
                var retry = Kit.Button(SsText.T("pmRetry"), primary: true, "pm_wiz_retry",
                    () => _ = _store.ReloadAsync());
                retry.Margin = new Thickness(0, 8, 0, 0);
                ListPart.Children.Add(retry);
                CardPart.Content = null;
                return;

            case PbxHubLoad.AccessRevoked:
                ListPart.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked")).TestId("pm_wiz_revoked"));
                CardPart.Content = null;
                return;
        }

        Progress(setup);
        foreach (var step in PbxWizStep.All)
            ListPart.Children.Add(StepRow(step, setup));

        // No open step leaves the detail card empty.
        CardPart.Content = _open is { } open ? Card(open) : null;
    }


    /// <summary>
    /// Header of the list card. It counts from the server's step, not the open one.
    /// </summary>
    private void Progress(PbxWizSetup? s)
    {
        var grid = new IdStack { Margin = new Thickness(0, 0, 0, 8) }.TestId("pm_wizard_progress");
        if (s is not null)
        {
            grid.Children.Add(Kit.Text(SsText.F("ssWizardStep", ("n", s.Step.Position), ("total", PbxWizStep.Total)),
                "Garvora.Text.Section").TestId("pm_wiz_progress_step"));
            // A link back to the server's step, shown only while another step is open.
            if (_open is { } opened && opened != s.Step && s.Step != PbxWizStep.Done)
                grid.Children.Add(Kit.TextButton(SsText.F("pmWizResume", ("n", s.Step.Position)), "pm_wiz_resume",
                    () =>
                    {
                        // Uses the setup captured when this link was built and reopens the step
                        // Resume picks for it.
                        _open = PbxWizard.Resume(s, _store.IsOwner);
                        Render();
                    }));
        }
        // Shown whether or not a setup has arrived.
        grid.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmWizSavedOnServer"), 2), "Garvora.Brand.TextMuted.Brush"));
        ListPart.Children.Add(grid);
    }


    /// <summary>
    /// One clickable row per step: the server's current step is bold, disabled steps are muted, a
    /// verdict mark goes in the right column, and the blocking reason sits beneath. A click opens
    /// the step even when it is disabled; its card then shows greyed controls.
    /// </summary>
    private Control StepRow(PbxWizStep step, PbxWizSetup? setup)
    {
        var state = _store.State(step);
        var current = setup?.Step == step;

        // For example, position 3 gives "3. " followed by the localized label. The same text
        // becomes the row's accessible name.
        var text = $"{step.Position}. {SsText.T(step.LabelKey)}";
        var grid = new Grid { Margin = new Thickness(0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = Kit.Text(text, "Garvora.Text.Body");
        if (current) title.FontWeight = FontWeights.SemiBold;
        if (!state.IsEnabled) WpfCompat.SetResourceReference(title, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        grid.Children.Add(title);

        // Mark only steps the server has a verdict for.
        if (setup?.Check(step) is { } verdict)
        {
            // The dot's level and caption both come from PbxWizard's mapping of the server
            // verdict.
            var mark = PmKit.DotLine(PbxWizard.CheckLevel(verdict), SsText.T(PbxWizard.CheckKey(verdict)));
            mark.TestId($"pm_wiz_step_{step.Id}_check");
            Grid.SetColumn(mark, 1);
            grid.Children.Add(mark);
        }

        // Created with the text, then its content is replaced by the grid below. That is why the
        // accessible name is set separately from that text.
        var button = Kit.TextButton(text, $"pm_wiz_step_{step.Id}", () =>
        {
            _open = step;
            Render();
        });
        button.Content = grid;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Padding = new Thickness(8, 6);
        // Only the open step's row gets the highlighted surface.
        if (_open == step) WpfCompat.SetResourceReference(button, Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Garvora.Brand.Surface2.Brush");
        WpfCompat.SetResourceReference(button, Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.Text.Brush");
        AutomationProperties.SetName(button, text);
        // Screen readers get the reason a step is blocked.
        if (state.Why is { } why) AutomationProperties.SetHelpText(button, SsText.T(why));

        var block = new StackPanel();
        block.Children.Add(button);
        // Left off for the open step, so the reason is not repeated beside its card.
        if (_open != step && state.Why is { } blockingWhy)
            block.Children.Add(PmKit.WhyLine(blockingWhy, _host.Why, $"pm_wiz_step_{step.Id}_why"));
        return block;
    }


    /// <summary>
    /// Compares against each known step in turn. Anything unmatched, Done included, gets the done
    /// card.
    /// </summary>
    private Control Card(PbxWizStep step)
    {
        if (step == PbxWizStep.Number) return NumberCard();
        if (step == PbxWizStep.OwnerExtension) return OwnerCard();
        if (step == PbxWizStep.Team) return TeamCard();
        if (step == PbxWizStep.Inbound) return InboundCard();
        if (step == PbxWizStep.Hours) return HoursCard();
        if (step == PbxWizStep.Voicemail) return VoicemailCard();
        if (step == PbxWizStep.TestCall) return TestCallCard();
        return DoneCard();
    }

    private static StackPanel Body(string testId, string title)
    {
        var panel = new IdStack().TestId(testId);
        panel.Children.Add(PmKit.Title(title));
        return panel;
    }

    /// <summary>
    /// Wrapped body text with a bottom margin, used for each card's lead-in.
    /// </summary>
    private static TextBlock Hint(string key)
    {
        var t = Kit.Text(SsText.T(key), "Garvora.Text.Body", 6);
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>The state of saving wizard progress.</summary>
    private PbxElementState PatchState => _store.State(PbxWizStep.Done, "patch");

    /// <summary>
    /// Primary action plus an optional secondary one. The secondary appears only when both its
    /// label and its handler are given, and it shares the primary's state and gets a "_skip" test
    /// id.
    /// </summary>
    private WrapPanel Footer(string title, PbxElementState state, string testId, Action act, string? skip = null,
        Action? onSkip = null)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        row.Children.Add(PmKit.Action(title, state, testId, primary: true, act, _host.Why));
        if (skip is not null && onSkip is not null)
            row.Children.Add(PmKit.Action(skip, state, $"{testId}_skip", primary: false, onSkip, _host.Why));
        return row;
    }

    /// <summary>
    /// Asks PbxWizard.NextFor for the step that follows, given the owner flag, and advances the
    /// server there with optional refs. The task is discarded, so failures are not seen here.
    /// </summary>
    private void GoNext(PbxWizStep after, IReadOnlyDictionary<string, string>? refs = null) =>
        _ = _store.AdvanceAsync(PbxWizard.NextFor(after, _store.IsOwner), refs);

    private void OpenWeb() => _host.OpenAdmin("/telephony");


    /// <summary>
    /// Lists trunks with their lines. The checked trunk is the one named by the draft's "trunkId"
    /// ref, else the first trunk. Example: trunks A and B with trunkId=B marks B; with no ref, A is
    /// marked. With no trunks, chosen stays null and the footer offers Skip instead.
    /// </summary>
    private Control NumberCard()
    {
        var panel = Body(PhoneUiElements.Id(PhoneUiElement.PbxWizStepNumber), SsText.T("ssStepNumber"));
        var st = _store.State(PbxWizStep.Number);

        panel.Children.Add(Hint("pmWizNumberHint"));
        // The why before the choices: under them it lands below the Next button, which the user
        // has to scroll to — sitting right under the heading, the cause is the first thing read.
        if (st.Why is { } whyText) panel.Children.Add(PmKit.WhyLine(whyText, _host.Why, "pm_wiz_number_why"));

        var setup = _store.Setup;
        string? chosen = null;
        if (_store.Canon is { } canon)
        {
            chosen = canon.Trunks.FirstOrDefault(t => setup?.DraftRefs.TryGetValue("trunkId", out var x) == true && t.Id == x)?.Id
                     ?? canon.Trunks.FirstOrDefault()?.Id;
            foreach (var trunk in canon.Trunks)
            {
                // Each line shows its label if it has one, else its number. A trunk with no lines
                // gets no subtitle.
                var numbers = canon.Lines.Where(l => l.TrunkId == trunk.Id).Select(l => l.Label ?? l.Number).ToList();
                var trunkId = trunk.Id;
                var button = Kit.NavRow((trunkId == chosen ? "✓ " : "") + trunk.Name,
                    numbers.Count > 0 ? string.Join(", ", numbers) : null, $"pm_wiz_trunk_{trunkId}",
                    () =>
                    {
                        // Choosing a number saves it at the current step; Next moves on.
                        if (st.IsEnabled && setup is { } current)
                            _ = _store.AdvanceAsync(current.Step, new Dictionary<string, string> { ["trunkId"] = trunkId });
                    });
                // Greyed from the step's state. The click handler rechecks IsEnabled, so a greyed
                // row writes nothing.
                PmKit.Grey(button, st);
                panel.Children.Add(button);
            }
        }
        else panel.Children.Add(PmKit.WhyLine("pmWhyUnknown", _host.Why, "pm_wiz_number_unknown"));

        // Adding a number opens the trunk screen.
        panel.Children.Add(PmKit.Action(SsText.T("pmTrunkAddTitle"), st, "pm_wiz_trunk_add", primary: false,
            () => _host.Open(new PbxOpen(PbxTarget.NewTrunk)), _host.Why));

        // An enabled step lets Next reflect the state of saving progress. A disabled step keeps
        // its own state and reason.
        var enabled = st.IsEnabled ? PatchState : st;
        // Next sends the checked trunk as a ref, so the server records it together with the
        // advance.
        if (chosen is { } firstId)
            panel.Children.Add(Footer(SsText.T("pmNext"), enabled, "pm_wiz_number_next",
                () => GoNext(PbxWizStep.Number, new Dictionary<string, string> { ["trunkId"] = firstId })));
        else
            panel.Children.Add(Footer(SsText.T("pmWizSkip"), enabled, "pm_wiz_number_next",
                () => GoNext(PbxWizStep.Number)));
        return panel;
    }


    /// <summary>
    /// Non-owners get a note and a Next straight to Team. Owners either create the extension or,
    /// once one exists, connect this device and move on.
    /// </summary>
    private Control OwnerCard()
    {
        var panel = Body(PhoneUiElements.Id(PhoneUiElement.PbxWizStepOwnerExt), SsText.T("ssStepOwnerExt"));
        var st = _store.State(PbxWizStep.OwnerExtension, "owner");

        // Only an owner sets this step; anyone else gets a note and moves on to the team.
        if (!st.IsEnabled && st.Why == "pmWhyOwnerOnly")
        {
            panel.Children.Add(Hint("pmWizOwnerOnlyStep").TestId("pm_wiz_owner_only"));
            panel.Children.Add(PmKit.WhyLine("pmWhyOwnerOnly", _host.Why, "pm_wiz_owner_why"));
            // Uses Team's patch state because this step's own state is disabled for non-owners and
            // would block Next.
            panel.Children.Add(Footer(SsText.T("pmNext"), _store.State(PbxWizStep.Team, "patch"),
                "pm_wiz_owner_next", () => _ = _store.AdvanceAsync(PbxWizStep.Team)));
            return panel;
        }

        panel.Children.Add(Hint("pmWizOwnerExtHint"));
        if (st.Why is { } why) panel.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_owner_why"));

        // Prefers the store's owner extension. Otherwise it derives one from the canon through the
        // setup's operator id, and is null when neither yields one.
        var mine = _store.OwnerExtension ?? (_store.Canon is { } c ? PbxWizard.OperatorExtension(c, _store.Setup?.OperatorId) : null);
        // True when the server check says stored or an extension is known. Example: the check is
        // not stored but the canon yields an extension, so Create is not offered.
        var stored = PbxWizard.Stored(_store.Setup?.Check(PbxWizStep.OwnerExtension)) || mine is not null;
        if (mine is not null)
            panel.Children.Add(Kit.Text(SsText.T("ssStepOwnerExt") + ": " + mine, "Garvora.Text.Section", 8).TestId("pm_wiz_owner_ext"));

        // Once the extension exists, this device connects to it or the owner moves on.
        if (stored)
        {
            if (_host.ConnectedHere())
                panel.Children.Add(PmKit.DotLine(PbxLevel.Green, SsText.T("ssCheckApplied")).TestId("pm_wiz_connect_state"));
            else
                panel.Children.Add(PmKit.Action(SsText.T("pmWizConnectThis"), st, "pm_wiz_connect", primary: false, _host.ConnectThis, _host.Why));
            panel.Children.Add(Footer(SsText.T("pmNext"), st.IsEnabled ? PatchState : st, "pm_wiz_owner_next",
                () => _ = _store.AdvanceAsync(PbxWizStep.Team)));
        }
        else
            panel.Children.Add(Footer(SsText.T("pmNext"), st, "pm_wiz_owner_create",
                () => _ = _store.CreateOwnerExtensionAsync()));
        return panel;
    }


    /// <summary>
    /// Lists the team from the canon and offers add-staff and invite shortcuts. Next and Later both
    /// call GoNext(Team); only the label differs.
    /// </summary>
    private Control TeamCard()
    {
        var panel = Body(PhoneUiElements.Id(PhoneUiElement.PbxWizStepTeam), SsText.T("ssStepTeam"));
        var st = _store.State(PbxWizStep.Team);

        panel.Children.Add(Hint("pmWizTeamHint"));
        if (st.Why is { } why) panel.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_team_why"));

        if (_store.Canon is { } c)
            foreach (var (number, name, staff) in PbxWizard.Team(c))
            {
                // A member with staff X on extension Desk reads "X (Desk)". Without staff, only
                // the name is shown.
                panel.Children.Add(Kit.Text(staff is null ? name : staff + " (" + name + ")", "Garvora.Text.Body", 4)
                    .TestId($"pm_wiz_team_{number}"));
            }
        else
            panel.Children.Add(PmKit.WhyLine("pmWhyUnknown", _host.Why, "pm_wiz_team_unknown"));

        var buttons = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(PmKit.Action(SsText.T("pmStaffAddTitle"), st, "pm_wiz_team_add", primary: false, () => _host.Open(new PbxOpen(PbxTarget.NewStaff)), _host.Why));
        // When the step is enabled, the invite button takes its own element state instead of the
        // step's.
        buttons.Children.Add(PmKit.Action(SsText.T("pmHowInvite"), st.IsEnabled ? _store.StateOf("wizard.teamInvite") : st,
            PhoneUiElements.Id(PhoneUiElement.PbxWizStepTeamInvite), primary: false,
            () => _host.Open(new PbxOpen(PbxTarget.Staff))
            , _host.Why));
        panel.Children.Add(buttons);

        panel.Children.Add(Footer(SsText.T("pmNext"), st.IsEnabled ? PatchState : st, "pm_wiz_team_next",
            () => GoNext(PbxWizStep.Team),
            skip: SsText.T("pmWizLater"), onSkip: () => GoNext(PbxWizStep.Team)));
        return panel;
    }


    /// <summary>
    /// Shows the line picker and the simple-route form over the local draft, then saves the draft
    /// with the chosen line. When the rule is too complex, it offers the web editor and a Next that
    /// writes nothing.
    /// </summary>
    private Control InboundCard()
    {
        var panel = Body(PhoneUiElements.Id(PhoneUiElement.PbxWizStepInbound), SsText.T("ssStepInbound"));
        var st = _store.State(PbxWizStep.Inbound, "inbound");

        panel.Children.Add(Hint("pmWizInboundHint"));
        if (st.Why is { } why) panel.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_inbound_why"));

        if (_store.Canon is not { } c)
        {
            panel.Children.Add(PmKit.WhyLine("pmWhyUnknown", _host.Why, "pm_wiz_inbound_unknown"));
            panel.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_wiz_inbound_retry", () => _ = _store.ReloadAsync()));
            return panel;
        }

        // Rebuilt only when the canon's revision or the tenant changes, so a reload of the same
        // data keeps the edit in hand.
        if (_inboundRev != c.Rev || _inboundEpoch != _store.FormEpoch)
        {
            _inbound = PbxWizard.InboundDraft(c);
            _inboundRev = c.Rev;
            _inboundEpoch = _store.FormEpoch;
        }

        // Which number rings. One line: shown as text. Several: a picker whose choice is kept
        // for this pane.
        var lineId = _inboundLine is not null && c.Line(_inboundLine) is not null
            ? _inboundLine
            : PbxWizard.LineOf(c, _store.Setup?.DraftRefs);
        // Several lines get a picker, one line gets a caption, and no lines shows nothing.
        if (c.Lines.Count > 1)
        {
            panel.Children.Add(PmKit.FieldLabel(SsText.T("ssStepNumber")));
            var lines = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }
                .TestId("pm_wiz_inbound_line");
            AutomationProperties.SetName(lines, SsText.T("ssStepNumber"));
            foreach (var line in c.Lines)
                lines.Items.Add(new ComboBoxItem { Content = line.Title, Tag = line.Id });
            // Set before SelectionChanged is attached, so the initial selection does not trigger a
            // repaint.
            lines.SelectedItem = lines.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == lineId);
            lines.SelectionChanged += (_, _) =>
            {
                // A null tag or the line already in hand changes nothing and repaints nothing.
                if ((lines.SelectedItem as ComboBoxItem)?.Tag is string id && id != lineId)
                {
                    _inboundLine = id;
                    Render();
                }
            };
            PmKit.Grey(lines, st);
            panel.Children.Add(lines);
        }
        else if (c.Lines.FirstOrDefault() is { } only)
            panel.Children.Add(Kit.Colored(Kit.Caption(only.Title, 4), "Garvora.Brand.TextMuted.Brush"));

        // In this case Next advances without sending the draft.
        if (PbxWizard.InboundComplex(c))
        {
            // A rule too complex for this form is edited on the web.
            panel.Children.Add(PmKit.WhyLine("pmWhyComplexRule", _host.Why, "pm_wiz_inbound_complex"));
            panel.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_wiz_inbound_web", OpenWeb));
            // The routing stays as it is: Next writes nothing here.
            panel.Children.Add(Footer(SsText.T("pmNext"), st.IsEnabled ? PatchState : st, "pm_wiz_inbound_next",
                () => GoNext(PbxWizStep.Inbound)));
            return panel;
        }

        InboundForm(panel, c, st);

        // Shown and enforced only on an enabled step. On a disabled one, the step's own reason
        // takes over.
        var problem = _inbound.Problem(true);
        if (st.IsEnabled && problem is { } p)
            panel.Children.Add(PmKit.Error(SsText.T(p), "pm_wiz_inbound_problem"));
        // A problem turns the save action off, with the problem key as its reason.
        var save = st.IsEnabled && problem is { } q ? PbxElementState.Off(q) : st;
        // The line fixed for this pass. The save sends it along with the draft.
        var chosenLine = lineId;
        panel.Children.Add(Footer(SsText.T("pmNext"), save, "pm_wiz_inbound_save",
            () => _ = _store.SaveInboundAsync(_inbound, chosenLine, SsText.T("ssStepInbound"))));
        return panel;
    }

    /// <summary>
    /// Builds controls from the draft only. Each change goes through SetInbound, which repaints, so
    /// the controls always match the draft.
    /// </summary>
    private void InboundForm(StackPanel p, PbxRouteCanon c, PbxElementState st)
    {
        // Who takes it: staff, a group, everyone or voicemail.
        p.Children.Add(Kit.Label(SsText.T("pmRtWho"), 8));
        // Any target that is not staff, group or all is shown as voicemail.
        var kind = _inbound.Who is PbxRouteWho.Staff ? "staff" : _inbound.Who is PbxRouteWho.Group ? "group" : _inbound.Who is PbxRouteWho.All ? "all" : "voicemail";
        var who = Kit.Segmented<string>(new[] { "staff", "group", "all", "voicemail" }, kind,
                k => k switch { "staff" => SsText.T("pmRtWhoStaff"), "group" => SsText.T("pmRtWhoGroup"), "all" => SsText.T("pmRtWhoAll"), _ => SsText.T("pmRtWhoVoicemail") },
                k =>
                {
                    // Switching kind picks the canon's first staff or group choice. With none, the
                    // target becomes "", which the extension box shows as "—".
                    if (k != kind)
                        SetInbound(_inbound with { Who = k switch
                        {
                            "staff" => new PbxRouteWho.Staff(PbxRoutes.StaffChoices(c).FirstOrDefault().Item1 ?? ""),
                            "group" => new PbxRouteWho.Group(PbxRoutes.GroupChoices(c).FirstOrDefault().Item1 ?? ""),
                            "all" => new PbxRouteWho.All(),
                            _ => new PbxRouteWho.Voicemail(),
                        } });
                }, "pm_wiz_inbound_who", k => $"pm_wiz_inbound_who_{k}").TestId("pm_wiz_inbound_who");
        foreach (var b in who.Children.OfType<Control>()) PmKit.Grey(b, st);
        p.Children.Add(who);

        var choices = _inbound.Who switch { PbxRouteWho.Staff => PbxRoutes.StaffChoices(c), PbxRouteWho.Group => PbxRoutes.GroupChoices(c), _ => null };
        string? selected = _inbound.Who switch { PbxRouteWho.Staff s => s.Ext, PbxRouteWho.Group g => g.Ext, _ => null };
        // The extension box exists only for staff or group targets; only those carry an extension.
        if (choices is not null && selected is not null)
        {
            // A current target missing from the choices still gets its own item, so the box shows it.
            var cb = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }
                .TestId("pm_wiz_inbound_ext");
            AutomationProperties.SetName(cb, SsText.T("pmRtWhoPerson"));
            // A target missing from the choices is added first, so the box still shows it instead
            // of being blank.
            if (choices.All(x => x.Item1 != selected))
                cb.Items.Add(new ComboBoxItem { Content = selected.Length == 0 ? "—" : PbxRoutes.ExtensionLabel(selected, c, PmKit.T), Tag = selected });
            foreach (var (ext, name) in choices)
                cb.Items.Add(new ComboBoxItem { Content = name, Tag = ext });
            cb.SelectedItem = cb.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == selected);
            cb.SelectionChanged += (_, _) =>
            {
                if ((cb.SelectedItem as ComboBoxItem)?.Tag is string e && e != selected)
                    SetInbound(_inbound with { Who = _inbound.Who is PbxRouteWho.Group ? new PbxRouteWho.Group(e) : new PbxRouteWho.Staff(e) });
            };
            PmKit.Grey(cb, st);
            p.Children.Add(cb);
        }

        // Voicemail takes the call at once, so there is no ring time or fallback to set.
        if (_inbound.Who is PbxRouteWho.Voicemail) return;

        // How long it rings, then what happens.
        p.Children.Add(Kit.Label(SsText.T("pmRtWait"), 12));
        // A combobox rather than a segmented row, which would not fit the card.
        var wait = new ComboBox { MinHeight = 32, MinWidth = 160, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left }
            .TestId("pm_wiz_inbound_wait");
        AutomationProperties.SetName(wait, SsText.T("pmRtWait"));
        // Offers 5 to 120 seconds in steps of 5, which is 24 items.
        for (var s = 5; s <= 120; s += 5)
            wait.Items.Add(new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", s)), Tag = s });
        // A value off that grid, such as 12 or 180, is inserted at the top, so the First below
        // always finds a match.
        if (!wait.Items.OfType<ComboBoxItem>().Any(i => (int?)i.Tag == _inbound.WaitSec))
            wait.Items.Insert(0, new ComboBoxItem { Content = SsText.F("pmRtWaitSec", ("sec", _inbound.WaitSec)), Tag = _inbound.WaitSec });
        wait.SelectedItem = wait.Items.OfType<ComboBoxItem>().First(i => (int?)i.Tag == _inbound.WaitSec);
        wait.SelectionChanged += (_, _) =>
        {
            if ((wait.SelectedItem as ComboBoxItem)?.Tag is int sec && sec != _inbound.WaitSec) SetInbound(_inbound with { WaitSec = sec });
        };
        PmKit.Grey(wait, st);
        p.Children.Add(wait);
        // Fallback after the ring time runs out: voicemail or hang up.
        var then = Kit.Segmented<PbxRouteThen>([PbxRouteThen.Voicemail, PbxRouteThen.Hangup], _inbound.Then,
                t => SsText.T(t == PbxRouteThen.Voicemail ? "pmRtWhoVoicemail" : "pmRtThenHangup"),
                t =>
                {
                    if (t != _inbound.Then) SetInbound(_inbound with { Then = t });
                },
                "pm_wiz_inbound_then", t => t == PbxRouteThen.Voicemail ? "pm_wiz_inbound_then_voicemail" : "pm_wiz_inbound_then_hangup")
            .TestId("pm_wiz_inbound_then");
        foreach (var b in then.Children.OfType<Control>()) PmKit.Grey(b, st);
        p.Children.Add(then);
    }

    /// <summary>Keeps an edit in the draft and repaints.</summary>
    private void SetInbound(PbxSimpleRoute d)
    {
        // Nothing reaches the store until the inbound Next calls SaveInboundAsync. A canon with a
        // new rev or epoch discards this draft.
        _inbound = d;
        Render();
    }


    /// <summary>
    /// A fresh form is built on every Render and tagged with the step's test id.
    /// </summary>
    private Control HoursCard() => _hours.Build().TestId(PhoneUiElements.Id(PhoneUiElement.PbxWizStepHours));


    private Control VoicemailCard() => _voicemail.Build().TestId(PhoneUiElements.Id(PhoneUiElement.PbxWizStepVoicemail));


    /// <summary>
    /// Shows the numbers to dial and the wait status: confirmed, then waiting, then not-yet, then
    /// nothing. While unconfirmed, it offers a call-again button that starts a two-minute wait.
    /// </summary>
    private Control TestCallCard()
    {
        var panel = Body(PhoneUiElements.Id(PhoneUiElement.PbxWizStepTestCall), SsText.T("ssStepTestCall"));
        var st = _store.State(PbxWizStep.TestCall);
        // The server's own verdict on the step, not this poll's local success flag.
        var gotIt = _store.Setup?.Check(PbxWizStep.TestCall) == PbxWizCheck.Confirmed;

        panel.Children.Add(Hint("pmTcHint"));
        if (st.Why is { } why) panel.Children.Add(PmKit.WhyLine(why, _host.Why, "pm_wiz_tc_why"));

        // The numbers to call from another phone.
        foreach (var number in _store.Steps?.TestNumbers ?? [])
            panel.Children.Add(Kit.Text(SsText.F("pmTcNumber", ("number", number.Number)), "Garvora.Text.Section", 6)
                .TestId($"pm_wiz_tc_number_{number.LineId}"));

        if (gotIt)
            panel.Children.Add(PmKit.DotLine(PbxLevel.Green, SsText.T("pmTcOk")).TestId("pm_wiz_tc_ok"));
        else if (_waitingUntil is not null)
            panel.Children.Add(Kit.Caption(SsText.T("pmTcWaiting"), 6).TestId("pm_wiz_tc_waiting"));
        else if (_polled)
            panel.Children.Add(Kit.Caption(SsText.T("pmTcNotYet"), 6).TestId("pm_wiz_tc_not_yet"));
        panel.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmTcNotCounted"), 6), "Garvora.Brand.TextMuted.Brush"));

        // Calling again waits for the server to see the call; it is off with no number to call
        // or while already waiting.
        if (!gotIt)
        {
            // Off with a reason when the step is enabled and either known steps list no numbers or
            // a wait is running. No numbers wins as the reason. A null Steps does not count as
            // zero.
            var state = st.IsEnabled && (_store.Steps is { TestNumbers.Count: 0 }
                                         || _waitingUntil is not null)
                ? PbxElementState.Off(_store.Steps is { TestNumbers.Count: 0 } ? "pmRchNoNumbers" : "pmWhyBusy") : st;
            panel.Children.Add(PmKit.Action(SsText.T("pmTcAgain"), state, "pm_wiz_tc_again", false, StartWaiting, _host.Why));
        }

        // Next uses the patch state even when the step itself is disabled.
        panel.Children.Add(Footer(SsText.T("pmNext"), PatchState, "pm_wiz_tc_next",
            () => GoNext(PbxWizStep.TestCall)));
        return panel;
    }

    /// <summary>
    /// Clears _polled to hide the not-yet caption and sets a two-minute deadline. The repaint then
    /// shows waiting and turns call-again off.
    /// </summary>
    private void StartWaiting()
    {
        _polled = false;
        _waitingUntil = DateTime.UtcNow.AddMinutes(2);
        _tcPoll.Start();
        Render();
    }

    /// <summary>
    /// Runs on each tick. It reloads progress only while the host is visible, but the deadline
    /// keeps running while hidden. Example: a wait started at t with no confirmation stops on the
    /// first tick at or after t+120 s, about the twelfth, and sets _polled.
    /// </summary>
    private async Task PollAsync()
    {
        // No deadline means no wait is running, so the timer stops itself.
        if (_waitingUntil is not { } until)
        {
            _tcPoll.Stop();
            return;
        }
        if (_host.Visible())
            await _store.ReloadProgressAsync();
        // Checked after the reload, so a confirmation that arrives on the last tick still counts.
        if (_store.Setup?.Check(PbxWizStep.TestCall) == PbxWizCheck.Confirmed || DateTime.UtcNow >= until)
        {
            _tcPoll.Stop();
            _waitingUntil = null;
            _polled = true;
            Render();
        }
    }


    /// <summary>
    /// Once the server is at Done, it offers a way back to the hub. Before that, it lists the
    /// server's verdict for each checked step and a Done action that advances the server to Done.
    /// </summary>
    private Control DoneCard()
    {
        var panel = Body("pm_wiz_step_done_card", SsText.T("ssStepDone"));

        if (_store.Setup?.Step == PbxWizStep.Done)
        {
            panel.Children.Add(Hint("pmWizDoneHint"));
            var close = Kit.Button(SsText.T("pmWizOpenHub"), primary: true, "pm_wiz_open_hub", _host.Close);
            close.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(close);
            return panel;
        }

        // Before finishing: the server's verdict on each checked step.
        foreach (var step in PbxWizStep.All.Where(x => x.Check is not null))
            if (_store.Setup?.Check(step) is { } check)
                panel.Children.Add(PmKit.DotLine(PbxWizard.CheckLevel(check), SsText.T(step.LabelKey) + " — " + SsText.T(PbxWizard.CheckKey(check))));
        panel.Children.Add(PmKit.Action(SsText.T("pmDone"), PatchState, PhoneUiElements.Id(PhoneUiElement.PbxWizStepDone),
            primary: true, () => _ = _store.AdvanceAsync(PbxWizStep.Done), _host.Why));
        return panel;
    }
}
