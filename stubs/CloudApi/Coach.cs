// Stands in for the Garvora cloud's AI assist service: AI consent, the live-assist endpoints, the knowledge base and the coach/transcript socket.
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// The assist state of a place (<c>assist</c>: wishes per extension, work claims and chosen bases per
/// call, ratings, checklists) and the place's socket <c>/v1/phone/coach/ws</c>, which carries the frames
/// the state changes raise and the ones a test pushes through <c>/_stub/coach</c>.
/// </summary>
static class Coach
{
    private const string P = "/v1/phone/places/{owner}/{loc}/assist";
    private static long _seq;

    public static long Seq() => Interlocked.Increment(ref _seq);

    /// <summary>Sends a frame to the place's coach sockets and keeps it for the PBX channel's <c>coach.frames</c> (the last 500).</summary>
    public static void Publish(PlaceRef p, JsonObject frame)
    {
        frame["seq"] ??= Seq();
        var log = p.Place.Arr("coachLog");
        log.Add(frame.C());
        while (log.Count > 500) log.RemoveAt(0);
        foreach (var s in Hub.All.Where(s => s.Topic == "coach:" + p.Topic)) s.Send(For(frame, s.Sub));
    }

    /// <summary>A frame as the person <paramref name="sub"/> gets it: a claim's work frame says whether the claim is theirs (<c>mine</c>).</summary>
    public static JsonObject For(JsonObject frame, string? sub)
    {
        if (!frame.ContainsKey("_claimer")) return frame;
        var f = frame.DeepClone().AsObject();
        f["mine"] = sub is not null && f.S("_claimer") == sub;
        f.Remove("_claimer");
        return f;
    }

    private static JsonObject Consent(JsonObject me)
    {
        var places = Store.AllPlaces().Select(t => new PlaceRef(t.Owner, t.Place)).Where(p => Places.Member(me, p.OwnerId, p)).ToList();
        var ai = places.FirstOrDefault(p => p.Place.Bo("ai"));
        return new JsonObject
        {
            ["state"] = me.S("aiConsent"), ["offered"] = ai is not null, ["processor"] = ai?.Place.S("aiProcessor") ?? "aws",
            ["privacyUrl"] = ai?.Place.S("aiPrivacyUrl"), ["staffName"] = me.S("name"),
        };
    }

    private static JsonObject? LiveOf(PlaceRef p, string? ext, string? callId = null) => p.Place.Arr("live").Objs().FirstOrDefault(c =>
        callId is not null ? c.S("callId") == callId : c.S("answeredBy") == ext || c["ringing"].Strs().Contains(ext));

    private static void RequireAi(X x, PlaceRef p)
    {
        if (!p.Place.Bo("ai")) throw new ApiError(403, "ai_off", "AI features are off at this place");
        if (x.Me.S("aiConsent") != "granted") throw new ApiError(403, "consent_required", "AI features need the user's consent");
    }

    private static JsonObject Status(X x, PlaceRef p)
    {
        var ext = x.Q("ext");
        var assist = p.Place.Obj("assist");
        var wish = assist.Obj("wishes")[ext ?? ""] as JsonObject;
        var live = LiveOf(p, ext);
        var claim = live is null ? null : assist.Obj("claims")[live.S("callId")!] as JsonObject;
        var guest = live is null ? null : p.Place.Arr("crm").Objs().FirstOrDefault(c => c["phones"].Strs().Contains(live.S("from")));
        return new JsonObject
        {
            ["ai"] = p.Place.Bo("ai"), ["transcript"] = p.Place.Bo("ai"), ["coach"] = p.Place.Bo("ai"),
            ["capture"] = wish is null || !(wish.Bo("transcript") || wish.Bo("coach")) ? "off" : live is null ? "starting" : "live",
            ["callId"] = live?.S("callId"),
            ["guest"] = live is null ? null : new JsonObject
            {
                ["known"] = guest is not null, ["name"] = guest?.S("name") ?? live.S("fromName"), ["orders"] = (guest?["orders"] as JsonArray)?.Count,
                ["openCallback"] = p.Place.Arr("callbacks").Objs().Any(c => c.S("phone") == live.S("from") && c.S("status") == "new"),
            },
            ["work"] = claim is null ? null : new JsonObject { ["mine"] = claim.S("sub") == x.Sub, ["takenBy"] = claim.S("name") },
            ["base"] = live is null ? null : assist.Obj("bases").S(live.S("callId")!),
        };
    }

    public static void Map(WebApplication app)
    {
        app.Get("/v1/phone/ai-consent", x => Consent(x.Me));
        app.Put("/v1/phone/ai-consent", x =>
        {
            if (x.B("state") is not ("granted" or "declined")) throw new ApiError(422, "bad_state", "granted or declined");
            x.Me["aiConsent"] = x.B("state");
            return Consent(x.Me);
        });
        app.Get(P + "/status", x => Status(x, Places.Of(x)));
        app.Get(P + "/bases", x =>
        {
            var p = Places.Of(x);
            RequireAi(x, p);
            return new JsonObject
            {
                ["items"] = p.Place.Arr("kb").Objs().Select(b => (JsonNode?)new JsonObject { ["id"] = b.S("id"), ["name"] = b.S("name"), ["main"] = b.Bo("main") }).ToArr(),
            };
        });
        app.Post(P + "/base", x =>
        {
            var p = Places.Of(x);
            RequireAi(x, p);
            if (p.Place.Arr("kb").By("id", x.B("base")) is null) throw new ApiError(404, "not_found", "no such base");
            p.Place.Obj("assist").Obj("bases")[x.B("callId") ?? ""] = x.B("base");
            return new JsonObject { ["base"] = x.B("base") };
        });
        app.Get(P + "/search", x =>
        {
            var p = Places.Of(x);
            RequireAi(x, p);
            var q = (x.Q("q") ?? "").Trim();
            var kb = p.Place.Arr("kb");
            var bases = x.Q("base") is { } id ? kb.Objs().Where(b => b.S("id") == id) : kb.Objs().Where(b => b.Bo("main"));
            return new JsonObject
            {
                ["items"] = bases.SelectMany(b => b.Arr("cards").Objs())
                    .Where(c => q.Length == 0 || $"{c.S("title")} {c.S("answer")}".Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Select(c => c.C()).ToArr(),
            };
        });
        app.Post(P + "/rate", x =>
        {
            var p = Places.Of(x);
            p.Place.Obj("assist").Arr("ratings").Add(new JsonObject
            {
                ["callId"] = x.B("callId"), ["card"] = x.B("card"), ["helpful"] = x.Body.Bo("helpful"), ["sub"] = x.Sub, ["at"] = Store.Now,
            });
            return new JsonObject { ["card"] = x.B("card") };
        });
        app.Post(P + "/claim", x =>
        {
            var p = Places.Of(x);
            var claims = p.Place.Obj("assist").Obj("claims");
            var callId = x.B("callId") ?? throw new ApiError(400, "bad_request", "callId");
            var held = claims[callId] as JsonObject;
            if (x.Body.Bo("giveBack"))
            {
                if (held?.S("sub") == x.Sub) claims.Remove(callId);
            }
            else if (held is not null && held.S("sub") != x.Sub)
                throw new ApiError(409, "taken", "a colleague took the work", new JsonObject { ["takenBy"] = held.S("name") });
            else claims[callId] = new JsonObject { ["sub"] = x.Sub, ["name"] = x.B("name") ?? x.Me.S("name") };
            var takenBy = claims[callId]?.S("name");
            Coach.Publish(p, new JsonObject { ["type"] = "work", ["callId"] = callId, ["takenBy"] = takenBy, ["_claimer"] = claims[callId]?.S("sub") });
            return new JsonObject { ["takenBy"] = takenBy };
        });
        app.Post(P + "/wish", x =>
        {
            var p = Places.Of(x);
            RequireAi(x, p);
            var wish = new JsonObject { ["transcript"] = x.Body.Bo("transcript"), ["coach"] = x.Body.Bo("coach"), ["callId"] = x.B("callId") };
            p.Place.Obj("assist").Obj("wishes")[x.B("ext") ?? ""] = wish;
            var on = wish.Bo("transcript") || wish.Bo("coach");
            return new JsonObject { ["capture"] = !on ? "off" : LiveOf(p, x.B("ext"), x.B("callId")) is null ? "starting" : "live" };
        });
        app.Post(P + "/checklist", x =>
        {
            var p = Places.Of(x);
            var list = p.Place.Obj("assist").Obj("checklists").Obj(x.B("callId") ?? "");
            if (x.B("topic") is { } topic) list["topic"] = topic;
            if (x.B("item") is { } item) list.Obj("items")[item] = x.Body.Bo("done");
            Coach.Publish(p, new JsonObject
            {
                ["type"] = "checklist", ["callId"] = x.B("callId"), ["topic"] = list.S("topic"),
                ["items"] = list.Obj("items").Select(kv => (JsonNode?)new JsonObject { ["id"] = kv.Key, ["done"] = kv.Value.C() }).ToArr(),
            });
            return new JsonObject { ["callId"] = x.B("callId") };
        });

        app.Map("/v1/phone/coach/ws", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            Sock sock;
            lock (Store.Gate)
            {
                var me = Auth.Optional(http);
                if (me is null) { http.Response.StatusCode = 401; return; }
                var p = Places.Find(http.Request.Query["owner"].FirstOrDefault() ?? me.S("ownerId"), http.Request.Query["location"]);
                if (p is null || !Places.Member(me, p.OwnerId, p)) { http.Response.StatusCode = 403; return; }
                sock = new Sock("coach:" + p.Topic, me.S("sub"));
            }
            using var ws = await http.WebSockets.AcceptWebSocketAsync();
            await Hub.Serve(ws, sock, null);
        });

        // Test control: sets a person's AI consent ({email, state}); without a state the person is not asked yet.
        app.Post("/_stub/ai-consent", x =>
        {
            var me = Store.AccountByEmail(x.B("email")) ?? throw new ApiError(404, "not_found", "no such account");
            me["aiConsent"] = x.B("state");
            return Consent(me);
        }, anon: true);

        // Test control: pushes frames to a place's coach socket ({owner?, location, frame | frames}); a translate frame also becomes the call's translation state.
        app.Post("/_stub/coach", x =>
        {
            var p = Places.Find(x.B("owner"), x.B("location")) ?? throw new ApiError(404, "not_found", "no such place");
            var frames = x.Body["frames"] as JsonArray ?? new JsonArray(x.Body["frame"].C());
            foreach (var f in frames.Objs().ToList())
            {
                if (f.S("type") == "translate" && f.S("callRef") is { } callRef && f["state"] is JsonObject st)
                    p.Place.Obj("translations")[callRef] = st.C();
                Publish(p, f.DeepClone().AsObject());
            }
            return new JsonObject { ["sent"] = frames.Count, ["sockets"] = Hub.All.Count(s => s.Topic == "coach:" + p.Topic) };
        }, anon: true);
    }
}
