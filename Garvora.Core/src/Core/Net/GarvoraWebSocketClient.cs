using System.Net.WebSockets;
using System.Text.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

/// <summary>Один кадр сервера: JSON-объект с полем <c>type</c>, целиком в <see cref="Data"/>.</summary>
public sealed record WsMessage(string Type, JsonElement Data);

/// <summary>
/// Клиент WebSocket сервера: читает текстовые кадры уже открытого сокета и отдаёт каждый как
/// <see cref="WsMessage"/>.
/// </summary>
public sealed class GarvoraWebSocketClient
{
    private readonly WebSocket _socket;
    private readonly ICoreLog _log;

    public GarvoraWebSocketClient(WebSocket socket, ICoreLog? log = null)
    {
        _socket = socket;
        _log = log ?? NullCoreLog.Instance;
    }

    /// <summary>Принят кадр; обработчик вызывается на потоке чтения.</summary>
    public event Action<WsMessage>? MessageReceived;

    /// <summary>Читает кадры, пока сервер не закроет сокет или не отменят <paramref name="ct"/>.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        var buffer = new byte[8192];
        using var frame = new MemoryStream();
        while (_socket.State == WebSocketState.Open)
        {
            var r = await _socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct).ConfigureAwait(false);
                return;
            }
            frame.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            // Binary frames carry no message for this client and are skipped.
            if (r.MessageType == WebSocketMessageType.Text && Parse(frame.ToArray()) is { } message)
                MessageReceived?.Invoke(message);
            frame.SetLength(0);
        }
    }

    private WsMessage? Parse(byte[] utf8)
    {
        try
        {
            using var doc = JsonDocument.Parse(utf8);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String)
                return new WsMessage(type.GetString()!, doc.RootElement.Clone());
        }
        catch (JsonException ex)
        {
            _log.Warn("ws", "кадр не JSON", ex);
            return null;
        }
        _log.Warn("ws", "кадр без поля type");
        return null;
    }
}
