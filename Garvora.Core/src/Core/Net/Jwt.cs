using System.Text;
using System.Text.Json;

namespace Garvora.Core.Net;

/// <summary>Reads claims from a JWT's payload. Nothing is verified: the client only looks at its own token.</summary>
public static class Jwt
{
    /// <summary>The claim as text (a number or a boolean as written); null when the token or the claim is missing or unreadable.</summary>
    public static string? Claim(string? token, string name)
    {
        var parts = token?.Split('.');
        if (parts is not { Length: 3 }) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty(name, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => v.GetRawText(),
            };
        }
        catch (Exception e) when (e is FormatException or JsonException or ArgumentException) { return null; }
    }
}
