/*
 * Carries calls between paired devices for the call engine. An outgoing call connects to the
 * peer's last known endpoint and sends an invite with a local UDP port. An incoming call is read
 * from a served link, checked against the stranger setting and announced as an Incoming event.
 * Each live call sits in _calls from setup until one side removes it; ReadLoopAsync turns the
 * peer's messages into call events. PeerMedia starts only once a call is answered, and it
 * exchanges audio with the peer's UDP port learned from the invite or the answer.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.Voip;
using Garvora.Voip.Rtc;
using Garvora.Voip.Rtp;

namespace Garvora.Peer;

/// <summary>
/// Calls between paired devices, as the call engine's second media host: the call is set up over
/// the peers' TCP link (invite, ringing, answer, bye) and its audio goes directly over UDP as
/// 10 ms blocks of 16-bit samples (a 2-byte sequence number first).
/// </summary>
public sealed class PeerCalls : ISipMediaHost
{
    private readonly PeerNode _node;
    /// <summary>
    /// Shared by the read loops and the engine's calls; whoever removes an entry first,
    /// ReadLoopAsync's finally or Finish, closes that call's media and link.
    /// </summary>
    private readonly ConcurrentDictionary<string, Call> _calls = new();

    internal PeerCalls(PeerNode node) => _node = node;

    public event Action<SipUaEvent>? Event;

    /// <summary>Where a paired device was last seen; null when unknown.</summary>
    public Func<string, IPEndPoint?>? EndpointOf { get; set; }
    /// <summary>The sound device for a call's audio; null sends silence.</summary>
    public Func<IRtpAudioPort?>? Audio { get; set; }

    /// <summary>
    /// True while any call is being set up, ringing or in progress.
    /// </summary>
    public bool Busy => !_calls.IsEmpty;

    private sealed class Call(string id, PeerLink link, IPAddress remote)
    {
        public string Id { get; } = id;
        public PeerLink Link { get; } = link;
        public IPAddress Remote { get; } = remote;
        public PeerMedia? Media { get; set; }
        public bool Answered { get; set; }
    }

    /// <summary>
    /// These line methods have no work for peer calls and do nothing.
    /// </summary>
    public void Register(string lineKey, SipAccount account, SignalingPath path) { }
    public void Unregister(string lineKey) { }
    public void Watch(string lineKey, string target, bool on) { }

    /// <summary>
    /// The target is the peer's hex id; the line key and headers are not used.
    /// </summary>
    public void Invite(string lineKey, string callId, string target, IReadOnlyDictionary<string, string>? headers) =>
        _ = OutgoingAsync(callId, target);

    private async Task OutgoingAsync(string callId, string hex)
    {
        // When EndpointOf knows no endpoint or ConnectAsync gives no link, the call ends at once
        // with 480 and is never added to _calls.
        if (EndpointOf?.Invoke(hex) is not { } at
            || await _node.ConnectAsync(at, "call", null, CancellationToken.None, hex) is not var (link, _))
        {
            Raise(new SipUaEvent.Ended(callId, 480, "peer unreachable"));
            return;
        }
        var call = new Call(callId, link, at.Address);
        _calls[callId] = call;
        // The local socket is opened before the invite so its port can be sent; the peer's port
        // arrives only with its answer.
        var media = new PeerMedia();
        call.Media = media;
        await link.SendAsync(new JsonObject { ["t"] = "invite", ["id"] = callId, ["udp"] = media.Port });
        await ReadLoopAsync(call);
    }

    /// <summary>An incoming call link: strangers are refused unless allowed; otherwise it rings.</summary>
    internal async Task ServeAsync(PeerLink link, JsonObject hello, bool paired, CancellationToken ct)
    {
        // Anything but an invite with an id closes the link without raising any call event.
        if (await link.ReadAsync(ct) is not { } invite || (string?)invite["t"] != "invite" || (string?)invite["id"] is not { } id)
        {
            link.Dispose();
            return;
        }
        // Unpaired callers are turned away with 603 only when the node rejects strangers;
        // otherwise they ring, and the headers mark them as strangers.
        if (!paired && _node.RejectStrangers)
        {
            await link.SendAsync(new JsonObject { ["t"] = "reject", ["code"] = 603 });
            link.Dispose();
            return;
        }
        var hex = (string)hello["hex"]!;
        // The callee takes the caller's UDP port from the invite and its address from the TCP
        // link, or loopback when that address is unknown.
        var call = new Call(id, link, link.Remote?.Address ?? IPAddress.Loopback) { Media = new PeerMedia() };
        call.Media.Peer = (int?)invite["udp"] is { } udp ? new IPEndPoint(call.Remote, udp) : null;
        _calls[id] = call;
        // Ringing goes to the caller before the engine is told, and the caller's read loop reports
        // it as progress 180.
        await link.SendAsync(new JsonObject { ["t"] = "ringing" });
        Raise(new SipUaEvent.Incoming("peer", id, "p2p:" + hex, (string?)hello["name"], new Dictionary<string, string>
        {
            ["X-Garvora-Peer"] = hex,
            ["X-Garvora-Peer-Path"] = "lan",
            ["X-Garvora-Peer-Stranger"] = paired ? "0" : "1",
        }));
        await ReadLoopAsync(call);
    }

    private async Task ReadLoopAsync(Call call)
    {
        // The code and reason end up in the Ended event; a null code with "BYE" is a normal end
        // after answer.
        int? code = null;
        var reason = "BYE";
        try
        {
            // The loop ends on a null read, which means the link closed: after an answer that is a
            // normal hang-up with no code, and before it the call ends with 503. Unknown message
            // types, dtmf among them, are skipped.
            while (await call.Link.ReadAsync(CancellationToken.None) is { } m)
            {
                switch ((string?)m["t"])
                {
                    case "ringing":
                        Raise(new SipUaEvent.Progress(call.Id, 180));
                        break;
                    case "answer":
                        // On the caller's side the answer carries the callee's UDP port, and only
                        // then does media start.
                        call.Answered = true;
                        if ((int?)m["udp"] is { } udp && call.Media is { } media)
                        {
                            media.Peer = new IPEndPoint(call.Remote, udp);
                            media.Start(Audio?.Invoke());
                        }
                        Raise(new SipUaEvent.Answered(call.Id, null, "lan"));
                        break;
                    case "hold":
                        // Only a literal true puts the call on remote hold; a missing flag means
                        // off.
                        Raise(new SipUaEvent.RemoteHold(call.Id, (bool?)m["on"] == true));
                        break;
                    // A reject without a code counts as 603.
                    case "reject":
                        (code, reason) = ((int?)m["code"] ?? 603, "rejected");
                        return;
                    case "bye":
                        return;
                }
            }
            (code, reason) = call.Answered ? ((int?)null, "BYE") : (503, "peer closed");
        }
        catch (Exception e) when (e is IOException or SocketException or System.Text.Json.JsonException or ObjectDisposedException)
        {
            (code, reason) = (503, "peer lost");
        }
        finally
        {
            // Only the side that removes the call raises Ended; once Finish has removed it, the
            // end of this loop raises nothing more.
            if (_calls.TryRemove(call.Id, out _))
            {
                call.Media?.Dispose();
                call.Link.Dispose();
                Raise(new SipUaEvent.Ended(call.Id, code, reason));
            }
        }
    }

    public void Answer(string callId)
    {
        // An unknown id, or a call without media, does nothing.
        if (!_calls.TryGetValue(callId, out var call) || call.Media is not { } media) return;
        call.Answered = true;
        // Media starts before the answer is sent, so the callee sends toward the caller's invite
        // port right away.
        media.Start(Audio?.Invoke());
        _ = Send(call, new JsonObject { ["t"] = "answer", ["udp"] = media.Port });
        Raise(new SipUaEvent.Answered(callId, null, "lan"));
    }

    public void Reject(string callId, int code) => Finish(callId, new JsonObject { ["t"] = "reject", ["code"] = code });

    public void Hangup(string callId) => Finish(callId, new JsonObject { ["t"] = "bye" });

    public void Hold(string callId, bool on)
    {
        if (!_calls.TryGetValue(callId, out var call)) return;
        // Hold silences our outgoing audio and tells the peer as well.
        if (call.Media is { } m) m.Muted = on;
        _ = Send(call, new JsonObject { ["t"] = "hold", ["on"] = on });
    }

    public void Mute(string callId, bool on)
    {
        // Mute only stops local sending; the peer is not told.
        if (_calls.TryGetValue(callId, out var call) && call.Media is { } m) m.Muted = on;
    }

    public void SendDtmf(string callId, char digit)
    {
        if (_calls.TryGetValue(callId, out var call)) _ = Send(call, new JsonObject { ["t"] = "dtmf", ["d"] = digit.ToString() });
    }

    /// <summary>Peers cannot transfer calls.</summary>
    public void Refer(string callId, string target, string? replacesCallId = null) =>
        Raise(new SipUaEvent.Transferred(callId, false, 501));

    /// <summary>
    /// Stats exist only once media has started; 480-sample blocks every 10 ms make 48,000 samples a
    /// second, the rate named here.
    /// </summary>
    public Task<MediaStats?> StatsAsync(string callId) => Task.FromResult(
        _calls.TryGetValue(callId, out var call) && call.Media is { Started: true } m
            ? new MediaStats(MediaPath.Host, "L16/48000", null, null, m.Lost, m.Received, "connected")
            : null);

    public void Dispose()
    {
        // Each call is ended with a bye, and Finish removes it from _calls.
        foreach (var id in _calls.Keys) Hangup(id);
    }

    private void Finish(string callId, JsonObject last)
    {
        // Removing first means Finish runs once per call, and the call's read loop later ends
        // without raising Ended.
        if (!_calls.TryRemove(callId, out var call)) return;
        call.Media?.Dispose();
        // The last message is sent in the background and its failure is ignored; the link is
        // closed either way, which ends the read loop.
        _ = Task.Run(async () =>
        {
            try { await call.Link.SendAsync(last); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
            call.Link.Dispose();
        });
    }

    private static async Task Send(Call call, JsonObject m)
    {
        try { await call.Link.SendAsync(m); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    private void Raise(SipUaEvent e) => Event?.Invoke(e);
}

/// <summary>One call's audio over UDP: our blocks out to the peer, theirs queued for the speaker.</summary>
internal sealed class PeerMedia : IDisposable
{
    /// <summary>
    /// The number of samples per block; with 10 ms blocks this makes a 48,000 Hz stream.
    /// </summary>
    private const int Block = 480;
    /// <summary>
    /// Port 0 lets the system choose a free local port, which Port reads back.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Any, 0));
    /// <summary>
    /// Received blocks wait here until the sound device asks for one; the queue holds at most 50
    /// blocks, about half a second.
    /// </summary>
    private readonly ConcurrentQueue<short[]> _heard = new();
    private readonly CancellationTokenSource _stop = new();
    private IRtpAudioPort? _port;
    private ushort _seq;
    /// <summary>
    /// Null until the first packet, so the first packet counts no loss.
    /// </summary>
    private int? _lastSeq;

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public IPEndPoint? Peer { get; set; }
    public bool Muted { get; set; }
    public bool Started { get; private set; }
    public long Received { get; private set; }
    public long Lost { get; private set; }

    public void Start(IRtpAudioPort? port)
    {
        // Start runs once, and the receive loop starts even when there is no sound device.
        if (Started) return;
        Started = true;
        _ = ReceiveAsync();
        _port = port;
        // With a device, its blocks go out through Send and Play fills its speaker blocks; without
        // one, a silent block is sent about every 10 ms.
        if (port is not null) port.Start(Send, Play);
        else _ = SilenceAsync();
    }

    private async Task SilenceAsync()
    {
        var silence = new short[Block];
        while (!_stop.IsCancellationRequested)
        {
            Send(silence);
            try { await Task.Delay(10, _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Send(short[] samples)
    {
        // Nothing is sent before the peer's port is known or while muted, and the sequence number
        // does not advance then, so the peer counts no loss.
        if (Peer is not { } to || Muted) return;
        // A 480-sample block makes 2 + 960 = 962 bytes; the sequence number wraps from 65535 to 0.
        var packet = new byte[2 + samples.Length * 2];
        BitConverter.TryWriteBytes(packet.AsSpan(0, 2), _seq++);
        Buffer.BlockCopy(samples, 0, packet, 2, samples.Length * 2);
        try { _udp.Send(packet, packet.Length, to); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
    }

    private void Play(short[] block)
    {
        // Each request takes one queued block; a shorter block leaves the rest of the speaker
        // block as passed in, and an empty queue gives silence.
        if (_heard.TryDequeue(out var heard)) Array.Copy(heard, block, Math.Min(heard.Length, block.Length));
        else Array.Clear(block);
    }

    private async Task ReceiveAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult r;
            try { r = await _udp.ReceiveAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException) { return; }
            // Packets too short to hold a sequence number are skipped.
            if (r.Buffer.Length < 2) continue;
            var seq = BitConverter.ToUInt16(r.Buffer, 0);
            // The gap is taken modulo 65536: last 10 and seq 13 count 2 lost, and last 65535 with
            // seq 1 counts 1. A repeat or an older packet gives 0, or 1000 or more, and counts
            // nothing.
            if (_lastSeq is { } last && (ushort)(seq - last) is > 1 and < 1000) Lost += (ushort)(seq - last) - 1;
            _lastSeq = seq;
            Received++;
            var samples = new short[(r.Buffer.Length - 2) / 2];
            Buffer.BlockCopy(r.Buffer, 2, samples, 0, samples.Length * 2);
            // Beyond 50 queued blocks new audio is dropped, though it still counts as received.
            if (_heard.Count < 50) _heard.Enqueue(samples);
        }
    }

    public void Dispose()
    {
        // Cancelling ends the silence and receive loops, and disposing the socket also ends a
        // pending receive.
        _stop.Cancel();
        _port?.Stop();
        _udp.Dispose();
    }
}
