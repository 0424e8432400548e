using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.LocalSip;

namespace Garvora.Phone.Settings;

/// <summary>
/// The phone's own settings, kept as one JSON file under the app's data directory and written on
/// every change. Per-person choices (favourites, colleague order, translation, own numbers) are
/// kept by the person's sub; the rest belongs to the computer.
/// </summary>
public sealed class PhonePrefs
{
    private readonly string _file;
    private readonly ICoreLog _log;
    private readonly object _gate = new();
    private readonly Doc _doc;

    public PhonePrefs(string file, ICoreLog log)
    {
        _file = file;
        _log = log;
        _doc = Load();
    }

    /// <summary>The auto-answer setting changed.</summary>
    public event Action? AutoAnswerChanged;

    /// <summary>The gesture settings changed.</summary>
    public event Action? GesturesChanged;

    public AutoAnswerSettings AutoAnswer
    {
        get => _doc.AutoAnswer;
        set { Set(d => d.AutoAnswer = value); AutoAnswerChanged?.Invoke(); }
    }

    public GestureSettings Gestures
    {
        get => _doc.Gestures;
        set { Set(d => d.Gestures = value); GesturesChanged?.Invoke(); }
    }

    /// <summary>The UI language the user chose; null follows the system.</summary>
    public string? Language { get => _doc.Language; set => Set(d => d.Language = value); }

    /// <summary>Ring volume, 0–100 %.</summary>
    public int RingVolume { get => _doc.RingVolume; set => Set(d => d.RingVolume = Math.Clamp(value, 0, 100)); }

    public string? AudioInput { get => _doc.AudioInput; set => Set(d => d.AudioInput = value); }

    public string? AudioOutput { get => _doc.AudioOutput; set => Set(d => d.AudioOutput = value); }

    /// <summary>The intercom solo mode's devices for the guest.</summary>
    public string? SoloGuestInput { get => _doc.SoloGuestInput; set => Set(d => d.SoloGuestInput = value); }

    public string? SoloGuestOutput { get => _doc.SoloGuestOutput; set => Set(d => d.SoloGuestOutput = value); }

    /// <summary>Ring with the PBX's signals for my calls.</summary>
    public bool PbxRingSignals { get => _doc.PbxRingSignals; set => Set(d => d.PbxRingSignals = value); }

    public bool ColorfulCallBackground { get => _doc.ColorfulCallBackground; set => Set(d => d.ColorfulCallBackground = value); }

    /// <summary>Media only through TURN over TLS.</summary>
    public bool ForceTurnsOnly { get => _doc.ForceTurnsOnly; set => Set(d => d.ForceTurnsOnly = value); }

    /// <summary>Open the client's card when a call is answered.</summary>
    public bool OpenClientOnAnswer { get => _doc.OpenClientOnAnswer; set => Set(d => d.OpenClientOnAnswer = value); }

    public bool MediaKeyAnswer { get => _doc.MediaKeyAnswer; set => Set(d => d.MediaKeyAnswer = value); }

    public bool HeadsetButtons { get => _doc.HeadsetButtons; set => Set(d => d.HeadsetButtons = value); }

    /// <summary>Consent to send anonymous error reports.</summary>
    public bool AnonymousErrorReports { get => _doc.AnonymousErrorReports; set => Set(d => d.AnonymousErrorReports = value); }

    /// <summary>The tel: link hint was dismissed.</summary>
    public bool TelHintDismissed { get => _doc.TelHintDismissed; set => Set(d => d.TelHintDismissed = value); }

    /// <summary>The messengers "Open in" offers, by id; null: the defaults.</summary>
    public IReadOnlyList<string>? OpenInMessengers { get => _doc.OpenInMessengers; set => Set(d => d.OpenInMessengers = value?.ToList()); }

    /// <summary>The window's last place.</summary>
    public SavedWindow? Window { get => _doc.Window; set => Set(d => d.Window = value); }

    /// <summary>The person's favourite colleagues, by extension.</summary>
    public IReadOnlyList<string> Favorites(string? sub) => Get(_doc.Favorites, sub ?? "") ?? [];

    /// <summary>Stars or unstars a colleague; a saved order at the place follows.</summary>
    public void ToggleFavorite(string sub, string? ownerId, string? locationId, string extension) => Set(d =>
    {
        var list = (Get(d.Favorites, sub) ?? []).ToList();
        var on = !list.Remove(extension);
        if (on) list.Add(extension);
        d.Favorites[sub] = list;
        if (ownerId is not null && locationId is not null && Get(d.ColleagueOrder, OrderKey(sub, ownerId, locationId)) is { } order)
            d.ColleagueOrder[OrderKey(sub, ownerId, locationId)] = on ? [.. order.Where(x => x != extension), extension] : order.Where(x => x != extension).ToList();
    });

    /// <summary>The person's colleague order at a place; the favourites when none was saved.</summary>
    public IReadOnlyList<string> ColleagueOrderOf(string sub, string ownerId, string locationId) =>
        Get(_doc.ColleagueOrder, OrderKey(sub, ownerId, locationId)) ?? Favorites(sub);

    public void SetColleagueOrder(string sub, string ownerId, string locationId, IReadOnlyList<string> order) =>
        Set(d => d.ColleagueOrder[OrderKey(sub, ownerId, locationId)] = order.ToList());

    public void ResetColleagueOrder(string sub, string ownerId, string locationId) =>
        Set(d => d.ColleagueOrder.Remove(OrderKey(sub, ownerId, locationId)));

    /// <summary>The language outgoing calls are translated into; null: none.</summary>
    public string? TranslateDial(string sub) => _doc.TranslateDial.GetValueOrDefault(sub);

    /// <summary>Sets it; a language also goes to the top of the recent ones.</summary>
    public void SetTranslateDial(string sub, string? lang) => Set(d =>
    {
        if (lang is null) { d.TranslateDial.Remove(sub); return; }
        d.TranslateDial[sub] = lang;
        d.TranslateRecent[sub] = Recent(Get(d.TranslateRecent, sub), lang);
    });

    /// <summary>The person's recently used translation languages, newest first.</summary>
    public IReadOnlyList<string> TranslateRecent(string sub) => Get(_doc.TranslateRecent, sub) ?? [];

    internal void RememberTranslate(string sub, string lang) => Set(d => d.TranslateRecent[sub] = Recent(Get(d.TranslateRecent, sub), lang));

    /// <summary>Whether the person keeps the live transcript on.</summary>
    public bool LiveTranscriptOn(string sub) => _doc.LiveTranscript.GetValueOrDefault(sub);

    public void SetLiveTranscriptOn(string sub, bool on) => Set(d => d.LiveTranscript[sub] = on);

    /// <summary>The person's own phones used for "call me first", newest first.</summary>
    public IReadOnlyList<string> RecentMyPhones(string sub) => Get(_doc.MyPhones, sub) ?? [];

    public void RememberMyPhone(string sub, string phone) => Set(d => d.MyPhones[sub] = Recent(Get(d.MyPhones, sub), phone));

    public void ForgetMyPhone(string sub, string phone) =>
        Set(d => d.MyPhones[sub] = (Get(d.MyPhones, sub) ?? []).Where(p => p != phone).ToList());

    /// <summary>The kept copy of the transfer favourites of one scope (JSON).</summary>
    public string? TransferFavoritesCache(string url, string ns, string owner) =>
        _doc.TransferFavorites.GetValueOrDefault($"{url}|{ns}|{owner}");

    public void SetTransferFavoritesCache(string url, string ns, string owner, string? json) => Set(d =>
    {
        if (json is null) d.TransferFavorites.Remove($"{url}|{ns}|{owner}");
        else d.TransferFavorites[$"{url}|{ns}|{owner}"] = json;
    });

    /// <summary>Forgets what belongs to a person (another person signs in).</summary>
    public void ForgetPerson(string sub) => Set(d =>
    {
        d.Favorites.Remove(sub);
        d.TranslateDial.Remove(sub);
        d.TranslateRecent.Remove(sub);
        d.LiveTranscript.Remove(sub);
        d.MyPhones.Remove(sub);
        foreach (var key in d.ColleagueOrder.Keys.Where(k => k.StartsWith(sub + "|", StringComparison.Ordinal)).ToList())
            d.ColleagueOrder.Remove(key);
    });

    private const int RecentMax = 5;

    private static List<string> Recent(IReadOnlyList<string>? list, string value) =>
        [value, .. (list ?? []).Where(x => x != value).Take(RecentMax - 1)];

    private static IReadOnlyList<string>? Get(Dictionary<string, List<string>> map, string key) => map.GetValueOrDefault(key);

    private static string OrderKey(string sub, string ownerId, string locationId) => $"{sub}|{ownerId}|{locationId}";

    private void Set(Action<Doc> change)
    {
        lock (_gate)
        {
            change(_doc);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_doc, PhoneJson.Options));
                File.Move(tmp, _file, true);
            }
            catch (IOException e) { _log.Warn("prefs", "settings not saved: " + e.Message); }
        }
    }

    private Doc Load()
    {
        try
        {
            return File.Exists(_file) ? JsonSerializer.Deserialize<Doc>(File.ReadAllText(_file), PhoneJson.Options) ?? new() : new();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            _log.Warn("prefs", "settings unreadable, defaults used: " + e.Message);
            return new();
        }
    }

    /// <summary>The settings file.</summary>
    private sealed class Doc
    {
        public AutoAnswerSettings AutoAnswer { get; set; } = new();
        public GestureSettings Gestures { get; set; } = new();
        public string? Language { get; set; }
        public int RingVolume { get; set; } = 80;
        public string? AudioInput { get; set; }
        public string? AudioOutput { get; set; }
        public string? SoloGuestInput { get; set; }
        public string? SoloGuestOutput { get; set; }
        public bool PbxRingSignals { get; set; } = true;
        public bool ColorfulCallBackground { get; set; } = true;
        public bool ForceTurnsOnly { get; set; }
        public bool OpenClientOnAnswer { get; set; }
        public bool MediaKeyAnswer { get; set; } = true;
        public bool HeadsetButtons { get; set; } = true;
        public bool AnonymousErrorReports { get; set; }
        public bool TelHintDismissed { get; set; }
        public List<string>? OpenInMessengers { get; set; }
        public SavedWindow? Window { get; set; }
        public Dictionary<string, List<string>> Favorites { get; set; } = new();
        public Dictionary<string, List<string>> ColleagueOrder { get; set; } = new();
        public Dictionary<string, string> TranslateDial { get; set; } = new();
        public Dictionary<string, List<string>> TranslateRecent { get; set; } = new();
        public Dictionary<string, bool> LiveTranscript { get; set; } = new();
        public Dictionary<string, List<string>> MyPhones { get; set; } = new();
        public Dictionary<string, string> TransferFavorites { get; set; } = new();
    }
}
