/*
 * Shows an editable form for the intercom translation policy of a PBX rule card and saves it as a
 * patch through the actions object. Render picks the policy from the optional translate data and
 * decides whether to keep the local draft. Build recreates all controls from the draft; most
 * controls replace the draft through Set, which rebuilds the screen. Some rows appear only for
 * certain choices: the role list for "roles" and the distance choice for "near" listening. Save
 * turns the difference between the loaded and edited policy into a request body.
 */
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui.PbxManage;
/// <summary>
/// Внутренняя связь с переводом: разрешение, язык гостя по умолчанию, сохранение текста,
/// гостевой режим, кто открывает, шумоподавление, режим прослушивания с дальностью и автогромкость.
/// </summary>
internal sealed class RuleIntercomScreenPane
{
    public RuleIntercomScreenPane(PmRuleActions a)
    {
        _actions = a;
        Root = new StackPanel { Margin = new(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }
    public const string HeaderBack = "\xF15C";
    PmRuleActions _actions;
    /// <summary>
    /// Policy instance last received from the view. It is the base for Save and is compared by
    /// reference to spot a new load.
    /// </summary>
    PbxIntercomPolicy? _original;
    PbxIntercomPolicy? _draft;
    PmRuleView? _view;
    public void Render(PmRuleView v)
    {
        _view = v;
        // Translate may be absent, which leaves the model null. The existing draft is then kept,
        // and Save is blocked.
        PbxIntercomPolicy? model = v.Data.Translate?.Intercom;
        if (model is not null)
        {
            if (_draft is null || (!v.KeepDraft && !ReferenceEquals(model, _original)))
            {
                _draft = model;
            }
        }
        _original = model;
        Build();
    }

    void Build()
    {
        PmRuleView v = _view!;
        Root.Children.Clear();
        PbxElementState e = PbxRulesModel.Edit(PbxRuleCard.Intercom, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleIntercomTitle", e, _actions.Why, "pm_rule_intercom");
        PbxIntercomPolicy? d = _draft;
        // Without a draft, only the heading and a single text are shown: an unknown-state text
        // when loading translation data failed, otherwise a loading text.
        if (d is null)
        {
            Root.Children.Add(Kit.Text(SsText.T(v.Data.TranslateFailed ? "pmWhyUnknown" : "pmLoading"), "Garvora.Text.Body", 8).TestId("pm_rule_intercom_loading"));
            return;
        }
        var box = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmCardIntercom));
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmIcAllow"), null, d.Enabled, e, "pm_rule_ic_enabled", on => Set(d with { Enabled = on })));
        var lang = new StackPanel { Margin = new(0, 8, 0, 0) };
        lang.Children.Add(PmKit.FieldLabel(SsText.T("pmIcDefaultLang")));
        var combo = new ComboBox
        {
            MinHeight = 32,
            MaxWidth = 320,
            HorizontalAlignment = HorizontalAlignment.Left
        }.TestId("pm_rule_ic_lang");
        AutomationProperties.SetName(combo, SsText.T("pmIcDefaultLang"));
        // The first item carries a null tag, so choosing it stores a null default guest language.
        var offItem = new ComboBoxItem { Content = SsText.T("dtOff"), Tag = null as string };
        combo.Items.Add(offItem);
        foreach (CallTranslateLanguages.Language langOption in CallTranslateLanguages.All)
        {
            combo.Items.Add(new ComboBoxItem { Content = langOption.SelfName, Tag = langOption.Code });
        }
        // Selects the item whose tag equals the current code. A code not in the language list, or
        // null, falls back to the first item. The handler is attached afterwards, so this initial
        // selection does not write the draft.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == d.DefaultGuestLang) ?? combo.Items[0];
        combo.SelectionChanged += (_, _) =>
        {
            var code = (combo.SelectedItem as ComboBoxItem)?.Tag as string;
            if (code != _draft?.DefaultGuestLang)
            {
                // Also reassigns the captured local d. Because the switch and choice callbacks
                // below build on d, a later toggle keeps the newly chosen language instead of
                // reverting it.
                _draft = d = _draft! with { DefaultGuestLang = code };
            }
        };
        PmKit.Grey(combo, e);
        lang.Children.Add(combo);
        box.Children.Add(lang);
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmIcKeepText"), null, d.Journal, e, "pm_rule_ic_journal", on => Set(d with { Journal = on })));
        WpfCheckBox guest = PmRuleKit.Switch(PhoneStrings.CtrIcGuestPolicy, null, d.GuestEnabled, e, "icom-guest-policy", on => Set(d with { GuestEnabled = on }));
        box.Children.Add(new Border { Child = guest }.TestId(PhoneUiElements.Id(PhoneUiElement.PortIntercomGuestPolicy)));
        // The last argument yields an Off state explaining that editing is web-only for "roles".
        // It applies only when the saved policy is not already "roles" and the card is editable;
        // otherwise it gives null.
        box.Children.Add(PmRuleKit.Choice(SsText.T("pmIcWhoOpens"), ["none", "all", "roles"], d.Stand, s => s switch
        {
            "all" => "pmTrWhoAll",
            "roles" => "pmTrWhoRoles",
            _ => "pmTrWhoMarked"
        }, e, "pm_rule_ic_stand", s => Set(d with { Stand = s }), s => s == "roles" && _original?.Stand != "roles" && e.IsEnabled ? PbxElementState.Off("pmWhyWebOnly") : null));
        // The role list is read-only here; changing it goes through the web action.
        if (d.Stand == "roles")
        {
            box.Children.Add(Kit.Caption(string.Join(", ", d.StandRoles), 2).TestId("pm_rule_ic_roles"));
            box.Children.Add(Kit.TextButton(SsText.T("pmEditWeb"), "pm_rule_ic_roles_edit", _actions.OpenWeb));
        }
        box.Children.Add(PmRuleKit.Choice(SsText.T("pmIcNoise"), ["auto", "strong", "off"], d.Denoise, x => x switch
        {
            "strong" => "pmIcNoiseStrong",
            "off" => "pmOff",
            _ => "pmIcNoiseAuto"
        }, e, "pm_rule_ic_noise", x => Set(d with { Denoise = x })));
        box.Children.Add(PmRuleKit.Choice(SsText.T("pmIcListen"), ["near", "touch", "all"], d.Listen, x => x switch
        {
            "touch" => "pmIcListenTap",
            "all" => "pmIcListenAll",
            _ => "pmIcListenNear"
        }, e, "pm_rule_ic_listen", x => Set(d with { Listen = x })));
        // The distance choice exists only in "near" listening. Switching to another mode hides it,
        // but the stored Zone value is left unchanged.
        if (d.Listen == "near")
        {
            // Option keys are shown through an identity function. The extra function maps each
            // zone to an approximate distance text: close 0.5 m, wide 1.5 m, and anything else 1
            // m.
            box.Children.Add(PmRuleKit.Choice(SsText.T("pmIcDistance"), ["close", "normal", "wide"], d.Zone, x => x, e, "pm_rule_ic_zone", x => Set(d with { Zone = x }), null, x => x switch
            {
                "close" => "≈ 0,5 m",
                "wide" => "≈ 1,5 m",
                _ => "≈ 1 m"
            }));
        }
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmIcAutoVolume"), null, d.AutoVolume, e, "pm_rule_ic_volume", on => Set(d with { AutoVolume = on })));
        Root.Children.Add(box);
        Root.Children.Add(PmRuleKit.SaveBar(e, v.Busy, v.Error, "pm_rule_intercom", Save, _actions.Why));
    }

    void Set(PbxIntercomPolicy d)
    {
        _draft = d;
        Build();
    }

    void Save()
    {
        PbxIntercomPolicy? model = _original;
        PbxIntercomPolicy? draft = _draft;
        if (model is null || draft is null)
        {
            return;
        }
        // A null body from the comparison leads to a Save call with an empty list, the same as for
        // the other rule cards.
        JsonObject? patch = PbxRulesModel.IntercomBody(model, draft);
        _actions.Save(PbxRuleCard.Intercom, patch is not null ? [(PbxRulesApi.Endpoint(PbxRuleCard.Intercom), patch)] : []);
    }
}
