/*
 * Connects the phone's view settings to the shared personalization library and shows a panel for
 * them on the view screen. Static members decide whether personalization is on and reach a single
 * store file per host. Attach builds an adapter only for the view screen and only when
 * PhoneViewSync supplies a sync object. The adapter renders the panel from a model of the host's
 * current view, the sync gate and opt-in, and re-renders on the UI thread when the view changes or
 * a sync settles. Dispose unhooks those events and removes the panel from its parent.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Localization;
using Garvora.UiPersonalization;
using Garvora.UiPersonalization.Avalonia;
using static Garvora.UiPersonalization.SyncGate;
using static Garvora.UiPersonalization.SyncGate.State;

namespace Garvora.Phone.Ui;

/// <summary>
/// The phone's adapter over <c>Garvora.UiPersonalization</c>.
/// </summary>
internal sealed class UiPersonalizationAdapter : IDisposable
{
    /// <summary>
    /// Set to "1", this turns personalization on whatever the store file says.
    /// </summary>
    public const string EnvFlag = "GARVORA_UI_HARNESS_VIEW";
    public const string EnvSyncFlag = "GARVORA_UI_HARNESS_VIEW_SYNC";

    /// <summary>
    /// One store per host; the weak table does not keep a host alive through its entry.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneHost, PersonalizationStore> Stores = [];

    private readonly PhoneHost _host;
    private readonly PhoneViewSync _sync;

    private bool _anonOptIn;
    private bool _disposed;

    internal Task LastSync => _sync.LastSync;
    public ViewPersonalizationPanel PanelView { get; }

    /// <summary>The on-device document — one place, all participants’ personalization saved on this device.</summary>
    internal static string StorePath(PhoneHost host) =>
        Path.Combine(host.Layout.Root, "ui-personalization.json");

    /// <summary>
    /// GetValue creates the store on first request and returns the same instance afterwards.
    /// </summary>
    internal static PersonalizationStore StoreOf(PhoneHost host) =>
        Stores.GetValue(host, static h => new PersonalizationStore(StorePath(h)));

    public static bool Enabled(PhoneHost host, out PersonalizationStore? store)
    {
        store = null;
        if (Environment.GetEnvironmentVariable(EnvFlag) == "1")
        {
            store = StoreOf(host);
            return true;
        }

        // Without the environment flag, a missing file means off and no store is created;
        // otherwise the store's "view" flag decides.
        if (!File.Exists(StorePath(host))) return false;
        store = StoreOf(host);
        return store.Flag("view");
    }

    public static int ForgetPerson(PhoneHost host, string sub)
    {
        // Returns 0 without creating a store when no file exists.
        if (!File.Exists(StorePath(host))) return 0;
        var n = StoreOf(host)
            .ForgetActor(host.Auth.Sessions.Brand.Domain, sub, "native-sip-phone");
        // Logs only when some keys were actually removed.
        if (n > 0)
            host.Log.Info("uip", $"выход: забыто ключей личного вида — {n}");
        return n;
    }

    /// <summary>
    /// Show the “display” panel when this session carries personalization.
    /// </summary>
    public static UiPersonalizationAdapter? Attach(
        PhoneScreen screen,
        PhoneHost host,
        Func<bool>? online = null,
        Func<(string Id, string Name, string Who)>? who = null,
        IPreferencesTransport? transport = null)
    {
        if (screen != PhoneScreen.View) return null;

        var sync = PhoneViewSync.For(host, online, who, transport);
        return sync == null ? null : new UiPersonalizationAdapter(host, sync);
    }

    private UiPersonalizationAdapter(PhoneHost host, PhoneViewSync sync)
    {
        _host = host;
        _sync = sync;

        PanelView = new ViewPersonalizationPanel(
            PersonalizationStrings.ForLanguage(GarvoraLanguage.Current),
            Reset, SetOptIn, CanFix, Fix);
        // Events are hooked before the first Render and SyncNow, so a settle raised by that sync
        // still re-renders the panel.
        _host.ViewChanged += OnChanged;
        _sync.Settled += OnChanged;
        Render();
        _sync.SyncNow();
    }

    private void OnChanged()
    {
        // Events after Dispose are dropped; otherwise Render is posted so the panel updates on the
        // UI thread whichever thread raised the event.
        if (!_disposed)
            Dispatcher.UIThread.Post(Render);
    }

    internal ViewPanelModel Model()
    {
        var v = _host.View;
        var (optIn, raw) = _sync.Evaluate(_anonOptIn);
        // A gate that would be Ready is shown as Blocked while the last sync left a problem, so
        // the problem stays visible.
        var gate = raw is Ready && _sync.LastProblem is { } problem
            ? new Blocked(problem)
            : raw;
        // The last argument is true when the device is not shared.
        return new ViewPanelModel(
            PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(v.Preset)),
            v.IsCustomized, optIn, gate, !_sync.SharedDevice());
    }

    private void Render()
    {
        if (!_disposed) PanelView.Render(Model());
    }

    internal void Refresh() => Render();

    private void Reset() => _host.SetView(_host.View.ResetToPreset());

    private void SetOptIn(bool on)
    {
        // With a known identity the choice is saved in the store for that identity; otherwise it
        // is kept only in this adapter's memory.
        if (_sync.IdentityKey() is { } identity)
            _sync.Store.SetOptIn(identity, on);
        else
            _anonOptIn = on;

        Dispatcher.UIThread.Post(Render);
        // Turning opt-in on starts a sync at once; turning it off does not.
        if (on) _sync.SyncNow();
    }

    /// <summary>
    /// Only identity confirmation is offered as a fix, and Fix applies it by syncing again.
    /// </summary>
    private static bool CanFix(ProblemFix fix) => fix == ProblemFix.ConfirmIdentity;

    private void Fix(ProblemFix fix)
    {
        Render();
        if (fix == ProblemFix.ConfirmIdentity)
            _sync.SyncNow();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before unhooking, so any Render already posted does nothing.
        _disposed = true;
        _host.ViewChanged -= OnChanged;
        _sync.Settled -= OnChanged;
        (PanelView.Parent as Panel)?.Children.Remove(PanelView);
    }
}
