using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Board;
using Garvora.Phone.Calllog;
using Garvora.Phone.Calls;

namespace Garvora.Phone;

/// <summary>
/// The caller as the PBX knows them, taken at <see cref="AtMs"/> and shown until <see cref="ValidUntilMs"/>;
/// <see cref="Minimal"/> when only the cloud could say more.
/// </summary>
public sealed record PaCallerCard(string Name, string? Company, string? Label, long AtMs, long ValidUntilMs, bool Minimal);

/// <summary>When the PBX's colleagues list was taken.</summary>
public sealed record PaSnapshot(long AtMs);

/// <summary>The PBX's colleagues list: when it was taken, and whether it came from the PBX's own copy.</summary>
public sealed record PaDirectoryCard(PaSnapshot Snapshot, bool FromCache);

/// <summary>The PBX's autonomy grant: until when this phone may work with the PBX alone.</summary>
public sealed record PaGrant(long UntilMs);

/// <summary>Whether the cloud answers: not yet known, up or down.</summary>
public enum CloudCircuitState { Unknown, Up, Down }

// The PBX's direct ("PA") channel and what is read over it; the cloud's reachability.
public sealed partial class PhoneHost
{
    /// <summary>Reads of the PBX over its channel (journal, caller cards, colleagues).</summary>
    public PaReads PaData { get; }

    /// <summary>The PBX's grant for working without the cloud.</summary>
    public PaGrants Pa { get; }

    /// <summary>Whether the cloud answers.</summary>
    public CloudCircuit Circuit { get; }

    /// <summary>The PBX references of calls this phone saw.</summary>
    public CallRefs Calllog { get; }

    /// <summary>
    /// The channel to the PBX of the place in view: <c>POST …/places/{owner}/{location}/pa/{op}</c>
    /// with the op's arguments, answered with its data; "no_channel" without a line in view.
    /// </summary>
    private sealed class PaLink(PhoneHost host) : IPaChannel
    {
        public async Task<PaOutcome> CallAsync(string op, JsonObject? args)
        {
            if (host.Connector.Account is not { } a) return new(false, default, "no_channel");
            try
            {
                return new(true, await host.ApiForBrand(a.Brand).CallAsync(HttpMethod.Post,
                    PhoneApi.PlacePath(a.OwnerId, a.LocationId, "/pa/" + Uri.EscapeDataString(op)), args ?? []), null);
            }
            catch (PhoneApiException e) { return new(false, e.Answer, e.Code.Length > 0 ? e.Code : "failed"); }
        }
    }

    /// <summary>Reads of the PBX: ops <c>journal.recording {ref}</c>, <c>caller.card {ref}</c>, <c>directory</c>.</summary>
    public sealed class PaReads(IPaChannel channel) : IPaJournalPort
    {
        /// <summary>The last colleagues list read from the PBX.</summary>
        public PaDirectoryCard? Directory { get; private set; }

        /// <summary>The PBX's recording file of a call; null when it keeps none.</summary>
        public async Task<string?> RecordingFileAsync(string paRef, CancellationToken ct = default) =>
            await ReadAsync("journal.recording", new JsonObject { ["ref"] = paRef }, ct) is { } d && Str(d, "file") is { } file ? file : null;

        /// <summary>The caller of a call as the PBX knows them; null when it does not.</summary>
        public async Task<PaCallerCard?> CallerAsync(string paRef, CancellationToken ct = default) =>
            await ReadAsync("caller.card", new JsonObject { ["ref"] = paRef }, ct) is { } d && Str(d, "name") is { } name
                ? new PaCallerCard(name, Str(d, "company"), Str(d, "label"), Long(d, "atMs"), Long(d, "validUntilMs"),
                    d.TryGetProperty("minimal", out var m) && m.ValueKind == JsonValueKind.True)
                : null;

        /// <summary>The colleagues list from the PBX (kept in <see cref="Directory"/>); null when the PBX gives none.</summary>
        public async Task<PhoneDirectory?> DirectoryAsync(CancellationToken ct = default)
        {
            if (await ReadAsync("directory", null, ct) is not { } d) return null;
            Directory = new PaDirectoryCard(new PaSnapshot(Long(d, "atMs")), d.TryGetProperty("fromCache", out var c) && c.ValueKind == JsonValueKind.True);
            return d.Deserialize<PhoneDirectory>(PhoneJson.Options);
        }

        /// <summary>The PBX's conference rooms (op <c>rooms</c> → <c>{rooms:[..]}</c>); null when the PBX gives none.</summary>
        public async Task<IReadOnlyList<PhoneConference>?> RoomsAsync(CancellationToken ct = default) =>
            await ReadAsync("rooms", null, ct) is { } d && d.TryGetProperty("rooms", out var rooms)
                ? rooms.Deserialize<List<PhoneConference>>(PhoneJson.Options) : null;

        private async Task<JsonElement?> ReadAsync(string op, JsonObject? args, CancellationToken ct)
        {
            var r = await channel.CallAsync(op, args).WaitAsync(ct);
            return r.Ok && r.Data.ValueKind == JsonValueKind.Object ? r.Data : null;
        }

        private static string? Str(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        private static long Long(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>The PBX's autonomy grant (op <c>grant</c> → <c>{untilMs}</c>), read at every upkeep.</summary>
    public sealed class PaGrants(IPaChannel channel)
    {
        private PaGrant? _grant;

        public event Action? Changed;

        /// <summary>The clock grants are judged by (Unix ms).</summary>
        public long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>The last grant; null when the PBX gave none.</summary>
        public PaGrant? Grant() => _grant;

        public async Task RefreshAsync()
        {
            var r = await channel.CallAsync("grant", null);
            var next = r.Ok && r.Data.ValueKind == JsonValueKind.Object && r.Data.TryGetProperty("untilMs", out var u) && u.TryGetInt64(out var until)
                ? new PaGrant(until) : null;
            if (next == _grant) return;
            _grant = next;
            Changed?.Invoke();
        }
    }

    /// <summary>Whether the cloud answers: a probe (<c>GET /v1/phone/ping</c>) counts any answer as up, none as down.</summary>
    public sealed class CloudCircuit(PhoneApi api)
    {
        public CloudCircuitState State { get; private set; }

        public event Action? Changed;

        /// <summary>Probes the cloud in the background; <see cref="Changed"/> when the state moves.</summary>
        public void RequestProbe() => _ = ProbeAsync();

        private async Task ProbeAsync()
        {
            CloudCircuitState next;
            try
            {
                await api.CallAsync(HttpMethod.Get, "/v1/phone/ping");
                next = CloudCircuitState.Up;
            }
            catch (PhoneApiException e) { next = e.Offline ? CloudCircuitState.Down : CloudCircuitState.Up; }
            if (next == State) return;
            State = next;
            Changed?.Invoke();
        }
    }

    /// <summary>The PBX reference of a call the engine saw, by its engine, cloud or PBX id.</summary>
    public sealed class CallRefs(Func<PhoneEngine?> engine)
    {
        public string? PaRef(string callId) => engine() is { } e
            ? e.Calls.Concat(e.Recent).FirstOrDefault(c => c.Id == callId || c.CloudCallId == callId || c.PbxCallId == callId)?.PbxCallId
            : null;
    }
}
