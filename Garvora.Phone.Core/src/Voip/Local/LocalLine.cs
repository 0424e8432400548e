using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Voip.Local;

/// <summary>An outbound proxy of a local line: host, port (0: the transport's default) and transport ("" = the line's).</summary>
public sealed record LocalOutboundProxy(string Host, int Port, string Transport);

/// <summary>
/// One SIP account of the user's own PBX or provider (SIP mode). The password is not part of it:
/// it lives in the secret store under <see cref="SecretRef"/>.
/// </summary>
public sealed record LocalLine
{
    public const string IdPrefix = "local:";

    public string Id { get; init; } = IdPrefix + Guid.NewGuid().ToString("N");
    public string PresetId { get; init; } = "custom";
    public string Label { get; init; } = "";
    public string Domain { get; init; } = "";
    public string Username { get; init; } = "";
    public string AuthUserId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>Registrar host when it differs from the domain ("" = the domain).</summary>
    public string Registrar { get; init; } = "";
    /// <summary>0: the transport's default port.</summary>
    public int Port { get; init; }
    public LocalOutboundProxy? OutboundProxy { get; init; }
    /// <summary>"udp", "tcp" or "tls".</summary>
    public string Transport { get; init; } = "udp";
    public bool Enabled { get; init; } = true;
    public bool RegisterEnabled { get; init; } = true;
    public int ExpiresSec { get; init; } = 600;
    /// <summary>"off", "auto" (CRLF keep-alive), or "options".</summary>
    public string KeepAliveMode { get; init; } = "auto";
    public string StunServer { get; init; } = "";
    public string[] Codecs { get; init; } = ["opus", "PCMU", "PCMA"];
    /// <summary>"off", "sdes" or "sdesMandatory".</summary>
    public string Srtp { get; init; } = "off";
    /// <summary>"rfc4733", "sipInfo" or "inband".</summary>
    public string DtmfMode { get; init; } = "rfc4733";
    public string VoicemailNumber { get; init; } = "";
    public string EchoTestNumber { get; init; } = "";
    /// <summary>"off", "prefix" (dial prefix + extension) or "replaces" (INVITE with Replaces).</summary>
    public string PickupMode { get; init; } = "off";
    public string PickupPrefix { get; init; } = "";
    public string PickupGroupCode { get; init; } = "";
    /// <summary>"dialog" or "dialogPresence": the event packages lamps subscribe to.</summary>
    public string BlfEvents { get; init; } = "dialog";
    public string UserAgentOverride { get; init; } = "";
    /// <summary>SHA-256 of the server certificate the user accepted, and when.</summary>
    public string? TlsPinSha256 { get; init; }
    public DateTimeOffset? TlsPinConfirmedAt { get; init; }
    /// <summary>Name of the password in the secret store; null while none is stored.</summary>
    public string? SecretRef { get; init; }

    /// <summary>What the user sees: the label, else user@domain.</summary>
    [JsonIgnore] public string Title => Label.Length > 0 ? Label : $"{Username}@{Domain}";

    public static bool IsLocalId(string? id) => id?.StartsWith(IdPrefix, StringComparison.Ordinal) == true;

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static LocalLine? FromJson(string json) => JsonSerializer.Deserialize<LocalLine>(json, Json);

    /// <summary>The SIP login of the line with its password.</summary>
    public SipAccount ToAccount(string? password, string userAgent) => new(
        AuthUserId.Length > 0 ? AuthUserId : Username, password, Registrar.Length > 0 ? Registrar : Domain,
        Port > 0 ? Port : Transport == "tls" ? 5061 : 5060, Transport, TlsPinSha256,
        DisplayName.Length > 0 ? DisplayName : null, UserAgentOverride.Length > 0 ? UserAgentOverride : userAgent,
        OutboundProxy: OutboundProxy is { } p ? $"{p.Host}:{(p.Port > 0 ? p.Port : 5060)}" : null,
        Register: RegisterEnabled, Domain: Domain);
}

public static class LocalLines
{
    /// <summary>"host:port" or "host" (port 0); "[v6]:port" keeps the brackets off the host.</summary>
    public static (string Host, int Port) SplitHostPort(string text)
    {
        text = text.Trim();
        if (text.StartsWith('[') && text.IndexOf(']') is > 0 and var end)
            return (text[1..end], end + 2 < text.Length && text[end + 1] == ':' && int.TryParse(text[(end + 2)..], out var p6) ? p6 : 0);
        var colon = text.LastIndexOf(':');
        return colon > 0 && text.IndexOf(':') == colon && int.TryParse(text[(colon + 1)..], out var p) ? (text[..colon], p) : (text, 0);
    }
}

/// <summary>A line the store refused to keep; <see cref="Code"/> is a schema code ("required:$.domain").</summary>
public sealed class LocalLineFormatException(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>Checks a line's JSON form; each error code ends in the JSON path of the field at fault.</summary>
public static class LocalLineSchema
{
    public sealed record Result(bool Valid, IReadOnlyList<string> Errors);

    public static Result Check(string json)
    {
        var errors = new List<string>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string S(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        int N(string name) => root.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;
        var domain = S("domain");
        if (domain.Length == 0) errors.Add("required:$.domain");
        else if (Uri.CheckHostName(LocalLines.SplitHostPort(domain).Host) == UriHostNameType.Unknown) errors.Add("format:$.domain");
        if (S("username").Length == 0) errors.Add("required:$.username");
        else if (S("username").Any(c => char.IsWhiteSpace(c) || c is '@' or ':')) errors.Add("format:$.username");
        if (N("port") is < 0 or > 65535) errors.Add("range:$.port");
        if (S("transport") is not ("udp" or "tcp" or "tls")) errors.Add("enum:$.transport");
        if (N("expiresSec") is < 30 or > 86400) errors.Add("range:$.expiresSec");
        return new Result(errors.Count == 0, errors);
    }
}

/// <summary>A provider's settings to start a line from.</summary>
public sealed record ProviderPreset(string Id, string Title, string DomainHint, string Transport, int Port, string[] Codecs,
    string PickupMode, string PickupPrefix, string VoicemailNumber, string EchoTestNumber);

/// <summary>The presets offered when adding a line; "custom" changes nothing.</summary>
public static class ProviderPresets
{
    public static IReadOnlyList<ProviderPreset> All { get; } =
    [
        new("custom", "Custom", "", "udp", 0, ["opus", "PCMU", "PCMA"], "off", "", "", ""),
        new("asterisk", "Asterisk / FreePBX", "pbx.example.org", "udp", 5060, ["opus", "PCMU", "PCMA", "G722"], "prefix", "*8", "*97", "*43"),
        new("freeswitch", "FreeSWITCH", "pbx.example.org", "tcp", 5060, ["opus", "PCMU", "PCMA", "G722"], "prefix", "**", "*98", "9196"),
        new("tls", "PBX over TLS", "sip.example.org", "tls", 5061, ["opus", "PCMU", "PCMA"], "off", "", "", ""),
    ];

    public static ProviderPreset? Find(string? id) => All.FirstOrDefault(p => p.Id == (string.IsNullOrEmpty(id) ? "custom" : id));

    /// <summary>The line with the preset's transport, port, codecs and service numbers; what the user typed stays.</summary>
    public static LocalLine Apply(LocalLine line, ProviderPreset preset) => preset.Id == "custom"
        ? line with { PresetId = "custom" }
        : line with
        {
            PresetId = preset.Id, Transport = preset.Transport, Port = preset.Port, Codecs = preset.Codecs,
            PickupMode = preset.PickupMode, PickupPrefix = preset.PickupPrefix,
            VoicemailNumber = line.VoicemailNumber.Length > 0 ? line.VoicemailNumber : preset.VoicemailNumber,
            EchoTestNumber = line.EchoTestNumber.Length > 0 ? line.EchoTestNumber : preset.EchoTestNumber,
        };
}
