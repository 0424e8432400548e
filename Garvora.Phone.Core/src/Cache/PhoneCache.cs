using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;

namespace Garvora.Phone.Cache;

/// <summary>
/// Copies of server answers kept on disk (one JSON file), each with the time it was stored, so a
/// screen can show the last known data while the cloud does not answer.
/// </summary>
public sealed class PhoneCache(string file, ICoreLog log)
{
    private readonly object _gate = new();
    private Dictionary<string, Entry>? _entries;

    /// <summary>The key of a number card copy: owner, location and the normalised number.</summary>
    public static string NumberCardKey(string ownerId, string locationId, string number) => $"nc:{ownerId}:{locationId}:{number}";

    /// <summary>Keeps <paramref name="rawJson"/> under the key, stamped now.</summary>
    public void Put(string key, string rawJson)
    {
        JsonNode? data;
        try { data = JsonNode.Parse(rawJson); }
        catch (JsonException e) { log.Warn("cache", $"{key}: not JSON: {e.Message}"); return; }
        lock (_gate)
        {
            Entries()[key] = new Entry(data, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            Save();
        }
    }

    /// <summary>The copy under the key, read by <paramref name="read"/>, with its time; null when none or unreadable.</summary>
    public (T Data, long UpdatedAt)? Peek<T>(string key, Func<JsonElement, T> read)
    {
        Entry? e;
        lock (_gate) e = Entries().GetValueOrDefault(key);
        if (e?.Data is null) return null;
        try { return (read(JsonSerializer.SerializeToElement(e.Data)), e.UpdatedAt); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            log.Warn("cache", $"{key}: unreadable copy: {ex.Message}");
            return null;
        }
    }

    public void Forget(string key)
    {
        lock (_gate)
            if (Entries().Remove(key)) Save();
    }

    /// <summary>Drops every copy (another person signs in).</summary>
    public void Clear()
    {
        lock (_gate)
        {
            Entries().Clear();
            Save();
        }
    }

    /// <summary>Whether any copy is kept.</summary>
    public bool Any
    {
        get { lock (_gate) return Entries().Count > 0; }
    }

    private Dictionary<string, Entry> Entries()
    {
        if (_entries is not null) return _entries;
        try
        {
            _entries = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file)) ?? new()
                : new();
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            log.Warn("cache", "cache unreadable: " + e.Message);
            _entries = new();
        }
        return _entries;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_entries));
        File.Move(tmp, file, true);
    }

    private sealed record Entry(JsonNode? Data, long UpdatedAt);
}
