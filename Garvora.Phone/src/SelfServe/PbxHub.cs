/*
 * Coordinates the self-service context and PBX windows for one phone shell or one standalone
 * place. Hubs are cached: one per shell in a weak table, and one per "owner:location" key in a
 * static dictionary until ClosePlacesAsync removes it. A shell hub starts when the shell loads and
 * then refreshes on shell data changes and every five minutes. A place hub binds the board and
 * refreshes once when built. RefreshAsync fetches the context, caches the raw JSON per session,
 * owner and location, falls back to a copy no older than a day when offline, and raises Changed
 * for sections to redraw. Show keeps one window per key, and PrepareSignOutAsync revokes manage
 * ports before closing every window.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Device;
using Garvora.Phone.Manage;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Order;
using Garvora.Phone.SelfServe;
using Garvora.UI.Localization;
using Garvora.Voip;
using Avalonia.Threading;
using System.IO;

namespace Garvora.Phone.Ui.SelfServe;

// Хаб pbx-окон раздела «Услуги»: один на оболочку телефона или на выбранное место.
// Держит контекст услуг локации (с копией на случай недоступности облака), доску,
// порты управления и открытые окна — по одному на ключ.
internal sealed class PbxHub
{
    /// <summary>
    /// Monitor builds are allowed only when the variable is exactly "1".
    /// </summary>
    public static bool MonitorBuildAllowed =>
        Environment.GetEnvironmentVariable("GARVORA_PHONE_MONITOR") == "1";

    public static PbxHub For(PhoneShell shell) =>
        ByShell.GetValue(shell, s => new PbxHub(s.Host, s, null, null));

    public static PbxHub ForPlace(PhoneHost host, Avalonia.Controls.Window anchor, string ownerId,
        string locationId, string name, Action connectPlace)
    {
        // For owner "o1" and location "l2" the key is "o1:l2".
        var key = ownerId + ":" + locationId;
        if (!ByPlace.TryGetValue(key, out var hub))
            ByPlace[key] = hub = new PbxHub(host, null, anchor, new PbxPlace(ownerId, locationId, name));
        // The handler is replaced on every call, even for a cached hub, so the latest caller's
        // handler wins.
        hub._connectPlace = connectPlace;
        return hub;
    }

    // Выход/смена точки: хабы мест закрываются, кроме места нового входа.
    public static async Task ClosePlacesAsync(TimeSpan timeout, string? keepLocation = null)
    {
        // A snapshot is needed because entries are removed while looping.
        foreach (var (key, hub) in ByPlace.ToList())
        {
            // The kept place is matched by location id only, whatever its owner.
            if (keepLocation is not null && hub.LocationId == keepLocation) continue;
            // The entry is removed before the await, so a ForPlace call made meanwhile builds a
            // fresh hub.
            ByPlace.Remove(key);
            await hub.PrepareSignOutAsync(timeout);
        }
    }

    private PbxHub(PhoneHost host, PhoneShell? shell, Avalonia.Controls.Window? anchor, PbxPlace? place)
    {
        _host = host;
        _shell = shell;
        _anchor = anchor;
        _place = place;
        Board = new BoardPoller(new PhoneBoardSource(() => host.Api), null, null, new PaBoardSource(
            host.PaChannel, null, m => host.Log.Info("board", m)),
            reload => Dispatcher.UIThread.Post(reload));
        ManagePorts = new PhoneManagePorts(() => host.Api, Client, WebViewRuntimePresent, null);
        Monitor = new MonitorHub(this);
        _refresh.Tick += (_, _) => RefreshAsync();
        // A place hub has no shell events, so it binds and refreshes here once; the five-minute
        // timer starts only in Attach, which needs a shell.
        if (shell is null)
        {
            _boundLocation = LocationId;
            Board.Bind(OwnerId, LocationId);
            RefreshAsync();
            return;
        }
        shell.Loaded += (_, _) => Attach();
        shell.Unloaded += (_, _) => Detach();
        // A shell that is already loaded will not raise Loaded again; the _attached flag makes a
        // second Attach a no-op.
        if (shell.IsLoaded) Attach();
    }
    public PhoneShell? Shell => _shell;
    public bool Detached => _shell is null;
    public PhoneHost Host => _host;

    public BoardPoller Board { get; }
    public PhoneManagePorts ManagePorts { get; }
    public MonitorHub Monitor { get; }

    // «Сменить точку»: в оболочке — её выбор локации, у отдельного места — переданный обработчик.
    public void ConnectPlace()
    {
        if (_shell is { } shell) shell.SwitchLocationAsync();
        else _connectPlace?.Invoke();
    }
    public void SwitchPlace(string key)
    {
        if (_shell is { } shell) _ = shell.SwitchViewAsync(key);
    }

    // Контекст услуг локации; null — ещё не узнали.
    public PhoneContextResult? Context { get; private set; }

    public PhoneSsContext? Ctx => Context?.ContextOrNull;

    public PhoneSsContext? MonitorCtx => MonitorGate.Context(Ctx, MonitorBuildAllowed);

    // Владелец/локация: выбранного места, иначе — привязанного аккаунта.
    public string? OwnerId => _place?.OwnerId ?? Host.Connector.Account?.OwnerId;
    public string? LocationId => _place?.LocationId ?? Host.Connector.Account?.LocationId;
    public string? LocationName => _place?.Name ?? Host.Connector.Account?.LocationName;
    public string? ForeignOwnerId => OwnerId is { } o ? Host.ForeignOwner(o, LocationId) : null;

    // Команды доски через PA-канал — только если маршрут это допускает (локальная доска
    // или место, которое держит привязанный аккаунт).
    public Func<string, JsonObject?, Task<PaOutcome>>? PbxBoard(string? ownerId, string? locationId)
    {
        // The place counts as held only when the signed-in account matches both the owner and the
        // location id.
        var heldPlace = Host.Connector.Account is { } acct
            && acct.OwnerId == ownerId && acct.LocationId == locationId;
        if (!PaBoardCommands.Routes(Board.Local, heldPlace)) return null;
        var ch = Host.PaChannel;
        return (op, args) => ch.CallAsync(op, args);
    }

    public event Action? Changed;
    public event Action? WindowsClosed;

    public PhoneSsClient Client() => new("web", Program.Version, GarvoraLanguage.Current);

    private void Attach()
    {
        // Both guards make Attach and Detach idempotent, so repeated load and unload events pair
        // up.
        if (_attached || _shell is null) return;
        _attached = true;
        _shell.Data.Changed += OnDataChanged;
        _refresh.Start();
        // OnDataChanged binds the board and may start its own refresh before this one; the
        // generation counter keeps only the later result.
        OnDataChanged();
        RefreshAsync();
    }
    private void Detach()
    {
        if (!_attached || _shell is null) return;
        _attached = false;
        _shell.Data.Changed -= OnDataChanged;
        _refresh.Stop();
    }
    private void OnDataChanged()
    {
        // The board is rebound on every data change, before the location comparison.
        Board.Bind(OwnerId, LocationId);
        if (LocationId != _boundLocation)
        {
            // Сменилась локация — прежний контекст больше не годится.
            _boundLocation = LocationId;
            Context = null;
            Changed?.Invoke();
            RefreshAsync();
        }
    }
    public async Task RefreshAsync()
    {
        // Each call takes a new generation. If call 1 finishes after call 2 has started, 1 no
        // longer equals _contextGen and its result is dropped.
        var gen = ++_contextGen;
        var loc = LocationId;
        // With no location the context is cleared and Changed raised without any network call.
        if (loc is null) { Context = null; Changed?.Invoke(); return; }
        var key = ContextCopyKey(loc);
        PhoneContextResult result;
        try
        {
            var (raw, rawJson) = await Host.Api.PhoneContextRawAsync(loc, Client(),
                foreignOwner: ForeignOwnerId);
            result = raw;
            // Only an Ok result with raw JSON and a session key is cached.
            if (key is not null && result is PhoneContextResult.Ok && rawJson is not null)
                Host.Cache.Put(key, rawJson);
            // 403 — отозванная связка: старая копия больше не годится.
            else if (key is not null && result is PhoneContextResult.Denied)
                Host.Cache.Forget(key);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { result = new PhoneContextResult.Unavailable("offline"); }
        // Results are also dropped if the location changed during the await.
        if (gen != _contextGen || loc != LocationId) return;
        // Облако недоступно, а копия локации не старше суток — входы по ней лучше пустоты.
        if (result is PhoneContextResult.Unavailable && Context is null
            && key is not null
            && Host.Cache.Peek(key, e => e.GetRawText()) is { } peek
            && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - peek.UpdatedAt <= ContextCopyMaxAgeMs
            && PhoneContextResult.Classify(200, peek.Data)
                is PhoneContextResult.Ok ok)
        {
            Host.Log.Info("ss", "phone-context: облако не ответило — входы по копии");
            result = ok;
        }
        // Уже известный контекст недоступностью облака не затираем.
        if (result is PhoneContextResult.Unavailable && Context is PhoneContextResult.Ok) return;
        // Any other result, Denied included, replaces the current context.
        Context = result;
        Changed?.Invoke();
    }

    /// Ключ копии — по сессии, владельцу и локации. Гость (без сессии) копии не держит.
    private string? ContextCopyKey(string loc)
    {
        var sub = Host.Sub;
        var owner = OwnerId;
        // Session "s", owner "o" and location "l" give "ctx:s:o:l"; without a session or owner,
        // the caller neither caches nor reads a copy.
        return sub is { Length: > 0 } && owner is not null ? $"ctx:{sub}:{owner}:{loc}" : null;
    }

    public async Task<PhoneContextResult> FetchAsync()
    {
        // Unlike RefreshAsync, this hands the result back, keeps no copy and skips the generation
        // check; it never lets Unavailable overwrite the context.
        if (LocationId is not { } loc) return new PhoneContextResult.Unavailable("no_location");
        try
        {
            var result = await Host.Api.PhoneContextAsync(loc, Client(),
                foreignOwner: ForeignOwnerId);
            // Context is updated only if the location is still the one requested.
            if (loc == LocationId && result is not PhoneContextResult.Unavailable)
            { Context = result; Changed?.Invoke(); }
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new PhoneContextResult.Unavailable("offline"); }
    }

    public IOrderAttemptStore OrderStore()
    {
        var sub = Host.Sub;
        // With a session, attempts go to a per-session file under Layout.Root; otherwise a
        // MemoryOrderAttemptStore is used.
        return sub is { Length: > 0 }
            ? new FileOrderAttemptStore(Path.Combine(Host.Layout.Root,
                "order-" + Safe(sub) + ".json"))
            : new MemoryOrderAttemptStore();
    }

    /// <summary>
    /// Every character that is not a letter, digit, '-' or '_' becomes '_', so "a.b@c" gives
    /// "a_b_c".
    /// </summary>
    private static string Safe(string s) =>
        new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    // Рантайм вебвью считается присутствующим.
    private static bool WebViewRuntimePresent() => true;

    // «Управление»: нативное окно, если контекст его допускает, иначе — прежнее.
    public void OpenManage() => Show("manage", () =>
        PbxHubModel.Native(Ctx)
            ? new Ui.PbxManage.PbxManageWindow(this)
            : new ManageHubWindow(this));

    // Назначения с нативным экраном открываются в окне «Управление», остальные — в вебвью.
    public void OpenManageWeb(ManagePurpose purpose, string? section = null)
    {
        // A non-null route means the purpose has a native screen, so the web window is not opened.
        if (ManageWebRetire.Route(Ctx, purpose, section) is { } native)
        {
            OpenManage();
            // If the open manage window is the legacy one, no navigation happens, and the web
            // window is still skipped.
            if (_windows.TryGetValue("manage", out var w) && w is Ui.PbxManage.PbxManageWindow pw)
            {
                if (native == ManageWebRetire.Native.Setup)
                {
                    pw.OpenWizard();
                    return;
                }
                if (ManageWebRetire.Open(native) is { } opened) pw.Navigate(opened);
            }
            return;
        }
        // replace: true closes an open web window and recreates it with the new request.
        Show("manage-web", () =>
            new ManageWebWindow(this, new ManageRequest(purpose, LocationId ?? "", section)), replace: true);
    }
    public void OpenOrder() => Show("order", () => new OrderWindow(this));
    // Ссылка возврата из оплаты пришла, когда окно заказа уже открыто.
    public event Action? ReturnArrived;

    // Ссылка возврата принимается, только если она к последней незавершённой попытке
    // заказа этой локации.
    public bool DeliverReturn(CheckoutReturnLink link)
    {
        var latest = OrderStore().Load();
        // Load may return null; its null LocationId then differs from a known location, so the
        // link is rejected.
        if (ReturnMatches.Of(link, latest) == ReturnMatch.Completed || latest?.LocationId != LocationId)
        { Host.Log.Info("order", "ссылка возврата не к этой попытке — пропущена"); return false; }
        // The link is kept until TakeReturn reads it, so a newly created order window can also
        // pick it up.
        _pendingReturn = link;
        // ReturnArrived is raised only when the order window already exists; OpenOrder then just
        // activates it.
        if (_windows.ContainsKey("order")) ReturnArrived?.Invoke();
        OpenOrder();
        return true;
    }
    public CheckoutReturnLink? TakeReturn()
    {
        // Reading clears the link, so each return is taken at most once.
        var link = _pendingReturn;
        _pendingReturn = null;
        return link;
    }
    public void OpenWall() => Show("wall", () => new WallWindow(this));
    public void OpenConsole() => Show("console", () => new ConsoleWindow(this));

    // Окна хаба — независимые окна, по одному на ключ; `replace` пересоздаёт уже открытое.
    private void Show(string key, Func<Avalonia.Controls.Window> create, bool replace = false)
    {
        // Без локации окна не открываются.
        if (LocationId is null) return;
        if (_windows.TryGetValue(key, out var open))
        {
            if (!replace)
            {
                // An existing window is restored from minimized and brought forward instead of
                // being duplicated.
                if (open.WindowState == Avalonia.Controls.WindowState.Minimized)
                    open.WindowState = Avalonia.Controls.WindowState.Normal;
                open.Activate();
                return;
            }
            open.Close();
        }
        var w = create();
        var parent = _shell is not null
            ? Garvora.Phone.Compat.WpfCompat.GetWindow(_shell)
            : _anchor;
        // The window is registered before Show, so a second Show for the same key finds it.
        _windows[key] = w;
        w.Closed += (_, _) =>
        {
            // The reference check stops a replaced window's late Closed event from removing its
            // successor.
            if (_windows.TryGetValue(key, out var cur) && ReferenceEquals(cur, w))
                _windows.Remove(key);
            // При массовом закрытии WindowsClosed не поднимается.
            if (_windows.Count == 0 && !_closingAll) WindowsClosed?.Invoke();
        };
        if (parent is not null) w.Show(parent); else w.Show();
        w.Activate();
    }

    /// <summary>
    /// Перед выходом: активные порты управления отзываются, пока связка ещё жива,
    /// затем все открытые окна хаба закрываются.
    /// </summary>
    public async Task<(int revoked, int retracted)> PrepareSignOutAsync(TimeSpan timeout)
    {
        var outcome = await ManagePorts.RevokeActiveBeforeSignOutAsync(timeout);
        // The flag stops each Closed handler from raising WindowsClosed during the mass close.
        _closingAll = true;
        // A snapshot is needed because each Closed handler removes entries from the dictionary.
        foreach (var w in _windows.Values.ToList()) w.Close();
        // Clearing also drops any window whose Closed handler did not remove it.
        _windows.Clear();
        _closingAll = false;
        return outcome;
    }

    public static void OpenExternal(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* нет обработчика URL — молча пропускаем */ }
    }

    private readonly PhoneShell? _shell;
    private readonly PhoneHost _host;
    private readonly Avalonia.Controls.Window? _anchor;
    private readonly PbxPlace? _place;
    private Action? _connectPlace;
    private string? _boundLocation;
    private int _contextGen;
    private bool _attached;
    // Сутки.
    private const long ContextCopyMaxAgeMs = 86400000L;
    private CheckoutReturnLink? _pendingReturn;
    private bool _closingAll;
    /// <summary>
    /// Drives the periodic RefreshAsync while a shell hub is attached.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(5) };
    private readonly Dictionary<string, Avalonia.Controls.Window> _windows = new(StringComparer.Ordinal);

    private static readonly ConditionalWeakTable<PhoneShell, PbxHub> ByShell = new();
    /// <summary>
    /// A plain dictionary, so place hubs stay alive until ClosePlacesAsync removes them.
    /// </summary>
    private static readonly Dictionary<string, PbxHub> ByPlace = new(StringComparer.Ordinal);
}
