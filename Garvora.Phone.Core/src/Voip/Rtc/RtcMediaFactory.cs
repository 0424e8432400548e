namespace Garvora.Voip.Rtc;

/// <summary>A TURN/STUN server given to the media runtime.</summary>
public sealed record IceServer(IReadOnlyList<string> Urls, string? Username = null, string? Credential = null);

/// <summary>A microphone or speaker; <see cref="Kind"/> is "input" or "output".</summary>
public sealed record AudioDevice(string Id, string Label, string Kind)
{
    public bool IsInput => Kind == "input";
}

/// <summary>What a short RTP exchange through a relay gave: packets sent and echoed back, round trip.</summary>
public sealed record RelayMediaProbe(int Sent, int Received, double? RttMs, string? Error);

/// <summary>
/// The audio side of the media runtime: device list and choice, relay and microphone probes.
/// </summary>
public abstract class RtcMediaFactory : IDisposable
{
    /// <summary>Completes once the runtime can list devices and place media.</summary>
    public abstract Task Ready { get; }

    public abstract Task<IReadOnlyList<AudioDevice>> DevicesAsync();

    /// <summary>Chooses the devices for calls; null keeps the system default.</summary>
    public abstract Task SelectDevicesAsync(string? input, string? output);

    /// <summary>
    /// Gathers relay candidates from <paramref name="servers"/> for at most
    /// <paramref name="waitMs"/>: how many came, whether gathering started, and the final ICE
    /// gathering error or state.
    /// </summary>
    public abstract Task<(int Count, bool Started, string? Final)> ProbeRelayAsync(IReadOnlyList<IceServer> servers, int waitMs);

    /// <summary>Sends <paramref name="packets"/> RTP probes through the relay within <paramref name="budgetMs"/>.</summary>
    public abstract Task<RelayMediaProbe> ProbeRelayMediaAsync(IReadOnlyList<IceServer> servers, int budgetMs, int packets, int intervalMs);

    /// <summary>Records the microphone for <paramref name="ms"/>: success, peak level 0..1, frames, error.</summary>
    public abstract Task<(bool Ok, double Peak, int Frames, string? Error)> MicLevelAsync(int ms);

    public virtual void Dispose() { }
}
