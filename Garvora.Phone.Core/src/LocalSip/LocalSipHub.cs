using System.Collections.Concurrent;
using Garvora.Core.Platform;
using Garvora.Core.Support;
using Garvora.Phone.Calls;
using Garvora.Voip;
using Garvora.Voip.Blf;
using Garvora.Voip.Local;

namespace Garvora.Phone.LocalSip;

/// <summary>What a local line is doing: switched off, registering, ready, failed, refused by TLS, certificate changed, or waiting for its password.</summary>
public enum LocalLineStatus { Off, Registering, Ready, Failed, TlsRejected, CertificateChanged, NoPassword }

/// <summary>A local line with its state, the registrar's code and reason.</summary>
public sealed record LocalLineView(string Id, LocalLine Line, LocalLineStatus Status, int? Code = null, string? Reason = null)
{
    public bool Registered => Status == LocalLineStatus.Ready;

    /// <summary>PhoneStrings key of the status: SaLineOff, SaLineRegistering, SaLineReady, ...</summary>
    public string LabelKey => "SaLine" + Status;

    /// <summary>The view of a line from the engine's registration state (null: no engine yet).</summary>
    public static LocalLineView Of(LocalLine line, PhoneLineState? s) => new(line.Id, line,
        !line.Enabled ? LocalLineStatus.Off
        : s is null ? LocalLineStatus.Off
        : s.Registered ? LocalLineStatus.Ready
        : s.PinMismatch ? LocalLineStatus.CertificateChanged
        : s.State == SipUaRegistrationState.Failed && s.Reason?.Contains("tls", StringComparison.OrdinalIgnoreCase) == true ? LocalLineStatus.TlsRejected
        : s.State == SipUaRegistrationState.Failed ? LocalLineStatus.Failed
        : LocalLineStatus.Registering, s?.Code, s?.Reason);
}

/// <summary>A line file the store could not read, and why.</summary>
public sealed record UnreadableLine(string File, string Reason);

/// <summary>
/// Passwords of local lines: in the platform's secret store when there is one
/// (<see cref="Persistent"/>), else only in memory for this run.
/// </summary>
public sealed class LocalSecrets(ISecretStore? store)
{
    private readonly ConcurrentDictionary<string, string> _memory = new();

    public bool Persistent => store is not null;

    public string? Read(LocalLine line) => line.SecretRef is not { } name ? null
        : store is not null ? store.Read(name) : _memory.GetValueOrDefault(name);

    internal void Write(string name, string? value)
    {
        if (store is not null) store.Write(name, value);
        else if (value is null) _memory.TryRemove(name, out _);
        else _memory[name] = value;
    }
}

/// <summary>
/// The local lines: one JSON file per line in a folder, the default line's id beside them,
/// passwords in <see cref="Secrets"/>.
/// </summary>
public sealed class LocalLineStore(string dir, LocalSecrets secrets)
{
    private string DefaultFile => Path.Combine(dir, "default-line");

    public LocalSecrets Secrets { get; } = secrets;

    /// <summary>Raised after a save, a delete or a new default.</summary>
    public event Action? Changed;

    /// <summary>Files in the folder that are not readable lines.</summary>
    public IReadOnlyList<UnreadableLine> Unreadable => Read().Bad;

    public bool Any() => List().Count > 0;

    /// <summary>Every line, the default one first.</summary>
    public IReadOnlyList<LocalLine> List()
    {
        var lines = Read().Lines;
        var def = File.Exists(DefaultFile) ? File.ReadAllText(DefaultFile).Trim() : null;
        return [.. lines.OrderByDescending(l => l.Id == def).ThenBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase)];
    }

    public LocalLine? Find(string id) => List().FirstOrDefault(l => l.Id == id);

    /// <summary>
    /// Stores a line (its password when given) and returns it as stored; the first line becomes
    /// the default. Throws <see cref="LocalLineFormatException"/> when the line is not valid.
    /// </summary>
    public LocalLine Save(LocalLine line, string? password)
    {
        if (!LocalLine.IsLocalId(line.Id)) throw new LocalLineFormatException("format:$.id");
        var check = LocalLineSchema.Check(line.ToJson());
        if (!check.Valid) throw new LocalLineFormatException(check.Errors[0]);
        if (password is not null)
        {
            line = line with { SecretRef = "local-line." + line.Id[LocalLine.IdPrefix.Length..] };
            Secrets.Write(line.SecretRef, password);
        }
        Directory.CreateDirectory(dir);
        var first = !Any();
        File.WriteAllText(FileOf(line.Id), line.ToJson());
        if (first) File.WriteAllText(DefaultFile, line.Id);
        Changed?.Invoke();
        return line;
    }

    public void MakeDefault(string id)
    {
        if (Find(id) is null) return;
        File.WriteAllText(DefaultFile, id);
        Changed?.Invoke();
    }

    /// <summary>Deletes a line and its password; the next line becomes the default.</summary>
    public void Delete(string id)
    {
        if (Find(id) is not { } line) return;
        if (line.SecretRef is { } name) Secrets.Write(name, null);
        File.Delete(FileOf(id));
        if (File.Exists(DefaultFile) && File.ReadAllText(DefaultFile).Trim() == id)
        {
            if (List().FirstOrDefault() is { } next) File.WriteAllText(DefaultFile, next.Id);
            else File.Delete(DefaultFile);
        }
        Changed?.Invoke();
    }

    /// <summary>Deletes every line, unreadable file and password.</summary>
    public void Wipe()
    {
        foreach (var l in List()) if (l.SecretRef is { } name) Secrets.Write(name, null);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Changed?.Invoke();
    }

    private string FileOf(string id) => Path.Combine(dir, id[LocalLine.IdPrefix.Length..] + ".json");

    private (List<LocalLine> Lines, List<UnreadableLine> Bad) Read()
    {
        var lines = new List<LocalLine>();
        var bad = new List<UnreadableLine>();
        if (!Directory.Exists(dir)) return (lines, bad);
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var line = LocalLine.FromJson(File.ReadAllText(file));
                if (line is null || !LocalLine.IsLocalId(line.Id)) bad.Add(new UnreadableLine(Path.GetFileName(file), "no line"));
                else lines.Add(line);
            }
            catch (Exception e) when (e is System.Text.Json.JsonException or IOException)
            {
                bad.Add(new UnreadableLine(Path.GetFileName(file), e.Message));
            }
        }
        return (lines, bad);
    }
}

/// <summary>
/// SIP mode's lines, lamps and call list (<c>host.Local</c>). It gives the engine its lines
/// (<see cref="EngineLines"/>), follows the engine for line states, ended calls and lamp states
/// (<see cref="Follow"/>), and keeps the user's lamps in a JSON file.
/// </summary>
public sealed class LocalSipHub
{
    /// <summary>How many lamps one line can watch.</summary>
    public const int LampLimit = 60;

    private readonly string _dir;
    private readonly string _userAgent;
    private readonly ICoreLog _log;
    private readonly ConcurrentDictionary<(string Line, string Target), (BlfLamp.State State, string? Peer)> _lampStates = new();
    private readonly HashSet<string> _logged = new(StringComparer.Ordinal);
    private PhoneEngine? _engine;

    /// <summary>Keeps its files under <paramref name="dir"/>; <paramref name="secrets"/> null keeps passwords in memory only.</summary>
    public LocalSipHub(string dir, ISecretStore? secrets, string userAgent, ICoreLog log)
    {
        _dir = dir;
        _userAgent = userAgent;
        _log = log;
        Store = new LocalLineStore(Path.Combine(dir, "lines"), new LocalSecrets(secrets));
        Store.Changed += () => { SyncWatches(); _engine?.Register(); LinesChanged?.Invoke(); };
        Log = new LocalCallLog(Path.Combine(dir, "calls.json"));
    }

    public LocalLineStore Store { get; }
    public LocalCallLog Log { get; }

    /// <summary>Lines were added, removed or changed state.</summary>
    public event Action? LinesChanged;
    /// <summary>Lamps were added, removed or changed state.</summary>
    public event Action? LampsChanged;

    public LocalLine? DefaultLine => Store.List().FirstOrDefault(l => l.Enabled);

    /// <summary>Every line with its state, the default first.</summary>
    public IReadOnlyList<LocalLineView> States => [.. Store.List().Select(l =>
        l.Enabled && l.SecretRef is not null && Store.Secrets.Read(l) is null
            ? new LocalLineView(l.Id, l, LocalLineStatus.NoPassword)
            : LocalLineView.Of(l, _engine?.LocalLineStateRaw(l.Id)))];

    /// <summary>The lines the engine registers: the enabled ones with their passwords; the default is the one in view.</summary>
    public IReadOnlyList<EngineLine> EngineLines()
    {
        var lines = Store.List().Where(l => l.Enabled).ToList();
        return [.. lines.Select((l, i) => new EngineLine(l.Id, l.ToAccount(Store.Secrets.Read(l), _userAgent), "local",
            IsView: i == 0, Revoked: l.SecretRef is not null && Store.Secrets.Read(l) is null, LocalLineId: l.Id))];
    }

    /// <summary>Follows an engine: line states, the calls that end on local lines, and lamp states.</summary>
    public void Follow(PhoneEngine engine)
    {
        if (_engine == engine) return;
        _engine = engine;
        engine.LocalLineOf = Store.Find;
        engine.Changed += () =>
        {
            foreach (var c in engine.Recent.Where(c => c.LocalLineId is not null && _logged.Add(c.Id)))
                Log.Add(LocalCallEntry.Of(c, c.LocalLineId!));
            LinesChanged?.Invoke();
        };
        engine.LampChanged += (line, target, state, peer) =>
        {
            _lampStates[(line, target)] = (state, peer);
            LampsChanged?.Invoke();
        };
        SyncWatches();
    }

    /// <summary>The lamps of every line with their last known state.</summary>
    public IReadOnlyList<LampRow> Rows()
    {
        var titles = Store.List().ToDictionary(l => l.Id, l => l.Title);
        return [.. Lamps().Where(l => titles.ContainsKey(l.LineId)).Select(l =>
        {
            var (state, peer) = _lampStates.GetValueOrDefault((l.LineId, l.Target), (BlfLamp.State.Unknown, null));
            return new LampRow($"{l.LineId}/{l.Target}", l.Name.Length > 0 ? l.Name : l.Target, l.Target, LampSource.Local,
                state, l.LineId, peer);
        })];
    }

    /// <summary>Adds or renames a lamp; false when the line already watches <see cref="LampLimit"/> others or the target is empty.</summary>
    public bool PutLamp(LocalLamp lamp)
    {
        if (lamp.Target.Length == 0) return false;
        var lamps = Lamps();
        var i = lamps.FindIndex(l => l.LineId == lamp.LineId && l.Target == lamp.Target);
        if (i >= 0) lamps[i] = lamp;
        else if (lamps.Count(l => l.LineId == lamp.LineId) >= LampLimit) return false;
        else lamps.Add(lamp);
        SaveLamps(lamps);
        return true;
    }

    public void RemoveLamp(string lineId, string target)
    {
        var lamps = Lamps();
        if (lamps.RemoveAll(l => l.LineId == lineId && l.Target == target) == 0) return;
        _lampStates.TryRemove((lineId, target), out _);
        _engine?.WatchLamp(lineId, target, false);
        SaveLamps(lamps);
    }

    /// <summary>How the line picks up a colleague's call; null when it cannot.</summary>
    public LocalPickup? PickupOf(string lineId) => Store.Find(lineId) is { } l && (l.PickupMode != "off" || l.PickupGroupCode.Length > 0)
        ? new LocalPickup(l.PickupMode, l.PickupPrefix, l.PickupGroupCode) : null;

    public void DeleteLine(string id)
    {
        foreach (var lamp in Lamps().Where(l => l.LineId == id)) RemoveLamp(id, lamp.Target);
        Store.Delete(id);
    }

    /// <summary>Deletes every line, password, lamp and the call list.</summary>
    public void WipeAll()
    {
        foreach (var lamp in Lamps()) _engine?.WatchLamp(lamp.LineId, lamp.Target, false);
        _lampStates.Clear();
        var file = Path.Combine(_dir, "lamps.json");
        if (File.Exists(file)) File.Delete(file);
        Log.Clear();
        Store.Wipe();
        LampsChanged?.Invoke();
        _log.Info("sip", "локальные линии стёрты");
    }

    private List<LocalLamp> Lamps()
    {
        var file = Path.Combine(_dir, "lamps.json");
        try
        {
            return File.Exists(file)
                ? System.Text.Json.JsonSerializer.Deserialize<List<LocalLamp>>(File.ReadAllText(file), System.Text.Json.JsonSerializerOptions.Web) ?? []
                : [];
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    private void SaveLamps(List<LocalLamp> lamps)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(Path.Combine(_dir, "lamps.json"), System.Text.Json.JsonSerializer.Serialize(lamps, System.Text.Json.JsonSerializerOptions.Web));
        SyncWatches();
        LampsChanged?.Invoke();
    }

    private void SyncWatches()
    {
        if (_engine is null) return;
        var lines = Store.List().Select(l => l.Id).ToHashSet();
        foreach (var lamp in Lamps()) _engine.WatchLamp(lamp.LineId, lamp.Target, lines.Contains(lamp.LineId));
    }
}
