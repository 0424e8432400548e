namespace Garvora.Auth;

/// <summary>Files of the brand's data store, read with the session's id token.</summary>
public sealed class AuthStorage
{
    private readonly AuthSessions _sessions;
    private readonly HttpClient _http;

    internal AuthStorage(AuthSessions sessions, HttpClient http)
    {
        _sessions = sessions;
        _http = http;
    }

    /// <summary>The text of <paramref name="key"/> in <paramref name="bucket"/>; a missing file or a refusal throws <see cref="HttpRequestException"/>.</summary>
    public async Task<string> DownloadTextAsync(string bucket, string key, CancellationToken ct = default)
    {
        var path = string.Join('/', key.Split('/').Select(Uri.EscapeDataString));
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{_sessions.ApiRoot}/v1/storage/{Uri.EscapeDataString(bucket)}/{path}");
        if (await _sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false) is { } token)
            request.Headers.Authorization = new("Bearer", token);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }
}
