// Stands in for the Garvora cloud's intercom service: the intercom entry, stands, guest codes and visitors' knocks, talks between colleagues, Solo, call legs and the live line.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// The place's <c>intercom</c> tree: stands (a computer in kiosk mode, paired to a staff phone),
/// guest codes, knocks, talk rooms and call legs. Conversations run over the live socket
/// <c>/v1/phone/intercom/live</c>: each side gets its own view (<c>view</c>, <c>talk</c>, <c>solo</c>)
/// whenever the conversation changes. There is no speech here: what is said comes from a test
/// (<c>/_stub/intercom/say</c>).
/// </summary>
static class Intercom
{
    private const string P = "/v1/phone/places/{owner}/{loc}/intercom";

    private static JsonObject Icom(PlaceRef p) => p.Place.Obj("intercom");
    private static bool On(PlaceRef p) => p.Policy("intercom").Bo("enabled");
    private static string Code() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
    private static string Name(string? sub) => Store.Account(sub)?.S("name") ?? sub ?? "";

    private static void RequireOn(PlaceRef p)
    {
        if (!On(p)) throw new ApiError(403, "intercom_off", "the intercom is off at this place");
    }

    private static JsonObject Stand(PlaceRef p, string device) =>
        Icom(p).Arr("stands").By("deviceId", device) ?? throw new ApiError(404, "not_found", "no such stand");

    private static string StandTopic(PlaceRef p, string device) => "icom:" + p.Topic + ":" + device;

    /// <summary>One side's view of a stand conversation; <paramref name="staff"/> for the staff phone.</summary>
    private static JsonObject StandView(PlaceRef p, JsonObject s, bool staff)
    {
        var paired = s.S("staffSub") is not null;
        var showCode = !paired || s.Bo("openCode");
        return new JsonObject
        {
            ["deviceLabel"] = s.S("title"), ["mode"] = s.Bo("mode"), ["autoOff"] = false,
            ["mic"] = s.Bo("foreground", true) && s.Bo("mic") ? "on" : "off", ["micIssue"] = null,
            ["talk"] = s.Bo("mic") ? "talking" : "idle", ["pair"] = paired ? "paired" : "waiting",
            ["reason"] = s.Bo("paused") ? "paused" : null, ["error"] = null,
            ["code"] = showCode ? s.S("code") : null, ["codeExpiresAt"] = showCode ? s.L("codeExpiresAt") ?? 0 : 0,
            ["peerLang"] = s.S("peerLang"), ["peerLangSource"] = s.S("peerLangSource"), ["langOffer"] = s["langOffer"].C(), ["langNotice"] = s["langNotice"].C(),
            ["feed"] = s.Arr("feed").Objs().Select(f => (JsonNode?)new JsonObject
            {
                ["mine"] = (f.S("side") == "staff") == staff, ["source"] = f.S("text"), ["translated"] = f.S("translated"), ["original"] = false,
            }).ToArr(),
            ["listen"] = s.S("listen") ?? "touch", ["farHint"] = false,
            ["disclose"] = p.Policy("translate").Bo("disclose", true) ? new JsonArray("ai") : new JsonArray(),
        };
    }

    private static void NewCode(JsonObject s)
    {
        s["code"] = Code();
        s["codeExpiresAt"] = Store.Now + 5 * 60_000;
    }

    private static JsonObject TalkView(PlaceRef p, JsonObject room, string sub)
    {
        var members = room.Arr("members").Objs().ToList();
        var me = members.FirstOrDefault(m => m.S("sub") == sub);
        var floor = room.S("floor");
        var langs = members.Where(m => m.Bo("live")).Select(m => m.S("lang") ?? "en").ToList();
        return new JsonObject
        {
            ["group"] = room.S("group") is not null, ["groupName"] = room.S("groupName"), ["creator"] = room.S("creator") == sub,
            ["ended"] = room.S("ended"), ["myLang"] = me?.S("lang") ?? "en", ["me"] = sub,
            ["members"] = members.Select(m => (JsonNode?)new JsonObject
            {
                ["id"] = m.S("sub"), ["name"] = Name(m.S("sub")), ["me"] = m.S("sub") == sub, ["onAir"] = floor == m.S("sub"),
                ["state"] = m.S("state") == "declined" ? "declined" : m.Bo("live") ? "online" : "offline", ["lang"] = m.S("lang"),
            }).ToArr(),
            ["waiting"] = !members.Any(m => m.S("sub") != sub && m.Bo("live")), ["connecting"] = false, ["errorKey"] = null, ["noRight"] = false,
            ["sameLang"] = langs.Count > 1 && langs.Distinct().Count() == 1, ["handsfree"] = me.Bo("handsfree"), ["floorId"] = floor, ["floorName"] = floor is null ? null : Name(floor),
            ["mic"] = floor is null ? "idle" : floor == sub ? "broadcasting" : "listening",
            ["feed"] = room.Arr("feed").Objs().Select(f => (JsonNode?)new JsonObject
            {
                ["who"] = Name(f.S("sub")), ["mine"] = f.S("sub") == sub, ["source"] = f.S("text"), ["translated"] = f.S("translated"),
            }).ToArr(),
        };
    }

    private static JsonObject SoloView(JsonObject st)
    {
        JsonArray Lines(string side) => st.Arr("feed").Objs().Select(f => (JsonNode?)new JsonObject
        {
            ["own"] = f.S("side") == side, ["text"] = f.S("side") == side ? f.S("text") : f.S("translated"),
        }).ToArr();
        return new JsonObject
        {
            ["on"] = true, ["connecting"] = false,
            ["plan"] = new JsonObject { ["talk"] = st.S("talk") ?? "ptt", ["modes"] = new JsonArray("ptt", "auto") },
            ["myLang"] = st.S("my") ?? "en", ["peerLang"] = st.S("peer"), ["peerChosen"] = st.S("peerChosen"),
            ["guestFacing"] = st.Bo("facing"), ["mic"] = st.S("mic") ?? "off", ["micIssue"] = null, ["offer"] = st["offer"].C(), ["fail"] = null,
            ["me"] = new JsonObject { ["side"] = "me", ["lang"] = st.S("my"), ["shown"] = true, ["lines"] = Lines("me") },
            ["guest"] = new JsonObject { ["side"] = "guest", ["lang"] = st.S("peer"), ["shown"] = st.Bo("facing"), ["lines"] = Lines("guest") },
        };
    }

    private static JsonNode Msg(string type, JsonNode data) => new JsonObject { ["type"] = type, ["data"] = data };

    private static JsonObject NewRoom(PlaceRef p, X x, IEnumerable<string> subs, JsonObject? group)
    {
        var room = new JsonObject
        {
            ["room"] = Store.NewId("talk"), ["creator"] = x.Sub, ["group"] = group?.S("code"), ["groupName"] = group?.S("name"),
            ["members"] = new[] { x.Sub }.Concat(subs.Where(s => s != x.Sub)).Distinct().Select(s => (JsonNode?)new JsonObject
            {
                ["sub"] = s, ["state"] = s == x.Sub ? "joined" : "invited", ["lang"] = Store.Account(s)?.S("lang") ?? "en",
            }).ToArr(),
        };
        Icom(p).Arr("talks").Add(room);
        return room;
    }

    /// <summary>Who a talk can invite: the place's other enabled staff with an account.</summary>
    private static List<JsonObject> Colleagues(PlaceRef p, string? sub) =>
        p.Ops.Objs().Where(o => o.S("staffSub") is { } s && s != sub && o.Bo("enabled", true)).ToList();

    private static JsonObject Room(PlaceRef p, string id) =>
        Icom(p).Arr("talks").By("room", id) is { } r && r.S("ended") is null ? r : throw new ApiError(410, "gone", "the talk has ended");

    public static void Map(WebApplication app)
    {
        app.Get(P, x =>
        {
            var p = Places.Of(x);
            var owner = Places.IsOwner(x.Me, p.OwnerId);
            var guestOn = p.Policy("intercom").Bo("guestEnabled");
            return new JsonObject
            {
                ["enable"] = new JsonObject
                {
                    ["can"] = owner && !On(p), ["monthlyCapUsd"] = p.Policy("translate").D("monthlyCapUsd"), ["needsConsent"] = p.Place.S("country") == "RU",
                },
                ["guest"] = new JsonObject { ["available"] = On(p) && guestOn, ["reason"] = !On(p) ? "intercom_off" : guestOn ? "" : "guest_off" },
                ["entry"] = new JsonObject
                {
                    ["owner"] = owner, ["state"] = On(p) ? "on" : "off", ["reason"] = On(p) ? null : "intercom_off",
                    ["standDeviceId"] = Icom(p).Arr("stands").Objs().FirstOrDefault(s => s.S("staffSub") == x.Sub)?.S("deviceId"),
                },
            };
        });
        app.Post(P + "/enable", x =>
        {
            var p = Places.Of(x);
            if (!Places.IsOwner(x.Me, p.OwnerId)) throw new ApiError(403, "owner_only", "only the owner turns the intercom on");
            if (p.Place.S("country") == "RU" && !x.Body.Bo("consent")) throw new ApiError(422, "consent_required", "the data-transfer consent is needed");
            p.Policy("intercom")["enabled"] = true;
            p.Policy("intercom")["guestEnabled"] = true;
            return null;
        });
        app.Get(P + "/stands", x =>
        {
            var p = Places.Of(x);
            var live = Hub.All.Select(s => s.Topic).ToHashSet();
            return new JsonObject
            {
                ["stands"] = Icom(p).Arr("stands").Objs().Select(s => (JsonNode?)new JsonObject
                {
                    ["deviceId"] = s.S("deviceId"), ["title"] = s.S("title"),
                    ["state"] = !live.Contains(StandTopic(p, s.S("deviceId")!)) ? "offline" : s.S("staffSub") is null ? "line" : "busy",
                    ["mine"] = s.S("staffSub") == x.Sub, ["free"] = s.S("staffSub") is null && live.Contains(StandTopic(p, s.S("deviceId")!)),
                }).ToArr(),
                ["canPlace"] = On(p) && (Places.IsOwner(x.Me, p.OwnerId) || p.Policy("intercom").S("stand") is null or "all"),
            };
        });
        app.Post(P + "/pair", x =>
        {
            var p = Places.Of(x);
            RequireOn(p);
            var s = Icom(p).Arr("stands").Objs().FirstOrDefault(s => s["guest"] is null && s.S("code") == x.B("code")?.Trim()
                && s.L("codeExpiresAt") > Store.Now && (s.S("staffSub") is null || s.Bo("openCode")))
                ?? throw new ApiError(404, "not_found", "no stand shows this code");
            return new JsonObject { ["deviceId"] = s.S("deviceId") };
        });
        app.Post(P + "/stands/{device}/connect", x =>
        {
            var p = Places.Of(x);
            RequireOn(p);
            var s = Stand(p, x.R("device"));
            if (s.S("staffSub") is { } other && other != x.Sub && !s.Bo("openCode")) throw new ApiError(409, "busy", "a colleague serves this stand");
            s["staffSub"] = x.Sub;
            s.Remove("openCode");
            Hub.Refresh(StandTopic(p, x.R("device")));
            return null;
        });
        app.Post(P + "/guest", x => GuestCode(x, x.Body.Bo("renew")));
        app.Post(P + "/guest/next", x => GuestCode(x, true));
        app.Delete(P + "/guest", x =>
        {
            var p = Places.Of(x);
            foreach (var c in Icom(p).Arr("guestCodes").Objs().Where(c => c.S("sub") == x.Sub).ToList()) Icom(p).Arr("guestCodes").Remove(c);
            return null;
        });
        app.Get(P + "/knock", x =>
        {
            var p = Places.Of(x);
            var knocks = Icom(p).Arr("knocks").Objs().Where(k => !k["skip"].Strs().Contains(x.Sub)).ToList();
            var k = knocks.FirstOrDefault(k => k.S("state") == "waiting") ?? knocks.LastOrDefault();
            return new JsonObject
            {
                ["knock"] = k is null ? null : new JsonObject { ["id"] = k.S("id"), ["label"] = k.S("label"), ["lang"] = k.S("lang"), ["state"] = k.S("state") },
            };
        });
        app.Post(P + "/knock/{id}/accept", x =>
        {
            var p = Places.Of(x);
            var k = Icom(p).Arr("knocks").By("id", x.R("id")) ?? throw new ApiError(410, "gone", "the visitor left");
            if (k.S("state") == "taken") throw new ApiError(409, "taken", "a colleague took the visitor");
            if (k.S("state") != "waiting") throw new ApiError(410, "gone", "the visitor left");
            k["state"] = "taken";
            k["takenBy"] = x.Sub;
            var device = "guest-" + k.S("id");
            Icom(p).Arr("stands").Add(new JsonObject
            {
                ["deviceId"] = device, ["title"] = k.S("label"), ["staffSub"] = x.Sub, ["guest"] = true, ["peerLang"] = k.S("lang"),
                ["peerLangSource"] = k.S("lang") is null ? null : "pick", ["mode"] = true,
            });
            return new JsonObject { ["deviceId"] = device };
        });
        app.Post(P + "/knock/{id}/later", x =>
        {
            var k = Icom(Places.Of(x)).Arr("knocks").By("id", x.R("id")) ?? throw new ApiError(410, "gone", "the visitor left");
            if (k.S("state") != "waiting") throw new ApiError(410, "gone", "the visitor left");
            k.Arr("skip").Add(x.Sub);
            return null;
        });
        app.Delete(P + "/knock/{id}", x =>
        {
            var p = Places.Of(x);
            var k = Icom(p).Arr("knocks").By("id", x.R("id")) ?? throw new ApiError(410, "gone", "the visitor left");
            k["state"] = "gone";
            foreach (var c in Icom(p).Arr("guestCodes").Objs().Where(c => c.S("code") == k.S("code")).ToList()) Icom(p).Arr("guestCodes").Remove(c);
            return null;
        });
        app.Post(P + "/call-leg", x =>
        {
            var p = Places.Of(x);
            RequireOn(p);
            var legs = Icom(p).Obj("legs");
            if (Icom(p).Arr("stands").By("deviceId", x.B("device")) is { } here && here["guest"] is null)
                legs[x.B("callId") ?? ""] = new JsonObject { ["mode"] = "stand" };
            else if (Icom(p).Arr("stands").Objs().FirstOrDefault(s => s.S("staffSub") == x.Sub && s["guest"] is null) is { } served)
                legs[x.B("callId") ?? ""] = new JsonObject { ["mode"] = "staff", ["standDeviceId"] = served.S("deviceId") };
            else
                legs[x.B("callId") ?? ""] = new JsonObject { ["mode"] = "talk", ["room"] = NewRoom(p, x, Colleagues(p, x.Sub).Select(o => o.S("staffSub")!), null).S("room") };
            return legs[x.B("callId") ?? ""].C();
        });
        app.Delete(P + "/call-leg/{callId}", x =>
        {
            var p = Places.Of(x);
            var legs = Icom(p).Obj("legs");
            if (legs[x.R("callId")] is not JsonObject leg) throw new ApiError(404, "not_found", "no such leg");
            legs.Remove(x.R("callId"));
            if (leg.S("room") is { } room && Icom(p).Arr("talks").By("room", room) is { } r)
            {
                r["ended"] = "left";
                Refresh(p, "talk:" + room);
            }
            return null;
        });

        app.Get(P + "/talk/roster", x =>
        {
            var p = Places.Of(x);
            var me = Places.OpOf(p, x.Sub)?.S("extension");
            var colleagues = Colleagues(p, x.Sub);
            return new JsonObject
            {
                ["available"] = On(p) && colleagues.Count > 0, ["reason"] = !On(p) ? "intercom_off" : colleagues.Count == 0 ? "no_colleagues" : null,
                ["colleagues"] = colleagues.Select(o => (JsonNode?)new JsonObject { ["ext"] = o.S("extension"), ["label"] = o.S("name") }).ToArr(),
                ["groups"] = Icom(p).Arr("groups").Objs().Select(g => (JsonNode?)new JsonObject
                {
                    ["code"] = g.S("code"), ["name"] = g.S("name"), ["mine"] = g["members"].Strs().Contains(me), ["members"] = g["members"].Strs().Count(),
                }).ToArr(),
            };
        });
        app.Get(P + "/talk/invites", x => new JsonObject
        {
            ["items"] = Icom(Places.Of(x)).Arr("talks").Objs()
                .Where(r => r.S("ended") is null && r.Arr("members").Objs().Any(m => m.S("sub") == x.Sub && m.S("state") == "invited"))
                .Select(r => (JsonNode?)new JsonObject { ["room"] = r.S("room"), ["who"] = Name(r.S("creator")), ["groupName"] = r.S("groupName") }).ToArr(),
        });
        app.Post(P + "/talk", x =>
        {
            var p = Places.Of(x);
            RequireOn(p);
            if (x.B("group") is { } code)
            {
                var g = Icom(p).Arr("groups").By("code", code) ?? throw new ApiError(404, "not_found", "no such group");
                var subs = g["members"].Strs().Select(e => Places.OpByExt(p, e)?.S("staffSub")).OfType<string>();
                return new JsonObject { ["room"] = NewRoom(p, x, subs, g).S("room") };
            }
            var to = Places.OpByExt(p, x.B("to"))?.S("staffSub") ?? throw new ApiError(404, "not_found", "the colleague cannot be talked to");
            return new JsonObject { ["room"] = NewRoom(p, x, [to], null).S("room") };
        });
        app.Post(P + "/talk/{room}/join", x =>
        {
            var p = Places.Of(x);
            var room = Room(p, x.R("room"));
            var m = room.Arr("members").By("sub", x.Sub) ?? throw new ApiError(403, "no_right", "you are not invited");
            m["state"] = "joined";
            Refresh(p, "talk:" + room.S("room"));
            return new JsonObject { ["room"] = room.S("room") };
        });
        app.Post(P + "/talk/{room}/decline", x =>
        {
            var p = Places.Of(x);
            var room = Room(p, x.R("room"));
            if (room.Arr("members").By("sub", x.Sub) is { } m) m["state"] = "declined";
            if (room.Arr("members").Objs().All(m => m.S("sub") == room.S("creator") || m.S("state") == "declined")) room["ended"] = "declined";
            Refresh(p, "talk:" + room.S("room"));
            return null;
        });

        app.Map("/v1/phone/intercom/live", async (HttpContext http) =>
        {
            if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
            var q = http.Request.Query;
            Sock? sock;
            PlaceRef? p;
            lock (Store.Gate)
            {
                var me = Auth.Optional(http);
                if (me is null) { http.Response.StatusCode = 401; return; }
                p = Places.Find(q["owner"].FirstOrDefault() ?? me.S("ownerId"), q["loc"]);
                if (p is null || !Places.Member(me, p.OwnerId, p) || !On(p)) { http.Response.StatusCode = 403; return; }
                sock = Open(p, me.S("sub")!, q);
                if (sock is null) { http.Response.StatusCode = 404; return; }
            }
            using var ws = await http.WebSockets.AcceptWebSocketAsync();
            await Hub.Serve(ws, sock, (s, m) => Command(p, s, m), s => Closed(p, s));
        });

        // The guest phone's page behind a guest code (the QR link): it shows the code and knocks on POST.
        app.MapGet("/g/{code}", (string code) =>
        {
            lock (Store.Gate)
                return GuestPlace(code) is null ? Results.NotFound()
                    : Results.Content($"<!doctype html><title>Garvora guest</title><form method=post><p>Guest code {System.Net.WebUtility.HtmlEncode(code)}</p>"
                        + "<input name=label placeholder=Name><input name=lang placeholder=Language><button>Knock</button></form>", "text/html");
        });
        app.MapPost("/g/{code}", async (HttpContext http, string code) =>
        {
            var form = http.Request.HasFormContentType ? await http.Request.ReadFormAsync() : null;
            lock (Store.Gate)
            {
                if (GuestPlace(code) is not { } p) return Results.NotFound();
                Knock(p, code, form?["label"].FirstOrDefault(), form?["lang"].FirstOrDefault());
                return Results.Content("<!doctype html><p>Somebody will be with you shortly.</p>", "text/html");
            }
        });
        // Test controls: a visitor knocks with a guest code (the latest one when none is named); somebody says something in a conversation.
        app.Post("/_stub/knock", x =>
        {
            var p = Places.Find(x.B("owner"), x.B("location")) ?? throw new ApiError(404, "not_found", "no such place");
            var code = x.B("code") ?? Icom(p).Arr("guestCodes").Objs().LastOrDefault()?.S("code");
            if (code is null || GuestPlace(code)?.Place != p.Place) throw new ApiError(404, "no_code", "no valid guest code");
            return Knock(p, code, x.B("label"), x.B("lang")).C();
        }, anon: true);
        app.Post("/_stub/intercom/say", x =>
        {
            var p = Places.Find(x.B("owner"), x.B("location")) ?? throw new ApiError(404, "not_found", "no such place");
            var text = x.B("text") ?? "";
            var translated = x.B("translated") ?? $"[{x.B("lang") ?? "auto"}] {text}";
            if (x.B("device") is { } device)
            {
                var s = Stand(p, device);
                s.Arr("feed").Add(new JsonObject { ["side"] = x.B("side") ?? "guest", ["text"] = text, ["translated"] = translated });
                if (x.B("side") != "staff" && x.B("lang") is { } lang && lang != s.S("peerLang"))
                {
                    if (s.S("peerLangSource") is null or "auto") { s["peerLang"] = lang; s["peerLangSource"] = "auto"; }
                    else s["langOffer"] = new JsonObject { ["id"] = Store.NewId("of"), ["kind"] = "switch", ["from"] = s.S("peerLang"), ["lang"] = lang };
                }
                Hub.Refresh(StandTopic(p, device));
            }
            else if (x.B("room") is { } roomId)
            {
                var room = Room(p, roomId);
                var sub = x.B("sub") ?? Store.AccountByEmail(x.B("email"))?.S("sub");
                room.Arr("feed").Add(new JsonObject { ["sub"] = sub, ["text"] = text, ["translated"] = translated });
                Refresh(p, "talk:" + roomId);
            }
            else
            {
                var sub = x.B("sub") ?? Store.AccountByEmail(x.B("email"))?.S("sub");
                var solo = Hub.All.FirstOrDefault(s => s.Topic == "solo:" + p.Topic + ":" + sub) ?? throw new ApiError(404, "not_found", "no Solo running");
                solo.State.Arr("feed").Add(new JsonObject { ["side"] = x.B("side") ?? "guest", ["text"] = text, ["translated"] = translated });
                if (x.B("side") != "me" && x.B("lang") is { } lang && lang != solo.State.S("peer"))
                {
                    if (solo.State.S("peerChosen") is null) solo.State["peer"] = lang;
                    else solo.State["offer"] = new JsonObject { ["id"] = Store.NewId("of"), ["kind"] = "switch", ["lang"] = lang, ["from"] = solo.State.S("peer") };
                }
                solo.Send(solo.View?.Invoke());
            }
            return new JsonObject { ["said"] = text };
        }, anon: true);
    }

    private static JsonObject GuestCode(X x, bool renew)
    {
        var p = Places.Of(x);
        RequireOn(p);
        if (!p.Policy("intercom").Bo("guestEnabled")) throw new ApiError(403, "guest_off", "guest phones are off");
        var codes = Icom(p).Arr("guestCodes");
        var code = codes.Objs().LastOrDefault(c => c.S("sub") == x.Sub && c.L("expiresAt") > Store.Now);
        if (code is null || renew)
        {
            if (code is not null) codes.Remove(code);
            code = new JsonObject { ["code"] = Code(), ["sub"] = x.Sub, ["expiresAt"] = Store.Now + 10 * 60_000 };
            codes.Add(code);
        }
        var req = x.Http.Request;
        return new JsonObject { ["code"] = code.S("code"), ["url"] = $"{req.Scheme}://{req.Host}/g/{code.S("code")}", ["expiresAt"] = code.L("expiresAt") };
    }

    private static void Refresh(PlaceRef p, string topic) => Hub.Refresh(topic);

    /// <summary>The place a guest code is valid at; null when the code is unknown or expired.</summary>
    private static PlaceRef? GuestPlace(string code) => Store.AllPlaces().Select(t => new PlaceRef(t.Owner, t.Place))
        .FirstOrDefault(p => Icom(p).Arr("guestCodes").By("code", code) is { } c && c.L("expiresAt") > Store.Now);

    private static JsonObject Knock(PlaceRef p, string code, string? label, string? lang)
    {
        var k = new JsonObject
        {
            ["id"] = Store.NewId("kn"), ["code"] = code, ["label"] = string.IsNullOrWhiteSpace(label) ? "Guest " + code[^3..] : label,
            ["lang"] = string.IsNullOrWhiteSpace(lang) ? null : lang, ["state"] = "waiting", ["at"] = Store.Now,
        };
        Icom(p).Arr("knocks").Add(k);
        return k;
    }

    /// <summary>A socket for the query's role: the stand (client), the staff phone (source), a talk, or Solo.</summary>
    private static Sock? Open(PlaceRef p, string sub, IQueryCollection q)
    {
        var role = q["role"].ToString();
        var device = q["device"].ToString();
        switch (role)
        {
            case "client":
            {
                var stands = Icom(p).Arr("stands");
                var s = stands.By("deviceId", device);
                if (s is null)
                {
                    stands.Add(s = new JsonObject { ["deviceId"] = device, ["title"] = device, ["placedBy"] = sub });
                    NewCode(s);
                }
                if (int.TryParse(q["volume"], out var db)) s["volume"] = db;
                if (q["listen"].ToString() is { Length: > 0 } listen) s["listen"] = listen;
                if (s.L("codeExpiresAt") < Store.Now) NewCode(s);
                var sock = new Sock(StandTopic(p, device), sub);
                sock.State["role"] = "client";
                sock.View = () => Msg("view", StandView(p, s, false));
                return sock;
            }
            case "source":
            {
                var s = Icom(p).Arr("stands").By("deviceId", device);
                if (s is null || s.S("staffSub") != sub) return null;
                var sock = new Sock(StandTopic(p, device), sub);
                sock.State["role"] = "source";
                sock.View = () => Msg("view", StandView(p, s, true));
                sock.Send(Msg("point", new JsonObject { ["defaultLang"] = p.Policy("intercom").S("defaultGuestLang") }));
                return sock;
            }
            case "talk":
            {
                var room = Icom(p).Arr("talks").By("room", q["room"]);
                if (room?.Arr("members").By("sub", sub) is not { } m) return null;
                m["live"] = true;
                m["state"] = "joined";
                var sock = new Sock("talk:" + room.S("room"), sub);
                sock.View = () => Msg("talk", TalkView(p, room, sub));
                Hub.Refresh("talk:" + room.S("room"));
                return sock;
            }
            case "solo":
            {
                var sock = new Sock("solo:" + p.Topic + ":" + sub, sub);
                sock.State["my"] = q["my"].ToString() is { Length: > 0 } my ? my : "en";
                if (q["peer"].ToString() is { Length: > 0 } peer) { sock.State["peer"] = peer; sock.State["peerChosen"] = peer; }
                sock.State["talk"] = q["talk"].ToString() is { Length: > 0 } talk ? talk : "ptt";
                sock.State["facing"] = q["facing"] == "1";
                sock.View = () => Msg("solo", SoloView(sock.State));
                return sock;
            }
            default: return null;
        }
    }

    /// <summary>A command from a live socket (under the lock); the conversation's views go out again.</summary>
    private static void Command(PlaceRef p, Sock sock, JsonObject m)
    {
        var type = m.S("type");
        if (sock.Topic.StartsWith("solo:", StringComparison.Ordinal))
        {
            var st = sock.State;
            switch (type)
            {
                case "ptt": st["mic"] = m.Bo("down") ? "me" : "off"; break;
                case "talk": st["talk"] = m.S("mode"); break;
                case "lang" when m.S("side") == "me": st["my"] = m.S("code"); break;
                case "lang": st["peerChosen"] = m.S("code"); st["peer"] = m.S("code") ?? st.S("peer"); break;
                case "facing": st["facing"] = m.Bo("on"); break;
                case "offer" when st["offer"].S("id") == m.S("id"):
                    if (m.Bo("accept")) { st["peer"] = st["offer"].S("lang"); st["peerChosen"] = st["offer"].S("lang"); }
                    st.Remove("offer");
                    break;
                case "end": sock.Close(1000); return;
            }
            sock.Send(sock.View?.Invoke());
            return;
        }
        if (sock.Topic.StartsWith("talk:", StringComparison.Ordinal))
        {
            var room = Icom(p).Arr("talks").By("room", sock.Topic[5..]);
            var me = room?.Arr("members").By("sub", sock.Sub);
            if (room is null || me is null) return;
            switch (type)
            {
                case "ptt" when m.Bo("down") && room.S("floor") is null: room["floor"] = sock.Sub; break;
                case "ptt" when !m.Bo("down") && room.S("floor") == sock.Sub: room.Remove("floor"); break;
                case "ring": foreach (var other in room.Arr("members").Objs().Where(o => o.S("state") == "declined")) other["state"] = "invited"; break;
                case "lang": me["lang"] = m.S("code"); break;
                case "mode": me["handsfree"] = m.Bo("handsfree"); break;
                case "end":
                    if (room.S("creator") == sock.Sub) room["ended"] = "left";
                    else { me["live"] = false; me["state"] = "left"; }
                    break;
            }
            Hub.Refresh(sock.Topic);
            return;
        }
        var device = sock.Topic[(sock.Topic.LastIndexOf(':') + 1)..];
        if (Icom(p).Arr("stands").By("deviceId", device) is not { } s) return;
        switch (type)
        {
            case "mode": s["mode"] = m.Bo("on"); break;
            case "touch": s["mic"] = !s.Bo("mic"); break;
            case "offer" when s["langOffer"].S("id") == m.S("id"):
                if (m.Bo("accept"))
                {
                    s["langNotice"] = new JsonObject { ["kind"] = "changed", ["lang"] = s["langOffer"].S("lang"), ["prev"] = s.S("peerLang") };
                    s["peerLang"] = s["langOffer"].S("lang");
                    s["peerLangSource"] = "staff";
                }
                s.Remove("langOffer");
                break;
            case "notice":
                if (m.Bo("revert") && s["langNotice"].S("prev") is { } prev) s["peerLang"] = prev;
                s.Remove("langNotice");
                break;
            case "code":
                if (m.Bo("fresh") || s.L("codeExpiresAt") < Store.Now) NewCode(s);
                if (m["open"] is JsonValue) s["openCode"] = m.Bo("open");
                break;
            case "resume": s["paused"] = false; break;
            case "foreground": s["foreground"] = m.Bo("on"); break;
            case "lang": s["peerLang"] = m.S("code"); s["peerLangSource"] = m.S("code") is null ? null : "pick"; break;
            case "listen": s["listen"] = m.S("mode"); break;
            case "volume": s["volume"] = m.L("db"); break;
            case "leave":
                Icom(p).Arr("stands").Remove(s);
                foreach (var other in Hub.All.Where(o => o.Topic == sock.Topic && o != sock)) other.Close(1000);
                return;
        }
        Hub.Refresh(sock.Topic);
    }

    private static void Closed(PlaceRef p, Sock sock)
    {
        if (!sock.Topic.StartsWith("talk:", StringComparison.Ordinal)) return;
        if (Icom(p).Arr("talks").By("room", sock.Topic[5..])?.Arr("members").By("sub", sock.Sub) is { } m) m["live"] = false;
        Hub.Refresh(sock.Topic);
    }
}
