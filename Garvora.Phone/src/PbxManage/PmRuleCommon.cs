using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// What every rule editor is rendered from: its context, the provider
/// state, the model it reads, and the transient flags of the write in flight.
/// </summary>
/// <param name="KeepDraft">Keep the unsaved draft through a reload (after a failed save).</param>
internal sealed record PmRuleView(
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxRulesData Data,
    bool Busy = false,
    string? Error = null,
    bool KeepDraft = false);

/// <summary>
/// The callbacks a rule editor owns, bundled like a context: adding an external label must not
/// re-thread nine lambdas through every section constructor.
/// </summary>
internal sealed record PmRuleActions(
    Action<string> Why,
    Action OpenWeb,
    Action<string> OpenPerson,
    Action<PbxRuleCard, IReadOnlyList<(string Endpoint, System.Text.Json.Nodes.JsonObject Fields)>> Save,
    Action<string> LocalError);

/// <summary>
/// The PBX module's editor vocabulary. Everything the four editors share
/// lives here once: the segmented controls, the real checkboxes, the text cards, and one save bar.
/// </summary>
internal static class PmRuleKit
{
    public static void Head(Panel root, string titleKey, PbxElementState edit,
        System.Action<string> why, string testPrefix)
    {
        root.Children.Add(PmKit.Title(SsText.T(titleKey)));
        // A busy lock is not shown as a reason under the title, because the save bar already shows
        // it with its progress bar. Any other reason for a locked editor gets a why line here.
        if (!edit.IsEnabled && edit.Why is { } w and not "pmWhyBusy")
            root.Children.Add(PmKit.WhyLine(w, why, testPrefix + "_why"));
    }

    /// <summary>A real switch in its real shape: a labelled control whose state is
    /// spoken with it. Named by the owning call (the label convention).</summary>
    public static WpfCheckBox Switch(string title, string? hint, bool value,
        PbxElementState state, string testId, Action<bool> onChange)
    {
        var cb = Kit.Switch(title, hint, value, testId, onChange);
        PmKit.Grey(cb, state);
        return cb;
    }

    /// <summary>
    /// A short fixed choice as a segmented control. <paramref name="itemState"/> overrides
    /// the state per option; <paramref name="label"/> overrides the text per option (policy rows
    /// reuse their own label only).
    /// </summary>
    public static StackPanel Choice(string? caption, IReadOnlyList<string> values, string selected,
        Func<string, string> labelKey, PbxElementState state, string group,
        Action<string> onPick, Func<string, PbxElementState?>? itemState = null,
        Func<string, string>? label = null)
    {
        var panel = new IdStack { Margin = new Avalonia.Thickness(0, 8, 0, 0) }.TestId(group);
        if (caption is not null) panel.Children.Add(PmKit.FieldLabel(caption));
        var seg = Kit.Segmented(values, selected, label ?? (v => SsText.T(labelKey(v))), v =>
        {
            // Clicking the option that is already selected never calls onPick, so no edit is
            // recorded when nothing changed.
            if (v != selected) onPick(v);
        }, group, v => group + "_" + v);
        // This expects Segmented to make one radio button per value, in the same order, so that
        // buttons[i] belongs to values[i].
        var buttons = seg.Children.OfType<WpfRadioButton>().ToArray();
        for (var i = 0; i < buttons.Length; i++)
            PmKit.Grey(buttons[i], itemState?.Invoke(values[i]) ?? state);
        panel.Children.Add(seg);
        return panel;
    }

    /// <summary>Operators as a real checklist: every operator is listed.
    /// Disabled rows stay visible and checked.</summary>
    public static StackPanel Operators(IReadOnlyList<PbxRuleOperator> ops, IReadOnlyList<string> selected,
        PbxElementState state, string testPrefix, Action<IReadOnlyList<string>> onChange)
    {
        var panel = new IdStack { Margin = new Avalonia.Thickness(24, 4, 0, 0) }
            .TestId(testPrefix + "_ops");
        // This is a private copy of the selection with ordinal comparison, so duplicate ids in
        // selected become one entry. Each toggle updates this set and reports the whole set, not a
        // single change.
        var chosen = new System.Collections.Generic.HashSet<string>(selected, System.StringComparer.Ordinal);
        foreach (var op in ops)
        {
            var name = op.Extension + " · " + op.Name;
            var cb = new WpfCheckBox
            {
                Content = name,
                IsChecked = chosen.Contains(op.Id),
                Margin = new Avalonia.Thickness(0, 2, 0, 2),
            }.TestId(testPrefix + "_op_" + op.Extension);
            // The same "extension · name" text is used as the visible label and as the accessible
            // name.
            Avalonia.Automation.AutomationProperties.SetName(cb, name);
            // A disabled operator stays in the list and keeps its checked state. It is only
            // dimmed; whether it can be used is still decided by the shared state below.
            if (!op.Enabled) cb.Opacity = 0.7;
            var id = op.Id;
            cb.Checked += (_, _) =>
            {
                chosen.Add(id);
                // The list is sorted each time, so the order of clicks does not matter. For
                // example, checking "b" and then "a" reports ["a", "b"].
                onChange(Ordered(chosen));
            };
            cb.Unchecked += (_, _) =>
            {
                chosen.Remove(id);
                onChange(Ordered(chosen));
            };
            PmKit.Grey(cb, state);
            panel.Children.Add(cb);
        }
        return panel;
    }

    /// <summary>
    /// Ordinal sorting keeps the reported order the same across cultures and runs.
    /// </summary>
    private static IReadOnlyList<string> Ordered(System.Collections.Generic.IEnumerable<string> ids)
        => ids.OrderBy(x => x, System.StringComparer.Ordinal).ToList();

    /// <summary>A text card with its caption and a real state line; named and grey-in-shape.</summary>
    public static (StackPanel Panel, WpfTextBox Field) Field(string caption, string? hint, string text,
        PbxElementState state, string testId, int max = 12)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        panel.Children.Add(PmKit.FieldLabel(caption));
        var box = PmKit.Field(text, testId, max);
        box.MaxWidth = 240;
        box.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // The caption is also used as the field's accessible name, because the label above it is a
        // separate control.
        Avalonia.Automation.AutomationProperties.SetName(box, caption);
        PmKit.Grey(box, state);
        panel.Children.Add(box);
        if (hint is not null) panel.Children.Add(Kit.Caption(hint, 2));
        return (panel, box);
    }

    /// <summary>The save row of a card: an optional error line, one save button, and a
    /// progress bar while a write is in flight.</summary>
    public static StackPanel SaveBar(PbxElementState edit, bool busy, string? error, string testPrefix,
        System.Action save, System.Action<string> why)
    {
        var panel = new StackPanel { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        // The error is a text key, so it is translated here and not shown as it was passed in.
        if (error is not null)
            panel.Children.Add(PmKit.Error(SsText.T(error), testPrefix + "_error"));
        // While a write is in flight, the save button is locked with the "pmWhyBusy" reason
        // whatever the edit state says. This is the reason Head leaves that key out.
        var state = busy ? PbxElementState.Off("pmWhyBusy") : edit;
        var save2 = Kit.Button(SsText.T("pmSave"), state.IsEnabled, testPrefix + "_save", save);
        save2.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        save2.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        PmKit.Grey(save2, state);
        panel.Children.Add(save2);
        if (busy)
            panel.Children.Add(new Avalonia.Controls.ProgressBar
                {
                    IsIndeterminate = true, Height = 4, Margin = new Avalonia.Thickness(0, 6, 0, 0),
                }
                .TestId(testPrefix + "_busy"));
        return panel;
    }

    /// <summary>A short subordinate label ("Calling limits") over a group of controls.</summary>
    public static Avalonia.Controls.TextBlock Group(string key)
        => Kit.Text(SsText.T(key), "Garvora.Text.Section", 16);
}

/// <summary>
/// What every editor asks of the provider: show a card, a why, a toast, open the admin page,
/// leave for another element — and react to a revoked session. Grouped so the editors do not
/// re-thread six lambdas each; the hosting state copies it when the context changes.
/// </summary>
internal sealed record PmRulesHost(
    Action<Avalonia.Controls.Control> ShowCard,
    Action<string> Why,
    Action<string> Toast,
    Action<string> OpenAdmin,
    Action<PbxOpen> Open,
    Action Revoked);
