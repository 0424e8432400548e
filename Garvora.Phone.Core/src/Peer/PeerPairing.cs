/*
 * Pairs this node with another device by a short comparison code. Each side makes a fresh P-256
 * key, the public keys are traded over a peer link, a shared secret is derived, and both screens
 * show the same 6 digits for the users to confirm. Only one pairing lives in _pairing at a time.
 * PairByCode starts one from this side, ServePairAsync accepts one from the other, and both then
 * run CompareAsync until both answers are yes. Every abort is recorded in _failures, and Limited
 * refuses new pairings once five fall within ten minutes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Peer.Events;

namespace Garvora.Peer;

public sealed partial class PeerNode
{
    /// <summary>Failed pairings allowed per ten minutes before new ones are refused.</summary>
    private const int FailuresMax = 5;

    /// <summary>One pairing: its state, the user's answer to the code, and its end.</summary>
    private sealed class Pairing(string sid)
    {
        public string Sid { get; } = sid;
        /// <summary>
        /// A pairing starts as "connecting" and ends as "done" or "aborted"; Abort and
        /// PairCodeCancel leave an ended pairing untouched.
        /// </summary>
        public SasState State { get; set; } = new("connecting", null, "", sid);
        /// <summary>
        /// Continuations run asynchronously, so the comparison does not continue inside the
        /// PairCodeAnswer call.
        /// </summary>
        public TaskCompletionSource<bool> Mine { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public CancellationTokenSource Cts { get; } = new();
    }

    /// <summary>
    /// Starts pairing with the device at <paramref name="at"/> (with a link's token, if any); the
    /// session id, or null while another pairing runs.
    /// </summary>
    public string? PairByCode(IPEndPoint at, string? token = null)
    {
        // A finished pairing may be replaced; one still in progress blocks a new start.
        if (_pairing is { State.St: not ("done" or "aborted") }) return null;
        // Six random bytes give a 12-character lowercase hex session id.
        var p = new Pairing(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)));
        _pairing = p;
        // When limited, the session id is still returned, already aborted with reason "limit", and
        // no failure is added for it.
        if (Limited())
        {
            Set(p, p.State with { St = "aborted", Reason = "limit" });
            return p.Sid;
        }
        Set(p, p.State);
        _ = InitiateAsync(p, at, token);
        return p.Sid;
    }

    /// <summary>The user's answer: the codes match or not.</summary>
    public void PairCodeAnswer(string sid, bool match)
    {
        // Only the first answer counts; later ones are ignored.
        if (_pairing is { } p && p.Sid == sid) p.Mine.TrySetResult(match);
    }

    public void PairCodeCancel(string sid)
    {
        if (_pairing is not { } p || p.Sid != sid || p.State.St is "done" or "aborted") return;
        // After cancelling, the pending wait throws, and the caller's Abort finds the pairing
        // already aborted, so a cancel is not counted as a failure.
        p.Cts.Cancel();
        Set(p, p.State with { St = "aborted", Reason = "cancelled" });
    }

    /// <summary>Hides a finished pairing.</summary>
    public void SasDismiss()
    {
        _pairing = null;
        Raise(new PeerEvent.Sas(null));
    }

    private async Task InitiateAsync(Pairing p, IPEndPoint at, string? token)
    {
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var extra = new JsonObject { ["eph"] = Convert.ToBase64String(eph.PublicKey.ExportSubjectPublicKeyInfo()), ["token"] = token };
        try
        {
            if (await ConnectAsync(at, "pair", extra, p.Cts.Token) is not var (link, hello))
            {
                Abort(p, "unreachable");
                return;
            }
            await CompareAsync(p, link, hello, eph, at);
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or System.Text.Json.JsonException)
        {
            // Any reason already set is kept; otherwise the reason is "closed".
            Abort(p, p.State.Reason ?? "closed");
        }
    }

    /// <summary>A device asks to pair: allowed while the add page is open or with this device's fresh token.</summary>
    private async Task<bool> ServePairAsync(PeerLink link, JsonObject hello, CancellationToken ct)
    {
        // The token works once, since it is cleared below, and only before _tokenUntil.
        var tokenOk = _token is not null && (string?)hello["token"] == _token && DateTime.UtcNow < _tokenUntil;
        // A pairing is refused when neither the add page is open nor the token valid, while
        // another pairing runs, or while limited.
        if ((!PairOpen && !tokenOk) || _pairing is { State.St: not ("done" or "aborted") } || Limited())
        {
            await link.SendAsync(new JsonObject { ["t"] = "no", ["reason"] = "closed" });
            return false;
        }
        if (tokenOk) _token = null;
        var p = new Pairing(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)));
        _pairing = p;
        // This side's key lives until its comparison finishes in the background task, which
        // disposes it.
        var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        await link.SendAsync(Hello("pair", new JsonObject { ["eph"] = Convert.ToBase64String(eph.PublicKey.ExportSubjectPublicKeyInfo()) }));
        _ = Task.Run(async () =>
        {
            using (eph)
            {
                try { await CompareAsync(p, link, hello, eph, Endpoint(link, hello)); }
                catch (Exception e) when (e is IOException or OperationCanceledException or System.Text.Json.JsonException)
                {
                    Abort(p, p.State.Reason ?? "closed");
                }
            }
        }, ct);
        // True tells the caller the pairing goes on in the background, where CompareAsync closes
        // the link.
        return true;
    }

    /// <summary>Both show the same 6 digits; each person confirms; both yes pairs the devices.</summary>
    private async Task CompareAsync(Pairing p, PeerLink link, JsonObject other, ECDiffieHellman eph, IPEndPoint? at)
    {
        using (link)
        {
            var name = (string?)other["name"] ?? "";
            var hex = (string)other["hex"]!;
            using var theirs = ECDiffieHellman.Create();
            theirs.ImportSubjectPublicKeyInfo(Convert.FromBase64String((string)other["eph"]!), out _);
            var shared = eph.DeriveKeyMaterial(theirs.PublicKey);
            // Both sides get the same code, because the secret is shared and Code orders the two
            // hex ids.
            var code = Code(shared, Hex, hex);
            Set(p, new SasState("compare", code, name, p.Sid));
            // The peer's verdict is read from now on, so it is caught even if it arrives before
            // our own user answers.
            var reading = link.ReadAsync(p.Cts.Token);
            // Cancelling the pairing interrupts this wait with an exception the callers turn into
            // an abort.
            var mine = await p.Mine.Task.WaitAsync(p.Cts.Token);
            await link.SendAsync(new JsonObject { ["t"] = "sas", ["ok"] = mine });
            if (!mine)
            {
                Abort(p, "mismatch");
                return;
            }
            Set(p, p.State with { St = "waiting" });
            var answer = await reading;
            // Only an explicit ok of true pairs the devices; a closed link reads as "closed",
            // anything else as "mismatch".
            if ((bool?)answer?["ok"] != true)
            {
                Abort(p, answer is null ? "closed" : "mismatch");
                return;
            }
            // The endpoint stored for the new peer falls back from the address given, to the
            // link's remote address, to loopback.
            Raise(new PeerEvent.Paired(hex, name, (string)other["pub"]!, at ?? link.Remote ?? new IPEndPoint(IPAddress.Loopback, 0)));
            Set(p, p.State with { St = "done" });
        }
    }

    /// <summary>The 6-digit code from the shared secret and both devices' names, the same on both sides.</summary>
    private static string Code(byte[] shared, string a, string b)
    {
        // Ordinal ordering makes argument order irrelevant: ("b2", "a1") and ("a1", "b2") both
        // hash "sas|a1|b2".
        var (lo, hi) = string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
        var hash = SHA256.HashData([.. shared, .. Encoding.ASCII.GetBytes("sas|" + lo + "|" + hi)]);
        // The first four hash bytes are read as a number modulo one million and zero-padded, so
        // 4,123 becomes "004123".
        return (BitConverter.ToUInt32(hash, 0) % 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Abort(Pairing p, string reason)
    {
        if (p.State.St is "done" or "aborted") return;
        // Every abort counts, whether unreachable, mismatch or closed.
        lock (_failures) _failures.Enqueue(DateTime.UtcNow);
        Set(p, p.State with { St = "aborted", Reason = reason });
    }

    private bool Limited()
    {
        lock (_failures)
        {
            while (_failures.Count > 0 && DateTime.UtcNow - _failures.Peek() > TimeSpan.FromMinutes(10)) _failures.Dequeue();
            // Entries older than ten minutes are dropped first, so after five recent failures new
            // pairings are refused until the oldest ages out.
            return _failures.Count >= FailuresMax;
        }
    }

    private void Set(Pairing p, SasState s)
    {
        p.State = s;
        // Only the current pairing reaches the screen; after SasDismiss, an old pairing's changes
        // are kept but not announced.
        if (ReferenceEquals(_pairing, p)) Raise(new PeerEvent.Sas(s));
    }
}
