using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Intercom;

/// <summary>What this computer's audio allows: a headset for the staff, so the guest's speaker carries only the translation.</summary>
public sealed record SoloCaps(bool Headset)
{
    public static readonly SoloCaps None = new(false);
}

/// <summary>How the staff talks: "auto" (the cloud hears when) or "ptt" (hold the button), and which of them the place allows.</summary>
public sealed record SoloPlan(string Talk = "ptt", IReadOnlyList<string>? Modes = null)
{
    public IReadOnlyList<string> Allowed => Modes ?? ["ptt"];
}

/// <summary>A line of a side: said on this side (own) or the other side's translated words.</summary>
public sealed record SoloLine(bool Own, string Text);

/// <summary>One side of the screen ("me" or "guest"): its language, whether it is shown, and its lines.</summary>
public sealed record SoloPanel(string Side, string? Lang, bool Shown, IReadOnlyList<SoloLine> Lines)
{
    public static SoloPanel Empty(string side, string? lang, bool shown) => new(side, lang, shown, []);
}

/// <summary>An offer to change the guest's language ("switch") or to stop translating ("same").</summary>
public sealed record SoloOffer(string Id, string Kind, string Lang, string? From = null, bool Collapsed = false);

/// <summary>
/// The running Solo conversation as the cloud keeps it: on, connecting, the talk plan, both
/// languages, the microphone ("me", "guest" or "off"), an offer, a failure and both sides.
/// </summary>
public sealed record SoloView
{
    public bool On { get; init; }
    public bool Connecting { get; init; }
    public SoloPlan Plan { get; init; } = new();
    public string MyLang { get; init; } = "en";
    public string? PeerLang { get; init; }
    /// <summary>The guest's language when picked; null while it is detected.</summary>
    public string? PeerChosen { get; init; }
    public bool GuestFacing { get; init; }
    public string Mic { get; init; } = "off";
    public string? MicIssue { get; init; }
    public SoloOffer? Offer { get; init; }
    public string? Fail { get; init; }
    public SoloPanel Me { get; init; } = SoloPanel.Empty("me", null, true);
    public SoloPanel Guest { get; init; } = SoloPanel.Empty("guest", null, false);
}

/// <summary>
/// Solo before and around the conversation: the device check (<see cref="Caps"/>, null until it
/// ran), the plan, the languages, the screen's facing, a failure, and whether the intercom allows Solo here.
/// </summary>
public sealed record SoloUi
{
    public SoloCaps? Caps { get; init; }
    public SoloCaps HardCaps => Caps ?? SoloCaps.None;
    public SoloPlan Plan { get; init; } = new();
    public string? StaffLang { get; init; }
    public string? PeerChosen { get; init; }
    public string? DefaultGuestLang { get; init; }
    public bool GuestFacing { get; init; }
    public string? ErrorKey { get; init; }
    public bool? Available { get; init; }
    public string? Reason { get; init; }
    public bool Probing { get; init; }
    public bool Loading { get; init; }
}

/// <summary>What the Solo page says and shows (string-table keys).</summary>
public static class SoloRules
{
    /// <summary>The state line: no headset, connecting, who talks, or the wait for the guest; null for none.</summary>
    public static string? StateKey(SoloView? v, SoloCaps caps) => v switch
    {
        _ when !caps.Headset && v is not { On: true } => "CtrSoNoHeadset",
        null or { On: false } or { Fail: not null } => null,
        { Connecting: true } => "CtrIcConnecting",
        { Mic: "me" } => "CtrIcListening",
        { Mic: "guest" } => "CtrIcPeerTalking",
        { PeerLang: null } => "CtrAutoWaiting",
        _ => null,
    };

    public static string HintKey(SoloView? v, SoloCaps caps) =>
        !caps.Headset ? "CtrSoNoHeadsetHint" : v is { On: true } ? "CtrSoGuestFacingHint" : "CtrIsHubSoloHint";

    /// <summary>Notes under the hint: the microphone's trouble.</summary>
    public static IReadOnlyList<string> NoteKeys(SoloView? v, SoloPlan plan, SoloCaps caps) =>
        v?.MicIssue is { } issue && IntercomKeys.ExplainKey(issue) is { } key ? [key]
        : plan.Talk == "auto" && !caps.Headset ? ["CtrSoNoHeadsetHint"] : [];

    /// <summary>The auto / push-to-talk choice, when the place allows both.</summary>
    public static bool ShowMode(SoloPlan plan) => plan.Allowed.Count > 1;

    public static bool ShowTalk(SoloView? v) => v is { On: true, Connecting: false, Fail: null };

    public static string TalkHintKey(SoloPlan plan) => plan.Talk == "ptt" ? "CtrIcTalkHint" : "CtrTkModePtt";

    /// <summary>The guest's side shows while the screen faces the guest and the conversation has not failed.</summary>
    public static bool GuestPanelShown(SoloView? v, bool guestFacing) => guestFacing && v?.Fail is null;
}

/// <summary>
/// Solo (<c>host.Solo</c>): one computer shared by a staff member (on a headset) and a guest (on
/// the computer's own speaker and mic), each in their language, over the intercom's live line
/// (<c>role=solo</c>). It checks the audio devices and keeps the choices made before the start.
/// </summary>
public sealed class SoloHub(IntercomHub icom, Func<RtcMediaFactory?> media, Func<(string? Mine, string? Guest)> outputs, ICoreLog log)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string[] HeadsetWords = ["headset", "headphone", "earphone", "earbud", "hands-free", "handsfree", "bluez", "bluetooth", "usb"];
    private IntercomLink? _link;

    public event Action? Changed;
    public SoloUi Ui { get; private set; } = new();
    /// <summary>The conversation, while one runs.</summary>
    public SoloView? View { get; private set; }
    public IReadOnlyList<AudioDevice> Devices { get; private set; } = [];

    /// <summary>"ru-RU" → "ru": the conversation language of a UI language.</summary>
    public static string LangOfUi(string uiTag) => uiTag.Split('-', '_')[0].ToLowerInvariant();

    /// <summary>Reads whether the intercom allows Solo here, and checks the devices.</summary>
    public async Task OpenAsync()
    {
        Set(Ui with { Loading = true, ErrorKey = null });
        await icom.RefreshEntryAsync();
        var e = icom.Entry;
        Set(Ui with
        {
            Loading = false,
            Available = e.State == "on",
            Reason = e.State == "on" ? null : e.Reason ?? "intercom_off",
            DefaultGuestLang = Ui.DefaultGuestLang ?? icom.Session?.PointDefaultLang,
        });
        await CheckDevicesAsync(false);
    }

    /// <summary>Lists the devices and finds the staff's headset: a headset-like output, or two different outputs picked.</summary>
    public async Task CheckDevicesAsync(bool warn)
    {
        if (media() is not { } m) return;
        Set(Ui with { Probing = true });
        try { Devices = await m.DevicesAsync(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log.Warn("icom", "solo: устройства не прочитаны", e);
        }
        var (mine, guest) = outputs();
        var outs = Devices.Where(d => d.Kind == "output").ToList();
        var headset = outs.Any(d => HeadsetWords.Any(w => (d.Label + " " + d.Id).Contains(w, StringComparison.OrdinalIgnoreCase)))
            || (mine ?? "default") != (guest ?? "default") && outs.Any(d => d.Id == mine) && outs.Any(d => d.Id == guest);
        Set(Ui with { Probing = false, Caps = new SoloCaps(headset), ErrorKey = warn && !headset ? "CtrSoNoHeadsetHint" : null });
    }

    /// <summary>Starts the conversation.</summary>
    public async Task StartAsync()
    {
        if (_link is not null) return;
        if (await icom.PlaceAsync() is not { } p) { Set(Ui with { ErrorKey = "CtrUnavailable" }); return; }
        var u = Ui;
        var link = new IntercomLink(icom.ApiRoot, icom.Token,
            $"owner={Uri.EscapeDataString(p.OwnerId)}&loc={Uri.EscapeDataString(p.LocationId)}&role=solo"
            + $"&my={Uri.EscapeDataString(u.StaffLang ?? "")}&peer={Uri.EscapeDataString(u.PeerChosen ?? "")}"
            + $"&talk={u.Plan.Talk}&facing={(u.GuestFacing ? 1 : 0)}", log, icom.Refused);
        link.Message += (type, data) =>
        {
            if (type == "solo" && data.Deserialize<SoloView>(Json) is { } v) { View = v; Changed?.Invoke(); }
        };
        link.Closed += reason =>
        {
            if (View is { } v) { View = v with { Fail = reason == "closed" ? null : reason, On = reason != "closed" && v.On, Mic = "off" }; Changed?.Invoke(); }
        };
        _link = link;
        View = new SoloView { On = true, Connecting = true, Plan = u.Plan, MyLang = u.StaffLang ?? "en", PeerChosen = u.PeerChosen, PeerLang = u.PeerChosen, GuestFacing = u.GuestFacing };
        Set(Ui with { ErrorKey = null });
        if (!await link.ConnectAsync()) { Stop(); Set(Ui with { ErrorKey = "CtrIcNoServer" }); }
    }

    /// <summary>Ends the conversation; the choices stay.</summary>
    public void Stop()
    {
        if (_link is { } l) { _ = l.SendAsync("end"); l.Dispose(); }
        _link = null;
        View = null;
        Changed?.Invoke();
    }

    /// <summary>Leaving the page: the conversation stops.</summary>
    public void Close() => Stop();

    public void Ptt(bool down) => Send("ptt", new JsonObject { ["down"] = down });

    public void SetTalk(string mode)
    {
        Set(Ui with { Plan = Ui.Plan with { Talk = mode } });
        if (View is { } v) View = v with { Plan = v.Plan with { Talk = mode } };
        Send("talk", new JsonObject { ["mode"] = mode });
    }

    public void SetMyLang(string code)
    {
        if (View is { } v) View = v with { MyLang = code };
        Set(Ui with { StaffLang = code });
        Send("lang", new JsonObject { ["side"] = "me", ["code"] = code });
    }

    /// <summary>The guest's language; null detects it.</summary>
    public void SetPeerLang(string? code)
    {
        if (View is { } v) View = v with { PeerChosen = code, PeerLang = code ?? v.PeerLang };
        Set(Ui with { PeerChosen = code });
        Send("lang", new JsonObject { ["side"] = "guest", ["code"] = code });
    }

    public void SetGuestFacing(bool on)
    {
        if (View is { } v) View = v with { GuestFacing = on };
        Set(Ui with { GuestFacing = on });
        Send("facing", new JsonObject { ["on"] = on });
    }

    public void AnswerOffer(string id, bool accept)
    {
        if (View is { Offer: { } o } v) View = v with { Offer = o with { Collapsed = true } };
        Send("offer", new JsonObject { ["id"] = id, ["accept"] = accept });
        Changed?.Invoke();
    }

    private void Send(string type, JsonObject data) => _ = _link?.SendAsync(type, data);

    private void Set(SoloUi ui)
    {
        Ui = ui;
        Changed?.Invoke();
    }
}
