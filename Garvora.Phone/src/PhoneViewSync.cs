/*
 * Keeps the phone's view preset in step with the user's cloud account. There is one instance per
 * host, created by For only when personalization is enabled. Cloud work needs a PresetSyncSession,
 * which exists only when the harness environment variable or the store's viewSync flag turns cloud
 * on. A sync runs at start, on each window activation (throttled) and when the user or preset
 * changes. Each run passes the SyncGate check, then runs the session on the thread pool; presets
 * that come back are applied on the UI thread.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.UiPersonalization;

namespace Garvora.Phone.Ui;

/// <summary>
/// Сверка вида телефона с учётной записью в облаке.
/// </summary>
internal sealed class PhoneViewSync
{
    /// <summary>
    /// Keyed weakly by host, so For always returns the same instance for a host, and the entry goes
    /// away with the host.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneHost, PhoneViewSync> All = new();
    private static readonly HttpClient SyncHttp = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// An activation sync is skipped if the last run started less than this long ago. For example,
    /// a run at 0 s followed by activation at 10 s is skipped, while activation at 31 s runs.
    /// </summary>
    private static readonly TimeSpan ActivationGap = TimeSpan.FromSeconds(30);
    private readonly PhoneHost _host;
    private readonly PresetSyncSession? _session;
    private readonly Func<bool> _online;
    private readonly Func<(string brand, string owner, string sub)> _who;
    private string? _lastSub, _lastPreset;
    private readonly object _lock = new();
    private DateTime _lastRun = DateTime.MinValue;

    private PhoneViewSync(PhoneHost host, PersonalizationStore store, Func<bool>? online,
        Func<(string brand, string owner, string sub)>? who, IPreferencesTransport? transport)
    {
        _host = host;
        Store = store;
        _online = online ?? NetworkInterface.GetIsNetworkAvailable;
        _who = who ?? Who;
        // The session, and with it all cloud traffic, exists only when this is true; otherwise
        // SyncNow returns at once.
        Cloud = Environment.GetEnvironmentVariable("GARVORA_UI_HARNESS_VIEW_SYNC") is "1" || store.Flag("viewSync");
        if (Cloud)
        {
            // By default the transport reads the API root and the current id token from the host
            // on each request.
            transport ??= new HttpPreferencesTransport(SyncHttp,
                _ => Task.FromResult(host.Api.ApiRoot),
                ct => host.Auth.Sessions.CurrentIdTokenAsync(ct));
            _session = new PresetSyncSession(transport, store, "windows/native-sip-phone.settings");
            _session.Settled += () => Settled?.Invoke();
        }
        (_lastSub, _lastPreset) = (host.Sub, PhoneViewBridge.ViewPresetOf(_host.View));
        _host.ViewChanged += OnViewChanged;
    }

    public PersonalizationStore Store { get; }
    public bool Cloud { get; }
    /// <summary>Последняя причина отказа облака.</summary>
    public UiProblem? LastProblem => _session?.LastProblem;

    /// <summary>Сверка с облаком завершена.</summary>
    public event Action? Settled;

    /// <summary>
    /// Returns null when personalization is off for the host. The online, who and transport
    /// arguments take effect only on the call that creates the instance.
    /// </summary>
    public static PhoneViewSync? For(PhoneHost host, Func<bool>? online = null,
        Func<(string brand, string owner, string sub)>? who = null, IPreferencesTransport? transport = null) =>
        UiPersonalizationAdapter.Enabled(host, out var store) && store is not null
            ? All.GetValue(host, h => new PhoneViewSync(h, store, online, who, transport))
            : null;

    /// <summary>Сверка при старте и при каждой активации окна.</summary>
    public static void Start(PhoneHost host, Window window)
    {
        if (For(host) is not { Cloud: true } sync)
            return;

        // The handler keeps the sync alive for as long as the window lives.
        window.Activated += (_, _) => sync.SyncNow(activation: true);
        sync.SyncNow();
    }

    /// <summary>Сменились пользователь или вид — сверка заново.</summary>
    private void OnViewChanged()
    {
        var (sub, preset) = (_host.Sub, PhoneViewBridge.ViewPresetOf(_host.View));
        lock (_lock)
        {
            // The compare and the update happen under one lock, so two concurrent events do not
            // both see the same change; SyncNow runs outside the lock.
            if (sub == _lastSub && preset == _lastPreset)
                return;

            (_lastSub, _lastPreset) = (sub, preset);
        }
        SyncNow();
    }

    /// <summary>Общее ли устройство (см. <see cref="PhoneViewBridge.IsSharedDevice"/>).</summary>
    public bool SharedDevice() => PhoneViewBridge.IsSharedDevice(_host.Auth.Sessions.LastKnownIdToken);

    private (string brand, string owner, string sub) Who()
    {
        var token = _host.Auth.Sessions.LastKnownIdToken;
        var sub = _host.Sub;
        // If the host's user and the token's subject differ, all three are null, so IdentityKey
        // yields null and Evaluate falls back to the anonymous opt-in.
        if (sub is null || Jwt.Claim(token, "sub") != sub)
            return (null!, null!, null!);

        // The owner comes from the connected account, then the token claim, and falls back to the
        // user's own subject.
        var owner = _host.Connector.Account?.OwnerId ?? Jwt.Claim(token, "custom:ownerId") ?? sub;
        return (_host.Auth.Sessions.Brand.Domain, owner, sub);
    }

    /// <summary>Указатель облака этого пользователя на этом приложении по правилу
    /// <see cref="PhoneViewBridge.IdentityKey"/>.</summary>
    public string? IdentityKey()
    {
        var (brand, owner, sub) = _who();
        return PhoneViewBridge.IdentityKey(brand, owner, sub);
    }

    /// <summary>Состояние облака для этого пользователя через
    /// <see cref="SyncGate.Evaluate"/>.</summary>
    public (bool optedIn, SyncGate.State state) Evaluate(bool anonOptIn = false)
    {
        var (brand, owner, sub) = _who();
        var key = PhoneViewBridge.IdentityKey(brand, owner, sub);
        var optedIn = key is null ? anonOptIn : Store.OptedIn(key);
        // An identity is built only for a known user who has opted in; shared devices still get
        // one but are reported as not eligible.
        var ident = key is not null && optedIn
            ? new PrefIdentity(brand, PrefKeys.IsSubject(owner) ? owner : sub, sub, "native-sip-phone", Store.DeviceId())
            : null;
        return (optedIn, SyncGate.Evaluate(new SyncGate.Input(true, optedIn, ident,
            ident is not null && !SharedDevice(), _online(), "native-sip-phone", Cloud)));
    }

    /// <summary>Последняя запущенная сверка.</summary>
    internal Task? LastSync { get; private set; }

    public void SyncNow(bool activation = false)
    {
        SyncGate.State.Ready? ready;
        if (_session is null || Evaluate().state is not SyncGate.State.Ready r)
            return;

        ready = r;
        lock (_lock)
        {
            // Only activation calls are throttled. Any other call always runs and resets the
            // timer.
            if (activation && DateTime.UtcNow - _lastRun < ActivationGap)
                return;
            _lastRun = DateTime.UtcNow;
        }
        var session = _session;
        LastSync = Task.Run(async () =>
        {
            try
            {
                await session.RunAsync(
                    ready.Identity,
                    () => PhoneViewBridge.ViewPresetOf(_host.View),
                    p => Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // _lastPreset is updated before SetView, so a ViewChanged raised by
                        // SetView finds no change and starts no second sync.
                        var next = PhoneViewBridge.MergePreset(_host.View, p);
                        lock (_lock)
                            _lastPreset = PhoneViewBridge.ViewPresetOf(next);
                        _host.SetView(next);
                    }).GetTask()).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Failures are only logged, so LastSync completes normally even when the cloud
                // call fails.
                _host.Log.Warn("uip", "сверка вида с аккаунтом: " + ex.Message);
            }
        });
    }
}
