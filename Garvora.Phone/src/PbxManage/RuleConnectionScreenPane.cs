/*
 * Shows an editable form for a PBX rule card's connection rules and sends the changes through the
 * actions object. Render takes the loaded rules and decides whether to keep the local draft, then
 * Build recreates every control from that draft. Toggles go through Set, which stores a new record
 * copy and rebuilds. Save compares the last loaded rules with the draft and passes any resulting
 * patch to the actions for the connection endpoint.
 */
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui.PbxManage;
/// <summary>
/// Подключение звонков: звонок на свои устройства, сколько устройств сразу, выбор линии,
/// собственное расписание и подтверждение нажатием 1.
/// </summary>
internal sealed class RuleConnectionScreenPane
{
    public RuleConnectionScreenPane(PmRuleActions a)
    {
        _actions = a;
        Root = new StackPanel { Margin = new(16, 8, 16, 16) };
    }

    public StackPanel Root { get; }
    public const string HeaderBack = "\xF15C";
    PmRuleActions _actions;
    /// <summary>
    /// Last rules instance received from the view. Render compares it by reference to detect a
    /// fresh load, and Save uses it as the base of the patch.
    /// </summary>
    PbxConnectionRules? _original;
    PbxConnectionRules? _draft;
    PmRuleView? _view;

    public void Render(PmRuleView v)
    {
        _view = v;
        PbxConnectionRules model = v.Data.Connection;
        if (model is not null)
        {
            // The draft is replaced only when none exists yet, or when the view does not ask to
            // keep it and a different rules instance has arrived. A re-render with the same
            // instance therefore keeps unsaved edits.
            if (_draft is null || (!v.KeepDraft && !ReferenceEquals(model, _original)))
            {
                _draft = model;
            }
        }
        // This is recorded even when null. In that case the old draft stays on screen, but Save
        // does nothing.
        _original = model;
        Build();
    }

    void Build()
    {
        PmRuleView v = _view!;
        Root.Children.Clear();
        PbxElementState edit = PbxRulesModel.Edit(PbxRuleCard.Connection, v.Ctx, v.Overview, v.Data, v.Busy);
        PmRuleKit.Head(Root, "pmRuleConnectionTitle", edit, _actions.Why, "pm_rule_connection");
        var box = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.PmCardConnection));
        PbxConnectionRules? d = _draft;
        if (d is null)
        {
            box.Children.Add(Kit.Text(SsText.T("pmWhyUnknown"), "Garvora.Text.Body", 8).TestId("pm_rule_connection_loading"));
            Root.Children.Add(box);
            return;
        }
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmConSelf"), null, d.SelfDevices, edit, "pm_rule_con_self", on => Set(_draft! with { SelfDevices = on })));
        var countRow = new StackPanel { Margin = new(24, 4, 0, 4) };
        countRow.Children.Add(PmKit.FieldLabel(SsText.T("pmConMaxDevices")));
        var max = new ComboBox
        {
            MinHeight = 32,
            MinWidth = 80,
            HorizontalAlignment = HorizontalAlignment.Left
        }.TestId("pm_rule_con_max");
        AutomationProperties.SetName(max, SsText.T("pmConMaxDevices"));
        for (var count = 1; count <= 10; count++)
        {
            max.Items.Add(count.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // The items hold 1 to 10 in order, so a count maps to index count - 1, and an index maps
        // back with + 1. For example, MaxDevices 3 selects index 2, and picking the fifth item
        // stores 5.
        max.SelectedIndex = d.MaxDevices - 1;
        // Updates the draft without calling Build, so the combo is not recreated while its
        // selection changes.
        max.SelectionChanged += (_, _) => _draft = _draft! with { MaxDevices = max.SelectedIndex + 1 };
        PmKit.Grey(max, edit);
        countRow.Children.Add(max);
        box.Children.Add(countRow);
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmConPickLine"), null, d.PickLine, edit, "pm_rule_con_line", on => Set(_draft! with { PickLine = on })));
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmConOwnSchedule"), null, d.OwnSchedule, edit, "pm_rule_con_schedule", on => Set(_draft! with { OwnSchedule = on })));
        box.Children.Add(PmRuleKit.Switch(SsText.T("pmConPress1"), null, d.Press1, edit, "pm_rule_con_press1", on => Set(_draft! with { Press1 = on })));
        Root.Children.Add(box);
        Root.Children.Add(PmRuleKit.SaveBar(edit, v.Busy, v.Error, "pm_rule_connection", Save, _actions.Why));
    }

    void Set(PbxConnectionRules d)
    {
        _draft = d;
        Build();
    }

    void Save()
    {
        PbxConnectionRules? model = _original;
        PbxConnectionRules? draft = _draft;
        if (model is null || draft is null)
        {
            return;
        }
        // When the patch comes back null, the actions still receive a Save call, with an empty
        // list.
        JsonObject? patch = PbxRulesModel.ConnectionPatch(model, draft);
        _actions.Save(PbxRuleCard.Connection, patch is not null ? [(PbxRulesApi.Endpoint(PbxRuleCard.Connection), patch)] : []);
    }
}
