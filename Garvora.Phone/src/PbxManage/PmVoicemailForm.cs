/*
 * Builds the voicemail step of the PBX setup form as an Avalonia panel that edits a local draft
 * seeded from the setup store's voicemail view. Build first refreshes the draft through Fill. It
 * then derives one element state from the store's permission and the wizard blocker, and greys the
 * editable controls with that state. Each choice handler replaces the draft with an updated record
 * copy and signals the host through the changed callback. The save action hands the draft to the
 * store. Fill reseeds only when the store's config revision or form epoch moves, so edits survive
 * rebuilds in between.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

internal sealed class PmVoicemailForm
{
    private readonly PmSetupStore _store;
    /// <summary>
    /// Selects the Next or Save label and is passed to SaveVoicemailAsync.
    /// </summary>
    private readonly bool _advance;
    private readonly Action<string> _why;
    private readonly Action _changed;
    private readonly Action? _skip;
    private PbxWizVmDraft? _draft;
    private long? _filledRev;
    private bool _filled;
    private int _epoch;

    public PmVoicemailForm(PmSetupStore store, bool advance, Action<string> why, Action changed,
        Action? skip = null)
    {
        _store = store;
        _advance = advance;
        _why = why;
        _changed = changed;
        _skip = skip;
        // A default draft lets Build render before the store has any steps, since Fill returns
        // early in that case.
        _draft = PbxWizVmDraft.Default;
        // _filled already forces the first reseed; -1 only marks that no epoch has been recorded.
        _epoch = -1;
    }

    public StackPanel Build()
    {
        Fill();
        var stack = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        PbxWizVmView? view = _store.Steps?.Voicemail;
        PbxElementState el = _store.State(PbxWizStep.Voicemail, "voicemail");
        string? block = PbxWizard.VoicemailBlocker(view);
        // Enabled only when the element is enabled and nothing blocks it. An enabled but blocked
        // element is disabled with the blocker key as its reason. A disabled element keeps its own
        // reason, or pmWhyReadOnly when it has none.
        PbxElementState state = el.IsEnabled && block == null
            ? PbxElementState.Enabled
            : el.IsEnabled
                ? PbxElementState.Off(block!)
                : PbxElementState.Off(el.Why ?? "pmWhyReadOnly");

        stack.Children.Add(PmKit.Title(SsText.T("ssStepVoicemail")));
        string? heading = el.Why;
        if (heading != null)
        {
            stack.Children.Add(PmKit.WhyLine(heading, _why, "pm_wiz_vm_why"));
        }

        // Blocker keys starting with pmWhy get an explanation line; any other key is shown as
        // muted caption text.
        if (el.IsEnabled && block is not null)
        {
            string key = block;
            stack.Children.Add(
                key.StartsWith("pmWhy", StringComparison.Ordinal)
                    ? PmKit.WhyLine(key, _why, "pm_wiz_vm_problem")
                    : Kit.Colored(Kit.Caption(SsText.T(key)), "Garvora.Brand.TextMuted.Brush")
                        .TestId("pm_wiz_vm_problem"));
        }

        if (view?.GroupName is { } group)
        {
            stack.Children.Add(Kit.Caption(group).TestId("pm_wiz_vm_group"));
        }

        stack.Children.Add(Kit.Label(SsText.T("pmVmNoAnswer")));
        // On group overflow the selector is replaced by a web-only notice, yet the draft's
        // Overflow value still decides whether the fields below appear.
        if (view?.GroupOverflow == true)
        {
            stack.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _why, "pm_wiz_vm_group_overflow"));
        }
        else
        {
            WrapPanel seg = Kit.Segmented(
                PbxWizard.OffChoices(offAllowed: true),
                _draft!.Overflow,
                o => SsText.T(PbxWizard.OffKey(o)),
                o =>
                {
                    // Reselecting the current value returns early, so _changed fires only on a
                    // real change.
                    if (o == _draft.Overflow)
                    {
                        return;
                    }

                    _draft = _draft with { Overflow = o };
                    _changed();
                },
                "pm_wiz_vm_overflow",
                o => "pm_wiz_vm_overflow_" + PbxWizard.Wire(o)).TestId("pm_wiz_vm_overflow");
            GreyAll(seg, state);
            stack.Children.Add(seg);
        }

        // The length and greeting controls exist only while overflow is On.
        if (_draft!.Overflow == PbxWizOff.On)
        {
            stack.Children.Add(PmKit.FieldLabel(SsText.T("pmVmMaxLen")));
            var len = new ComboBox
            {
                MinHeight = 32,
                MinWidth = 120,
                Margin = new Avalonia.Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            }.TestId("pm_wiz_vm_maxsec");
            Avalonia.Automation.AutomationProperties.SetName(len, SsText.T("pmVmMaxLen"));
            // Without a view or its choices, 30, 60 and 120 are offered. If the draft's MaxSec is
            // not among them, FirstOrDefault leaves nothing selected.
            foreach (int m in view?.MaxSecChoices ?? [30, 60, 120])
            {
                len.Items.Add(new ComboBoxItem
                {
                    Content = SsText.F("pmRtWaitSec", ("sec", (object)m)),
                    Tag = m,
                });
            }

            len.SelectedItem = len.Items.OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.Tag is int m && m == _draft.MaxSec);
            // The handler is attached after the initial selection is set, so that assignment
            // raises no change. The guard below also ignores reselecting the same value.
            len.SelectionChanged += (_, _) =>
            {
                if ((len.SelectedItem as ComboBoxItem)?.Tag is int m && m != _draft.MaxSec)
                {
                    _draft = _draft with { MaxSec = m };
                    _changed();
                }
            };
            PmKit.Grey(len, state);
            stack.Children.Add(len);

            stack.Children.Add(Kit.Label(SsText.T("pmVmGreeting")));
            WrapPanel greetingChoice = Kit.Segmented(
                view != null ? PbxWizard.GreetingChoices(view) : [PbxWizGreeting.Default],
                _draft.Greeting,
                x => SsText.T(PbxWizard.GreetingKey(x)),
                x =>
                {
                    if (x == _draft.Greeting)
                    {
                        return;
                    }

                    _draft = _draft with { Greeting = x };
                    _changed();
                },
                "pm_wiz_vm_greeting",
                x => "pm_wiz_vm_greeting_" + PbxWizard.Wire(x)).TestId("pm_wiz_vm_greeting");
            GreyAll(greetingChoice, state);
            stack.Children.Add(greetingChoice);
            if (_draft.Greeting == PbxWizGreeting.Default)
            {
                stack.Children.Add(Kit.Colored(Kit.Caption(SsText.T("pmVmGreetSample"), 2),
                    "Garvora.Brand.TextMuted.Brush"));
            }

            // The upload notice appears unless the view reports "recorded", and this includes a
            // null view.
            if (view?.Greeting != "recorded")
            {
                var up = new IdStack { Margin = new Avalonia.Thickness(0, 6, 0, 0) }
                    .TestId("pm_wiz_vm_upload");
                up.Children.Add(Kit.Colored(Kit.Text(SsText.T("pmVmGreetUpload")), "Garvora.Brand.TextMuted.Brush"));
                up.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _why, "pm_wiz_vm_upload_why"));
                stack.Children.Add(up);
            }
        }

        var row = new WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        // The lambda reads the _draft field when clicked, so it saves the latest edits rather than
        // the draft from build time.
        row.Children.Add(PmKit.Action(SsText.T(_advance ? "pmNext" : "pmSave"), state,
            "pm_wiz_vm_save", true, () => _store.SaveVoicemailAsync(_draft, _advance), _why));
        if (_skip != null)
        {
            // Skipping uses the Done step's patch permission while this element is enabled.
            // Otherwise it reuses the disabled element state and its reason.
            row.Children.Add(PmKit.Action(SsText.T("pmWizSkip"),
                el.IsEnabled ? _store.State(PbxWizStep.Done, "patch") : el,
                "pm_wiz_vm_skip", false, _skip, _why));
        }

        stack.Children.Add(row);
        return stack;
    }

    private void Fill()
    {
        PbxWizSteps? steps = _store.Steps;
        if (steps == null)
        {
            return;
        }

        // Skip reseeding when the draft already comes from this config revision and form epoch.
        if (_filled && _filledRev == steps.ConfigRevision && _epoch == _store.FormEpoch)
        {
            return;
        }

        _draft = PbxWizard.VoicemailDraft(steps.Voicemail);
        _filledRev = steps.ConfigRevision;
        _epoch = _store.FormEpoch;
        _filled = true;
    }

    /// <summary>
    /// Greys each child separately, because segmented choices are individual controls inside the
    /// panel. An enabled state leaves them untouched.
    /// </summary>
    private static void GreyAll(Panel p, PbxElementState state)
    {
        if (state.IsEnabled)
        {
            return;
        }

        foreach (Control c in p.Children.OfType<Control>())
        {
            PmKit.Grey(c, state);
        }
    }
}
