/*
 * Shows and edits a presence policy with three per-button access settings (on-site,
 * do-not-disturb, auto-answer), plus a watchdog switch. Render stores the caller's view, merges
 * its data into local drafts and calls Build, which clears Root and recreates every control from
 * the drafts. Access changes replace the draft and rebuild, while operator-list changes only
 * update the draft. Save diffs the drafts against the last loaded data and passes the request
 * bodies to the shared rule actions.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui.PbxManage;

internal sealed class RulePresenceScreenPane
{
    public const string HeaderBack = "\uF15C";
    /// <summary>
    /// Callbacks supplied by the owner; used for explanations of disabled states and for saving.
    /// </summary>
    private readonly PmRuleActions _actions;
    /// <summary>
    /// Last policy instance received from the view; Save diffs against it and Render compares
    /// against it.
    /// </summary>
    private PbxPresencePolicy _original;
    private PbxPresencePolicy _draft;
    private PbxAaWatch _watchOriginal;
    /// <summary>
    /// Local value of the watchdog switch, seeded from the loaded watch settings and changed by the
    /// switch.
    /// </summary>
    private bool _watch;
    private PmRuleView _view;

    public RulePresenceScreenPane(PmRuleActions actions)
    {
        _actions = actions;
        Root = new() { Margin = new Thickness(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }

    /// <summary>
    /// Render must run before any Build, since Build reads _view unconditionally.
    /// </summary>
    public void Render(PmRuleView v)
    {
        _view = v;
        var presence = v.Data.Presence;
        // The draft is replaced on first load, or when a different policy instance arrives and the
        // view does not ask to keep edits. For example, a reload with KeepDraft set leaves pending
        // edits in place.
        if (presence != null && (_draft == null || !v.KeepDraft && !ReferenceEquals(presence, _original)))
            _draft = presence;
        _original = presence;

        var watch = v.Data.AaWatch;
        // The switch value is reset only for a new watch instance, and only when edits are not
        // kept or nothing was loaded before.
        if (watch != null && (!v.KeepDraft || _watchOriginal == null) && !ReferenceEquals(watch, _watchOriginal))
            _watch = watch.Enabled;
        _watchOriginal = watch;

        Build();
    }

    private void Build()
    {
        var view = _view;
        Root.Children.Clear();
        // One edit state gates every control on the card, including the save bar.
        var edit = PbxRulesModel.Edit(PbxRuleCard.Presence, view.Ctx, view.Overview, view.Data, view.Busy);
        PmRuleKit.Head(Root, "pmRulePresenceTitle", edit, _actions.Why, "pm_rule_presence");

        var box = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmRulePresence));
        var draft = _draft;
        if (draft != null)
        {
            // Each button row writes through _draft rather than the captured draft, so it always
            // builds on the latest edits.
            Button(box, "pmPrHere", "onsite", draft.OnSite, edit,
                b => Set(_draft with { OnSite = _draft.OnSite with { Access = b.Access } }),
                ids => _draft = _draft with { OnSite = _draft.OnSite with { OperatorIds = ids } });
            Button(box, "pmPrDnd", "dnd", draft.Dnd, edit,
                b => Set(_draft with { Dnd = _draft.Dnd with { Access = b.Access } }),
                ids => _draft = _draft with { Dnd = _draft.Dnd with { OperatorIds = ids } });
            Button(box, "pmPrAutoAnswer", "autoanswer", draft.AutoAnswer, edit,
                b => Set(_draft with { AutoAnswer = _draft.AutoAnswer with { Access = b.Access } }),
                ids => _draft = _draft with { AutoAnswer = _draft.AutoAnswer with { OperatorIds = ids } });
        }
        else
        {
            // With no policy yet, shows a loading text, or the unknown-reason text once loading
            // has failed.
            box.Children.Add(Kit.Text(SsText.T(view.Data.PresenceFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body", 8)
                .TestId("pm_rule_presence_loading"));
        }

        var watchState = PbxRulesModel.Watchdog(edit, view.Data.AaWatch);
        box.Children.Add(PmRuleKit.Group("pmPrWatchdog"));
        var aaWatch = view.Data.AaWatch;
        // The hint needs the watch window, so it is left out until the watch settings are loaded.
        string hint = aaWatch != null ? PmKit.T("pmPrWatchdogHintSec", [("sec", (object)aaWatch.WindowSec)]) : null;
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmPrWatchdog"), hint, _watch, watchState, "pm_rule_pr_watchdog", on => _watch = on));
        if (!watchState.IsEnabled)
        {
            var why = watchState.Why;
            // The reason is shown only if it is not the busy state and differs from the card-level
            // reason, so it is not printed twice.
            if (why != null && why != "pmWhyBusy" && why != edit.Why)
                box.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_rule_pr_watchdog_why"));
        }

        Root.Children.Add(box);
        Root.Children.Add(PmRuleKit.SaveBar(edit, view.Busy, view.Error, "pm_rule_presence", Save, _actions.Why));
    }

    private void Button(StackPanel box, string titleKey, string id, PbxPresenceButton b, PbxElementState edit,
        Action<PbxPresenceButton> set, Action<IReadOnlyList<string>> setIds)
    {
        var testId = "pm_rule_pr_" + id;
        box.Children.Add(PmRuleKit.Group(titleKey));
        // Access is one of "all", "list" or "none", and any other value is labelled as "all".
        box.Children.Add(PmRuleKit.Choice(SsText.T("pmPrWhoCan"), ["all", "list", "none"], b.Access,
            x => x switch
            {
                "list" => "pmPrSelectedPeople",
                "none" => "pmPrNobody",
                _ => "pmTrWhoAll",
            },
            edit, testId, x => set(b with { Access = x }), null, null));
        // The operator picker is shown only for "list", and falls back to an empty operator list
        // while presence data is missing.
        if (b.Access == "list")
        {
            box.Children.Add(PmRuleKit.Operators(_view.Data.Presence?.Operators ?? Array.Empty<PbxRuleOperator>(),
                b.OperatorIds, edit, testId, setIds));
        }
    }

    /// <summary>
    /// Every full-draft change rebuilds the pane, so dependent rows such as the operator picker
    /// appear or disappear at once.
    /// </summary>
    private void Set(PbxPresencePolicy draft)
    {
        _draft = draft;
        Build();
    }

    private void Save()
    {
        var bodies = new List<(string, JsonObject)>();
        // No body is added unless both the original and the draft exist, and none is added when
        // the model finds nothing to send.
        if (_original is { } original && _draft is { } draft)
        {
            var body = PbxRulesModel.PresenceBody(original, draft);
            if (body != null)
                bodies.Add((PbxRulesApi.Endpoint(PbxRuleCard.Presence, false, false), body));
        }
        // The watchdog state is checked with a fully enabled edit state, so only the watch
        // settings themselves decide whether its body is sent.
        if (_watchOriginal is { } watch && PbxRulesModel.Watchdog(PbxElementState.Enabled, watch).IsEnabled)
        {
            var body = PbxRulesModel.AaWatchBody(watch.Enabled, _watch);
            if (body != null)
                bodies.Add((PbxRulesApi.Endpoint(PbxRuleCard.Presence, false, true), body));
        }
        // Save is called even when the list is empty.
        _actions.Save(PbxRuleCard.Presence, bodies);
    }
}
