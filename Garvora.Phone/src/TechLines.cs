/*
 * Builds the technical text rows on the voice page: account location and extension, the SIP login
 * endpoint and transport, an ICE/TURN summary, the current line state, and the user agent with the
 * CEF version. Lines produces the plain strings. Panel renders each one as a monospace caption and
 * then appends the signaling and media path rows from TransportFallbackLine.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Рабочие строки: контур, регистрация, медиа.</summary>
internal static class TechLines
{
    public static IReadOnlyList<string> Lines(PhoneHost host)
    {
        var list = new List<string>();
        var line = host.Engine?.Line;
        if (host.Connector.Account is { } acc)
        {
            // The converted login is used here only for its username, host, port, transport and
            // TLS pin in the SIP row.
            var login = acc.ToVoip(PhoneHost.UserAgent, host.Prefs.ForceTurnsOnly);
            list.Add(acc.LocationName + " · " + Phone.Strings.PhoneStrings.InternalNumber(acc.Extension));
            list.Add($"SIP {login.Username}@{login.Host}:{login.Port} {login.Transport}{(login.TlsPinSha256 is null ? "" : " · " + Phone.Strings.PhoneStrings.SecureConnection)}");
            // The TURN expiry is shown in local time. The "TURN —" suffix is appended separately
            // whenever TURN is flagged unavailable.
            list.Add($"ICE: {acc.Transport.IceServers.Count}{(acc.Transport.TurnExpiresAt is { } exp ? $" · TURN ≤ {exp.ToLocalTime():g}" : "")}" + (acc.Transport.TurnUnavailable ? " · TURN —" : ""));
        }

        // With no engine, all three parts are null, so the string is only spaces, trims to empty,
        // and the SIP row is skipped.
        var state = $"{line?.State} {line?.Code} {line?.Reason}".Trim();
        if (state.Length > 0)
            list.Add("SIP: " + state);
        list.Add(PhoneHost.UserAgent + " · " + (host.Cef?.Version ?? "CEF ?"));
        return list;
    }

    public static StackPanel Panel(PhoneHost host)
    {
        var panel = new StackPanel();
        var mono = new FontFamily("Cascadia Mono, Consolas");
        foreach (var line in Lines(host))
        {
            var caption = Kit.Caption(line);
            caption.FontFamily = mono;
            panel.Children.Add(caption);
        }

        // Passing null while the line is unregistered makes SignalingTechLine return null, so no
        // signaling row is added.
        var signaling = TransportFallbackLine.SignalingTechLine(host.Engine?.Line?.Registered is true ? host.Engine?.SignalingPath : null);
        if (signaling is not null)
            panel.Children.Add(Kit.Caption(signaling).TestId("transport-signaling"));
        // The media row is always added and shows the "none" text when there is no last media
        // path.
        panel.Children.Add(Kit.Caption(TransportFallbackLine.MediaTechLine(host.Engine?.LastMediaPath)).TestId("transport-media"));
        return panel;
    }
}
