/*
 * Holds an intercom conversation's live WebSocket line and the REST helpers for a place's intercom
 * endpoints. ConnectAsync gets a fresh bearer token and opens the socket. It then starts a
 * background receive loop that reassembles fragmented frames, parses each message as JSON and
 * raises Message. Reconnecting cancels the shared stop token and disposes the old socket, so the
 * old loop ends without raising Closed. Only the current loop reports drops.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;

namespace Garvora.Phone.Intercom;

/// <summary>The intercom endpoints of a place (<c>…/intercom/…</c>).</summary>
public static class IntercomApi
{
    /// <summary>
    /// Web defaults read and write camelCase names and match property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The "/intercom" prefix goes before the caller's rest, and the result is scoped to the
    /// place's owner and location by PlacePath.
    /// </summary>
    internal static string Path(IntercomPlace p, string rest) => PhoneApi.PlacePath(p.OwnerId, p.LocationId, "/intercom" + rest);

    /// <summary>
    /// A body that deserializes to null, such as a literal JSON null, is reported as
    /// PhoneApiException 200 "bad_response", so callers never see a null T.
    /// </summary>
    internal static async Task<T> GetAsync<T>(this PhoneApi api, IntercomPlace p, string rest, CancellationToken ct = default) =>
        (await api.CallAsync(HttpMethod.Get, Path(p, rest), null, ct)).Deserialize<T>(Json)
        ?? throw new PhoneApiException(200, "bad_response", "empty " + typeof(T).Name);

    internal static async Task<JsonElement> SendAsync(this PhoneApi api, IntercomPlace p, HttpMethod method, string rest,
        JsonObject? body = null, CancellationToken ct = default) =>
        await api.CallAsync(method, Path(p, rest), body, ct);

    /// <summary>
    /// Anything other than a JSON object, such as null, an array or a missing body, yields
    /// default(T) instead of attempting deserialization.
    /// </summary>
    internal static T? Read<T>(JsonElement e) => e.ValueKind == JsonValueKind.Object ? e.Deserialize<T>(Json) : default;
}

/// <summary>The place the intercom runs for.</summary>
public sealed record IntercomPlace(string OwnerId, string LocationId, string? Name = null);

/// <summary>
/// The live line of an intercom conversation: a WebSocket under the API root
/// (<c>wss://…/v1/phone/intercom/live?…</c>) that sends the conversation's view as it changes and
/// takes commands. It reconnects on <see cref="RetryAsync"/>. A close with 4401 (the session was ended)
/// calls <paramref name="refused"/>.
/// </summary>
public sealed class IntercomLink(string apiRoot, Func<CancellationToken, Task<string?>> token, string query, ICoreLog? log,
    Action? refused = null) : IDisposable
{
    private ClientWebSocket? _ws;
    /// <summary>
    /// One source is shared by the connect attempt, the receive loop and sends; it is replaced on
    /// every connect.
    /// </summary>
    private CancellationTokenSource _stop = new();

    /// <summary>A message from the cloud: its type and data.</summary>
    public event Action<string, JsonElement>? Message;
    /// <summary>The line dropped (reason) or could not open.</summary>
    public event Action<string>? Closed;

    public bool Open => _ws?.State == WebSocketState.Open;

    /// <summary>
    /// Returns false, after raising Closed("offline"), when the socket could not open.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        // Cancelling first makes the previous receive loop see a cancelled token, so it exits
        // without raising Closed for a line being replaced.
        _stop.Cancel();
        _ws?.Dispose();
        _stop = new CancellationTokenSource();
        var ws = new ClientWebSocket();
        // The token is fetched on every connect; an empty or null token opens the socket without
        // an Authorization header.
        if (await token(_stop.Token) is { Length: > 0 } t) ws.Options.SetRequestHeader("Authorization", "Bearer " + t);
        var uri = new Uri((apiRoot.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" + apiRoot[5..] : "ws" + apiRoot[4..])
            + "/v1/phone/intercom/live?" + query);
        try { await ws.ConnectAsync(uri, _stop.Token); }
        catch (Exception e) when (e is WebSocketException or HttpRequestException or OperationCanceledException)
        {
            log?.Info("icom", "живая линия не открылась: " + e.Message);
            ws.Dispose();
            Closed?.Invoke("offline");
            return false;
        }
        _ws = ws;
        // The receive loop runs unawaited and reports its end through Closed and refused.
        _ = ReceiveAsync(ws, _stop.Token);
        return true;
    }

    public Task<bool> RetryAsync() => ConnectAsync();

    /// <summary>
    /// Messages are dropped silently while the line is not open. When data is given, that same
    /// object gets the "type" property.
    /// </summary>
    public async Task SendAsync(string type, JsonObject? data = null)
    {
        if (_ws is not { State: WebSocketState.Open } ws) return;
        var m = data ?? [];
        m["type"] = type;
        try { await ws.SendAsync(Encoding.UTF8.GetBytes(m.ToJsonString()), WebSocketMessageType.Text, true, _stop.Token); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    private async Task ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        // Each receive fills at most 64 KiB; longer messages are accumulated in text until
        // EndOfMessage.
        var buffer = new byte[64 * 1024];
        var text = new MemoryStream();
        var reason = "closed";
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                try
                {
                    // A message without a string "type" property, or text that is not JSON, is
                    // skipped. The loop keeps running.
                    using var doc = JsonDocument.Parse(text.ToArray());
                    if (doc.RootElement.TryGetProperty("type", out var type) && type.GetString() is { } t)
                        Message?.Invoke(t, doc.RootElement.TryGetProperty("data", out var d) ? d.Clone() : doc.RootElement.Clone());
                }
                catch (JsonException) { }
                // Resetting the stream starts the next message from empty.
                text.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // A cancelled token means ConnectAsync or Dispose ended the line on purpose; any other
            // failure counts as offline.
            reason = ct.IsCancellationRequested ? "closed" : "offline";
        }
        // The 4401 check runs whether or not the loop was cancelled; Closed is raised only for
        // drops the link did not cause itself.
        if (ws.CloseStatus == (WebSocketCloseStatus)4401) refused?.Invoke();
        if (!ct.IsCancellationRequested) Closed?.Invoke(reason);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _ws?.Dispose();
    }
}
