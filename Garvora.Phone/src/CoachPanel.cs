/*
 * Builds and keeps up to date the in-call aid card for one shell, which shows the work claim row,
 * paused line, guest card, coaching tips, tip search and base switcher. For gives the caller the
 * single shared root border, resetting per-call state when the call id changes. Render then
 * rebuilds the whole card from the current assist session each time the session changes. The query
 * text box is created once and moved between rebuilt rows, so its typed text survives re-renders.
 * Search reads that box and hands the text to the session.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Coach;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>The active-call aid card: the paused line, the guest card, the coaching tips with search and
/// base choice, and the take-on/give-back row. One shared card per shell renders the current
/// <see cref="CallAssistSession"/>.</summary>
internal sealed class CoachPanel
{
    /// <summary>
    /// Keyed weakly by shell, so each shell gets at most one panel and the panel does not keep its
    /// shell alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, CoachPanel> All = new();
    private readonly PhoneShell _shell;
    private readonly ContactsHub _hub;
    private readonly Border _root = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly WpfTextBox _query;
    private PhoneCallView? _call;
    private string? _openFor;
    private bool _open, _searching;

    private CoachPanel(PhoneShell shell)
    {
        _shell = shell;
        _hub = ContactsHub.Of(shell);
        // Render runs on every assist change, even while the card is not hosted, so it must cope
        // with a missing call or session. The session raises changes off the UI thread (a finished
        // search): the render is posted to the shell's dispatcher.
        _hub.Assist.Changed += () => WpfCompat.BeginInvoke(_shell.Dispatcher, Render);
        // This box is reused across every render and every call, and For clears it when the call
        // changes.
        _query = new WpfTextBox { MinHeight = 32, MaxLength = 200 }.TestId("coach_query");
        AutomationProperties.SetName(_query, Strings.PhoneStrings.TipQuery);
        // Marking Enter as handled stops it from going on to other handlers once the search has
        // been started.
        _query.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Search(); } };
    }

    /// <summary>Places the one shared aid card into the given host; it can sit in only one place at a time,
    /// and a different call resets its open and search state.</summary>
    public static Control For(PhoneShell shell, PhoneCallView call)
    {
        var panel = All.GetValue(shell, s => new CoachPanel(s));
        (panel._root.Parent as Panel)?.Children.Remove(panel._root);
        // Open and search state belong to one call. Re-hosting for the same id keeps them, while a
        // new id such as "a" to "b" collapses the tips and clears the query.
        if (panel._openFor != call.Id)
        {
            panel._openFor = call.Id;
            panel._open = false;
            panel._searching = false;
            panel._query.Text = "";
        }
        panel._call = call;
        panel.Render();
        return panel._root;
    }

    private void Render()
    {
        var s = _hub.Assist.Session;
        var call = _call;
        // A session that belongs to another call is treated as no session, which leaves an empty,
        // collapsed card.
        if (s is null || call is null || _hub.Assist.CallId != call.Id)
        {
            _root.Child = null;
            _root.Visibility = Visibility.Collapsed;
            return;
        }
        var col = new StackPanel();
        // The claim row appears only for incoming calls that the coach has attached to, whether or
        // not coaching content is allowed.
        if (!call.Outgoing && s.Coach.CallId is not null)
            col.Children.Add(WorkRow(s));
        if (s.View(_hub.Consent.CoachAllowed).CoachShown)
        {
            if (LiveAssistPanel.PausedLine(s.Feed) is { } paused) col.Children.Add(paused);
            if (!CrmCardShown(call) && LiveAssistPanel.GuestCard(s.Feed) is { } guestCard)
                col.Children.Add(guestCard);
            if (s.AiOn && s.HasCoach)
                col.Children.Add(CoachBlock(s));
        }
        _root.Child = col;
        // When nothing qualified, the card is collapsed instead of leaving an empty stack.
        _root.Visibility = col.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Whether the CRM card already shows this caller, so the aid card leaves its guest card out.</summary>
    private bool CrmCardShown(PhoneCallView c) =>
        _shell.View.Visible(PhoneUiElement.GuestCard) && c.Number.Length > 5 && !c.Number.StartsWith('*');

    /// <summary>
    /// If the setting is off the result is Disabled. If it is on with no mode chosen, it falls back
    /// to Essentials.
    /// </summary>
    private PhoneUiMode Mode()
    {
        var s = _shell.View.Setting(PhoneUiElement.CoachPanel);
        return s.On ? s.Mode ?? PhoneUiMode.Essentials : PhoneUiMode.Disabled;
    }

    private Control CoachBlock(CallAssistSession s)
    {
        var mode = Mode();
        var cards = s.Coach.CardList;
        // The pattern binds first, so this reads as (Disabled or Optional) and not opened. In
        // those modes the block shrinks to one button showing the tip count, for example "title ·
        // 3", and clicking it opens the block.
        if (mode is PhoneUiMode.Disabled or PhoneUiMode.Optional && !_open)
            return Kit.Button(cards.Count == 0 ? Strings.PhoneStrings.WorkCoachTitle
                                               : Strings.PhoneStrings.WorkCoachTitle + " · " + cards.Count,
                              false, PhoneUiElements.Id(PhoneUiElement.CoachPanel), () => { _open = true; Render(); });
        var col = new StackPanel();
        col.Children.Add(Kit.Label(Strings.PhoneStrings.WorkCoachTitle +
                    (s.Coach.Preliminary ? " · " + Strings.PhoneStrings.Recognizing : ""), 0));
        if (s.Coach.LastGuest is { } said)
            col.Children.Add(Kit.Caption("«" + said + "»", 2));
        // In Essentials mode, before the user opens it, only the first card shows. With 3 cards, 1
        // is shown and the all-tips link below is added because 1 < 3.
        var shown = mode == PhoneUiMode.Essentials && !_open ? [.. cards.Take(1)] : (IReadOnlyList<CoachCard>)cards;
        foreach (var c in shown)
            col.Children.Add(TipCard(s, c));
        if (shown.Count < cards.Count)
            col.Children.Add(Kit.TextButton(Strings.PhoneStrings.AllTips, "coach_all_tips", () => { _open = true; Render(); }));
        if (!_searching)
            col.Children.Add(Kit.TextButton(Strings.PhoneStrings.FindTip, "coach_find_tip",
                                            () => { _searching = true; Render(); _query.Focus(); }));
        else
        {
            (_query.Parent as Panel)?.Children.Remove(_query);
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var go = Kit.Button("🔍", false, "coach_search", Search);
            // The search button stays disabled while a search is running, so a second search
            // cannot start on top of it.
            go.IsEnabled = !s.Search.Busy;
            AutomationProperties.SetName(go, Strings.PhoneStrings.FindTip);
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            // The same _query instance was detached from its previous parent just above, because a
            // control can only have one parent.
            row.Children.Add(_query);
            col.Children.Add(Kit.Caption(Strings.PhoneStrings.TipQuery, 4));
            col.Children.Add(row);
            // Only one status appears at a time, checked in this order: busy, failed, an empty
            // result, then the results. A null result list shows nothing.
            if (s.Search.Busy)
                col.Children.Add(Kit.Caption(Strings.PhoneStrings.Recognizing, 0));
            else if (s.Search.Failed)
                col.Children.Add(Kit.Caption(Strings.PhoneStrings.TipsUnavailable, 0));
            else if (s.Search.Cards is { Count: 0 })
                col.Children.Add(Kit.Caption(Strings.PhoneStrings.NoTipFound, 0));
            else if (s.Search.Cards is { } found)
                foreach (var c in found)
                    col.Children.Add(TipCard(s, c));
        }
        // The base chooser is offered only when there is more than one base to choose from and the
        // coach is attached to a call.
        if (s.Bases.Count > 1 && s.Coach.CallId is not null)
        {
            var mainBase = s.Base;
            // The main base is shown under the main-base label, not its own name, and so is the
            // case where no base is set.
            var label = mainBase is { } m ? (m.Main ? Strings.PhoneStrings.MainBase : m.Name) : Strings.PhoneStrings.MainBase;
            var change = Kit.TextButton(Strings.PhoneStrings.TipBase + ": " + label + " · " + Strings.PhoneStrings.ChangeBase,
                                        "coach_change_base", () => { });
            var menu = new WpfContextMenu();
            foreach (var b in s.Bases)
            {
                var b2 = b;
                var item = new MenuItem { Header = b.Main ? Strings.PhoneStrings.MainBase : b.Name };
                item.Click += (_, _) => s.SwitchBaseAsync(b2);
                menu.Items.Add(item);
            }
            change.ContextMenu = menu;
            // The menu is opened from this Click handler, placed against the button.
            change.Click += (_, _) => { menu.PlacementTarget = change; menu.IsOpen = true; };
            col.Children.Add(change);
            if (s.Base is { } hit)
                col.Children.Add(Kit.Caption(Strings.PhoneStrings.BaseSwitched(hit.Main ? Strings.PhoneStrings.MainBase : hit.Name), 0));
        }
        var card = Kit.Card(col);
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.InfoSoft.Brush");
        return card.TestId(PhoneUiElements.Id(PhoneUiElement.CoachPanel));
    }

    private static Control TipCard(CallAssistSession s, CoachCard c)
    {
        StackPanel card = new() { Margin = new Thickness(0, 6, 0, 0) };
        if (c.Title is { } title)
            card.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
        // Answers that are blank or whitespace-only get no body text, leaving only the title.
        if (c.Answer.Trim().Length > 0)
            card.Children.Add(Kit.Text(c.Answer, "Garvora.Text.Body"));
        // Once a card id is in Rated, the thanks caption replaces both vote buttons.
        if (s.Rated.ContainsKey(c.Id))
            card.Children.Add(Kit.Caption(Strings.PhoneStrings.ThanksFeedback, 0));
        else
        {
            StackPanel row = new() { Orientation = Orientation.Horizontal };
            row.Children.Add(Kit.TextButton("👍 " + Strings.PhoneStrings.Helpful, "coach_up", () => s.RateAsync(c.Id, true)));
            row.Children.Add(Kit.TextButton("👎 " + Strings.PhoneStrings.NotHelpful, "coach_down", () => s.RateAsync(c.Id, false)));
            card.Children.Add(row);
        }
        return card;
    }

    /// <summary>The take-on/give-back row, shown for incoming calls the coach follows.</summary>
    private Control WorkRow(CallAssistSession s)
    {
        var w = s.Work;
        StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        if (w.Mine)
        {
            row.Children.Add(new TextBlock { Text = Strings.PhoneStrings.TakenOn, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            // Give-back goes through the same ClaimAsync call as take-on below, but passes true as
            // the second argument.
            Button back = Kit.TextButton(Strings.PhoneStrings.GiveBack, "call_give_back", () => s.ClaimAsync(_hub.Consent.StaffName, true));
            // Both claim buttons are disabled while a claim request is busy.
            back.IsEnabled = !w.Busy;
            row.Children.Add(back);
        }
        else if (w.TakenBy is { } who)
            row.Children.Add(Kit.Text(Strings.PhoneStrings.AlreadyTaken(who), "Garvora.Text.Body"));
        else
        {
            Button take = Kit.Button(Strings.PhoneStrings.TakeOn, false, "call_take_on", () => s.ClaimAsync(_hub.Consent.StaffName));
            take.IsEnabled = !w.Busy;
            row.Children.Add(take);
            // The load-failure caption appears only on the take-on branch, next to the retry-able
            // button.
            if (w.Failed)
                row.Children.Add(Kit.Caption("  " + Strings.PhoneStrings.LoadFailed, 0).Colored("Garvora.Brand.Danger.Brush"));
        }
        return row.TestId("call_work");
    }

    private void Search()
    {
        var s = _hub.Assist.Session;
        // A query that is empty after trimming, such as "   ", is ignored. Otherwise the untrimmed
        // text is passed to the session.
        if (s is not null && _query.Text.Trim().Length > 0)
            s.SearchTipAsync(_query.Text);
    }
}
