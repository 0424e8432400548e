using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Phone.Intercom;

/// <summary>Where the stand is: its link, the pairing with a staff phone, and the guest conversation.</summary>
public enum KioskPhase { Connecting, Offline, Paused, Unavailable, Unbound, Pairing, Paired, TranslatingGuest }

/// <summary>The stand's settings on this computer: loudness, listening, the lock and its PIN, and whether it was open.</summary>
public sealed record KioskPrefs(int VolumeDb = 0, string Listen = "touch", bool Locked = false, string? PinHash = null,
    bool Open = false, bool Paired = false, string? Screen = null);

/// <summary>The stand's stored state (<c>host.IntercomKiosk</c>): a JSON file of <see cref="KioskPrefs"/>.</summary>
public sealed class IntercomKioskState(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private KioskPrefs? _prefs;

    public KioskPrefs Prefs => _prefs ??= Read();

    public void Update(Func<KioskPrefs, KioskPrefs> change)
    {
        _prefs = change(Prefs);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, JsonSerializer.Serialize(_prefs, Json));
    }

    /// <summary>The monitor the stand was on ("x,y,width,height"); null when never saved.</summary>
    public string? LoadScreen() => Prefs.Screen;

    public void SaveScreen(string value) => Update(p => p with { Screen = value });

    private KioskPrefs Read()
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<KioskPrefs>(File.ReadAllText(path), Json) ?? new() : new(); }
        catch (Exception e) when (e is JsonException or IOException) { return new(); }
    }
}

/// <summary>How a PIN entry went.</summary>
public enum KioskPinOutcome { Ok, Wrong, Throttled }

/// <summary>A PIN entry's outcome, the tries left before the pause, and the pause in seconds.</summary>
public sealed record KioskPinCheck(KioskPinOutcome Outcome, int Left, int PauseSec);

/// <summary>The stand's PIN: 4 to 6 digits.</summary>
public static class KioskPin
{
    public static bool Valid(string pin) => pin.Length is >= 4 and <= 6 && pin.All(char.IsAsciiDigit);

    internal static string Hash(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return Convert.ToHexString(salt) + ":" + Convert.ToHexString(Derive(pin, salt));
    }

    internal static bool Matches(string pin, string stored) =>
        stored.Split(':') is [var salt, var hash]
        && CryptographicOperations.FixedTimeEquals(Derive(pin, Convert.FromHexString(salt)), Convert.FromHexString(hash));

    private static byte[] Derive(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pin), salt, 100_000, HashAlgorithmName.SHA256, 32);
}

/// <summary>The stand's layout by its window: wide (conversation beside the controls) or compact (one column).</summary>
public enum KioskLayoutKind { Wide, Compact }

/// <summary>Sizes of the stand's surfaces by the window size.</summary>
public static class KioskLayout
{
    public static KioskLayoutKind Of(double w, double h) => w >= 1000 && w >= h * 1.2 ? KioskLayoutKind.Wide : KioskLayoutKind.Compact;

    public static double QrSize(double w, double h) => Math.Clamp(Math.Min(w, h) * 0.45, 160, 480);

    public static int QuickCount(KioskLayoutKind kind) => kind == KioskLayoutKind.Wide ? 8 : 6;

    public static int QuickColumns(KioskLayoutKind kind) => kind == KioskLayoutKind.Wide ? 2 : 3;

    /// <summary>The translated lines' font size.</summary>
    public static double FeedSize(double w, double h) => Math.Round(Math.Clamp(Math.Min(w, h) / 20, 22, 44));

    /// <summary>The guest's own (source) lines: smaller than the translation.</summary>
    public static double SourceSize(double feedSize) => Math.Max(14, Math.Round(feedSize * 0.6));

    /// <summary>The talk button's side.</summary>
    public static double TalkSize(double w, double h) => Math.Round(Math.Clamp(Math.Min(w, h) * 0.3, 112, 280));
}

/// <summary>Whether the stand keeps the monitor awake.</summary>
public static class KioskAwake
{
    /// <summary>Awake while the stand is on screen (shown and not minimized).</summary>
    public static bool Stand(bool onScreen) => onScreen;
}

/// <summary>The computer's own languages (LANGUAGE, LC_ALL, LC_MESSAGES, LANG and the UI culture), as two-letter tags.</summary>
public static class IntercomDeviceLang
{
    public static IReadOnlyList<string> DeviceTags()
    {
        var raw = new List<string>();
        foreach (var v in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
            if (Environment.GetEnvironmentVariable(v) is { Length: > 0 } s) raw.AddRange(s.Split(':'));
        raw.Add(CultureInfo.CurrentUICulture.Name);
        return [.. raw.Select(Tag).Where(t => t is { Length: 2 or 3 } && t is not "c" and not "iv").Distinct()!];
    }

    /// <summary>"ru_RU.UTF-8" → "ru"; "pt-BR" → "pt".</summary>
    internal static string Tag(string locale) => locale.Split('.', '@')[0].Split('_', '-')[0].ToLowerInvariant();
}

/// <summary>Which languages the stand invites the guest in, and which UI table shows a language.</summary>
public static class IntercomGuestLangs
{
    /// <summary>The UI language showing <paramref name="lang"/>: the same code or its base ("pt-BR" → "pt"); null when none is shipped.</summary>
    public static string? UiLangFor(string? lang, IReadOnlyList<string> locales)
    {
        if (lang is null) return null;
        if (locales.FirstOrDefault(l => string.Equals(l, lang, StringComparison.OrdinalIgnoreCase)) is { } same) return same;
        var tag = IntercomDeviceLang.Tag(lang);
        return locales.FirstOrDefault(l => IntercomDeviceLang.Tag(l) == tag);
    }

    /// <summary>
    /// The invitation's languages, at most <paramref name="n"/>: the point's default language, then the
    /// languages of the region that have a UI table (the page shows its own language when there are none).
    /// </summary>
    public static IReadOnlyList<string> Invite(string? defaultLang, string? country, IReadOnlyList<string> locales, int n) =>
        [.. new[] { defaultLang }.Concat(OfCountry(country, locales))
            .Select(l => UiLangFor(l, locales)).OfType<string>().Distinct().Take(n)];

    /// <summary>The shipped UI languages spoken in a country ("CH" → de, fr, it).</summary>
    internal static IEnumerable<string> OfCountry(string? country, IReadOnlyList<string> locales)
    {
        if (country is not { Length: 2 }) return [];
        return CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Where(c => c.Name.EndsWith("-" + country, StringComparison.OrdinalIgnoreCase))
            .Select(c => c.TwoLetterISOLanguageName)
            .Where(l => UiLangFor(l, locales) is not null).Distinct();
    }
}

/// <summary>
/// This computer as a translation stand: it opens the client's live line for the place, shows a
/// pairing code until a staff phone pairs with it, then carries the guest's conversation. It keeps
/// the stand's lock, PIN, listening and loudness in <see cref="IntercomKioskState"/>.
/// </summary>
public sealed class IntercomKiosk : IDisposable
{
    private const int Tries = 5;
    private static readonly string[] Popular = ["en", "es", "fr", "de", "zh", "ar", "ru", "uk", "pt", "it", "tr", "pl", "ja", "ko", "hi", "vi"];
    private readonly IntercomHub _hub;
    private readonly IntercomKioskState _state;
    private readonly string _machine;
    private readonly bool _attachNow;
    private bool _loaded, _foreground = true, _paired;
    private int _fails, _pauses;
    private DateTimeOffset _pausedUntil;
    private string? _reason;

    public IntercomKiosk(IntercomHub hub, IntercomKioskState state, string machineName, bool open, bool place = false)
    {
        _hub = hub;
        _state = state;
        _machine = machineName;
        _attachNow = open || place;
        VolumeDb = state.Prefs.VolumeDb;
    }

    public event Action? Changed;
    /// <summary>The computer's languages; the invitation runs through them.</summary>
    public IReadOnlyList<string> DeviceTags { get; init; } = [];
    public KioskPrefs Prefs => _state.Prefs;
    /// <summary>The stand's live line, once attached.</summary>
    public IntercomSession? Session { get; private set; }
    /// <summary>The line is being opened.</summary>
    public bool Attaching { get; private set; }
    /// <summary>The staff phone unpaired the stand (which also dropped the lock); shown until dismissed.</summary>
    public bool UnpairedNotice { get; private set; }
    public bool OpenCodeShown { get; private set; }
    /// <summary>This stand's speaker now, −12..+12 dB.</summary>
    public int VolumeDb { get; private set; }
    public bool Locked => Prefs.Locked;
    public bool PinMissing => Prefs.PinHash is null;
    /// <summary>The service menu and the exit need the PIN: the stand is locked behind one.</summary>
    public bool NeedsPin => Locked && !PinMissing;
    /// <summary>Seconds left of the pause after too many wrong PINs.</summary>
    public int PinPausedFor => Math.Max(0, (int)Math.Ceiling((_pausedUntil - DateTimeOffset.UtcNow).TotalSeconds));
    public string ListenMode => Prefs.Listen;
    /// <summary>The guest's language when chosen (on the stand or by the staff); null while it is detected.</summary>
    public string? ChosenLang => Session?.View is { PeerLangSource: not null and not "auto" } v ? v.PeerLang : null;
    /// <summary>A paired stand may show its code again, for a second staff phone.</summary>
    public bool CanShowOpenCode => Session?.View.Pair == IntercomPairState.Paired;

    public KioskPhase Phase
    {
        get
        {
            if (Session is not { View: var v })
                return Attaching || !_loaded ? KioskPhase.Connecting
                    : _reason == "offline" || _hub.Entry.Reason == "offline" ? KioskPhase.Offline
                    : _reason is not null || _hub.Entry.State == "off" ? KioskPhase.Unavailable
                    : KioskPhase.Unbound;
            if (v.Error is "offline") return KioskPhase.Offline;
            if (v.Reason is "paused") return KioskPhase.Paused;
            if (v.Reason is not null) return KioskPhase.Unavailable;
            return v.Pair switch
            {
                IntercomPairState.Waiting when v.Code is not null => KioskPhase.Pairing,
                IntercomPairState.Paired when OpenCodeShown && v.Code is not null => KioskPhase.Pairing,
                IntercomPairState.Paired => v.Mode ? KioskPhase.TranslatingGuest : KioskPhase.Paired,
                _ => KioskPhase.Connecting,
            };
        }
    }

    /// <summary>Whether to re-open the stand at startup: it was open when the app stopped and the intercom is not off.</summary>
    public static async Task<bool> ShouldResumeAsync(IntercomHub hub, IntercomKioskState state)
    {
        if (!state.Prefs.Open) return false;
        await hub.RefreshEntryAsync();
        return hub.Entry.State != "off" || hub.Entry.Reason == "offline";
    }

    /// <summary>Reads the intercom's state and re-attaches a stand that is paired (or was asked to open).</summary>
    public async Task OpenAsync()
    {
        _state.Update(p => p with { Open = true });
        _reason = null;
        await _hub.RefreshEntryAsync();
        _loaded = true;
        if (Session is null && (_attachNow || Prefs.Paired)) await AttachAsync();
        else Raise();
    }

    /// <summary>Attaches the stand and shows its pairing code; <paramref name="fresh"/> asks for a new code.</summary>
    public async Task ShowCodeAsync(bool fresh = false)
    {
        if (Session is { } s) await s.SendAsync("code", new JsonObject { ["fresh"] = fresh });
        else await AttachAsync();
    }

    /// <summary>Lets the paused stand take guests again.</summary>
    public Task ResumeAsync() => Session?.SendAsync("resume") ?? Task.CompletedTask;

    /// <summary>Stops being a stand: the cloud forgets it, and the stand neither resumes nor stays locked.</summary>
    public async Task LeaveAsync()
    {
        if (Session is { } s) await s.SendAsync("leave");
        Drop();
        _state.Update(p => p with { Open = false, Paired = false, Locked = false });
        Raise();
    }

    public void DismissUnpairedNotice()
    {
        UnpairedNotice = false;
        Raise();
    }

    /// <summary>Whether the stand's window is on screen; the cloud keeps the mic off while it is not.</summary>
    public void SetForeground(bool on)
    {
        if (_foreground == on) return;
        _foreground = on;
        _ = Session?.SendAsync("foreground", new JsonObject { ["on"] = on });
    }

    /// <summary>The guest picked a language (null: detect it).</summary>
    public void PickLang(string? code)
    {
        if (Session is not { } s) return;
        _ = s.SendAsync("lang", new JsonObject { ["code"] = code });
        s.Apply(s.View with { PeerLang = code, PeerLangSource = code is null ? null : "pick" });
    }

    /// <summary>The guest surface's language: the chosen language's UI table; null while nothing is chosen.</summary>
    public string? TextLang(IReadOnlyList<string> locales) =>
        ChosenLang is { } c ? IntercomGuestLangs.UiLangFor(c, locales) ?? IntercomGuestLangs.UiLangFor("en", locales) : null;

    /// <summary>The invitation's languages: the point's default, the computer's own, the region's, then the shipped ones.</summary>
    public IReadOnlyList<string> InviteLangs(string? country, IReadOnlyList<string> locales) =>
        [.. new[] { Session?.PointDefaultLang }.Concat(DeviceTags).Concat(IntercomGuestLangs.OfCountry(country, locales))
            .Select(l => IntercomGuestLangs.UiLangFor(l, locales)).OfType<string>().Distinct().Take(4)];

    /// <summary>The quick buttons: the chosen language, the point's default, the UI's, the region's and the computer's, then the most asked.</summary>
    public IReadOnlyList<string> QuickLangs(int count, string ui, string? country)
    {
        var region = country is { Length: 2 }
            ? CultureInfo.GetCultures(CultureTypes.SpecificCultures).Where(c => c.Name.EndsWith("-" + country, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.TwoLetterISOLanguageName).Take(3)
            : [];
        return [.. new[] { ChosenLang, Session?.PointDefaultLang, IntercomDeviceLang.Tag(ui) }.Concat(region).Concat(DeviceTags).Concat(Popular)
            .OfType<string>().Distinct().Take(count)];
    }

    /// <summary>How the stand listens: "near", "touch" or "all".</summary>
    public void SetListen(string mode)
    {
        _state.Update(p => p with { Listen = mode });
        _ = Session?.SendAsync("listen", new JsonObject { ["mode"] = mode });
        Raise();
    }

    /// <summary>One 3 dB step louder (+1) or quieter (−1), within −12..+12.</summary>
    public void NudgeVolume(int steps)
    {
        VolumeDb = Math.Clamp(VolumeDb + 3 * steps, -12, 12);
        _ = Session?.SendAsync("volume", new JsonObject { ["db"] = VolumeDb });
        Raise();
    }

    /// <summary>The loudness the stand opens with.</summary>
    public void SetDefaultVolume(int db) => _state.Update(p => p with { VolumeDb = Math.Clamp(db, -12, 12) });

    /// <summary>Locks the stand; a new PIN is stored with it (null keeps the stored one).</summary>
    public void Lock(string? pin)
    {
        _state.Update(p => p with { Locked = true, PinHash = pin is null ? p.PinHash : KioskPin.Hash(pin) });
        Raise();
    }

    public void Unlock()
    {
        _state.Update(p => p with { Locked = false });
        Raise();
    }

    public void ChangePin(string pin) => _state.Update(p => p with { PinHash = KioskPin.Hash(pin) });

    /// <summary>Checks a PIN: five wrong tries pause entry for 30 s, doubling with each pause.</summary>
    public KioskPinCheck CheckPin(string pin)
    {
        if (PinPausedFor is > 0 and var paused) return new(KioskPinOutcome.Throttled, 0, paused);
        if (Prefs.PinHash is { } hash && KioskPin.Matches(pin, hash))
        {
            _fails = _pauses = 0;
            return new(KioskPinOutcome.Ok, Tries, 0);
        }
        if (++_fails < Tries) return new(KioskPinOutcome.Wrong, Tries - _fails, 0);
        _fails = 0;
        var pause = 30 << Math.Min(_pauses++, 5);
        _pausedUntil = DateTimeOffset.UtcNow.AddSeconds(pause);
        return new(KioskPinOutcome.Throttled, 0, pause);
    }

    /// <summary>Shows (or hides) the pairing code on a paired stand.</summary>
    public void ShowOpenCode(bool on)
    {
        OpenCodeShown = on;
        _ = Session?.SendAsync("code", new JsonObject { ["fresh"] = false, ["open"] = on });
        Raise();
    }

    private async Task AttachAsync()
    {
        if (Attaching) return;
        Attaching = true;
        _reason = null;
        Raise();
        var place = await _hub.PlaceAsync();
        if (place is null) { _reason = "unavailable"; Attaching = false; Raise(); return; }
        var link = new IntercomLink(_hub.ApiRoot, _hub.Token,
            $"owner={Uri.EscapeDataString(place.OwnerId)}&loc={Uri.EscapeDataString(place.LocationId)}&role=client"
            + $"&device={Uri.EscapeDataString(_machine)}&listen={Prefs.Listen}&volume={VolumeDb}", null, _hub.Refused);
        var session = new IntercomSession(IcomRole.Client, link);
        session.Changed += OnView;
        Session = session;
        if (!await session.StartAsync())
        {
            Drop();
            _reason = "offline";
        }
        Attaching = false;
        Raise();
    }

    private void OnView(IntercomView v)
    {
        if (v.Pair == IntercomPairState.Paired && !_paired)
        {
            _paired = true;
            if (!Prefs.Paired) _state.Update(p => p with { Paired = true });
        }
        else if (_paired && v.Pair != IntercomPairState.Paired && v.Reason is "unpaired")
        {
            // The staff phone let the stand go: the lock goes with it, so nobody is shut out of a stand nobody serves.
            _paired = false;
            OpenCodeShown = false;
            UnpairedNotice = true;
            _state.Update(p => p with { Paired = false, Locked = false });
            Drop();
        }
        Raise();
    }

    private void Drop()
    {
        if (Session is { } s) { s.Changed -= OnView; s.Dispose(); }
        Session = null;
        _paired = false;
    }

    private void Raise() => Changed?.Invoke();

    public void Dispose() => Drop();
}
