namespace Garvora.Phone.Api;

/// <summary>A failed cloud call: the HTTP status (0 without an answer), the server's error code ("" when it gave none), and whether the network was missing.</summary>
public sealed class PhoneApiException(int status, string code, string message, bool offline = false) : Exception(message)
{
    public int Status { get; } = status;

    public string Code { get; } = code;

    public bool Offline { get; } = offline;

    /// <summary>The error answer's body, for the callers that read more than its code.</summary>
    internal System.Text.Json.JsonElement Answer { get; init; }
}
