// Stands in for the Garvora cloud: the HTTP and WebSocket server the phone's API clients talk to, in memory.
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Stubs.CloudApi;

string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault()
    ?? args.FirstOrDefault(a => a.StartsWith(name + "=", StringComparison.Ordinal))?[(name.Length + 1)..];

var urls = Arg("--urls") ?? Environment.GetEnvironmentVariable("GARVORA_CLOUD_URLS") ?? "http://127.0.0.1:5780";
var seed = args.Contains("--seed") || args.Any(a => a.StartsWith("--seed=", StringComparison.Ordinal))
    ? Arg("--seed") ?? ""
    : Environment.GetEnvironmentVariable("GARVORA_CLOUD_SEED") ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
Store.Load(seed);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.WebHost.UseUrls(urls);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();
app.Use(async (http, next) =>
{
    try { await next(http); }
    catch (ApiError e) when (!http.Response.HasStarted) { await Api.WriteError(http, e); }
    catch (Exception e) when (!http.Response.HasStarted && e is not OperationCanceledException)
    {
        Console.Error.WriteLine($"{http.Request.Method} {http.Request.Path}: {e}");
        await Api.WriteError(http, new ApiError(500, "internal", e.Message));
    }
});

Auth.Map(app);
Places.Map(app);
Calls.Map(app);
Tasks.Map(app);
Coach.Map(app);
Pbx.Map(app);
Board.Map(app);
Orders.Map(app);
Intercom.Map(app);
Reports.Map(app);
Pa.Map(app);
app.MapGet("/_stub/health", () => Results.Json(new { ok = true }));
app.MapGet("/v1/phone/ping", () => Results.Json(new { ok = true }));
app.MapFallback(http => Api.WriteError(http, new ApiError(404, "not_found", http.Request.Method + " " + http.Request.Path)));

await app.StartAsync();
Calls.MediaRoot = app.Urls.FirstOrDefault(u => u.StartsWith("http://", StringComparison.Ordinal));
Console.WriteLine("garvora-cloud listening on " + string.Join(" ", app.Urls));
await app.WaitForShutdownAsync();

/// <summary>
/// One call: the request, its JSON body, the signed-in account and the answer's status. Route and query
/// values can be given instead of the request's, for a call made through the PBX channel.
/// </summary>
sealed class X(HttpContext http, JsonObject body, JsonObject? me, IReadOnlyDictionary<string, string?>? route = null,
    IReadOnlyDictionary<string, string?>? query = null)
{
    public HttpContext Http => http;
    public JsonObject Body => body;
    public JsonObject? Account => me;
    public JsonObject Me => me ?? throw new ApiError(401, "unauthorized", "sign in first");
    public string Sub => Me.S("sub")!;
    public int Status { get; set; } = 200;
    public string R(string name) => route is not null ? route.GetValueOrDefault(name) ?? ""
        : Uri.UnescapeDataString(http.Request.RouteValues[name]?.ToString() ?? "");
    public string? Q(string name) => query is not null ? query.GetValueOrDefault(name)
        : http.Request.Query.TryGetValue(name, out var v) && v.Count > 0 ? v[0] : null;
    public string? B(string name) => body.S(name);
}

/// <summary>How the areas map their endpoints: authenticated JSON in and out, one lock, writes applied once per Idempotency-Key.</summary>
static class Api
{
    /// <summary>JSON as written: readable non-ASCII and '+'.</summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private static readonly Dictionary<string, (int Status, string Body)> Replies = new(StringComparer.Ordinal);

    public static void Get(this WebApplication app, string pattern, Func<X, JsonNode?> f, bool anon = false) => app.On("GET", pattern, f, anon);
    public static void Post(this WebApplication app, string pattern, Func<X, JsonNode?> f, bool anon = false) => app.On("POST", pattern, f, anon);
    public static void Put(this WebApplication app, string pattern, Func<X, JsonNode?> f, bool anon = false) => app.On("PUT", pattern, f, anon);
    public static void Patch(this WebApplication app, string pattern, Func<X, JsonNode?> f) => app.On("PATCH", pattern, f, false);
    public static void Delete(this WebApplication app, string pattern, Func<X, JsonNode?> f) => app.On("DELETE", pattern, f, false);

    /// <summary>The handlers by "METHOD pattern", for calls that arrive through the PBX channel.</summary>
    public static readonly Dictionary<string, Func<X, Task<JsonNode?>>> Handlers = new(StringComparer.Ordinal);

    public static void On(this WebApplication app, string method, string pattern, Func<X, JsonNode?> f, bool anon)
    {
        Handlers[method + " " + pattern] = x => { lock (Store.Gate) return Task.FromResult(f(x)); };
        app.MapMethods(pattern, [method], (HttpContext http) => Run(http, f, anon));
    }

    /// <summary>An endpoint that does its own locking (it waits on another host).</summary>
    public static void OnAsync(this WebApplication app, string method, string pattern, Func<X, Task<JsonNode?>> f, bool anon = false)
    {
        Handlers[method + " " + pattern] = f;
        app.MapMethods(pattern, [method], async (HttpContext http) =>
        {
            var x = await Prepare(http, anon);
            var answer = await f(x);
            await Write(http, x.Status, answer?.ToJsonString(Json));
        });
    }

    /// <summary>Runs another endpoint's handler for the same caller with the given body, route and query values.</summary>
    public static Task<JsonNode?> Invoke(X x, string method, string pattern, JsonObject body,
        IReadOnlyDictionary<string, string?> route, IReadOnlyDictionary<string, string?>? query = null) =>
        Handlers[method + " " + pattern](new X(x.Http, body, x.Account, route, query ?? new Dictionary<string, string?>()));

    public static async Task<X> Prepare(HttpContext http, bool anon)
    {
        var body = await BodyOf(http);
        lock (Store.Gate) return new X(http, body, anon ? Auth.Optional(http) : Auth.Caller(http));
    }

    private static async Task Run(HttpContext http, Func<X, JsonNode?> f, bool anon)
    {
        var body = await BodyOf(http);
        int status;
        string? text;
        lock (Store.Gate)
        {
            var me = anon ? Auth.Optional(http) : Auth.Caller(http);
            var key = http.Request.Headers["Idempotency-Key"].ToString() is { Length: > 0 } k
                ? $"{me?.S("sub")}|{http.Request.Method}|{http.Request.Path}|{k}" : null;
            if (key is not null && Replies.TryGetValue(key, out var kept)) (status, text) = kept;
            else
            {
                var x = new X(http, body, me);
                text = f(x)?.ToJsonString(Json);
                status = x.Status;
                if (key is not null) Replies[key] = (status, text ?? "");
            }
        }
        await Write(http, status, text);
    }

    private static async Task<JsonObject> BodyOf(HttpContext http)
    {
        using var reader = new StreamReader(http.Request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        try { return text.Length > 0 && JsonNode.Parse(text) is JsonObject o ? o : new JsonObject(); }
        catch (System.Text.Json.JsonException) { throw new ApiError(400, "bad_json", "the body is not JSON"); }
    }

    public static Task Write(HttpContext http, int status, string? text)
    {
        http.Response.StatusCode = text is null or "" && status == 200 ? 204 : status;
        if (text is null or "") return Task.CompletedTask;
        http.Response.ContentType = "application/json; charset=utf-8";
        return http.Response.WriteAsync(text);
    }

    /// <summary>The error body every client reads: <c>code</c>/<c>message</c> at the top and under <c>error</c>.</summary>
    public static Task WriteError(HttpContext http, ApiError e)
    {
        var body = new JsonObject { ["code"] = e.Code, ["message"] = e.Message, ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } };
        if (e.Extra is { } extra) foreach (var (k, v) in extra) body[k] = v.C();
        return Write(http, e.Status, body.ToJsonString(Json));
    }
}
