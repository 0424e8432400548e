using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.UiPersonalization;

/// <summary>
/// The on-device personalization document (JSON): feature flags, this device's id, each person's
/// opt-in to cloud sync and what was last synced for them. Every change is written at once.
/// </summary>
public sealed class PersonalizationStore(string path)
{
    private readonly object _lock = new();
    private JsonObject? _doc;

    /// <summary>A feature flag of the document ("view", "viewSync"); false when absent.</summary>
    public bool Flag(string name) => Read(d => d["flags"]?[name]?.GetValue<bool>() ?? false);

    /// <summary>Whether the person with this identity key turned cloud sync on.</summary>
    public bool OptedIn(string identityKey) => Read(d => d["optIn"]?[identityKey]?.GetValue<bool>() ?? false);

    public void SetOptIn(string identityKey, bool on) => Write(d => Obj(d, "optIn")[identityKey] = on);

    /// <summary>This device's id, made once and kept.</summary>
    public string DeviceId() => Write(d => d["deviceId"]?.GetValue<string>()
        ?? (string)(d["deviceId"] = Guid.NewGuid().ToString("N"))!);

    /// <summary>The preset and version last synced for a document key; null before the first sync.</summary>
    public (string Preset, long Version)? Synced(string docKey) => Read(d =>
        d["synced"]?[docKey] is JsonObject s ? (s["preset"]!.GetValue<string>(), s["version"]!.GetValue<long>()) : ((string, long)?)null);

    public void SetSynced(string docKey, string preset, long version) =>
        Write(d => Obj(d, "synced")[docKey] = new JsonObject { ["preset"] = preset, ["version"] = version });

    /// <summary>
    /// Forgets one person (brand, sub) of one app on this device: opt-ins and synced state under any
    /// owner. Returns how many keys went.
    /// </summary>
    public int ForgetActor(string brand, string sub, string app) => Write(d =>
    {
        var gone = 0;
        foreach (var section in new[] { "optIn", "synced" })
        {
            var obj = Obj(d, section);
            foreach (var key in obj.Select(p => p.Key).Where(k => Belongs(k, brand, sub, app)).ToList())
            {
                obj.Remove(key);
                gone++;
            }
        }
        return gone;
    });

    /// <summary>An identity key is brand/owner/sub/app; a synced key adds the document key after it.</summary>
    private static bool Belongs(string key, string brand, string sub, string app)
    {
        var parts = key.Split('/');
        return parts.Length >= 4 && parts[0] == brand.ToLowerInvariant() && parts[2] == sub && parts[3] == app;
    }

    private static JsonObject Obj(JsonObject d, string name) => d[name] as JsonObject ?? (JsonObject)(d[name] = new JsonObject())!;

    private T Read<T>(Func<JsonObject, T> read)
    {
        lock (_lock) return read(Load());
    }

    private T Write<T>(Func<JsonObject, T> change)
    {
        lock (_lock)
        {
            var doc = Load();
            var before = doc.ToJsonString();
            var result = change(doc);
            if (doc.ToJsonString() != before)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.WriteAllText(path, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            return result;
        }
    }

    private void Write(Action<JsonObject> change) => Write<bool>(d => { change(d); return true; });

    /// <summary>The document, read once; a missing or unreadable file starts empty.</summary>
    private JsonObject Load()
    {
        if (_doc is not null) return _doc;
        try { _doc = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null; }
        catch (JsonException) { _doc = null; }
        return _doc ??= new JsonObject();
    }
}
