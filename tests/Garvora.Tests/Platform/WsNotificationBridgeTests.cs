/*
 * Runs a WsNotificationBridge over a real loopback WebSocket pair and also through HandleAsync
 * alone, to check that only messages the mapper turns into an AppNotification reach the presenter.
 * Presenter is a fake that records each Show call as (xml, tag, group) and can be set to throw.
 * Missed is the mapper: it handles "missed" messages and returns null for every other type. The
 * first test feeds frames through the client's run loop. The second test expects HandleAsync to
 * return false whether the mapper throws, returns null or the presenter throws.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Garvora.Core.Net;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Notifications;

namespace Garvora.Tests.Platform;

public class WsNotificationBridgeTests
{
    sealed class Presenter : INotificationPresenter
    {
        /// <summary>
        /// Show calls in the order they arrive, so Assert.Single also proves that no second toast
        /// was shown.
        /// </summary>
        public readonly List<(string Xml, string? Tag, string? Group)> Shown = [];
        /// <summary>
        /// When set, Show throws before recording anything. The test sets it only for the last
        /// bridge.
        /// </summary>
        public bool Fail;

        public void Show(string toastXml, string? tag, string? group, DateTimeOffset? expiresAt)
        {
            if (Fail) throw new InvalidOperationException("no server");
            Shown.Add((toastXml, tag, group));
        }

        public void Remove(string? tag, string? group) { }
    }

    /// <summary>
    /// GetProperty throws when "id" or "from" is missing. The second test uses this for its
    /// throwing case. The eventId stored in Data is read back from the toast's launch string at the
    /// end of the first test.
    /// </summary>
    static AppNotification? Missed(WsMessage m) => m.Type != "missed" ? null : new AppNotification
    {
        Data = new Dictionary<string, string> { ["type"] = "missed", ["eventId"] = m.Data.GetProperty("id").GetString()! },
        Title = "Missed call",
        Body = m.Data.GetProperty("from").GetString(),
    };

    [Fact] // R15
    public async Task Frames_from_the_socket_become_one_notification_per_event()
    {
        var ct = TestContext.Current.CancellationToken;
        // Port 0 lets the OS choose a free loopback port, which is read back from LocalEndpoint
        // when connecting.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, ct);
        using var accepted = await listener.AcceptTcpClientAsync(ct);
        // The accepted end acts as the server and the connecting end as the client, so the two
        // sides follow the WebSocket masking roles. A zero keep-alive means no ping frames mix
        // with the test frames.
        using var server = WebSocket.CreateFromStream(accepted.GetStream(), true, null, TimeSpan.Zero);
        using var socket = WebSocket.CreateFromStream(tcp.GetStream(), false, null, TimeSpan.Zero);

        var presenter = new Presenter();
        var ws = new GarvoraWebSocketClient(socket);
        using var bridge = new WsNotificationBridge(ws, new NotificationCenter(presenter, "phone"), Missed);
        // The run loop starts before any frame is sent and ends after the server's close. The
        // 10-second WaitAsync turns a hang into a failure.
        var run = ws.RunAsync(ct);
        const string frame = """{"type":"missed","id":"e1","from":"+4930123"}""";
        // The expected result is a single Show call. "not json" and the "other" type must yield
        // nothing, and the repeated frame with id "e1" must not present a second toast.
        foreach (var text in new[] { frame, "not json", """{"type":"other"}""", frame })
            await server.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
        await server.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
        await run.WaitAsync(TimeSpan.FromSeconds(10), ct);

        var shown = Assert.Single(presenter.Shown);
        // The tag equals the eventId "e1" and the group equals the type "missed", both taken from
        // the mapper's Data entries.
        Assert.Equal(("e1", "missed"), (shown.Tag, shown.Group));
        var toast = ToastContent.Parse(shown.Xml)!;
        Assert.Equal(("Missed call", "+4930123"), (toast.Title, toast.Body));
        // The launch string is parsed with the same "phone" id that was given to
        // NotificationCenter.
        Assert.Equal("e1", NotificationLaunch.Parse(toast.Launch!, "phone")!.Data["eventId"]);
    }

    [Fact]
    public async Task A_frame_that_fails_to_map_or_show_yields_false()
    {
        var presenter = new Presenter();
        // The socket sits on an empty MemoryStream and the client is never run. Only HandleAsync
        // is exercised.
        using var socket = WebSocket.CreateFromStream(new MemoryStream(), false, null, TimeSpan.Zero);
        var ws = new GarvoraWebSocketClient(socket);
        var center = new NotificationCenter(presenter, "phone");
        // The data has neither "id" nor "from", so Missed throws on it.
        var message = new WsMessage("missed", JsonDocument.Parse("""{"type":"missed"}""").RootElement);

        using (var throwing = new WsNotificationBridge(ws, center, Missed))
            Assert.False(await throwing.HandleAsync(message)); // no "id": the mapper throws
        using (var none = new WsNotificationBridge(ws, center, _ => null))
            Assert.False(await none.HandleAsync(message));
        // Failure is switched on only now, so the first two false results come from mapping and
        // not from presenting.
        presenter.Fail = true;
        using (var failing = new WsNotificationBridge(ws, center, _ => new AppNotification { Title = "x" }))
            Assert.False(await failing.HandleAsync(message));
        Assert.Empty(presenter.Shown);
    }
}
