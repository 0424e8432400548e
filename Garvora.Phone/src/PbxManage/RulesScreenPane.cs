/*
 * Renders the rule list into a fixed root panel and rebuilds its rows on every Render call. The
 * load state decides the content: a progress bar while loading, a message plus a retry button when
 * unavailable, a message when access is revoked, and otherwise one button per rule card in a fixed
 * order. Each row button is recorded by its card, so keyboard focus can be restored after the
 * rebuild and FocusSelected can move focus to a chosen card. Clicking a row reports its card
 * through the Select callback.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>State the rule list is rendered from.</summary>
internal sealed record PmRulesListView(PbxHubLoad Load, PhoneSsContext Ctx, PbxOverview Overview,
    PbxRulesData Data, PbxRuleCard? Selected);

/// <summary>Navigation callbacks of the rule list.</summary>
internal sealed record PmRulesListActions(Action<PbxRuleCard> Select, Action<string> Why, Action Retry);

/// <summary>
/// Rule list: seven rows in canonical order; keyboard focus is kept across re-renders.
/// </summary>
internal sealed class RulesScreenPane
{
    public const string HeaderBack = "\uF15C";

    readonly PmRulesListActions _a;
    readonly StackPanel _rows = new IdStack();
    /// <summary>
    /// Rebuilt on each render. It stays empty in the loading, unavailable and revoked states, so
    /// focus restoring and FocusSelected then do nothing.
    /// </summary>
    readonly Dictionary<PbxRuleCard, Button> _rowByCard = new();

    public RulesScreenPane(PmRulesListActions actions)
    {
        _a = actions;
        Root = new IdStack { Margin = new(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.PaneRulesList));
        Root.Children.Add(PmKit.Title(SsText.T("pmRulesTitle")));
        Root.Children.Add(_rows.TestId("pm_rules_cards").A11yName(SsText.T("pmRulesTitle")));
    }

    public StackPanel Root { get; }

    public void Render(PmRulesListView v)
    {
        PbxRuleCard? focused = null;
        // The focused card must be found before the rows are cleared, because the old buttons are
        // discarded and this lookup is rebuilt below.
        foreach (var kv in _rowByCard)
        {
            if (kv.Value.IsKeyboardFocusWithin)
                focused = kv.Key;
        }
        _rows.Children.Clear();
        _rowByCard.Clear();
        switch (v.Load)
        {
            case PbxHubLoad.Loading:
                _rows.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new(0, 8, 0, 0) }
                    .TestId("pm_rules_loading"));
                return;
            case PbxHubLoad.Unavailable:
                _rows.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body", 8).TestId("pm_rules_unavailable"));
                _rows.Children.Add(Kit.Button(SsText.T("pmRetry"), true, "pm_rules_retry", _a.Retry));
                return;
            case PbxHubLoad.AccessRevoked:
                _rows.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8).TestId("pm_rules_revoked"));
                return;
            default:
                Row("pm_rules_translate", PbxRuleCard.Translate, v);
                Row("pm_rules_intercom", PbxRuleCard.Intercom, v);
                Row("pm_rules_recording", PbxRuleCard.Recording, v);
                Row("pm_rules_presence", PbxRuleCard.Presence, v);
                Row("pm_rules_connection", PbxRuleCard.Connection, v);
                Row("pm_rules_security", PbxRuleCard.Security, v);
                Row("pm_rules_hours", PbxRuleCard.Hours, v);
                // Only the card that had focus before gets it back. It is matched by card rather
                // than by button, because all the buttons are new.
                if (focused is { } f && _rowByCard.TryGetValue(f, out var keep))
                {
                    keep.Focus(Avalonia.Input.NavigationMethod.Unspecified); // re-established for the user
                }
                return;
        }
    }

    public void FocusSelected(PbxRuleCard? card)
    {
        if (card is { } c && _rowByCard.TryGetValue(c, out var b))
        {
            b.Focus(Avalonia.Input.NavigationMethod.Unspecified);
        }
    }

    /// <summary>
    /// Does nothing when the card is null or when the current render has no row for it.
    /// </summary>
    void Row(string id, PbxRuleCard card, PmRulesListView v)
    {
        var sum = PbxRulesModel.Summary(card, v.Data, v.Ctx, v.Overview, PmKit.T);
        var title = SsText.T(PbxRulesModel.TitleKey(card));
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(Kit.Text(title, "Garvora.Text.Body"));
        if (sum.Text is { } t)
        {
            var cap = Kit.Caption(t);
            cap.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(cap);
        }
        // A 2-pixel border marks the selected card and other rows have none, although every row
        // gets the brand brush.
        var row = new Button
        {
            Content = texts,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new(8, 6, 8, 6),
            Margin = new(0, 2, 0, 2),
            Background = Brushes.Transparent,
            BorderThickness = new(card == v.Selected ? 2 : 0)
        }.TestId(id);
        WpfCompat.SetResourceReference(row, TemplatedControl.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        // For example, the title Hours with the summary text Closed gives the accessible name
        // "Hours, Closed"; without summary text the name is the title alone.
        AutomationProperties.SetName(row, sum.Text != null ? title + ", " + sum.Text : title);
        if (sum.Why is { } why)
        {
            // Greyed but still focusable; the reason goes to the tooltip and the accessible help text.
            row.Opacity = 0.6;
            row.ToolTip = SsText.T(why);
            AutomationProperties.SetHelpText(row, SsText.T(why));
            AutomationProperties.SetItemStatus(row, "disabled");
            // The row still selects its card when clicked, the same as an enabled row.
            row.Click += (_, _) => _a.Select(card);
        }
        else
        {
            row.Click += (_, _) => _a.Select(card);
        }
        // Indexed by card, so a card rendered twice keeps only its latest button.
        _rowByCard[card] = row;
        _rows.Children.Add(row);
    }
}
