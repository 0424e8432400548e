/*
 * Shows and edits a recording policy and the settings of a record button, together with a block
 * about the recording law that applies. Render merges the view's data into local drafts and calls
 * Build, which clears Root and recreates every control. Turning recording or the button from off
 * to on is blocked until the user acknowledges the law notice; that acknowledgement is held only
 * in this pane. The retention-days text is read from its text box only at save time, parsed there,
 * and written into the policy body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using WpfTextBox = Garvora.Phone.Compat.WpfTextBox;
namespace Garvora.Phone.Ui.PbxManage;

internal sealed class RuleRecordingScreenPane
{
    public const string HeaderBack = "\uF15C";
    private readonly PmRuleActions _actions;
    private PbxRecordingPolicy _original;
    private PbxRecordingPolicy _draft;
    private PbxRecordButton _btnOriginal;
    private PbxRecordButton _btnDraft;
    /// <summary>
    /// Law acknowledgement for this pane instance; set by the acknowledge button and never cleared
    /// here.
    /// </summary>
    private bool _ack;
    private PmRuleView _view;
    /// <summary>
    /// Text box created by the latest Build; Save reads the typed retention days from it.
    /// </summary>
    private WpfTextBox _days;

    public RuleRecordingScreenPane(PmRuleActions actions)
    {
        _actions = actions;
        Root = new() { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }
    public bool LawAcknowledged => _ack;

    public void Render(PmRuleView v)
    {
        _view = v;
        var recording = v.Data.Recording;
        // Unlike the button check below, this uses != instead of a reference check. The draft is
        // replaced on first load, or when a differing policy arrives without KeepDraft.
        if (recording != null && (_draft == null || !v.KeepDraft && recording != _original))
            _draft = recording;
        _original = recording;

        // The button draft follows the same rules, taken from the settings inside the
        // record-button info.
        var button = v.Data.RecordButton?.Settings;
        if (button != null && (_btnDraft == null || !v.KeepDraft && !ReferenceEquals(button, _btnOriginal)))
            _btnDraft = button;
        _btnOriginal = button;

        Build();
    }

    private void Build()
    {
        var view = _view;
        Root.Children.Clear();
        var edit = PbxRulesModel.Edit(PbxRuleCard.Recording, view.Ctx, view.Overview, view.Data, view.Busy);
        PmRuleKit.Head(Root, "pmRuleRecordingTitle", edit, _actions.Why, "pm_rule_recording");

        var law = new IdStack { Margin = new Thickness(0, 8, 0, 4) }.TestId("pm_rule_recording_law");
        var info = view.Data.RecordButton;
        if (info != null)
        {
            // A missing country is shown as a dash.
            law.Children.Add(Kit.Text(PmKit.T("pmRecLawTitle", [("country", (object)(info.Country ?? "—"))]), "Garvora.Text.Section", 0));
            // Unrecognised verdicts fall back to the "allowed" text.
            var verdictKey = info.Verdict switch
            {
                "forbidden" => "pmRecLawForbidden",
                "consent" => "pmRecLawConsent",
                "notice" => "pmRecLawNotice",
                _ => "pmRecLawAllowed",
            };
            var verdict = Kit.Text(SsText.T(verdictKey), "Garvora.Text.Body", 0);
            verdict.TextWrapping = TextWrapping.Wrap;
            law.Children.Add(verdict.TestId("pm_rule_recording_law_text"));
            // The notice and the acknowledge button appear only when recording is not forbidden;
            // the notice falls back to an unknown-law text.
            if (!info.Forbidden)
            {
                var notice = Kit.Text(info.LawKnown ? NoticeText(info) : SsText.T("recordLawUnknown"), "Garvora.Text.Body", 0);
                notice.TextWrapping = TextWrapping.Wrap;
                law.Children.Add(notice.TestId("pm_rule_recording_law_notice"));
            }
            var asOf = info.LawAsOf;
            if (!string.IsNullOrEmpty(asOf))
                law.Children.Add(Kit.Caption(PmKit.T("recordLawAsOf", [("date", (object)asOf)]), 2).TestId("pm_rule_recording_law_asof"));
            // Acknowledging rebuilds the pane so the gated switches become usable.
            if (!info.Forbidden && !_ack)
            {
                law.Children.Add(Kit.Button(SsText.T("pmRecLawAck"), false, "pm_rule_recording_law_ack", () =>
                {
                    _ack = true;
                    Build();
                }));
            }
        }
        else
        {
            law.Children.Add(PmKit.WhyLine(view.Data.RecordButtonFailed ? "pmWhyUnknown" : "pmLoading", _actions.Why, "pm_rule_recording_law_unknown"));
        }
        Root.Children.Add(law);

        var rules = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmRuleRecording));
        var draft = _draft;
        // Without a policy draft the rest of the card, including the save bar, is not built.
        if (draft == null)
        {
            rules.Children.Add(Kit.Text(SsText.T(view.Data.CanonFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body", 8)
                .TestId("pm_rule_recording_loading"));
            Root.Children.Add(rules);
            return;
        }

        // Gate for switching on: it is off with "pmWhyUnknown" when there is no law info, off with
        // "pmRecLawFirst" before acknowledgement, and otherwise equal to the edit state.
        var lawGate = !_ack || info == null ? PbxElementState.Off(info == null ? "pmWhyUnknown" : "pmRecLawFirst") : edit;
        // The law gate applies only when turning on from off. If the draft or the original is
        // enabled, or editing is already off, the plain edit state is used. For example, original
        // off, draft off, editing allowed and no acknowledgement gives off with "pmRecLawFirst".
        var enableState = draft.Enabled || (_original?.Enabled ?? false) || !edit.IsEnabled ? edit : lawGate;
        rules.Children.Add(PmRuleKit.Switch(SsText.T("pmRecEnabled"), null, draft.Enabled, enableState, "pm_rule_rec_enabled",
            on => Set(draft with { Enabled = on })));
        // A reason line is added only when the law gate, not general editing, is what blocks the
        // switch.
        if (edit.IsEnabled && !enableState.IsEnabled)
        {
            var why = enableState.Why;
            if (why != null)
                rules.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_rule_rec_enabled_why"));
        }

        // Scope is "all", "inbound" or "operator", and unknown values are labelled as "all".
        rules.Children.Add(PmRuleKit.Choice(SsText.T("pmRecWhat"), ["all", "inbound", "operator"], draft.Scope,
            x => x switch
            {
                "inbound" => "pmRecInbound",
                "operator" => "pmRecOperator",
                _ => "pmRecAll",
            },
            edit, "pm_rule_rec_scope", x => Set(draft with { Scope = x }), null, null));

        // During a kept-draft render the typed text survives the rebuild; otherwise it is reset
        // from the draft, formatted in the invariant culture.
        var daysText = _days != null && view.KeepDraft ? _days.Text : draft.RetentionDays.ToString(CultureInfo.InvariantCulture);
        var (field, daysBox) = PmRuleKit.Field(SsText.T("pmRecKeep"), SsText.T("pmRecForever"), daysText, edit, "pm_rule_rec_days", 4);
        _days = daysBox;
        rules.Children.Add(field);

        rules.Children.Add(PmRuleKit.Group("pmRecButton"));
        var button = _btnDraft;
        if (button != null)
        {
            // The button switch uses the same rule as the recording switch: turning it off is
            // never blocked by the law gate.
            var buttonState = button.Enabled || (_btnOriginal?.Enabled ?? false) || !edit.IsEnabled ? edit : lawGate;
            rules.Children.Add(PmRuleKit.Switch(SsText.T("pmRecButton"), null, button.Enabled, buttonState, "pm_rule_rec_button",
                on => SetButton(_btnDraft with { Enabled = on })));
            rules.Children.Add(PmRuleKit.Choice(SsText.T("pmRecButtonWho"), ["all", "list"], button.Access,
                x => x == "list" ? "pmPrSelectedPeople" : "pmTrWhoAll",
                edit, "pm_rule_rec_who", x => SetButton(_btnDraft with { Access = x }), null, null));
            if (button.Access == "list")
            {
                // The operators here come from the view data, not from the recording policy.
                rules.Children.Add(PmRuleKit.Operators(view.Data.Operators ?? Array.Empty<PbxRuleOperator>(), button.OperatorIds, edit, "pm_rule_rec_who",
                    ids => _btnDraft = _btnDraft with { OperatorIds = ids }));
            }
        }
        else
        {
            rules.Children.Add(PmKit.WhyLine(view.Data.RecordButtonFailed ? "pmWhyUnknown" : "pmLoading", _actions.Why, "pm_rule_rec_button_unknown"));
        }

        Root.Children.Add(rules);
        Root.Children.Add(PmRuleKit.SaveBar(edit, view.Busy, view.Error, "pm_rule_recording", Save, _actions.Why));
    }

    /// <summary>
    /// A beep length of zero or less is shown as 15 seconds; for example, BeepSec 0 gives 15 and
    /// BeepSec 10 gives 10. Unknown notice kinds use the voice text.
    /// </summary>
    private static string NoticeText(PbxRecordButtonInfo info) => info.EffectiveNotice switch
    {
        "screen" => SsText.T("recordNoticeScreen"),
        "beep" => PmKit.T("recordNoticeBeep", [("sec", (object)(info.BeepSec <= 0 ? 15 : info.BeepSec))]),
        "consent" => SsText.T("recordNoticeConsent"),
        _ => SsText.T("recordNoticeVoice"),
    };

    private void Set(PbxRecordingPolicy draft)
    {
        _draft = draft;
        Build();
    }

    private void SetButton(PbxRecordButton button)
    {
        _btnDraft = button;
        Build();
    }

    private void Save()
    {
        var bodies = new List<(string, JsonObject)>();
        if (_original is { } original && _draft is { } draft)
        {
            // If the days text does not parse, a local error is reported and nothing is saved,
            // including the button settings.
            if (!PbxRulesModel.TryDays(_days?.Text, out var days))
            {
                _actions.LocalError("pmErrInvalidField");
                return;
            }
            // The parsed days go into a copy of the draft, so _draft keeps its earlier value.
            var body = PbxRulesModel.RecordingBody(original, draft with { RetentionDays = days });
            if (body != null)
                bodies.Add((PbxRulesApi.Endpoint(PbxRuleCard.Recording, false, false), body));
        }
        // The button body goes to its own endpoint and is added only if the model returns one.
        if (_btnOriginal is { } btnOriginal && _btnDraft is { } btnDraft)
        {
            var body = PbxRulesModel.RecordButtonBody(btnOriginal, btnDraft);
            if (body != null)
                bodies.Add((PbxRulesApi.Endpoint(PbxRuleCard.Recording, true, false), body));
        }
        _actions.Save(PbxRuleCard.Recording, bodies);
    }
}
