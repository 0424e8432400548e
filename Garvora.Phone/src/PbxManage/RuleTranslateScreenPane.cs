/*
 * Renders an editor for a translation policy into Root and keeps an unsaved draft apart from the
 * last saved policy. Render picks the saved policy out of the view, decides whether the draft
 * should be reset to it, and then Build rebuilds every child. Each control change goes through
 * Set, which swaps in a changed copy of the draft and rebuilds. Save parses the cap text, checks
 * the RU consent and hands a body built from saved and edited policies to the actions.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using static System.Globalization.CultureInfo;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Translate screen. Edits a draft of the translation policy, lists the marked people with deep
/// links, and offers the RU cloud switch, which needs consent before it is first turned on.</summary>
internal sealed class RuleTranslateScreenPane
{
    private readonly PmRuleActions _actions;
    /// <summary>Left Back strip F15C.</summary>
    public const string HeaderBack = "\uF15C";
    /// <summary>
    /// _original is the last saved policy and _draft the edited copy; comparing them decides which
    /// hints appear, whether the consent box shows and what Save sends.
    /// </summary>
    private PbxTranslatePolicy? _original, _draft;
    /// <summary>
    /// Set only by the consent checkbox, and reset to false whenever the draft is reloaded from
    /// saved data.
    /// </summary>
    private bool _consent;
    private PmRuleView? _view;
    /// <summary>
    /// The cap box from the latest build, kept so its typed text can survive a rebuild and be read
    /// by Save.
    /// </summary>
    private WpfTextBox? _cap;

    /// <param name="a">Bundle of the pane's callbacks.</param>
    public RuleTranslateScreenPane(PmRuleActions a) { _actions = a; }

    /// <summary>The rendered section.</summary>
    public StackPanel Root { get; } = new() { Margin = new Thickness(16, 8, 16, 16) };

    /// <summary>Paint the section into <see cref="Root"/>.</summary>
    public void Render(PmRuleView v)
    {
        _view = v;
        var saved = v.Data.Translate?.Policy;
        // The draft is reloaded only when saved data exists and there is no draft yet, or the view
        // does not ask to keep the draft and the saved policy differs from the previous one; with
        // KeepDraft true, edits survive a refresh.
        if (saved != null && (_draft == null || (!v.KeepDraft && saved != _original))) { _draft = saved; _consent = false; }
        // Updated even when the draft is kept, so Save always compares against the latest saved
        // policy.
        _original = saved;
        Build();
    }

    private void Build()
    {
        // Every control is rebuilt from _draft on each call, so handlers from earlier builds are
        // discarded with their controls.
        var v = _view!; Root.Children.Clear();
        var edit = PbxRulesModel.Edit(PbxRuleCard.Translate, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleTranslateTitle", edit, _actions.Why, "pm_rule_translate");
        // Without translate data or a draft, only a loading or failure line is shown, with no save
        // bar.
        var t = v.Data.Translate; if (t == null || _draft == null)
        { Root.Children.Add(Kit.Text(SsText.T(v.Data.TranslateFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body", 8).TestId("pm_rule_translate_loading")); return; }
        var p = _draft;
        var stack = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmRuleTranslate)).A11yName(SsText.T("pmRuleTranslateTitle"));
        var why = PbxRulesModel.TranslateWhy(t);
        if (why != null) stack.Children.Add(PmKit.WhyLine(why, _actions.Why, "pm_rule_tr_unavailable"));
        stack.Children.Add(PmRuleKit.Switch(SsText.T("pmTrAllow"), null, p.Enabled, edit, "pm_rule_tr_enabled", on => Set(p with { Enabled = on })));
        // The "roles" option is marked off when the saved policy is not already on roles and
        // editing is enabled, so roles can be kept here but not newly chosen.
        stack.Children.Add(PmRuleKit.Choice(SsText.T("pmTrWhoCan"), ["all", "roles", "people"], p.Who, w => w switch { "roles" => "pmTrWhoRoles", "people" => "pmTrWhoMarked", _ => "pmTrWhoAll" }, edit,
            "pm_rule_tr_who", w => Set(p with { Who = w }),
            w => w == "roles" && _original?.Who != "roles" && edit.IsEnabled ? PbxElementState.Off("pmWhyWebOnly") : null));
        if (_original?.Who != "roles" && edit.IsEnabled) stack.Children.Add(PmKit.WhyLine("pmWhyWebOnly", _actions.Why, "pm_rule_tr_roles_web"));
        if (p.Who == "roles")
        {
            // Roles are read-only here, shown joined with commas and edited on the web.
            stack.Children.Add(Kit.Caption(string.Join(", ", p.Roles), 2).TestId("pm_rule_tr_roles"));
            stack.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_rule_tr_roles_edit", _actions.OpenWeb));
        }
        stack.Children.Add(PmRuleKit.Choice(SsText.T("pmTrPeerVoice"), ["duck", "mute", "keep"], p.OriginalAudio,
            x => x switch { "mute" => "pmTrVoiceMute", "keep" => "pmTrVoiceKeep", _ => "pmTrVoiceDuck" }, edit, "pm_rule_tr_voice", x => Set(p with { OriginalAudio = x })));
        stack.Children.Add(PmRuleKit.Switch(SsText.T("pmWarnPeer"), null, p.Disclose, edit, "pm_rule_tr_disclose", on => Set(p with { Disclose = on })));
        stack.Children.Add(PmRuleKit.Switch(SsText.T("pmTrDetectLang"), null, p.Preroll, edit, "pm_rule_tr_preroll", on => Set(p with { Preroll = on })));
        // With KeepDraft, the previous box's raw text is carried over even if it does not parse;
        // otherwise the draft's cap is written with invariant culture, or left empty when null.
        var capText = _cap != null && v.KeepDraft ? _cap.Text : p.MonthlyCapUsd?.ToString(InvariantCulture) ?? "";
        var (capField, cap) = PmRuleKit.Field(SsText.T("pmTrMonthlyCap") + ", $", null, capText, edit, "pm_rule_tr_cap");
        _cap = cap; stack.Children.Add(capField);
        if (t.PricePerMinuteUsd is { } price) stack.Children.Add(Kit.Caption(PmKit.T("pmTrPrice", ("price", PbxRulesModel.Usd(price))), 6).TestId("pm_rule_tr_price"));
        if (t.MonthChargedUsd is { } spent) stack.Children.Add(Kit.Caption(PmKit.T("pmTrSpent", ("amount", PbxRulesModel.Usd(spent))), 2).TestId("pm_rule_tr_spent"));
        Root.Children.Add(stack);

        var people = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId("pm_rule_translate_people").A11yName(SsText.T("pmTrMarked"));
        people.Children.Add(PmKit.FieldLabel(SsText.T("pmTrMarked")));
        if (v.Data.People is { } list)
        {
            // Only non-owners whose CallTranslate is "allow" or "deny" are listed; any other value
            // leaves the person out.
            var marked = list.Where(p => p.CallTranslate is "allow" or "deny" && !p.Owner);
            foreach (var person in marked)
            {
                var row = Kit.TextButton(person.Name + " · " + SsText.T(person.CallTranslate == "allow" ? "pmTrModeAllow" : "pmTrModeDeny"),
                    "pm_rule_tr_person_" + person.Sub, () => _actions.OpenPerson(person.Sub));
                row.HorizontalContentAlignment = HorizontalAlignment.Left;
                people.Children.Add(row);
            }
        }
        else people.Children.Add(PmKit.WhyLine(edit.Why == "pmWhyReadOnly" ? "pmWhyReadOnly" : "pmWhyUnknown", _actions.Why, "pm_rule_tr_people_why"));
        Root.Children.Add(people);

        if (t.RuCloud)
        {
            var ru = PbxRulesModel.AllowRu(v.Ctx, v.Overview, v.Busy);
            var ruStack = new IdStack { Margin = new Thickness(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRuleAllowRu)).A11yName(SsText.T("pmTrAllowRu"));
            ruStack.Children.Add(PmRuleKit.Switch(SsText.T("pmTrAllowRu"), null, p.AllowRu, ru, "pm_rule_tr_allow_ru", on => Set(p with { AllowRu = on })));
            // The consent box appears only while the draft turns AllowRu on and the saved policy
            // does not already have it on.
            if (p.AllowRu && _original?.AllowRu != true)
            {
                var consent = new WpfCheckBox { Content = SsText.T("pmTrRuConsent"), IsChecked = _consent, Margin = new Thickness(24, 2, 0, 2) }.TestId("pm_rule_tr_ru_consent");
                consent.Checked += (_, _) => _consent = true;
                consent.Unchecked += (_, _) => _consent = false;
                PmKit.Grey(consent, ru);
                ruStack.Children.Add(consent);
            }
            // The busy reason is not repeated here, since the save bar already covers it.
            if (!ru.IsEnabled && ru.Why is { } ruWhy && ruWhy != "pmWhyBusy") ruStack.Children.Add(PmKit.WhyLine(ruWhy, _actions.Why, "pm_rule_tr_allow_ru_why"));
            Root.Children.Add(ruStack);
        }

        // The bar takes the edit reason only when both the card and the RU switch, checked without
        // busy, are locked, so a user who may change only AllowRu can still save.
        var bar = !edit.IsEnabled && !PbxRulesModel.AllowRu(v.Ctx, v.Overview, false).IsEnabled ? edit : v.Busy ? PbxElementState.Off("pmWhyBusy") : PbxElementState.Enabled;
        Root.Children.Add(PmRuleKit.SaveBar(bar, v.Busy, v.Error, "pm_rule_translate", Save, _actions.Why));
    }

    private void Set(PbxTranslatePolicy d) { _draft = d; Build(); }

    private void Save()
    {
        // Without both a saved policy and a draft there is nothing to compare, so Save does
        // nothing.
        if (_original is not { } from || _draft is not { } p) return;
        // The cap is parsed only at save time; a failed parse reports a local error and sends
        // nothing.
        if (!PbxRulesModel.TryCap(_cap?.Text, out var cap)) { _actions.LocalError("pmErrInvalidField"); return; }
        // The parsed cap goes into a copy, so _draft itself keeps its old cap.
        p = p with { MonthlyCapUsd = cap };
        // Consent is required only for turning AllowRu on from off.
        if (p.AllowRu && !from.AllowRu && !_consent) { _actions.LocalError("pmErrRuConsent"); return; }
        // A null body from TranslateBody leads to a Save call with an empty list; otherwise one
        // endpoint and body pair is sent.
        _actions.Save(PbxRuleCard.Translate,
            PbxRulesModel.TranslateBody(from, p, _consent) is { } b ? [(PbxRulesApi.Endpoint(PbxRuleCard.Translate, false, false), b)] : []);
    }
}
