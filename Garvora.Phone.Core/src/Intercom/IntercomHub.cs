using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;

namespace Garvora.Phone.Intercom;

/// <summary>This side of an intercom conversation: the staff phone (source) or the stand (client).</summary>
public enum IcomRole { Source, Client }

/// <summary>
/// One intercom conversation over the live line: this side's role (the staff phone is the source,
/// a stand the client), the view the cloud keeps, and the commands.
/// </summary>
public sealed class IntercomSession : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    private readonly IntercomLink _link;

    public IntercomSession(IcomRole role, IntercomLink link, string? pointDefaultLang = null)
    {
        Role = role;
        _link = link;
        PointDefaultLang = pointDefaultLang;
        link.Message += OnMessage;
        link.Closed += reason => Set(View with { Error = reason == "closed" ? null : reason, Mic = IntercomMicState.Off });
    }

    public IcomRole Role { get; }
    public IntercomView View { get; private set; } = IntercomView.Empty;
    /// <summary>The stand's usual guest language; null when the stand picks it.</summary>
    public string? PointDefaultLang { get; private set; }
    public event Action<IntercomView>? Changed;

    public Task<bool> StartAsync() => _link.ConnectAsync();

    /// <summary>Starts the line again after it dropped.</summary>
    public void RetryStart()
    {
        Set(View with { Error = null });
        _ = _link.RetryAsync();
    }

    /// <summary>Staff: the stand's translation mode on or off.</summary>
    public Task SetModeAsync(bool on) => _link.SendAsync("mode", new JsonObject { ["on"] = on });

    /// <summary>The guest touched the talk button.</summary>
    public void GuestTouch() => _ = _link.SendAsync("touch");

    public void AnswerLangOffer(string id, bool accept) => _ = _link.SendAsync("offer", new JsonObject { ["id"] = id, ["accept"] = accept });

    public void RevertLangNotice() => _ = _link.SendAsync("notice", new JsonObject { ["revert"] = true });

    public void DismissLangNotice()
    {
        Set(View with { LangNotice = null });
        _ = _link.SendAsync("notice", new JsonObject { ["revert"] = false });
    }

    internal Task SendAsync(string type, JsonObject? data = null) => _link.SendAsync(type, data);

    /// <summary>Shows a change at once, before the cloud's view confirms it.</summary>
    internal void Apply(IntercomView v) => Set(v);

    private void OnMessage(string type, JsonElement data)
    {
        switch (type)
        {
            case "view" when data.Deserialize<IntercomView>(Json) is { } v:
                Set(v);
                break;
            case "point" when data.TryGetProperty("defaultLang", out var l):
                PointDefaultLang = l.GetString();
                Set(View);
                break;
        }
    }

    private void Set(IntercomView v)
    {
        View = v;
        Changed?.Invoke(v);
    }

    public void Dispose() => _link.Dispose();
}

/// <summary>
/// The intercom of the place in view (<c>host.Intercom</c>): its overview and the person's entry,
/// the stands, the guest phone code and the staff session with a stand. Every change raises
/// <see cref="Changed"/> (on any thread). Its live lines end the session through <c>refused</c> when closed with 4401.
/// </summary>
public sealed class IntercomHub(PhoneApi api, Func<IntercomPlace?> place, Func<CancellationToken, Task<string?>> token, ICoreLog log,
    Action? refused = null)
{
    private IReadOnlyList<IntercomStand> _stands = [];
    private bool _placeAllowed;

    public event Action? Changed;
    public IntercomOverview? Overview { get; private set; }
    public IntercomEntry Entry { get; private set; } = IntercomEntry.None;
    public bool StandsLoaded { get; private set; }
    public IntercomGuestCode? GuestCode { get; private set; }
    /// <summary>The staff session with a stand, while one runs.</summary>
    public IntercomSession? Session { get; private set; }
    public IntercomPlace? Place => place();

    /// <summary>The place, once the connector knows it.</summary>
    public Task<IntercomPlace?> PlaceAsync() => Task.FromResult(place());

    public string ApiRoot => api.ApiRoot;
    public Func<CancellationToken, Task<string?>> Token => token;
    public Action? Refused => refused;
    public PhoneApi Api => api;

    /// <summary>Reads the overview and the entry (<c>GET …/intercom</c>).</summary>
    public async Task RefreshEntryAsync()
    {
        if (place() is not { } p) return;
        try
        {
            var r = await api.GetAsync<EntryAnswer>(p, "");
            Overview = new IntercomOverview(r.Enable ?? new(false), new IntercomPolicy(r.Guest ?? new(false, "intercom_off")));
            Entry = r.Entry ?? IntercomEntry.None;
        }
        catch (PhoneApiException e)
        {
            log.Info("icom", $"интерком: {e.Status} {e.Code}");
            Entry = Entry with { Reason = e.Offline ? "offline" : e.Code };
        }
        Changed?.Invoke();
    }

    private sealed record EntryAnswer(IntercomEnableOffer? Enable, IntercomGuestAvail? Guest, IntercomEntry? Entry);

    /// <summary>
    /// The Home row: hidden while the intercom is off for a non-owner; otherwise what a tap does —
    /// join a talk invitation, open the staff page of a stand already in use, set up, or the hub.
    /// </summary>
    public IntercomEntryView EntryView(IReadOnlyList<TalkInvite>? talks)
    {
        var e = Entry;
        if (Overview is null) return IntercomEntryView.Hidden;
        if (talks is { Count: > 0 } && talks[0] is var invite)
            return new(true, new IcText("ctrTkIncoming", "who", invite.From, null), IntercomEntryQr.None, IntercomEntryTap.Join, invite.Room);
        if (e.State == "off")
            return e.Owner && Overview.Enable.Can
                ? new(true, new IcText("ctrIsEnableHint"), IntercomEntryQr.None, IntercomEntryTap.Enable, null)
                : IntercomEntryView.Hidden;
        if (e.State == "setup")
            return new(true, new IcText(e.Owner ? "ctrIsHubStandHint" : "ctrIsOffAskOwner"), IntercomEntryQr.None, IntercomEntryTap.Setup, e.Reason);
        if (e.StandDeviceId is { } stand)
            return new(true, new IcText("ctrIcBarBack"), IntercomEntryQr.Guest, IntercomEntryTap.Staff, stand);
        return new(true, new IcText("ctrIsHubTitle"), Overview.Policy.Guest.Available ? IntercomEntryQr.Guest : IntercomEntryQr.None,
            IntercomEntryTap.Hub, null);
    }

    /// <summary>Turns the intercom on (<c>POST …/intercom/enable</c>); null when done, else the key.</summary>
    public async Task<string?> EnableAsync(bool consent)
    {
        if (place() is not { } p) return "ctrUnavailable";
        try
        {
            await api.SendAsync(p, HttpMethod.Post, "/enable", new JsonObject { ["consent"] = consent });
            await RefreshEntryAsync();
            return null;
        }
        catch (PhoneApiException e)
        {
            return e.Offline ? "ctrIcNoServer" : e.Code == "consent_required" ? "ctrIsEnableRuWarn" : "ctrUnavailable";
        }
    }

    /// <summary>Reads the place's stands (<c>GET …/intercom/stands</c>).</summary>
    public async Task LoadStandsAsync()
    {
        if (place() is not { } p) return;
        try
        {
            var r = await api.GetAsync<StandsAnswer>(p, "/stands");
            _stands = r.Stands ?? [];
            _placeAllowed = r.CanPlace;
        }
        catch (PhoneApiException e) { log.Info("icom", $"стойки: {e.Status} {e.Code}"); }
        StandsLoaded = true;
        Changed?.Invoke();
    }

    private sealed record StandsAnswer(IReadOnlyList<IntercomStand>? Stands, bool CanPlace);

    /// <summary>The stands card: mine first, then free ones to pick, then the busy ones.</summary>
    public IntercomStandRows StandRows()
    {
        var rows = _stands.OrderBy(s => s.Mine ? 0 : s.Free ? 1 : 2).Select(s => new IntercomStandRow(
            s.Title,
            new IcText(s.Mine ? "ctrIcBarBack" : s.Free ? "ctrIsConnect" : s.State == "offline" ? "ctrIcNoServer" : "ctrIcPeerTalking"),
            s.Mine ? IntercomStandTap.JoinMine : s.Free ? IntercomStandTap.Pick : s.State == "line" ? IntercomStandTap.AvailableLine : IntercomStandTap.Control,
            s.DeviceId, s.Mine || s.Free || s.State == "line")).ToList();
        var on = Entry.State == "on";
        return new IntercomStandRows(rows, _placeAllowed && on ? Environment.MachineName : null, on,
            on ? null : Entry.Owner ? "CtrIcWhyOff" : "CtrIsOffAskOwner");
    }

    /// <summary>Connects this phone to a stand as its staff (<c>POST …/stands/{id}/connect</c>); null when done, else the problem.</summary>
    public async Task<IcText?> ConnectStandAsync(string deviceId)
    {
        if (place() is not { } p) return new IcText("ctrUnavailable");
        try
        {
            await api.SendAsync(p, HttpMethod.Post, "/stands/" + Uri.EscapeDataString(deviceId) + "/connect");
        }
        catch (PhoneApiException e)
        {
            return new IcText(e.Offline ? "ctrIcNoServer" : e.Code == "busy" ? "ctrIcPeerTalking" : "ctrUnavailable");
        }
        await OpenSessionAsync(p, deviceId);
        return null;
    }

    /// <summary>Opens the staff side of the live line with a stand (or a guest) the cloud already joined to this person.</summary>
    internal async Task OpenSessionAsync(IntercomPlace p, string deviceId)
    {
        Session?.Dispose();
        var link = new IntercomLink(api.ApiRoot, token,
            $"owner={Uri.EscapeDataString(p.OwnerId)}&loc={Uri.EscapeDataString(p.LocationId)}&role=source&device={Uri.EscapeDataString(deviceId)}", log, refused);
        var session = new IntercomSession(IcomRole.Source, link);
        session.Changed += _ => Changed?.Invoke();
        Session = session;
        await session.StartAsync();
        Entry = Entry with { StandDeviceId = deviceId };
        Changed?.Invoke();
    }

    /// <summary>Ends the staff session with the stand.</summary>
    public void EndSession()
    {
        Session?.Dispose();
        Session = null;
        Entry = Entry with { StandDeviceId = null };
        Changed?.Invoke();
    }

    /// <summary>A guest code (<c>POST …/intercom/guest</c>).</summary>
    public Task StartGuestAsync(bool fromEntry, bool renew) => GuestAsync(HttpMethod.Post, "/guest",
        new JsonObject { ["fromEntry"] = fromEntry, ["renew"] = renew });

    /// <summary>A fresh code replacing the one shown.</summary>
    public Task RenewGuestAsync() => GuestAsync(HttpMethod.Post, "/guest", new JsonObject { ["fromEntry"] = false, ["renew"] = true });

    /// <summary>The code for the next guest, after one was served.</summary>
    public Task NextGuestAsync() => GuestAsync(HttpMethod.Post, "/guest/next", null);

    /// <summary>Withdraws the code shown (<c>DELETE …/intercom/guest</c>).</summary>
    public async Task CloseGuestCodeAsync()
    {
        GuestCode = null;
        Changed?.Invoke();
        if (place() is not { } p) return;
        try { await api.SendAsync(p, HttpMethod.Delete, "/guest"); }
        catch (PhoneApiException e) { log.Info("icom", $"код гостя не снят: {e.Status} {e.Code}"); }
    }

    private async Task GuestAsync(HttpMethod method, string path, JsonObject? body)
    {
        if (place() is not { } p) return;
        try { GuestCode = IntercomApi.Read<IntercomGuestCode>(await api.SendAsync(p, method, path, body)); }
        catch (PhoneApiException e)
        {
            log.Info("icom", $"код гостя: {e.Status} {e.Code}");
            GuestCode = null;
        }
        Changed?.Invoke();
    }
}
