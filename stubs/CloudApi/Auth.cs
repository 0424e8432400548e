// Stands in for the Garvora cloud's sign-in service: e-mail/password and social sign-in, sessions, JWT id tokens, the data store's files.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// Sessions: a refresh token per sign-in, id tokens (HS256 JWTs with <c>sub</c>, <c>email</c>,
/// <c>custom:ownerId</c>, <c>exp</c>, <c>sid</c>) that this server checks and the client only decodes.
/// A revoked session refuses its tokens (401) and its refresh.
/// </summary>
static class Auth
{
    private static readonly byte[] Key = RandomNumberGenerator.GetBytes(32);
    private static readonly Dictionary<string, JsonObject> Sessions = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, (string Sub, string Redirect)> SocialCodes = new(StringComparer.Ordinal);
    /// <summary>Id token lifetime in seconds (env GARVORA_CLOUD_TOKEN_TTL, default an hour).</summary>
    private static readonly long Ttl = long.TryParse(Environment.GetEnvironmentVariable("GARVORA_CLOUD_TOKEN_TTL"), out var t) ? t : 3600;

    public static void Map(WebApplication app)
    {
        app.Post("/v1/auth/sign-in", x =>
        {
            var account = Store.Accounts.Objs().FirstOrDefault(a =>
                string.Equals(a.S("email"), x.B("email")?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is null || account.S("password") != x.B("password")) throw new ApiError(401, "bad_credentials", "wrong e-mail or password");
            return Open(account, "password");
        }, anon: true);
        app.Post("/v1/auth/refresh", x =>
        {
            var s = Sessions.Values.FirstOrDefault(s => s.S("refresh") == x.B("refreshToken"));
            if (s is null || s.Bo("revoked") || Store.Account(s.S("sub")) is not { } account)
                throw new ApiError(401, "session_revoked", "the session has ended");
            return new JsonObject { ["idToken"] = IdToken(account, s), ["refreshToken"] = s.S("refresh") };
        }, anon: true);
        app.Post("/v1/auth/sign-out", x =>
        {
            if (Sessions.Values.FirstOrDefault(s => s.S("refresh") == x.B("refreshToken")) is { } s) s["revoked"] = true;
            return null;
        }, anon: true);
        app.MapGet("/v1/auth/social/{provider}", (HttpContext http, string provider) =>
        {
            var redirect = http.Request.Query["redirect"].ToString();
            lock (Store.Gate)
            {
                var account = Store.Accounts.Objs().FirstOrDefault(a => a["social"].Strs().Contains(provider));
                if (account is null) return Results.Redirect(redirect + "?error=no_account");
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
                SocialCodes[code] = (account.S("sub")!, redirect);
                return Results.Redirect(redirect + "?code=" + code);
            }
        });
        app.Post("/v1/auth/social/complete", x =>
        {
            if (!SocialCodes.Remove(x.B("code") ?? "", out var c) || c.Redirect != x.B("redirect") || Store.Account(c.Sub) is not { } account)
                throw new ApiError(401, "bad_code", "the sign-in code is not valid");
            return Open(account, "social");
        }, anon: true);
        app.Get("/v1/brands", x => new JsonObject { ["brands"] = Store.Root["brands"].C() ?? new JsonArray() });
        app.Get("/v1/storage/{bucket}/{**key}", x =>
        {
            var key = x.R("key");
            var parts = key.Split('/');
            if (parts is ["users", var owner, "locations", var loc, "profile.location.json"]
                && Places.Find(owner, loc) is { } p && Places.Member(x.Me, owner, p))
                return p.Place["profile"].C() ?? new JsonObject();
            if (Store.Root.Obj("storage")[x.R("bucket") + "/" + key] is { } file) return file.C();
            throw new ApiError(404, "not_found", "no such file");
        });
        // Test control: ends every session of an account (or all sessions); their tokens and sockets are refused from now on.
        app.Post("/_stub/revoke-session", x =>
        {
            var sub = x.B("sub") ?? Store.AccountByEmail(x.B("email"))?.S("sub");
            var ended = 0;
            foreach (var s in Sessions.Values.Where(s => sub is null || s.S("sub") == sub).Where(s => !s.Bo("revoked") && (x.B("sid") is not { } sid || s.S("sid") == sid)))
            {
                s["revoked"] = true;
                ended++;
            }
            if (x.B("sid") is null) foreach (var sock in Hub.All.Where(s => sub is null || s.Sub == sub)) sock.Close(4401);
            return new JsonObject { ["revoked"] = ended };
        }, anon: true);
    }

    private static JsonObject Open(JsonObject account, string method)
    {
        var sid = Store.NewId("sid");
        var s = new JsonObject
        {
            ["sub"] = account.S("sub"), ["refresh"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)), ["method"] = method,
        };
        Sessions[sid] = s;
        s["sid"] = sid;
        return new JsonObject { ["idToken"] = IdToken(account, s), ["refreshToken"] = s.S("refresh") };
    }

    private static string IdToken(JsonObject account, JsonObject session)
    {
        var payload = new JsonObject
        {
            ["sub"] = account.S("sub"), ["email"] = account.S("email"), ["custom:ownerId"] = account.S("ownerId"),
            ["name"] = account.S("name"), ["sid"] = session.S("sid"), ["login_method"] = session.S("method"),
            ["iat"] = Store.Now / 1000, ["exp"] = Store.Now / 1000 + Ttl,
        };
        var head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}")) + "." + B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        return head + "." + B64(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(head)));
    }

    /// <summary>The account of the request's Bearer token; 401 when missing, forged, expired or revoked.</summary>
    public static JsonObject Caller(HttpContext http) =>
        Optional(http) ?? throw new ApiError(401, "unauthorized", "no valid session");

    public static JsonObject? Optional(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? Check(header[7..].Trim()) : null;
    }

    private static JsonObject? Check(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3 || B64(HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]))) != parts[2]) return null;
        var claims = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(Pad(parts[1]))));
        if (claims.L("exp") is not { } exp || exp < Store.Now / 1000) return null;
        if (!Sessions.TryGetValue(claims.S("sid") ?? "", out var s) || s.Bo("revoked")) return null;
        return Store.Account(claims.S("sub"));
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Pad(string s) => s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4);
}
