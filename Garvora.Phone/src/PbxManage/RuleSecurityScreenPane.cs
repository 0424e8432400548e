/*
 * Builds the security rule pane in a fixed root panel and rebuilds all of its children on every
 * Render call from the given rule view. The pane shows the blocked-callers label and web link,
 * then any recently unblocked addresses with a local time, then an address form. The form's
 * Unblock button checks the typed text and passes one endpoint and body pair to the shared save
 * action. The last view and the address box are kept in fields so that Time and Unblock can read
 * them between renders.
 */
using System;
using System.Globalization;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Security rule pane: the label and web link for blocked callers, recent unblocks and the
/// address unblock form.
/// </summary>
internal sealed class RuleSecurityScreenPane
{
    readonly PmRuleActions _actions;

    public RuleSecurityScreenPane(PmRuleActions a)
    {
        _actions = a;
        Root = new StackPanel { Margin = new(16, 8, 16, 16) };
    }

    public const string HeaderBack = "\uF15C";

    public StackPanel Root { get; }
    PmRuleView _view;
    WpfTextBox _address;

    public void Render(PmRuleView v)
    {
        // The draft is read before the children are cleared and the box is replaced. It survives
        // the rebuild only when the view asks for it; otherwise the new box starts empty.
        var keep = v.KeepDraft ? _address?.Text : null;
        // This is set before any rows are built, because Time reads the time zone from this view's
        // overview.
        _view = v;
        Root.Children.Clear();
        var el = PbxHubModel.State("security.view", v.Ctx, v.Overview);
        var edit = PbxRulesModel.Edit(PbxRuleCard.Security, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleSecurityTitle", el, _actions.Why, "pm_rule_security");
        var stack = new IdStack { Margin = new(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.SelRuleSecurity));
        stack.Children.Add(PmKit.FieldLabel(SsText.T("pmSecBlocked")));
        var web = Kit.TextButton(SsText.T("pmSecBlockedWeb"), "pm_rule_sec_web", _actions.OpenWeb);
        web.HorizontalContentAlignment = HorizontalAlignment.Left;
        stack.Children.Add(web);
        var x = v.Data.Security;
        // A null or empty list falls through to the CanonFailed check. When neither holds, nothing
        // is shown between the web link and the form.
        if (x?.Unblocked is { Count: > 0 } rows)
        {
            foreach (var u in rows)
                stack.Children.Add(Kit.Caption(u.Address + (Time(u.At) is { } ts ? " · "
                    + PmKit.T("pmSecRequested", new (string, object)[] { ("time", ts) }) : ""), 4).TestId("pm_rule_sec_recent_" + u.Address));
        }
        else if (v.Data.CanonFailed)
        {
            stack.Children.Add(PmKit.WhyLine("pmWhyUnknown", _actions.Why, "pm_rule_sec_unknown"));
        }
        var form = new IdStack { Margin = new(0, 12, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.SelRuleForm));
        var (row, boxIn) = PmRuleKit.Field(SsText.T("pmSecAddress"), null, keep ?? "", edit, "pm_rule_sec_address", 45);
        _address = boxIn;
        form.Children.Add(row);
        form.Children.Add(PmKit.Action(SsText.T("pmSecUnblock"), edit, "pm_rule_sec_unblock", true, Unblock, _actions.Why));
        if (v.Error is { } s)
            form.Children.Add(PmKit.Error(SsText.T(s), "pm_rule_security_error"));
        stack.Children.Add(form);
        Root.Children.Add(stack);
    }

    string Time(string iso)
    {
        // A string with no offset is taken as UTC. Null or unparsable input returns null, and the
        // caller then drops the requested-time suffix.
        if (iso == null || !DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d))
        {
            return null;
        }
        return TimeZoneInfo.ConvertTime(d, PbxHubModel.ZoneOf(_view?.Overview)).ToString("g");
    }

    void Unblock()
    {
        var body = PbxRulesModel.UnblockBody(_address?.Text, false);
        // A null body means the typed address was rejected, so the error is shown locally and
        // nothing is saved.
        if (body == null)
        {
            _actions.LocalError("pmSecBadAddress");
            return;
        }
        _actions.Save(PbxRuleCard.Security, new[] { (PbxRulesApi.Endpoint(PbxRuleCard.Security, false, false), body) });
    }
}
