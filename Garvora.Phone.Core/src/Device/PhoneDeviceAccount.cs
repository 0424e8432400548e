using Garvora.Voip;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Device;

/// <summary>How the line's media gets through: its ICE servers, until when the TURN credentials hold, and whether TURN is out.</summary>
public sealed record PhoneTransport(IReadOnlyList<IceServer> IceServers, DateTimeOffset? TurnExpiresAt = null, bool TurnUnavailable = false)
{
    public static readonly PhoneTransport None = new([]);

    /// <summary>The servers usable now: TURN is left out while it is unavailable or its credentials have expired.</summary>
    public IReadOnlyList<IceServer> VoipIceServers() =>
        TurnUnavailable || TurnExpiresAt is { } exp && exp <= DateTimeOffset.UtcNow
            ? IceServers.Where(s => !IsTurn(s)).ToList()
            : IceServers;

    internal static bool IsTurn(IceServer s) => s.Urls.Any(u => u.StartsWith("turn", StringComparison.OrdinalIgnoreCase));
}

/// <summary>The SIP credentials of one line, as the cloud issued them to this device; <paramref name="Domain"/> when it differs from the host.</summary>
public sealed record PhoneSipCredentials(string Username, string Password, string Host, int Port = 5061,
    string Transport = "tls", string? TlsPinSha256 = null, string? Domain = null);

/// <summary>
/// One line of this device: the place it is connected to (owner, location), the connection the
/// cloud made for it, the user's number there, the SIP login and media transport, the brand whose
/// cloud holds it, and whether the place has revoked it.
/// </summary>
public sealed record PhoneDeviceAccount(
    string OwnerId,
    string LocationId,
    string LocationName,
    string ConnectionId,
    string? Extension,
    string? DisplayName,
    PhoneSipCredentials Sip,
    PhoneTransport Transport,
    string Brand = "",
    bool Revoked = false)
{
    /// <summary>
    /// The engine's login for this line. With <paramref name="forceTurnsOnly"/> media goes only
    /// through TURN over TLS, so only those URLs are handed over.
    /// </summary>
    public SipAccount ToVoip(string userAgent, bool forceTurnsOnly)
    {
        var servers = Transport.VoipIceServers();
        if (forceTurnsOnly)
            servers = servers.Where(PhoneTransport.IsTurn)
                .Select(s => s with { Urls = s.Urls.Where(u => u.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)).ToList() })
                .Where(s => s.Urls.Count > 0).ToList();
        return new SipAccount(Sip.Username, Sip.Password, Sip.Host, Sip.Port, Sip.Transport, Sip.TlsPinSha256, DisplayName,
            userAgent, servers, forceTurnsOnly, Domain: Sip.Domain);
    }
}
