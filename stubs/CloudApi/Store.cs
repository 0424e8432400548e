// Stands in for the Garvora cloud's data store: every account, organisation and place, kept in memory behind one lock.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Garvora.Stubs.CloudApi;

/// <summary>An error answer: HTTP status, error code, message and extra fields of the body.</summary>
sealed class ApiError(int status, string code, string? message = null, JsonObject? extra = null) : Exception(message ?? code)
{
    public int Status => status;
    public string Code => code;
    public JsonObject? Extra => extra;
}

/// <summary>
/// The state: the seed's tree (<c>accounts</c>, <c>owners[].places[]</c>) as mutable JSON, sessions,
/// replies of idempotent writes and what the stand-in recorded for tests (<c>_stub</c>). Every read and
/// write holds <see cref="Gate"/>.
/// </summary>
static class Store
{
    public static readonly object Gate = new();
    public static JsonObject Root = new();
    private static int _seq;

    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static string Iso(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToString("O");
    public static string NewId(string prefix) => $"{prefix}-{Interlocked.Increment(ref _seq)}{Random.Shared.Next(1000, 9999)}";

    public static JsonArray Accounts => Root.Arr("accounts");
    public static JsonArray Owners => Root.Arr("owners");
    /// <summary>What the stand-in recorded for tests: telemetry, reports, push installations…</summary>
    public static JsonArray Recorded(string name) => Root.Obj("_stub").Arr(name);

    /// <summary>Reads the seed; a missing path, "" or "none" starts empty. "…AgoMin" fields become "…AtMs" before now.</summary>
    public static void Load(string? path)
    {
        Root = path is { Length: > 0 } and not "none" ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
        Relative(Root);
    }

    private static void Relative(JsonNode? n)
    {
        if (n is JsonArray a) foreach (var x in a) Relative(x);
        if (n is not JsonObject o) return;
        foreach (var (k, v) in o.ToList())
        {
            if (k.EndsWith("AgoMin", StringComparison.Ordinal) && o.D(k) is { } min)
            {
                o.Remove(k);
                o[k[..^6] + "AtMs"] = Now - (long)(min * 60_000);
            }
            else Relative(v);
        }
    }

    public static JsonObject? Account(string? sub) => Accounts.Objs().FirstOrDefault(a => a.S("sub") == sub);
    public static JsonObject? AccountByEmail(string? email) => Accounts.Objs().FirstOrDefault(a => a.S("email") == email);
    public static JsonObject? Owner(string? id) => Owners.Objs().FirstOrDefault(o => o.S("id") == id);
    public static IEnumerable<(JsonObject Owner, JsonObject Place)> AllPlaces() =>
        Owners.Objs().SelectMany(o => o.Arr("places").Objs().Select(p => (o, p)));
}

/// <summary>Short readers and writers of the JSON tree.</summary>
static class J
{
    public static string? S(this JsonNode? n, string k) =>
        n is JsonObject o && o[k] is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString() : null;
    public static bool Bo(this JsonNode? n, string k, bool fallback = false) =>
        n is JsonObject o && o[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;
    public static double? D(this JsonNode? n, string k) =>
        n is JsonObject o && o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.Number
            ? double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : null;
    public static long? L(this JsonNode? n, string k) => n.D(k) is { } d ? (long)d : null;
    public static JsonArray Arr(this JsonObject o, string k) =>
        o[k] as JsonArray ?? (JsonArray)(o[k] = new JsonArray());
    public static JsonObject Obj(this JsonObject o, string k) =>
        o[k] as JsonObject ?? (JsonObject)(o[k] = new JsonObject());
    public static IEnumerable<JsonObject> Objs(this JsonArray a) => a.OfType<JsonObject>();
    public static JsonObject? By(this JsonArray a, string k, string? value) => a.Objs().FirstOrDefault(o => o.S(k) == value);
    public static IEnumerable<string> Strs(this JsonNode? n) =>
        n is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : x?.ToJsonString() ?? "") : [];
    public static JsonNode? C(this JsonNode? n) => n?.DeepClone();
    public static JsonArray ToArr(this IEnumerable<JsonNode?> items) => new([.. items]);
    public static JsonArray ToArr(this IEnumerable<string> items) => new([.. items.Select(s => (JsonNode?)s)]);
    /// <summary>Copies the given fields of <paramref name="from"/> onto <paramref name="to"/> when the body has them.</summary>
    public static void Take(this JsonObject to, JsonObject from, params string[] keys)
    {
        foreach (var k in keys) if (from.ContainsKey(k)) to[k] = from[k].C();
    }
}

/// <summary>A WebSocket client: its topic, who it is, its private state and the frames waiting to go out.</summary>
sealed class Sock(string topic, string? sub)
{
    public readonly Channel<string> Out = Channel.CreateUnbounded<string>();
    public string Topic { get; set; } = topic;
    public string? Sub => sub;
    public JsonObject State { get; } = new();
    /// <summary>The socket's own view, sent again on <see cref="Hub.Refresh"/>.</summary>
    public Func<JsonNode?>? View { get; set; }
    public void Send(JsonNode? n) { if (n is not null) Out.Writer.TryWrite(n.ToJsonString(Api.Json)); }
    public void Close(int status) => Out.Writer.TryWrite("\0close:" + status);
}

/// <summary>The open sockets (under <see cref="Store.Gate"/>) and the publishing to them.</summary>
static class Hub
{
    public static readonly List<Sock> All = [];

    public static void Refresh(string topic)
    {
        foreach (var s in All.Where(s => s.Topic == topic)) s.Send(s.View?.Invoke());
    }

    /// <summary>Runs one accepted socket: frames out from its queue, messages in to <paramref name="onMessage"/> (under the lock).</summary>
    public static async Task Serve(WebSocket ws, Sock s, Action<Sock, JsonObject>? onMessage, Action<Sock>? onClose = null)
    {
        lock (Store.Gate) { All.Add(s); s.Send(s.View?.Invoke()); }
        using var stop = new CancellationTokenSource();
        var writer = Task.Run(async () =>
        {
            try
            {
                await foreach (var m in s.Out.Reader.ReadAllAsync(stop.Token))
                {
                    if (m.StartsWith("\0close:", StringComparison.Ordinal))
                    {
                        await ws.CloseOutputAsync((WebSocketCloseStatus)int.Parse(m[7..]), "closed", CancellationToken.None);
                        return;
                    }
                    await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, stop.Token);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        });
        var buffer = new byte[64 * 1024];
        var text = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                try
                {
                    if (JsonNode.Parse(text.ToArray()) is JsonObject msg && onMessage is not null)
                        lock (Store.Gate) onMessage(s, msg);
                }
                catch (JsonException) { }
                text.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        finally
        {
            lock (Store.Gate) { All.Remove(s); onClose?.Invoke(s); }
            stop.Cancel();
            await writer;
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None); }
                catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }
    }
}
