using System.Text.Json;
using Garvora.Phone.Calls;

namespace Garvora.Phone.LocalSip;

/// <summary>A call of a local SIP line or a P2P device, as the SIP-mode call list shows it.</summary>
public sealed record LocalCallEntry(string Id, DateTimeOffset At, string? Name, string Number, bool Outgoing,
    bool Missed, int DurationSec, string LineId)
{
    /// <summary>The entry of an ended call: missed when an incoming call was never answered here nor elsewhere.</summary>
    public static LocalCallEntry Of(PhoneCallView c, string lineId) => new(c.Id, c.StartedAt, c.Name, c.Number, c.Outgoing,
        !c.Outgoing && c.ConnectedAt is null && !c.AnsweredElsewhere && c.EndReason is not ("rejected" or "deflected" or "declined for all"),
        c.ConnectedAt is { } at ? (int)Math.Max(0, (DateTimeOffset.UtcNow - at).TotalSeconds) : 0, lineId);
}

/// <summary>
/// The call list of the local lines (or of the P2P devices), newest first, kept in a JSON file
/// (or only in memory without one) and capped at <see cref="Max"/> entries.
/// </summary>
public sealed class LocalCallLog(string? path = null)
{
    public const int Max = 200;
    private readonly object _gate = new();
    private List<LocalCallEntry>? _entries;

    public event Action? Changed;

    public IReadOnlyList<LocalCallEntry> Entries()
    {
        lock (_gate) return [.. Load()];
    }

    /// <summary>Adds a call unless it is already listed.</summary>
    public void Add(LocalCallEntry e)
    {
        lock (_gate)
        {
            var list = Load();
            if (list.Any(x => x.Id == e.Id)) return;
            list.Insert(0, e);
            if (list.Count > Max) list.RemoveRange(Max, list.Count - Max);
            Save(list);
        }
        Changed?.Invoke();
    }

    /// <summary>Removes an entry; returns it (for undo) or null when it was gone.</summary>
    public LocalCallEntry? Delete(string id)
    {
        LocalCallEntry? gone;
        lock (_gate)
        {
            var list = Load();
            gone = list.FirstOrDefault(e => e.Id == id);
            if (gone is null) return null;
            list.Remove(gone);
            Save(list);
        }
        Changed?.Invoke();
        return gone;
    }

    /// <summary>Puts a deleted entry back in its place by time.</summary>
    public void Restore(LocalCallEntry e)
    {
        lock (_gate)
        {
            var list = Load();
            if (list.Any(x => x.Id == e.Id)) return;
            list.Add(e);
            list.Sort((a, b) => b.At.CompareTo(a.At));
            Save(list);
        }
        Changed?.Invoke();
    }

    /// <summary>Forgets every entry and the file.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries = [];
            if (path is not null && File.Exists(path)) File.Delete(path);
        }
        Changed?.Invoke();
    }

    private List<LocalCallEntry> Load()
    {
        if (_entries is not null) return _entries;
        try
        {
            _entries = path is not null && File.Exists(path)
                ? JsonSerializer.Deserialize<List<LocalCallEntry>>(File.ReadAllText(path), JsonSerializerOptions.Web) ?? []
                : [];
        }
        catch (JsonException) { _entries = []; }
        return _entries;
    }

    private void Save(List<LocalCallEntry> list)
    {
        if (path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(list, JsonSerializerOptions.Web));
    }
}
