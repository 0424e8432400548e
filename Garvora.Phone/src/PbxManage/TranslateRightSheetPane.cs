/*
 * Builds the right-hand sheet for one operator's call-translation settings as Avalonia controls,
 * and rebuilds it on each Render call from a PmTranslateView snapshot. User choices are not
 * applied here; each one is passed to a callback in PmTranslateActions, and the caller is expected
 * to call Render again with the new view. When the view is busy, one shared disabled state
 * replaces each per-control state from PbxStaffModel, so every control is greyed for the same
 * reason.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UiPersonalization;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Callbacks the pane invokes: the three setters receive the chosen mode or language code, and Why
/// receives the reason key of a disabled control.
/// </summary>
internal sealed record PmTranslateActions(Action<string> SetPerson, Action<string> SetShared, Action<string> SetLang, Action Policy, Action Close, Action<string> Why);

internal sealed class TranslateRightSheetPane
{
    public Avalonia.Controls.StackPanel Root { get; }
    private PmTranslateActions _a;
    /// <summary>
    /// Root is created once and kept, so a host can attach it before the first Render fills it.
    /// </summary>
    public TranslateRightSheetPane(PmTranslateActions a) { _a = a; Root = new Avalonia.Controls.StackPanel { Margin = new Thickness(16, 8, 16, 16) }; }
    public void Render(PmTranslateView v)
    {
        // Render rebuilds every control from scratch, so no state from an earlier view carries
        // over.
        Root.Children.Clear();
        var title = new DockPanel();
        var x = Kit.TextButton(SsText.T("pmCancel"), "pm_translate_right_close", _a.Close);
        DockPanel.SetDock(x, Dock.Right);
        title.Children.Add(x);
        title.Children.Add(PmKit.Title(SsText.T("pmTranslateRightTitle")));
        Root.Children.Add(title);
        Root.Children.Add(Kit.Caption(v.Op.Extension + " · " + v.Op.Display, 2));
        var busyV = v.Busy ? PbxElementState.Off("pmWhyBusy") : (PbxElementState?)null;
        string[] modes = { "inherit", "allow", "deny" };
        var personCard = new IdStack { Margin = new Thickness(0,8,0,0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTranslateRightPerson))!;
        // The person card gets a segmented control only when a staff sub-record exists and the
        // view is not owner-person. Otherwise the card stays empty but is still added, so its test
        // id stays in the tree.
        if (v.Op.StaffSub is not null && !v.OwnerPerson)
        {
            var ePerson = busyV ?? PbxStaffModel.State("staff.translatePerson", v.Ctx, v.Overview);
            // Clicking the mode that is already selected does not call SetPerson.
            var g = Kit.Segmented(modes, v.PersonMode, m => m switch { "allow" => SsText.T("pmTrModeAllow"), "deny" => SsText.T("pmTrModeDeny"), _ => SsText.T("pmTrModeRole") }, m => { if (m != v.PersonMode) _a.SetPerson(m); }, "pm_tr_person", m => "pm_tr_person_" + m);
            foreach (var kw in g.Children.OfType<Control>()) PmKit.Grey(kw, ePerson);
            personCard.Children.Add(g);
            if (!ePerson.IsEnabled && ePerson.Why is string w2) personCard.Children.Add(PmKit.WhyLine(w2, _a.Why, "pm_tr_person_why"));
        }
        Root.Children.Add(personCard);
        var sharedCard = new IdStack { Margin = new Thickness(0,8,0,0) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTranslateRightShared))!;
        if (v.Op.StaffSub is null)
        {
            var eShared = busyV ?? PbxStaffModel.State("staff.translateShared", v.Ctx, v.Overview);
            // Any stored value other than "allow" or "deny", including null, is shown as
            // "inherit".
            var cur = v.Op.CallTranslate is "allow" or "deny" ? v.Op.CallTranslate : "inherit";
            var g = Kit.Segmented(modes, cur, m => m switch { "allow" => SsText.T("pmTrModeAllow"), "deny" => SsText.T("pmTrModeDeny"), _ => SsText.T("pmTrModeLocation") }, m => { if (m != cur) _a.SetShared(m); }, "pm_tr_shared", m => "pm_tr_shared_" + m);
            foreach (var kw in g.Children.OfType<Control>()) PmKit.Grey(kw, eShared);
            sharedCard.Children.Add(g);
            if (!eShared.IsEnabled && eShared.Why is string w3) sharedCard.Children.Add(PmKit.WhyLine(w3, _a.Why, "pm_tr_shared_why"));
        }
        Root.Children.Add(sharedCard);
        var lang = new Avalonia.Controls.StackPanel { Margin = new Thickness(0,8,0,0) };
        lang.Children.Add(PmKit.FieldLabel(SsText.T("pmTrLanguage")));
        var combo = new ComboBox { MinHeight = 32, HorizontalAlignment = HorizontalAlignment.Stretch }.TestId(PhoneUiElements.Id(PhoneUiElement.PmTranslateRightLanguage));
        AutomationProperties.SetName(combo, SsText.T("pmTrLanguage"));
        // The first item's null Tag stands for the location default. When TranslateLang is null it
        // matches this item, and any unknown code also falls back to it.
        combo.Items.Add(new ComboBoxItem { Content = SsText.T("pmTrModeLocation"), Tag = null });
        foreach (var l in CallTranslateLanguages.All)
            combo.Items.Add(new ComboBoxItem { Content = l.SelfName, Tag = l.Code });
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == v.Op.TranslateLang) ?? combo.Items[0];
        var eLang = busyV ?? PbxStaffModel.State("staff.translateLang", v.Ctx, v.Overview);
        // The handler is attached after the initial selection is set, so filling the combo does
        // not fire SetLang. A change back to the stored code is ignored.
        combo.SelectionChanged += (_, _) => { var code = (combo.SelectedItem as ComboBoxItem)?.Tag as string; if (code != v.Op.TranslateLang) _a.SetLang(code); };
        PmKit.Grey(combo, eLang);
        lang.Children.Add(combo);
        // Unlike the two mode cards, this line hides the busy reason.
        if (!eLang.IsEnabled && eLang.Why is string w4 && w4 != "pmWhyBusy") lang.Children.Add(PmKit.WhyLine(w4, _a.Why, "pm_tr_lang_why"));
        Root.Children.Add(lang);
        if (v.Error is { } er) Root.Children.Add(PmKit.Error(SsText.T(er), "pm_tr_error"));
        var resultCard = new IdStack { Margin = new Thickness(0,12,0,0) };
        resultCard.Children.Add(Kit.Caption(SsText.T("pmTrResult"), 0));
        resultCard.Children.Add(Kit.Text(SsText.T(v.Line.Key), "Garvora.Text.Body", 0));
        if (v.Line.WhyKey is { } wk) resultCard.Children.Add(Kit.Caption(SsText.T(wk), 2));
        resultCard.Children.Add(Kit.TextButton(SsText.T("pmTrPolicyLink"), "pm_tr_policy", _a.Policy));
        Root.Children.Add(resultCard.TestId("pm_translate_right_result"));
    }
}
