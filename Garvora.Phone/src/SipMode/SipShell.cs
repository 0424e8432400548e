/*
 * Builds the SIP-mode phone interface. A bottom navigation bar picks which tab page is built into
 * the content area under a title row, all inside a page stack that settings, account and device
 * pages are pushed onto. While the engine has any active call, a call panel takes the stack's
 * place in the main area unless the user minimizes it, and a call with an unseen id brings it back
 * to the front. Handlers attached on Loaded and detached on Unloaded refresh the visible tab on
 * line, log, peer, gesture and language changes, each queued through the dispatcher. Every dial
 * path (Dial tab, recents, BLF view) goes through Call, which sends "p2p:" numbers to the peer
 * service and all others to the engine on a chosen or default line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.UiModel;
using Garvora.UI;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Navigation;

namespace Garvora.Phone.Ui.SipMode;

/// <summary>The SIP-mode shell: four tabs, a title row with the settings
/// button, and the call panel shown over them while a call is active.</summary>
public sealed class SipShell : UserControl
{
    private readonly PhoneHost _host;
    /// <summary>
    /// Not used by the shell itself; it is handed to each settings page the gear button opens.
    /// </summary>
    private readonly Func<System.Threading.Tasks.Task> _signIn;
    private readonly NavigationShell _nav = new();
    private readonly PageStack _stack = new();
    private readonly ContentControl _tabContent = new();
    private readonly TextBlock _title = new()
    {
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly ContentControl _main = new();
    /// <summary>
    /// Fires once a second and forwards to the call panel's Tick while a panel exists; started on
    /// Loaded and stopped on Unloaded.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Null whenever the engine reports no active call; created on the first active call and
    /// dropped when the last one ends.
    /// </summary>
    private SipCallPanel? _call;
    /// <summary>
    /// True while a panel exists but the page stack is shown in its place; reset when a call with a
    /// new id appears.
    /// </summary>
    private bool _callMinimized;
    /// <summary>
    /// Ids of the active calls at the last render, compared against the next engine update to spot
    /// calls the panel has not shown yet.
    /// </summary>
    private string[] _callIds = [];
    private PhoneTab _tab;
    /// <summary>
    /// One instance kept for the shell's lifetime, so a typed or prefilled number survives each
    /// rebuild of the Dial tab.
    /// </summary>
    private readonly WpfTextBox _number = new() { MinHeight = 36, FontSize = 20 };
    /// <summary>
    /// Line id of the last dial attempt, used to reselect that line when the combobox has no
    /// current selection.
    /// </summary>
    private string? _dialLine;
    private readonly ComboBox _lines = new()
    {
        MinWidth = 220,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    public SipShell(PhoneHost host, Func<System.Threading.Tasks.Task> signIn)
    {
        _host = host;
        _signIn = signIn;
        // One navigation item per PhoneTab value; the discard arm builds the Contacts item, whose
        // label is the BLF title.
        foreach (PhoneTab t in Enum.GetValues<PhoneTab>())
        {
            _nav.Items.Add(t switch
            {
                PhoneTab.Home => new NavItem(
                    PhoneTabs.Id(PhoneTab.Home), PhoneStrings.TabHome, "home"),
                PhoneTab.Dial => new NavItem(
                    PhoneTabs.Id(PhoneTab.Dial), PhoneStrings.TabDial, "dialpad"),
                PhoneTab.Calls => new NavItem(
                    PhoneTabs.Id(PhoneTab.Calls), PhoneStrings.TabCalls, "history"),
                _ => new NavItem(
                    PhoneTabs.Id(PhoneTab.Contacts), PhoneStrings.SaBlfTitle, "contacts")
            });
        }
        _nav.Mode = NavMode.Bottom;
        _nav.TestId(PhoneUiElements.Id(PhoneUiElement.TabBar));
        // The selected item's test id is mapped back to a tab; a null or unknown id leaves the
        // current tab unchanged.
        _nav.SelectionChanged += (_, e) =>
        {
            if (PhoneTabs.Of(e.Item2?.TestId) is { } t)
            {
                _tab = t;
                RenderTab();
            }
        };
        DockPanel title = new() { MinHeight = 56 };
        Button set = new() { Content = new GarvoraIcon { Concept = "settings" } };
        set.ToolTip = PhoneStrings.Settings;
        set.TestId(PhoneUiElements.Id(PhoneUiElement.GearButton)).A11yName(PhoneStrings.Settings);
        set.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Style.IconButton");
        // The settings page gets a callback that rebuilds the current tab through the dispatcher,
        // so changes made there show on return.
        set.Click += (_, _) => _stack.Push(new SipSettingsPage(_host, _signIn, () =>
            WpfCompat.BeginInvoke(Dispatcher, RenderTab)));
        // The button is docked right before the title is added, so the title, as the last child,
        // fills the remaining width.
        DockPanel.SetDock(set, Dock.Right);
        title.Children.Add(set);
        _title.SetResourceReference(TextBlock.FontSizeProperty, "Garvora.Density.TitleFontSize");
        title.Children.Add(_title.TestId("tab_title"));
        DockPanel page = new();
        Border bar = new() { Padding = new Thickness(16, 4, 8, 4), Child = title };
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
        // Added last so it fills the space below the title bar.
        page.Children.Add(_tabContent);
        _stack.Root = page;
        // The bottom bar shows only at the stack's root page and only when no call panel covers
        // the stack, or the panel is minimized.
        _stack.Changed += (_, _) => _nav.IsNavVisible = _stack.AtRoot && (_call == null || _callMinimized);
        _main.Content = _stack;
        _nav.Content = _main;
        Content = _nav;
        _tick.Tick += (_, _) => _call?.Tick();
        // The engine may be null, in which case only the line, log, peer, gesture and language
        // events are watched.
        Loaded += (_, _) =>
        {
            if (_host.Engine is { } e)
            {
                e.Changed += OnEngineChanged;
            }
            _host.Local.LinesChanged += OnLocalChanged;
            _host.Local.Log.Changed += OnLocalChanged;
            _host.Peer.Log.Changed += OnLocalChanged;
            _host.Peer.Changed += OnPeerChanged;
            _host.Prefs.GesturesChanged += OnLocalChanged;
            GarvoraLanguage.Changed += OnLanguage;
            _tick.Start();
            // Home is selected only when nothing is selected yet, so reloading the control keeps
            // the tab the user was on.
            if (_nav.SelectedItem == null)
            {
                _nav.Select(PhoneTabs.Id(PhoneTab.Home));
            }
            // Run once on load so a call that was already active gets its panel without waiting
            // for an engine event.
            OnEngineChanged();
        };
        // Mirrors every subscription made on Loaded, so an unloaded shell stops reacting to host
        // events and stops the timer.
        Unloaded += (_, _) =>
        {
            if (_host.Engine is { } e)
            {
                e.Changed -= OnEngineChanged;
            }
            _host.Local.LinesChanged -= OnLocalChanged;
            _host.Local.Log.Changed -= OnLocalChanged;
            _host.Peer.Log.Changed -= OnLocalChanged;
            _host.Peer.Changed -= OnPeerChanged;
            _host.Prefs.GesturesChanged -= OnLocalChanged;
            GarvoraLanguage.Changed -= OnLanguage;
            _tick.Stop();
        };
    }

    /// <summary>Retranslate the open pages and rebuild the current tab,
    /// keeping the selected tab.</summary>
    private void OnLanguage(object? s, EventArgs e) =>
        WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            // Pushed pages retranslate themselves; the title and current tab are rebuilt from
            // scratch.
            _stack.RefreshTexts();
            RenderTab();
        });

    /// <summary>Line states and counts change with every local change;
    /// rebuild the open tab so they are not stale. The dial page keeps its
    /// field and keypad and only refreshes its lines.</summary>
    private void OnLocalChanged() => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        // On the Dial tab only the line combobox is refilled, leaving the number field and keypad
        // in place.
        if (_tab == PhoneTab.Dial)
        {
            RenderDialLines();
        }
        else
        {
            RenderTab();
        }
    });

    /// <summary>Device list, presence and the Home row's online count.</summary>
    private void OnPeerChanged() => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        if (_tab == PhoneTab.Home)
        {
            RenderTab();
        }
    });

    /// <summary>Open the add-a-device page.</summary>
    public void OpenAddDevice() => _stack.Push(new Ui.P2p.P2pAddDevicePage(_host));

    /// <summary>
    /// Only calls marked active count. With one call minimized and a second ringing in, the list
    /// holds two ids, one missing from the previous set, so the panel is brought to the front
    /// again.
    /// </summary>
    private void OnEngineChanged() => WpfCompat.BeginInvoke(Dispatcher, () =>
    {
        List<PhoneCallView> calls = _host.Engine is { } e
            ? e.Calls.Where(c => c.IsActive).ToList()
            : [];
        if (calls.Count == 0)
        {
            // The last call ended: drop the panel, put the stack back and restore the bar
            // according to the stack's depth.
            if (_call != null)
            {
                _call = null;
                _callMinimized = false;
                _main.Content = _stack;
                _nav.IsNavVisible = _stack.AtRoot;
            }
            return;
        }
        if (_call == null)
        {
            // The panel's minimize callback keeps the panel object alive but swaps the stack back
            // in.
            _call = new SipCallPanel(_host, () =>
            {
                _callMinimized = true;
                _main.Content = _stack;
                _nav.IsNavVisible = _stack.AtRoot;
            });
            // Opening the add-device page from a call minimizes the panel first so the pushed page
            // is visible.
            _call.OpenAddDevice = () =>
            {
                _callMinimized = true;
                _main.Content = _stack;
                OpenAddDevice();
            };
            _callMinimized = false;
        }
        // A call the panel has not shown yet (placed from a device page, or ringing in) comes to the
        // front over a minimized one.
        if (calls.Any(c => !_callIds.Contains(c.Id))) _callMinimized = false;
        // Recorded after the comparison above, so the next update is judged against this render.
        _callIds = [.. calls.Select(c => c.Id)];
        _call.Render(calls);
        // A minimized panel is still rendered so its state stays current, but the stack stays in
        // front.
        if (!_callMinimized)
        {
            _main.Content = _call;
            _nav.IsNavVisible = false;
        }
    });

    /// <summary>Bring a minimized call panel back to the front.</summary>
    public void ShowCall()
    {
        // Clears the flag, then re-runs the engine check; with no active call nothing is shown.
        _callMinimized = false;
        OnEngineChanged();
    }

    /// <summary>Fill the dial field and switch to the Dial tab; the call is
    /// not placed.</summary>
    public void Dial(string number)
    {
        // The shared field is filled first, so the Dial tab rebuilt by the selection handler
        // already shows the number.
        _number.Text = number;
        _nav.Select(PhoneTabs.Id(PhoneTab.Dial));
    }

    private void RenderTab()
    {
        // Title and content use the same default arm, so any tab other than the three named ones
        // shows the BLF view.
        _title.Text = _tab switch
        {
            PhoneTab.Home => PhoneStrings.TabHome,
            PhoneTab.Dial => PhoneStrings.TabDial,
            PhoneTab.Calls => PhoneStrings.TabCalls,
            _ => PhoneStrings.SaBlfTitle
        };
        _tabContent.Content = _tab switch
        {
            PhoneTab.Home => Home(),
            PhoneTab.Dial => DialTab(),
            PhoneTab.Calls => Calls(),
            _ => new BlfView(
                _host,
                () => [],
                local: true,
                push: _stack.Push,
                dial: (n, line) => Call(n, line))
        };
    }

    private static ScrollViewer Scroll(Control content) => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new Border { Padding = new Thickness(16, 8, 20, 16), Child = content }
    };

    /// <summary>
    /// Lists each local line with its state, a link to manage lines, the peer entry when peers are
    /// enabled, and notes about storage.
    /// </summary>
    private Control Home()
    {
        StackPanel s = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.SaHomeBody));
        s.Children.Add(Kit.Label(PhoneStrings.SaHomeLines, 0));
        IReadOnlyList<LocalLineView> states = _host.Local.States;
        // All is true on an empty list, so the no-lines caption also shows when no lines exist at
        // all.
        if (states.All(v => !v.Registered))
        {
            s.Children.Add(Kit.Caption(PhoneStrings.SaHomeNoLines, 4));
        }
        // Each row id takes the eight characters after the "local:" prefix of the line id, e.g.
        // "local:3f9a2c71e0" gives "home_sip_line_3f9a2c71"; an id shorter than prefix plus eight
        // throws.
        List<Control> rows = states.Select(v => (Control)Kit.NavRow(
            v.Line.Title,
            Settings.SipLineText.State(v),
            "home_sip_line_" + v.Id["local:".Length..][..8],
            () => _stack.Push(new Settings.SipAccountPage(_host, v.Line)))).ToList();
        // The primary action on the SIP home: without a line none of this
        // works, so it lives here as well as in the Settings tab.
        rows.Add(Kit.NavRow(
            PhoneStrings.SaLinesTitle,
            null,
            PhoneUiElements.Id(PhoneUiElement.SaHomeManageLines),
            () => _stack.Push(new Settings.SipLinesPage(_host))));
        // The peers entry, with its own online count, so a user with a peer
        // but no line still has a way in.
        if (_host.Peer.Enabled)
        {
            rows.Add(P2p.P2pUi.SettingsRow(_host, _stack.Push));
        }
        s.Children.Add(Kit.Group(null, rows, 8));
        // Secrets kept in memory only last for this session, so say it on
        // the page itself.
        if (!_host.Local.Store.Secrets.Persistent)
        {
            s.Children.Add(Kit.Caption(PhoneStrings.WinSaSecretMemoryOnly, 12)
                .Colored("Garvora.Brand.Warning.Brush")
                .TestId(PhoneUiElements.Id(PhoneUiElement.SaHomeMemoryOnlyNote)));
        }
        s.Children.Add(Kit.Caption(PhoneStrings.SaLinesLocalNote, 12));
        return Scroll(s);
    }

    /// <summary>Dial field, number pad and line selector. Dials on Enter or
    /// the Call button.</summary>
    private Control DialTab()
    {
        StackPanel p = new();
        (_number.Parent as Panel)?.Children.Remove(_number);
        p.Children.Add(_number.TestId("dial_number"));
        AutomationProperties.SetName(_number, PhoneStrings.TabDial);
        _number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                DialNow();
                e.Handled = true;
            }
        };
        UniformGrid pad = new() { Columns = 3, Margin = new Thickness(0, 8, 0, 8), MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
        // Twelve keys in keypad order fill the three-column grid as four rows; each click appends
        // its character to the field.
        foreach (char k in "123456789*0#")
        {
            Button b = new() { Content = k.ToString(), MinHeight = 44, Margin = new Thickness(4) };
            // The symbol keys get word test ids ("star", "hash") instead of their characters.
            b.TestId("dial_key_" + k switch
            {
                '*' => "star",
                '#' => "hash",
                _ => k.ToString()
            });
            b.Click += (_, _) => _number.Text += k;
            pad.Children.Add(b);
        }
        p.Children.Add(pad);
        (_lines.Parent as Panel)?.Children.Remove(_lines);
        p.Children.Add(_lines.TestId("dial_line"));
        RenderDialLines();
        p.Children.Add(Kit.Button(
            PhoneStrings.SaActCall,
            true,
            "dial_call",
            DialNow).With(b => b.Margin = new Thickness(0, 12, 0, 0)));
        return Scroll(p);
    }

    /// <summary>The combobox of registered account lines; only registered
    /// ones can place a call. Rebuilt on every line change, keeping the
    /// selection while its line is still there.</summary>
    private void RenderDialLines()
    {
        // Prefers the current selection and falls back to the last dialed line when nothing is
        // selected.
        string? keep = (_lines.SelectedItem as ComboBoxItem)?.Tag as string ?? _dialLine;
        _lines.Items.Clear();
        foreach (LocalLineView v in _host.Local.States.Where(s => s.Registered))
        {
            _lines.Items.Add(new ComboBoxItem
            {
                Content = PhoneStrings.SaDialFromLine(v.Line.Title),
                Tag = v.Id
            });
        }
        int at = _lines.Items.Cast<ComboBoxItem>().ToList()
            .FindIndex(i => (i.Tag as string) == keep);
        // If the kept line is no longer registered, the first remaining line is chosen; with two
        // registered lines left that is index 0, and with none it is -1, which makes DialNow show
        // the no-lines toast.
        _lines.SelectedIndex = at >= 0
            ? at
            : _lines.Items.Count > 0
                ? 0
                : -1;
        // With one line or none there is nothing to choose, so the selector is disabled.
        _lines.IsEnabled = _lines.Items.Count > 1;
    }

    private void DialNow()
    {
        if ((_lines.SelectedItem as ComboBoxItem)?.Tag is not string id)
        {
            GarvoraToasts.Show(this, PhoneStrings.SaHomeNoLines);
            return;
        }
        // Remembered even if the call fails, so the same line stays chosen after a rebuild.
        _dialLine = id;
        // The field is cleared only when a call actually started, so a failed attempt keeps the
        // number for a retry.
        if (Call(_number.Text, id))
        {
            _number.Text = "";
        }
    }

    /// <summary>One entry point for both calls. Returns false if nothing started.</summary>
    private bool Call(string number, string? line)
    {
        // Peer numbers are passed without their "p2p:" prefix; a null result from the peer service
        // means no call was made.
        if (PhoneEngine.IsPeer(number))
        {
            if (_host.Peer.Call(number["p2p:".Length..]) == null)
            {
                GarvoraToasts.Show(this, PhoneStrings.PpUnreachable);
                return false;
            }
            ShowCall();
            return true;
        }

        // A null line falls back to the default line; a missing engine or a null Dial result
        // counts as failure.
        line ??= _host.Local.DefaultLine?.Id;
        if (line == null || _host.Engine?.Dial(number, line: line) == null)
        {
            GarvoraToasts.Show(this, PhoneStrings.SaHomeNoLines);
            return false;
        }
        // ShowCall clears the minimized flag, so the new call comes to the front.
        ShowCall();
        return true;
    }

    private Control Calls()
    {
        StackPanel s = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.SaCallsTab));
        // Local and peer logs are merged into one list, newest first.
        List<LocalCallEntry> entries = [.. _host.Local.Log.Entries()
            .Concat(_host.Peer.Log.Entries())
            .OrderByDescending(e => e.At)];
        if (entries.Count == 0)
        {
            s.Children.Add(new EmptyState { Title = PhoneStrings.NoCallsYet });
            return Scroll(s);
        }
        GestureSettings g = _host.Prefs.Gestures;
        // Maps line ids to titles, used both for the subtitle and to check whether an entry's line
        // still exists.
        Dictionary<string, string> lines = _host.Local.Store.List().ToDictionary(l => l.Id, l => l.Title, StringComparer.Ordinal);
        List<Control> rows = [];
        foreach (LocalCallEntry e in entries)
        {
            string title = e.Name ?? e.Number;
            if (Garvora.Phone.Calls.PhoneEngine.IsPeer(e.Number))
            {
                // A peer entry is titled by the device's shown name, then the logged name, then a
                // stranger label.
                title = _host.Peer.Device(e.Number["p2p:".Length..])?.Shown ?? e.Name ?? PhoneStrings.PpStranger;
            }
            string when = e.At.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            // An outgoing 75-second call to +15550100 on a line titled Office reads "↗ +15550100 ·
            // time · duration · Office"; the missed mark shows only for incoming calls, a zero
            // duration adds nothing, and peer entries show the peer title instead of the number.
            string sub = (e.Outgoing ? "↗ " : e.Missed ? "✕ " : "↙ ")
                       + (PhoneEngine.IsPeer(e.Number) ? PhoneStrings.PpSettingsTitle : e.Number)
                       + " · " + when
                       + (e.DurationSec > 0
                           ? " · " + Kit.Duration(TimeSpan.FromSeconds(e.DurationSec))
                           : "")
                       + (lines.TryGetValue(e.LineId, out string? line)
                           ? " · " + line
                           : "");
            Grid row = Kit.Row(null, title, sub);
            // Relies on Kit.Row placing the title as the first child of its first StackPanel; a
            // different layout makes this cast throw.
            if (e.Missed)
            {
                ((TextBlock)row.Children.OfType<StackPanel>().First().Children[0])
                    .SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            }
            // The same item description is used for every row, so the swipe actions depend only on
            // the gesture settings.
            SwipeRules.Item it = new(true, "local", null, false, null, false, false);
            string number = e.Number;
            // A right swipe calls on the entry's line if that line still exists, otherwise on the
            // default line.
            RowAction? callA = SwipeRules.Action(SwipeRules.ListKind.Recents, SwipeDir.Right, it, g)
                is not null
                ? new RowAction(
                    "call",
                    PhoneStrings.SaActCall,
                    () => Call(number, lines.ContainsKey(e.LineId) ? e.LineId : null))
                : null;
            RowAction del = new("delete", PhoneStrings.SaActDelete, () => Delete(e));
            // The left swipe deletes only when the gesture rules assign an action to that
            // direction.
            RowAction? revA = SwipeRules.Action(SwipeRules.ListKind.Recents, SwipeDir.Left, it, g) is not null
                ? del
                : null;
            // The row's menu always offers call and delete; its call uses the default line rather
            // than the entry's line.
            rows.Add(RowActions.Wrap(
                row,
                PhoneUiElements.Id(PhoneUiElement.SaRecentItem) + "-" + e.Id,
                title,
                callA,
                revA,
                g,
                [new RowAction("call", PhoneStrings.SaActCall, () => Call(number, null)), del]));
        }
        s.Children.Add(Kit.Group(null, rows, 0));
        return Scroll(s);
    }

    private void Delete(LocalCallEntry e)
    {
        // Peer calls are kept in the peer log, all others in the local one.
        LocalCallLog log = PhoneEngine.IsPeer(e.Number) ? _host.Peer.Log : _host.Local.Log;
        // A null result means the entry was already gone, so no toast is shown; otherwise Undo
        // restores the removed entry into the same log it came from.
        LocalCallEntry? gone = log.Delete(e.Id);
        if (gone == null)
        {
            return;
        }
        GarvoraToasts.Show(
            this,
            PhoneStrings.SaEntryDeleted,
            PhoneStrings.SaActUndo,
            () => log.Restore(gone));
    }
}
