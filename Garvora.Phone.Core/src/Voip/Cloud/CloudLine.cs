namespace Garvora.Voip.Cloud;

/// <summary>The cloud line's call in progress: the cloud's call id and the place it belongs to.</summary>
public sealed record CloudActiveCall(string CallId, string? LocationId);

/// <summary>
/// State of the cloud line (a line the Garvora cloud serves without a PBX): its status word
/// ("connecting", "ready", "failed", "off") and the call it carries now.
/// </summary>
public sealed record CloudLineSnapshot(string Status, CloudActiveCall? Active);

/// <summary>The cloud line of this phone as the engine keeps it.</summary>
public sealed class CloudLine
{
    public CloudLineSnapshot Snapshot { get; private set; } = new("off", null);

    public event Action? Changed;

    internal void Set(CloudLineSnapshot snapshot)
    {
        if (snapshot == Snapshot) return;
        Snapshot = snapshot;
        Changed?.Invoke();
    }
}

/// <summary>The state words of the cloud line.</summary>
public enum CloudLineState { Off, Connecting, Ready, Failed }

public static class CloudLineStates
{
    public static CloudLineState Of(string? status) => status switch
    {
        "ready" => CloudLineState.Ready,
        "connecting" => CloudLineState.Connecting,
        "failed" => CloudLineState.Failed,
        _ => CloudLineState.Off,
    };

    /// <summary>PhoneStrings key of a state: ClStateOff, ClStateConnecting, ClStateReady, ClStateFailed.</summary>
    public static string LabelKey(CloudLineState s) => "ClState" + s;
}

/// <summary>Which way a cloud call's audio goes: straight between the ends, or through the cloud.</summary>
public enum CloudPathBadge { Direct, Cloud }

public static class CloudPathBadges
{
    /// <summary>PhoneStrings key of the badge (ClPathDirect, ClPathCloud); null while the path is not known.</summary>
    public static string? LabelKey(CloudPathBadge? b) => b is { } v ? "ClPath" + v : null;

    /// <summary>The path of a call's audio: a host candidate is direct, anything relayed is the cloud.</summary>
    public static CloudPathBadge? Of(MediaPath? media) => media switch
    {
        null => null,
        MediaPath.Host => CloudPathBadge.Direct,
        _ => CloudPathBadge.Cloud,
    };
}

/// <summary>Where a cloud caller came from: a web page (or the chat on it), and the menu branch chosen.</summary>
public sealed record CloudOrigin(string? Page, bool Chat, string? Branch)
{
    /// <summary>Reads the X-Garvora-Origin header: "page=...;chat=1;branch=...".</summary>
    public static CloudOrigin? Parse(string? header)
    {
        if (string.IsNullOrWhiteSpace(header)) return null;
        var d = header.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => p.Split('=', 2)).Where(p => p.Length == 2)
            .ToDictionary(p => p[0].ToLowerInvariant(), p => Uri.UnescapeDataString(p[1]));
        var o = new CloudOrigin(d.GetValueOrDefault("page"), d.GetValueOrDefault("chat") is "1" or "true", d.GetValueOrDefault("branch"));
        return o.Page is null && o.Branch is null ? null : o;
    }
}

/// <summary>The origin lines of an incoming cloud call.</summary>
public static class CloudOriginLines
{
    /// <summary>
    /// The page line ("{page}" in <paramref name="site"/> or <paramref name="chat"/>) first, then
    /// the chosen branch ("{branch}" in <paramref name="choice"/>); empty when nothing is known.
    /// </summary>
    public static IReadOnlyList<string> Of(CloudOrigin? o, string site, string chat, string choice)
    {
        var lines = new List<string>();
        if (o is null) return lines;
        if (!string.IsNullOrEmpty(o.Page)) lines.Add((o.Chat ? chat : site).Replace("{page}", o.Page));
        if (!string.IsNullOrEmpty(o.Branch)) lines.Add(choice.Replace("{branch}", o.Branch));
        return lines;
    }
}
