using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Garvora.Core.Config;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Auth;

/// <summary>
/// The signed-in session against the brand's cloud API: the id token (a JWT) and the refresh token
/// that renews it, kept together in the secret store so a restart restores the session.
/// </summary>
public sealed class AuthSessions
{
    private const string SecretName = "auth.session";
    // A token this close to its expiry is renewed before use.
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(1);

    private readonly ISecretStore _secrets;
    private readonly HttpClient _http;
    private readonly ICoreLog _log;
    private readonly SemaphoreSlim _renew = new(1, 1);
    private string? _refreshToken;

    internal AuthSessions(ISecretStore secrets, BrandInfo brand, HttpClient http, ICoreLog log)
    {
        _secrets = secrets;
        Brand = brand;
        _http = http;
        _log = log;
    }

    /// <summary>The brand whose cloud holds the session.</summary>
    public BrandInfo Brand { get; }

    /// <summary>The brand's API root (<see cref="Brands.ApiRoot"/>).</summary>
    public string ApiRoot => Brands.ApiRoot(Brand);

    /// <summary>The id token last held, even if it has expired since; null when signed out.</summary>
    public string? LastKnownIdToken { get; private set; }

    /// <summary>Reads the stored session back; an unreadable one is dropped.</summary>
    public Task RestoreAsync(CancellationToken ct = default)
    {
        try
        {
            if (_secrets.Read(SecretName) is { } json && JsonSerializer.Deserialize<Stored>(json) is { } s)
                (LastKnownIdToken, _refreshToken) = (s.IdToken, s.RefreshToken);
        }
        catch (JsonException e)
        {
            _log.Warn("auth", "stored session unreadable: " + e.Message);
            Forget();
        }
        return Task.CompletedTask;
    }

    /// <summary>A session is held, and the server has not refused to renew it.</summary>
    public async Task<bool> IsSignedInAsync(CancellationToken ct = default) =>
        _refreshToken is not null && await CurrentIdTokenAsync(ct).ConfigureAwait(false) is not null;

    /// <summary>
    /// A usable id token: the held one, or a renewed one once it is about to expire. Without a
    /// network the held token is returned as it is; a refused renewal ends the session (null).
    /// </summary>
    public async Task<string?> CurrentIdTokenAsync(CancellationToken ct = default)
    {
        if (_refreshToken is null) return null;
        if (!Expiring(LastKnownIdToken)) return LastKnownIdToken;
        await _renew.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have renewed while this one waited.
            if (_refreshToken is null || !Expiring(LastKnownIdToken)) return _refreshToken is null ? null : LastKnownIdToken;
            try
            {
                var tokens = await PostAsync("/v1/auth/refresh", new { refreshToken = _refreshToken }, ct).ConfigureAwait(false);
                Keep(tokens with { RefreshToken = tokens.RefreshToken ?? _refreshToken });
            }
            catch (HttpRequestException e) when (e.StatusCode is { } status && (int)status is >= 400 and < 500)
            {
                _log.Info("auth", $"session not renewed: {(int)status}");
                Forget();
                return null;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                _log.Warn("auth", "session renewal offline: " + e.Message);
            }
            return LastKnownIdToken;
        }
        finally { _renew.Release(); }
    }

    /// <summary>The owner id the token names (<c>custom:ownerId</c>, else the subject).</summary>
    public async Task<string?> CurrentOwnerIdAsync(CancellationToken ct = default)
    {
        var token = await CurrentIdTokenAsync(ct).ConfigureAwait(false);
        return Jwt.Claim(token, "custom:ownerId") ?? Jwt.Claim(token, "sub");
    }

    /// <summary>The signed-in e-mail address.</summary>
    public async Task<string?> CurrentEmailAsync(CancellationToken ct = default) =>
        Jwt.Claim(await CurrentIdTokenAsync(ct).ConfigureAwait(false), "email");

    /// <summary>
    /// Signs in with e-mail and password and stores the session. A refusal throws
    /// <see cref="HttpRequestException"/> with the status and the server's error code as message;
    /// no network throws it without a status.
    /// </summary>
    public async Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        Keep(await PostAsync("/v1/auth/sign-in", new { email, password }, ct).ConfigureAwait(false));

    /// <summary>
    /// Signs in with the one-time code a social provider's sign-in sent back to
    /// <paramref name="redirect"/>; failures throw as in <see cref="SignInAsync"/>.
    /// </summary>
    public async Task SignInWithCodeAsync(string code, string redirect, CancellationToken ct = default) =>
        Keep(await PostAsync("/v1/auth/social/complete", new { code, redirect }, ct).ConfigureAwait(false));

    /// <summary>Ends the session: the server is asked to revoke it (best effort) and the local copy goes.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        if (_refreshToken is { } refresh)
        {
            try { await PostAsync("/v1/auth/sign-out", new { refreshToken = refresh }, ct, expectTokens: false).ConfigureAwait(false); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            { _log.Warn("auth", "sign-out not confirmed by the server: " + e.Message); }
        }
        Forget();
    }

    private static bool Expiring(string? idToken) =>
        !long.TryParse(Jwt.Claim(idToken, "exp"), out var exp)
        || DateTimeOffset.FromUnixTimeSeconds(exp) - DateTimeOffset.UtcNow < RenewBefore;

    private async Task<Stored> PostAsync(string path, object body, CancellationToken ct, bool expectTokens = true)
    {
        HttpResponseMessage answer;
        // A timeout is no answer, the same as a missing network.
        try { answer = await _http.PostAsJsonAsync(ApiRoot + path, body, ct).ConfigureAwait(false); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw new HttpRequestException("timeout", e); }
        using var response = answer;
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(await ErrorCodeAsync(response, ct).ConfigureAwait(false), null, response.StatusCode);
        if (!expectTokens) return new Stored(null, null);
        var tokens = await response.Content.ReadFromJsonAsync<Stored>(ct).ConfigureAwait(false);
        return tokens?.IdToken is { Length: > 0 } ? tokens
            : throw new HttpRequestException("bad_response", null, HttpStatusCode.BadGateway);
    }

    /// <summary>The error code of an error answer <c>{"error":{"code":…}}</c>, else the status number.</summary>
    private static async Task<string> ErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            if (doc.RootElement.TryGetProperty("error", out var e) && e.TryGetProperty("code", out var c) && c.GetString() is { } code)
                return code;
        }
        catch (JsonException) { }
        return ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Keep(Stored tokens)
    {
        (LastKnownIdToken, _refreshToken) = (tokens.IdToken, tokens.RefreshToken);
        _secrets.Write(SecretName, JsonSerializer.Serialize(tokens));
    }

    private void Forget()
    {
        (LastKnownIdToken, _refreshToken) = (null, null);
        _secrets.Delete(SecretName);
    }

    private sealed record Stored(
        [property: System.Text.Json.Serialization.JsonPropertyName("idToken")] string? IdToken,
        [property: System.Text.Json.Serialization.JsonPropertyName("refreshToken")] string? RefreshToken);
}
