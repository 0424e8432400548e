using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Auth;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.Calls;
using Garvora.Phone.DeskPhones;
using Garvora.Phone.Device;
using Garvora.Phone.Discovery;
using Garvora.Phone.Intercom;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Offline;
using Garvora.Phone.P2p;
using Garvora.Phone.Ring.Signals;
using Garvora.Phone.Session;
using Garvora.Phone.Settings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Secrets;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;
using Garvora.Voip.Linux.Audio;

namespace Garvora.Phone;

/// <summary>
/// The program's composition root: the sign-in session, the cloud clients, this device's lines,
/// the settings and queues, the call engine and the hubs the window and its pages use. It builds
/// the parts and hands each request on to the part that does it.
/// </summary>
public sealed partial class PhoneHost : IDisposable
{
    private static readonly JsonSerializerOptions ViewJson = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly LinuxAppLayout _layout;
    private readonly HttpClient _http;
    private readonly PendingQueue _outbox;
    private bool _signedIn, _revoked;

    public PhoneHost(LinuxAppLayout layout, ICoreLog log)
    {
        _layout = layout;
        Log = log;
        _http = new(new Refusals(this)) { Timeout = TimeSpan.FromSeconds(20) };
        (Auth, Secrets) = Garvora.Auth.UI.GarvoraAuthApp.Create(layout, Social, log);
        var root = layout.Data.Root;
        var sessions = Auth.Sessions;
        Api = new PhoneApi(sessions.ApiRoot, IdTokenAsync, _http);
        StatusApi = new StatusApi(sessions.ApiRoot, IdTokenAsync, _http);
        PbxManage = new PbxManageApi(_http, () => sessions.ApiRoot, IdTokenAsync);
        Connector = new PhoneDeviceConnector(Auth.Secrets, ApiForBrand, StatusFor, log);
        Prefs = new PhonePrefs(Path.Combine(root, "phone-prefs.json"), log);
        Cache = new PhoneCache(Path.Combine(root, "phone-cache.json"), log);
        _outbox = new PendingQueue(Path.Combine(root, "outbox.json"), Api, () => Sub, log);
        Actions = new ActionQueue(_outbox, () => Connector.Account, () => Sub);
        AiConsentFile = Path.Combine(root, "ai-consent.json");
        Person = new PersonGuard(Path.Combine(root, "person.json"), Actions, Cache, Prefs, log, AiConsentFile);
        Local = new LocalSipHub(Path.Combine(root, "local-sip"), Auth.Secrets, UserAgent, log);
        Rings = new RingAssets(() => Api, Scope, Path.Combine(layout.Cache, "ring"), () => Prefs.PbxRingSignals, log);
        PaChannel = new PaLink(this);
        Ops = new PaOps(PaChannel);
        PaMedia = new PaMedia(PaChannel);
        PaData = new PaReads(PaChannel);
        Pa = new PaGrants(PaChannel);
        Claims = new FreePhoneClaims(Api, Scope, FreePhoneOf);
        Calllog = new CallRefs(() => Engine);
        Cloud = new CloudLineSource(ApiForBrand, log);
        Circuit = new CloudCircuit(Api);
        BrandHub = new BrandHub(MainBrand, new BrandAccess(this));
        Peer = new PeerHub(Path.Combine(root, "p2p"), log, () => PulseRtpAudioPort.Available ? new PulseRtpAudioPort() : null);
        IntercomKiosk = new IntercomKioskState(Path.Combine(root, "intercom-stand.json"));
        try { View = SavedView() ?? View; }
        catch (Exception e) when (e is IOException or JsonException) { log.Warn("view", "«Вид» с диска: " + e.Message); }
    }

    /// <summary>The product's user agent in SIP and the about page.</summary>
    public static string UserAgent => $"GarvoraPhone/{Program.Version} (Linux)";

    /// <summary>The social sign-in config; its scheme marks the sign-in callbacks among launch arguments.</summary>
    public static Garvora.Auth.Social.SocialAppConfig Social => Program.Social;

    /// <summary>--sip-trace: every SIP request and answer between the engine and the call host goes to the log.</summary>
    public bool SipTrace { get; init; }

    /// <summary>--fake-media: the call host uses a fake microphone and speaker.</summary>
    public bool FakeMedia { get; init; }

    /// <summary>The desktop shell (tray, notifications, single instance); null when the window runs without it.</summary>
    public LinuxDesktopShell? Desktop { get; init; }

    public AppDataLayout Layout => _layout.Data;
    public ICoreLog Log { get; }
    public AuthServices Auth { get; }

    /// <summary>Where the credentials are kept (Secret Service or the encrypted file).</summary>
    public SecretBackend Secrets { get; }

    public PhoneApi Api { get; }
    public StatusApi StatusApi { get; }
    public PbxManageApi PbxManage { get; }
    public PhoneDeviceConnector Connector { get; }
    public PhonePrefs Prefs { get; }
    public PhoneCache Cache { get; }
    public ActionQueue Actions { get; }
    public PersonGuard Person { get; }

    /// <summary>The AI consent's snooze and unsent answer: one person's, wiped with their traces.</summary>
    public string AiConsentFile { get; }

    /// <summary>The signed-in person (the token's subject); null when signed out.</summary>
    public string? Sub => Jwt.Claim(Auth.Sessions.LastKnownIdToken, "sub");

    public async Task<string?> CurrentSubAsync() => Jwt.Claim(await IdTokenAsync(default), "sub");

    /// <summary>
    /// The window has a cloud session (not SIP mode). A change starts the intercom hubs afresh, so
    /// none keeps the previous person's state.
    /// </summary>
    public bool SignedIn
    {
        get => _signedIn;
        set
        {
            if (_signedIn == value) return;
            _signedIn = value;
            _revoked = false;
            ResetIntercom();
        }
    }

    /// <summary>The session was refused by the cloud (who: by whom); raised on any thread.</summary>
    public event Action<string>? SessionRevoked;

    /// <summary>Runs an action on the UI thread and waits for it; the window sets it.</summary>
    public Action<Action> OnUi { get; set; } = a => a();

    /// <summary>Drops and re-syncs this device's push registration; the window sets them.</summary>
    public Func<Task>? DropPush { get; set; }
    public Func<Task>? ResyncPush { get; set; }

    public BrandInfo TelemetryBrand => Auth.Sessions.Brand;
    public bool TelemetryAllowed => Prefs.AnonymousErrorReports;
    public string? SupportCode => DeviceReports.For(this).SupportCode;

    /// <summary>The theme, density and language the window starts with; <paramref name="lang"/> (--lang) wins over the saved language.</summary>
    public UiPreferences UiPreferences(string? lang) => new(
        View.Theme switch { PhoneUiTheme.Light => ThemeChoice.Light, PhoneUiTheme.Dark => ThemeChoice.Dark, _ => ThemeChoice.System },
        View.Size switch { PhoneUiSize.Compact => UiDensity.Compact, PhoneUiSize.Larger => UiDensity.Touch, _ => UiDensity.Standard },
        lang ?? Prefs.Language);

    /// <summary>The device's view (preset, size, zoom, theme, elements).</summary>
    public PhoneUiPrefs View { get; private set; } = new();

    /// <summary>The view changed; raised on the UI thread.</summary>
    public event Action? ViewChanged;

    private string ViewFile => Path.Combine(Layout.Root, "phone-view.json");

    /// <summary>Takes a new view: it is saved, its theme and size apply, and <see cref="ViewChanged"/> is raised.</summary>
    public void SetView(PhoneUiPrefs next)
    {
        if (next == View) return;
        View = next;
        try { File.WriteAllText(ViewFile, JsonSerializer.Serialize(next, ViewJson)); }
        catch (IOException e) { Log.Warn("view", "«Вид» не сохранён: " + e.Message); }
        OnUi(() =>
        {
            if (GarvoraTheme.IsInstalled) GarvoraTheme.Apply(UiPreferences(GarvoraTheme.Preferences.Language));
            ViewChanged?.Invoke();
        });
    }

    /// <summary>Takes the view saved on this device.</summary>
    public void LoadViewLocal()
    {
        if (SavedView() is { } saved) SetView(saved);
    }

    private PhoneUiPrefs? SavedView() =>
        File.Exists(ViewFile) ? JsonSerializer.Deserialize<PhoneUiPrefs>(File.ReadAllText(ViewFile), ViewJson) : null;

    /// <summary>The view's preset as the person's account keeps it (<see cref="PhoneViewSync"/>).</summary>
    public async Task LoadViewAsync()
    {
        if (PhoneViewSync.For(this) is not { Cloud: true } sync) return;
        sync.SyncNow();
        if (sync.LastSync is { } running) await running;
    }

    /// <summary>Signs out of every brand: the session, this device's lines and the brands' search end.</summary>
    public async Task SignOutAsync()
    {
        var sub = Sub;
        SignedIn = false;
        await Auth.Sessions.SignOutAsync();
        await SignOutBrandsAsync();
        Connector.Clear();
        Engine?.Register();
        Engine?.ClearRecent();
        if (sub is not null) UiPersonalizationAdapter.ForgetPerson(this, sub);
    }

    /// <summary>The session's id token; a refused renewal while signed in raises <see cref="SessionRevoked"/>.</summary>
    private async Task<string?> IdTokenAsync(CancellationToken ct)
    {
        var token = await Auth.Sessions.CurrentIdTokenAsync(ct);
        if (token is null && Auth.Sessions.LastKnownIdToken is null) Refused();
        return token;
    }

    /// <summary>
    /// The cloud refused the session: its renewal, a request with its unexpired id token (401), or a live
    /// socket closed with 4401. While signed in, the first refusal raises <see cref="SessionRevoked"/>.
    /// </summary>
    private void Refused()
    {
        if (!SignedIn || _revoked) return;
        _revoked = true;
        _ = DropPush?.Invoke();
        SessionRevoked?.Invoke("server");
    }

    /// <summary>The host's requests: an answer 401 to the session's own unexpired id token ends the session.</summary>
    private sealed class Refusals(PhoneHost host) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var answer = await base.SendAsync(request, ct).ConfigureAwait(false);
            if (answer.StatusCode == System.Net.HttpStatusCode.Unauthorized
                && request.Headers.Authorization?.Parameter is { } token && token == host.Auth.Sessions.LastKnownIdToken
                && long.TryParse(Jwt.Claim(token, "exp"), out var exp) && exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                host.Refused();
            return answer;
        }
    }

    /// <summary>Disposes what the host owns, the last built first.</summary>
    public void Dispose()
    {
        ResetIntercom();
        Engine?.Dispose();
        Media?.Dispose();
        Cef?.Dispose();
        Peer.Dispose();
        _outbox.Dispose();
        _http.Dispose();
    }
}
