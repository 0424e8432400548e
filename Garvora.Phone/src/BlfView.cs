/*
 * Shows a board of BLF lamps merged from three sources: rows from a caller-supplied delegate,
 * local SIP line rows (only when the view is built with local set), and peer rows. Nothing is
 * drawn until Loaded, which subscribes to lamp, line, gesture, engine and peer change events and
 * renders once; Unloaded detaches them and stops peer presence watching. Every change queues a
 * full Render that rebuilds the filter chips, the layout toolbar and the list or grid from
 * scratch. For each row, ActionsOf works out what the lamp allows, and Commands turns that into
 * one ordered list that tap, swipe, buttons and menus all share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.LocalSip;
using Garvora.Phone.P2p;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Blf;
using Garvora.Voip.Local;
using static Garvora.Phone.Compat.WpfCompat;
using static Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>Из общего списка контактов показывает только те, у которых есть лампа BLF,
/// одно касание — набор номера. Лампы берутся с сервера, с локальных SIP-линий
/// и от равноправных участников сети.</summary>
public sealed class BlfView : UserControl
{
    private readonly PhoneHost _host;
    /// <summary>
    /// Called again on every Render, so server rows always reflect the delegate's current answer.
    /// </summary>
    private readonly Func<IReadOnlyList<LampRow>> _garvora;
    /// <summary>
    /// Includes local rows, shows the add-lamp button and picks the SIP-specific empty title.
    /// </summary>
    private readonly bool _local;
    private readonly Action<StackPage> _push;
    private readonly Action<string, string> _dial;
    private readonly BlfBoardOptions _opt;
    private readonly StackPanel _root = new();
    /// <summary>
    /// Survives re-renders; Render resets it to All when the selected filter is no longer offered.
    /// </summary>
    private LampFilter _filter;
    // По умолчанию — списком: имя + цветная точка + действия; плитка — переключатель.
    private bool _grid;

    public BlfView(PhoneHost host, Func<IReadOnlyList<LampRow>> garvora, bool local,
        Action<StackPage> push, Action<string, string> dial, BlfBoardOptions? options = null)
    {
        _host = host; _garvora = garvora; _local = local; _push = push; _dial = dial;
        _opt = options ?? new BlfBoardOptions();
        this.TestId(_opt.Embedded ? "contacts_board" : "blf_screen");
        // When embedded, _root is placed directly with no ScrollViewer or padding, so the
        // surrounding page handles scrolling.
        Content = _opt.Embedded
            ? _root
            : new ScrollViewer
            {
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                Content = new Avalonia.Controls.Border
                {
                    Padding = new Avalonia.Thickness(16, 8, 20, 16),
                    Child = _root,
                },
            };

        // Subscribing here, not in the constructor, keeps a view that is detached from the tree
        // from receiving events; Unloaded removes exactly the same handlers.
        Loaded += (_, _) =>
        {
            _host.Local.LampsChanged += OnChanged;
            _host.Local.LinesChanged += OnChanged;
            _host.Prefs.GesturesChanged += OnChanged;
            _host.Engine?.Changed += OnChanged;
            _host.Peer.Changed += OnChanged;
            // Paired with WatchPresence(false) in Unloaded, so presence is watched only while the
            // board is on screen.
            _host.Peer.WatchPresence(true);
            Render();
        };
        Unloaded += (_, _) =>
        {
            _host.Local.LampsChanged -= OnChanged;
            _host.Local.LinesChanged -= OnChanged;
            _host.Prefs.GesturesChanged -= OnChanged;
            _host.Engine?.Changed -= OnChanged;
            _host.Peer.Changed -= OnChanged;
            _host.Peer.WatchPresence(false);
        };
    }

    /// <summary>
    /// Posts Render through the dispatcher instead of calling it inline, so each event in a burst
    /// queues its own full rebuild.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    public void Render()
    {
        // Everything below is rebuilt each time; only _filter and _grid carry over between
        // renders.
        _root.Children.Clear();
        var peers = _host.Peer.Rows();
        // A missing query delegate or a null result becomes an empty string, which matches every
        // row.
        var q = _opt.Query?.Invoke()?.Trim() ?? "";
        // Names match case-insensitively, targets only by exact ordinal substring: for the query
        // "ann", the name "Anna" matches, but a target matches only if it contains "ann" exactly.
        bool Match(LampRow r) =>
            q.Length == 0
            || r.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || r.Target.Contains(q, StringComparison.Ordinal);
        var garvora = _garvora();
        var local = _local ? _host.Local.Rows() : [];
        // The query is applied before the lamp filter, so the later empty-state check on all.Count
        // already reflects the query.
        var all = garvora.Concat(local).Concat(peers).Where(Match).ToList();
        // The Peers chip appears only when peer rows exist, and the options hook can hide any
        // filter.
        bool FilterShown(LampFilter f) => (f != LampFilter.Peers || peers.Count > 0)
            && (_opt.FilterShown?.Invoke(f) ?? true);
        // For example, if the last peer disappears while Peers is selected, the board falls back
        // to All instead of showing an unreachable filter.
        if (!FilterShown(_filter)) _filter = LampFilter.All;

        var chips = new WrapPanel().TestId(PhoneUiElements.Id(PhoneUiElement.BlfFilters));
        // When KindsId is set and at least one PBX filter is visible, the All, Pbx1 and Pbx2 chips
        // are grouped in a horizontal sub-panel placed first among the chips.
        var pbx = _opt.KindsId is not null && (FilterShown(LampFilter.Pbx1) || FilterShown(LampFilter.Pbx2))
            ? new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal }.TestId(_opt.KindsId)
            : null;
        if (pbx is not null) chips.Children.Add(pbx);
        foreach (var f in Enum.GetValues<LampFilter>())
        {
            if (!FilterShown(f)) continue;
            // The click handler captures this iteration's f, stores it as the filter and
            // re-renders.
            var chip = PhoneChips.Filter(Table.Get(LampBoard.FilterKey(f)), _filter == f,
                FilterId(f), "blf-filter", () => { _filter = f; Render(); });
            if (pbx is not null && f is LampFilter.All or LampFilter.Pbx1 or LampFilter.Pbx2) pbx.Children.Add(chip);
            else chips.Children.Add(chip);
        }
        _root.Children.Add(chips);

        var toolbar = new WrapPanel { Margin = new Avalonia.Thickness(0, 4, 0, 4) }.TestId("blf_layout");
        toolbar.Children.Add(PhoneChips.Filter(SaBlfList, !_grid, "blf_layout_list", "blf-layout",
            () => { _grid = false; Render(); }));
        toolbar.Children.Add(PhoneChips.Filter(SaBlfGrid, _grid, "blf_layout_grid", "blf-layout",
            () => { _grid = true; Render(); }));
        if (_local) toolbar.Children.Add(Kit.TextButton("＋ " + SaLampAdd, "blf_add", () => Edit(null)));
        if (_host.Peer.Enabled)
            toolbar.Children.Add(Kit.TextButton("＋ " + PpAdd, "p2p-lamps-add",
                () => _push(new Phone.Ui.P2p.P2pAddDevicePage(_host))));
        // Extra controls from the options go after the built-in layout and add buttons.
        foreach (var x in _opt.Trailing?.Invoke() ?? []) toolbar.Children.Add(x);
        _root.Children.Add(toolbar);

        var shown = LampBoard.Filter(all, _filter);
        var body = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.BlfList));
        // The peer marker is added whenever peer rows exist, even if the current filter hides
        // them.
        if (peers.Count > 0) body.Children.Add(Phone.Ui.P2p.P2pUi.PeerLampsMarker());
        // The options hook receives the query and whether a non-All filter is active. Otherwise
        // the default title is SaBlfEmptySip only on a local board where nothing matched before
        // filtering.
        if (shown.Count == 0)
            body.Children.Add(_opt.Empty?.Invoke(q, _filter != LampFilter.All) ?? new EmptyState
                { Title = all.Count == 0 && _local ? SaBlfEmptySip : NobodyFound });
        else if (_grid)
        {
            var tiles = new WrapPanel();
            foreach (var r in shown) tiles.Children.Add(Tile(r));
            body.Children.Add(tiles);
        }
        else
        {
            // Список — групповой стиль настроек: «скруглённая лента, строки, разделители».
            var group = new System.Collections.Generic.List<Control>();
            foreach (var r in shown) group.Add(Row(r));
            body.Children.Add(Kit.Group(null, group));
        }
        _root.Children.Add(body);
    }

    /// <summary>
    /// Peers always gets a fixed id. Other filters use the options id or a generated one, so Pbx1
    /// becomes "blf_filter_pbx1".
    /// </summary>
    private string FilterId(LampFilter f) => f switch
    {
        LampFilter.Peers => "p2p-lamps-filter",
        _ => _opt.FilterId?.Invoke(f) ?? "blf_filter_" + f.ToString().ToLowerInvariant(),
    };

    /// <summary>Поднятая трубка и её звонок, если разговор есть: без него у лампы не
    /// предложат слепой перевод.</summary>
    private (string CallId, string LineId)? OwnCall()
    {
        // Only the first talking call counts; with no engine or no talking call, the result is
        // null.
        var a = _host.Engine?.Calls.FirstOrDefault(c => c.IsTalking);
        return a is null ? null : (a.Id, a.LocalLineId);
    }

    private BlfActions.Result ActionsOf(LampRow r)
    {
        var own = OwnCall();
        // A talking call without a local line is passed with the line id "garvora"; pickup details
        // are looked up only for local rows.
        return LampBoard.Actions(r, own is null ? null : new("active", own.Value.LineId ?? "garvora"),
            r.Source == LampSource.Local ? _host.Local.PickupOf(r.LineId!) : null);
    }

    /// <summary>Команды — одним списком на строку/плитку: и кнопками, и в контекстном
    /// меню, и для жестов.</summary>
    private IReadOnlyList<SipMode.RowAction> Commands(LampRow r, BlfActions.Result a)
    {
        // The user's own lamp has no commands, so tap and swipe have nothing to run.
        if (r.Me) return [];
        // Call is always first, so Row and Tile use it as the tap default through FirstOrDefault.
        var rows = new List<SipMode.RowAction> { new("call", SaActCall, () => _dial(r.Target, r.LineId!)) };
        // Either pickup detail enables pickup; the prefix is dialled when present, otherwise the
        // lamp's target.
        if (a.Dial.PickupReplaces is not null || a.Dial.PickupPrefix is not null)
            rows.Add(new("pickup", SaActPickup, () => _dial(a.Dial.PickupPrefix ?? r.Target, r.LineId!)));
        if (a.Dial.PickupGroup is { } group)
            rows.Add(new("pickupGroup", SaActPickup + " · " + group, () => _dial(group, r.LineId!)));
        // Blind transfer is offered only while a talking call exists. A lamp that has transfer
        // disabled instead gets a command that only shows an explanatory toast.
        if (a.Actions.Contains("transferBlind") && OwnCall() is { } own)
            rows.Add(new("transfer", SaActTransferBlind,
                () => _host.Engine?.TransferBlind(own.CallId, r.Target)));
        else if (a.Disabled.ContainsKey("transfer"))
            rows.Add(new("transferOther", SaActTransfer,
                () => GarvoraToasts.Show(this, SaTransferOtherPbx)));
        if (r.Source == LampSource.Peer)
        {
            // Takes the text after the "peer:" prefix as the device id; a key shorter than the
            // prefix would throw here.
            var hex = r.Key["peer:".Length..];
            rows.Add(new("edit", SaActEdit, () => _push(new Phone.Ui.P2p.P2pDevicePage(_host, hex))));
            rows.Add(new("remove", PpRemoveDevice, () =>
            {
                // The device is looked up at click time, so a device that has already disappeared
                // makes the command do nothing.
                if (_host.Peer.Device(hex) is { } p) Phone.Ui.P2p.P2pDevicePage.ConfirmRemove(this, _host.Peer, p);
            }));
        }
        else if (r.Source == LampSource.Local)
        {
            rows.Add(new("edit", SaActEdit, () => Edit(r)));
            rows.Add(new("remove", SaActRemove, () => _host.Local.RemoveLamp(r.LineId!, r.Target)));
        }
        return rows;
    }

    /// <summary>Строка: цветная точка, имя, состояние. Нажатие — первая команда,
    /// тяга — по настройкам жестов, остальные команды — в меню.</summary>
    private Control Row(LampRow r)
    {
        // The row key makes the gesture id unique per lamp.
        var gestureId = $"{PhoneUiElements.Id(PhoneUiElement.BlfRow)}-{r.Key}";
        var acts = ActionsOf(r);
        var commands = Commands(r, acts);
        var w = _host.Prefs.Gestures;
        // The left swipe is resolved from the gesture preferences and the row's traits; the last
        // argument allows transfer only if a talking call exists and the lamp permits blind
        // transfer.
        var left = Phone.LocalSip.SwipeRules.Action(SwipeRules.ListKind.Normal, SwipeDir.Left,
            new SwipeRules.Item(true, null, null, false, r.State.ToString(),
                commands.Any(c => c.Id == "pickup"),
                r.Source == LampSource.Local), w,
            OwnCall() is not null && acts.Actions.Contains("transferBlind"));
        // The tap default is the first command only when a right-swipe action is configured for a
        // plain item; otherwise it is null.
        var rowDefault = Phone.LocalSip.SwipeRules.Action(SwipeRules.ListKind.Normal, SwipeDir.Right,
            new SwipeRules.Item(true), w) is not null
            ? commands.FirstOrDefault() : null;
        // Maps the left-swipe action id to the command with the same id; if no such command
        // exists, follow stays null.
        var follow = left is null ? null : commands.FirstOrDefault(c => c.Id == left);
        // A server row from the GarvoraRow option replaces the built-in layout and keeps only the
        // gesture wrapper.
        if (r.Source == LampSource.Garvora && _opt.GarvoraRow?.Invoke(r, commands) is { } custom)
            return SipMode.RowActions.Wrap(custom, gestureId, r.Name, rowDefault!, follow, w, ownChrome: true);
        var p2p = r.Source == LampSource.Peer;
        string state;
        if (!p2p)
        {
            // Non-peer subtitles join the state label, the ringing caller when known, and the
            // title of the local line when it is found, each separated by " · ".
            state = Table.Get(LampBoard.LabelKey(r.State));
            if (r.State == BlfLamp.State.Ringing && r.Peer is { Length: > 0 } from)
                state += " · " + SaLampRingingFrom(from);
            if (r.LineId is not null && _host.Local.Store.Find(r.LineId) is { } line)
                state += " · " + line.Title;
        }
        else state = PeerSubtitle(r);
        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 12, Height = 12, Fill = Color(r.State),
            Margin = new Avalonia.Thickness(0, 0, 12, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        // Peer rows show only their status; other rows prefix it with the target.
        var main = Kit.Row(dot, r.Name, p2p ? state : r.Target + " · " + state);
        // These empty Controls carry only test ids, marking pickup, local source and transfer on
        // the row without any visible change.
        if (commands.Any(c => c.Id == "pickup"))
            main.Children.Add(Garvora.UI.Controls.TestIdExtensions.TestId<Control>(new Control(),
                PhoneUiElements.Id(PhoneUiElement.BlfPickup)));
        if (r.Source == LampSource.Local)
            main.Children.Add(Garvora.UI.Controls.TestIdExtensions.TestId<Control>(new Control(),
                PhoneUiElements.Id(PhoneUiElement.BlfLocal)));
        if (acts.Actions.Contains("transferBlind"))
            main.Children.Add(Garvora.UI.Controls.TestIdExtensions.TestId<Control>(new Control(),
                PhoneUiElements.Id(PhoneUiElement.BlfTransfer)));
        return SipMode.RowActions.Wrap(main, gestureId, r.Name, rowDefault!, follow, w, commands, false);
    }

    /// <summary>Плитка: цветная полоска сверху — цвет состояния, как подсветка клавиши.</summary>
    private Control Tile(LampRow r)
    {
        var acts = ActionsOf(r);
        var commands = Commands(r, acts);
        // Tiles have a fixed width of 120, so the WrapPanel lays them out in even columns.
        var stack = new StackPanel { Width = 120, Margin = new Avalonia.Thickness(0, 0, 8, 8) };
        stack.Children.Add(new Avalonia.Controls.Border
        {
            Height = 6, Background = Color(r.State),
            CornerRadius = new Avalonia.CornerRadius(3),
        });
        stack.Children.Add(Kit.Text(r.Name, "Garvora.Text.Body", 6));
        stack.Children.Add(Kit.Caption(r.Source == LampSource.Peer
            ? PeerSubtitle(r)
            : r.Target + " · " + Table.Get(LampBoard.LabelKey(r.State)), 0));
        var card = Kit.Card(stack, 0);
        // A server tile with a custom menu uses its own chrome and that menu as its context menu,
        // instead of the command list.
        if (r.Source == LampSource.Garvora && _opt.GarvoraMenu?.Invoke(r, commands) is { } menu)
        {
            var wrapped = SipMode.RowActions.Wrap(card, "blf_tile-" + r.Key, r.Name, commands.FirstOrDefault()!, null, _host.Prefs.Gestures, ownChrome: true);
            wrapped.ContextMenu = menu;
            return wrapped;
        }
        // Tiles pass no follow command, so unlike rows they have no swipe-follow action.
        return SipMode.RowActions.Wrap(card, "blf_tile-" + r.Key, r.Name, commands.FirstOrDefault()!, null, _host.Prefs.Gestures, commands);
    }

    /// <summary>Цвет состояния: зелёная — свободна, жёлтая — звонит, красная — занята,
    /// серая — остальное.</summary>
    private static Brush Color(BlfLamp.State s) => s switch
    {
        BlfLamp.State.Idle => Kit.Green,
        BlfLamp.State.Ringing => Kit.Amber,
        BlfLamp.State.Busy or BlfLamp.State.Talking or BlfLamp.State.OnHold => Kit.Red,
        _ => Kit.Gray,
    };

    /// <summary>
    /// A null row opens the page for adding a new lamp; a row opens it for editing.
    /// </summary>
    private void Edit(LampRow? r) => _push(new LampEditPage(_host, r));

    /// <summary>Подпись участника сети: состояние и, если известна, достижимость.</summary>
    private static string PeerSubtitle(LampRow r)
    {
        var state = Table.Get(LampBoard.LabelKey(r.State));
        // When reachability is unknown, the subtitle is just the state label.
        var reach = Phone.Ui.P2p.P2pUi.ReachText(r.Peer);
        return state + (reach is null ? "" : " · " + reach);
    }
}
