/*
 * Shows a page listing colleagues and groups from the talk hub's roster, plus a collapsible field
 * for dialing a number directly, and starts a talk session when one is chosen. Open pushes the
 * page, subscribes it to the hub's Changed event and starts loading the roster; OnClosed
 * unsubscribes. Each change goes through Queue, which folds bursts of events into one posted
 * Render. Render rebuilds the whole body from the roster, the last error and the busy flag.
 * Colleague, group and dial actions all pass through Call and Act, which allow one attempt at a
 * time and show the returned error text.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Garvora.Phone.Compat;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

public sealed class TalkRosterPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Created once and moved into each rebuilt row, so typed text survives re-renders; input is
    /// capped at 16 characters.
    /// </summary>
    private readonly WpfTextBox _dial = new() { FontSize = 18, MinHeight = 36, MaxLength = 16 };
    /// <summary>
    /// Error text from the last action; cleared when a new action starts.
    /// </summary>
    private string? _error;
    private bool _busy;
    /// <summary>
    /// Set while a Render is posted, so further Changed events before it runs add nothing.
    /// </summary>
    private bool _queued;
    /// <summary>
    /// Keeps the "more" disclosure open or closed across rebuilds.
    /// </summary>
    private bool _moreOpen;

    public static void Open(PhoneShell shell)
    {
        var hub = shell.Host.Talk;
        // Without a talk hub the page is not opened at all.
        if (hub == null) return;
        var page = new TalkRosterPage(shell);
        shell.Pages.Push(page);
        // The roster load is not awaited; its results arrive through Changed and trigger Queue.
        hub.Changed += page.Queue;
        _ = hub.LoadRosterAsync();
    }

    private TalkRosterPage(PhoneShell shell)
    {
        _shell = shell;
        Title = PhoneStrings.CtrTkTitle;
        this.TestId("talk-roster");
        _dial.TestId("talk-roster-dial-number").A11yName(PhoneStrings.CtrTkDialHint);
        _dial.KeyDown += OnDialKeyDown;
        var scroll = new ScrollViewer { Focusable = false,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        scroll.Content = new Border { MaxWidth = 720, Padding = new(16, 12, 20, 24), Child = _body };
        Content = scroll;
        Render();
    }

    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        // The flag is cleared inside the posted action before rendering, so a change arriving
        // after that point queues another pass.
        WpfCompat.BeginInvoke(Dispatcher, () => { _queued = false; Render(); });
    }

    protected override void OnClosed()
    {
        if (_shell.Host.Talk is { } h) h.Changed -= Queue;
    }

    private async void Act(Func<Task<string?>> act)
    {
        // New actions are ignored while one runs; this Render shows all rows and the dial button
        // disabled.
        if (_busy) return;
        _busy = true;
        _error = null;
        Render();
        // The action's result becomes the shown error; null means nothing to show.
        try { _error = await act(); }
        finally { _busy = false; Render(); }
    }

    private void Call(string? ext, string? group)
        => Act(async () =>
        {
            string? err = null;
            // TalkUi.Start sends failures to this callback instead of a toast, so the message
            // lands in _error.
            await TalkUi.Start(_shell, ext, group, t => err = t);
            return err;
        });

    private void Dial()
    {
        // Keeps only ASCII digits, '#' and '*': for example "12-3 4#" becomes "1234#".
        var key = new string(_dial.Text.Where(static c =>
            char.IsAsciiDigit(c) || c == '#' || c == '*').ToArray());
        if (key.Length == 0) return;
        Call(key, null);
    }

    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.CtrTkIntro, 0));
        // Without a hub only the intro caption is shown.
        if (_shell.Host.Talk is not { } hub) return;
        var roster = hub.Roster;
        if (_error is { } e)
            _body.Children.Add(Kit.Colored(Kit.Caption(e, 8), "Garvora.Brand.Danger.Brush").TestId("talk-roster-error"));
        // An explanation appears only when the roster is unavailable and its reason maps to a
        // known string key.
        if (!roster.Available && TalkKeys.ExplainKey(roster.Reason) is { } key)
            _body.Children.Add(Kit.Text(PhoneStrings.Table.Get(key), "Garvora.Text.Body", 12));

        var rows = new List<Control>();
        foreach (var c in roster.Colleagues)
        {
            // A colleague with an empty or missing label is shown by extension.
            var item = Kit.NavRow(c.Label is { Length: > 0 } lbl ? lbl : c.Ext,
                PhoneStrings.InternalNumber(c.Ext), "talk-roster-colleague",
                () => Call(c.Ext, null), null);
            // Rows stay visible but disabled while the roster is unavailable or an action runs.
            item.IsEnabled = roster.Available && !_busy;
            rows.Add(item);
        }
        if (rows.Count == 0) rows.Add(Kit.Caption(PhoneStrings.CtrTkEmpty, 0));
        _body.Children.Add(Kit.Section(PhoneStrings.CtrTkColleagues, null, rows, 12));

        if (roster.Groups.Count > 0)
        {
            var grows = new List<Control>();
            foreach (var g in roster.Groups)
            {
                var meta = (g.Mine ? PhoneStrings.CtrTkMyGroup + " · " : "")
                    + PhoneStrings.CtrTkMembers(g.Members);
                var groupRow = Kit.NavRow(g.Name, meta, "talk-roster-group",
                    () => Call(null, g.Code), null);
                groupRow.IsEnabled = roster.Available && !_busy;
                grows.Add(groupRow);
            }
            _body.Children.Add(Kit.Section(PhoneStrings.CtrTkGroups, null, grows, 12));
        }

        // A control can have only one parent, so _dial is detached from its old row before the
        // body is rebuilt.
        if (_dial.Parent is Panel p) p.Children.Remove(_dial);
        _body.Children.Add(Kit.Disclosure(PhoneStrings.CtrIsMore, "talk-roster-more", () =>
        {
            var row = new DockPanel { Margin = new(0, 4, 0, 0) };
            var go = Kit.Button(PhoneStrings.CtrTkDialGo, primary: true,
                "talk-roster-dial-go", Dial);
            go.Margin = new(8, 0, 0, 0);
            go.IsEnabled = roster.Available && !_busy;
            DockPanel.SetDock(go, Dock.Right);
            row.Children.Add(go);
            // The builder detaches _dial again in case it still sits in a row from an earlier
            // build.
            if (_dial.Parent is Panel p2) p2.Children.Remove(_dial);
            row.Children.Add(_dial);
            return Kit.Section(PhoneStrings.CtrTkDial, "talk-roster-dial", [
                Kit.Caption(PhoneStrings.CtrTkDialHint, 0), row], 12);
        }, _moreOpen, open => _moreOpen = open));
    }

    private void OnDialKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter in the dial field acts like the go button.
        if (e.Key == Key.Enter)
            Dial();
    }
}
