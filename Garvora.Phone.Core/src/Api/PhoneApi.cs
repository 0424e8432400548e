using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Telemetry;

namespace Garvora.Phone.Api;

/// <summary>
/// The phone's cloud API: JSON over HTTPS under <see cref="ApiRoot"/>, the session's id token as a
/// Bearer header. A non-2xx answer throws <see cref="PhoneApiException"/> with the status and the
/// server's error code; no network throws it with <see cref="PhoneApiException.Offline"/> set.
/// Other namespaces add their endpoints as extension methods over <see cref="CallAsync"/>.
/// </summary>
public sealed partial class PhoneApi
{
    private static readonly HttpClient SharedHttp = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly Func<CancellationToken, Task<string?>> _idToken;
    private readonly HttpClient _http;

    /// <param name="apiRoot">the API root, e.g. <c>Brands.ApiRoot(brand)</c></param>
    /// <param name="idToken">the session's current id token; null sends no Authorization header</param>
    public PhoneApi(string apiRoot, Func<CancellationToken, Task<string?>> idToken, HttpClient? http = null)
    {
        ApiRoot = apiRoot.TrimEnd('/');
        _idToken = idToken;
        _http = http ?? SharedHttp;
    }

    /// <summary>The API root, without a trailing slash.</summary>
    public string ApiRoot { get; }

    /// <summary>Reports answers the client could not read.</summary>
    public ErrorTelemetry? Telemetry { get; set; }

    /// <summary>A fresh request id: a retried write carries the same one, so the server applies it once.</summary>
    public static string NewRequestId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Authenticated JSON call; <paramref name="path"/> is under the root ("/v1/phone/…?x=y").
    /// Returns the parsed body, <see cref="JsonValueKind.Undefined"/> for an empty one.
    /// </summary>
    public Task<JsonElement> CallAsync(HttpMethod method, string path, JsonNode? body = null, CancellationToken ct = default) =>
        SendAsync(method, path, body, null, ct);

    /// <summary><see cref="CallAsync"/> with a request id, sent as the <c>Idempotency-Key</c> header.</summary>
    internal async Task<JsonElement> SendAsync(HttpMethod method, string path, JsonNode? body, string? requestId, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, ApiRoot + path);
        if (body is not null)
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (requestId is not null) request.Headers.TryAddWithoutValidation("Idempotency-Key", requestId);
        HttpResponseMessage response;
        try
        {
            if (await _idToken(ct).ConfigureAwait(false) is { Length: > 0 } token)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new PhoneApiException(0, "offline", e.Message, offline: true);
        }
        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonElement parsed = default;
            try { if (text.Length > 0) parsed = JsonDocument.Parse(text).RootElement.Clone(); }
            catch (JsonException e) when (response.IsSuccessStatusCode)
            {
                Telemetry?.Capture(e, "phone.api");
                throw new PhoneApiException((int)response.StatusCode, "bad_response", e.Message);
            }
            catch (JsonException) { }
            if (response.IsSuccessStatusCode) return parsed;
            var (code, message) = ErrorOf(parsed);
            throw new PhoneApiException((int)response.StatusCode, code, message ?? response.ReasonPhrase ?? "") { Answer = parsed };
        }
    }

    /// <summary>A typed answer: the body read as <typeparamref name="T"/> with <see cref="PhoneJson.Options"/>.</summary>
    internal async Task<T> SendAsync<T>(HttpMethod method, string path, JsonNode? body = null, string? requestId = null,
        CancellationToken ct = default)
    {
        var answer = await SendAsync(method, path, body, requestId, ct).ConfigureAwait(false);
        try
        {
            return answer.Deserialize<T>(PhoneJson.Options)
                ?? throw new JsonException($"{typeof(T).Name}: empty answer");
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException)
        {
            Telemetry?.Capture(e, "phone.api");
            throw new PhoneApiException(200, "bad_response", e.Message);
        }
    }

    /// <summary>The path of one place's resources: <c>/v1/phone/places/{owner}/{location}{rest}</c>.</summary>
    internal static string PlacePath(string ownerId, string locationId, string rest) =>
        $"/v1/phone/places/{Uri.EscapeDataString(ownerId)}/{Uri.EscapeDataString(locationId)}{rest}";

    /// <summary>The error of an answer: <c>{"code","message"}</c>, <c>{"error":"code"}</c> or <c>{"error":{"code","message"}}</c>.</summary>
    private static (string Code, string? Message) ErrorOf(JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object) return ("", null);
        var e = body.TryGetProperty("error", out var inner) && inner.ValueKind == JsonValueKind.Object ? inner : body;
        string? Str(JsonElement o, string name) =>
            o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        return (Str(e, "code") ?? Str(body, "error") ?? "", Str(e, "message"));
    }
}
