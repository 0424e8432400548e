using System.Net;

namespace Garvora.Peer.Events;

/// <summary>What the peer node tells its owner: pairing, paired devices, neighbours and presence.</summary>
public abstract record PeerEvent
{
    /// <summary>The pairing code comparison changed (null: none running).</summary>
    public sealed record Sas(PeerNode.SasState? State) : PeerEvent;

    /// <summary>Both sides confirmed the code: the device is paired.</summary>
    public sealed record Paired(string Hex, string Name, string PublicKey, IPEndPoint At) : PeerEvent;

    /// <summary>The other device removed the pairing.</summary>
    public sealed record Unpaired(string Hex) : PeerEvent;

    /// <summary>A device announced itself on the local network, or a neighbour list changed.</summary>
    public sealed record Nearby : PeerEvent;

    /// <summary>A paired device answered a ping: where, and whether it is busy.</summary>
    public sealed record Presence(string Hex, IPEndPoint? At, bool Busy) : PeerEvent;
}
