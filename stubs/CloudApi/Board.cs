// Stands in for the Garvora cloud's call board service: live board, wall metrics and history, console commands, call monitoring, the self-service context.
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// The board is computed from the place's live calls (<c>live</c>), its staff and groups, and today's
/// rows of the call log; console commands change the staff's state the board shows.
/// </summary>
static class Board
{
    /// <summary>Keeps each agent's status and since when it holds, after any change of the place.</summary>
    public static void Changed(PlaceRef p)
    {
        foreach (var op in p.Ops.Objs())
        {
            var (status, _) = Agent(p, op);
            if (op.S("_status") == status) continue;
            op["_status"] = status;
            op["_since"] = Store.Now;
        }
    }

    private static (string Status, string? Reason) Agent(PlaceRef p, JsonObject op) => Places.Presence(p, op).Presence switch
    {
        "ringing" => ("ringing", null),
        "talking" => ("busy", null),
        "dnd" => ("dnd", null),
        _ when op.Bo("paused") => ("paused", op.S("pauseReason")),
        "offline" => ("offline", null),
        _ => ("ready", null),
    };

    public static JsonObject QueueStats(PlaceRef p, JsonObject g)
    {
        var waiting = p.Place.Arr("live").Objs().Where(c => c.S("to") == g.S("ext") && c.S("state") == "ringing").ToList();
        var members = g["members"].Strs().Select(e => Places.OpByExt(p, e)).OfType<JsonObject>().ToList();
        return new JsonObject
        {
            ["waiting"] = waiting.Count, ["longestWaitSec"] = waiting.Select(c => (Store.Now - c.L("startedAt")!.Value) / 1000).DefaultIfEmpty(0).Max(),
            ["ready"] = members.Count(m => Agent(p, m).Status == "ready"), ["staffed"] = members.Count(m => Agent(p, m).Status != "offline"),
        };
    }

    private static bool Supervisor(X x, PlaceRef p) =>
        Places.IsOwner(x.Me, p.OwnerId) || Places.OpOf(p, x.Sub) is { } op && (op.Bo("admin") || op.Bo("supervisor"));

    private static JsonObject Figures(IReadOnlyList<JsonObject> rows, string? ext = null)
    {
        var inbound = rows.Where(r => r.S("direction") == "inbound").ToList();
        var answered = inbound.Where(r => !r.Bo("isMissed")).ToList();
        var missed = inbound.Where(r => r.Bo("isMissed")).ToList();
        var votes = rows.Where(r => r.D("csat") is not null).ToList();
        var o = new JsonObject
        {
            ["answered"] = answered.Count, ["missed"] = missed.Count, ["abandoned"] = missed.Count(r => (r.L("ringSec") ?? 0) < 10),
            ["slPct"] = inbound.Count == 0 ? null : (int)Math.Round(100.0 * answered.Count(r => (r.L("ringSec") ?? 0) <= 20) / inbound.Count),
            ["asaSec"] = answered.Count == 0 ? null : (int)answered.Average(r => r.L("ringSec") ?? 0),
            ["csat"] = votes.Count == 0 ? null : Math.Round(votes.Average(r => r.D("csat")!.Value), 2), ["csatVotes"] = votes.Count,
            ["slTargetSec"] = 20, ["slTargetPct"] = 80, ["outbound"] = rows.Count(r => r.S("direction") == "outbound"),
        };
        if (ext is not null) o["ext"] = ext;
        return o;
    }

    private static DateOnly Day(PlaceRef p, long ms) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), p.Zone).DateTime);

    private static JsonObject View(X x, PlaceRef p)
    {
        if (!Places.Member(x.Me, p.OwnerId, p)) throw new ApiError(403, "scope_forbidden", "not your place");
        var sup = Supervisor(x, p);
        var today = Day(p, Store.Now);
        var rows = p.Place.Arr("calls").Objs().Where(r => Day(p, r.L("startedAtMs") ?? 0) == today).ToList();
        var queues = p.Pbx.Arr("groups").Objs().Where(g => g.Bo("queue")).ToList();
        var todayFig = Figures(rows);
        todayFig["agents"] = p.Ops.Objs().Select(o => (JsonNode?)new JsonObject
        {
            ["extension"] = o.S("extension"), ["answered"] = rows.Count(r => r["answeredBy"].S("extension") == o.S("extension")),
        }).ToArr();
        todayFig["queues"] = queues.Select(g => (JsonNode?)Figures(rows.Where(r => r["to"].S("extension") == g.S("ext")).ToList(), g.S("ext"))).ToArr();
        return new JsonObject
        {
            ["at"] = Store.Now, ["readOnly"] = !sup,
            ["capabilities"] = new JsonObject { ["monitor"] = sup, ["coach"] = sup && p.Place.Bo("ai"), ["transcript"] = sup && p.Place.Bo("ai"), ["reserve"] = sup },
            ["pauseReasons"] = p.Pbx["pauseReasons"].C() ?? new JsonArray(), ["ownPauseNeedsReason"] = p.Pbx.Bo("pauseNeedsReason"),
            ["calls"] = p.Place.Arr("live").Objs().Select(c =>
            {
                var group = p.Pbx.Arr("groups").By("ext", c.S("to"));
                return (JsonNode?)new JsonObject
                {
                    ["id"] = c.S("callId"), ["state"] = c.S("state") == "ringing" ? group.Bo("queue") ? "waiting" : "ringing" : "talking",
                    ["from"] = c.S("from"), ["fromName"] = c.S("fromName"), ["to"] = c.S("answeredBy") ?? c.S("to"),
                    ["toName"] = Places.OpByExt(p, c.S("answeredBy") ?? c.S("to"))?.S("name") ?? c.S("group"),
                    ["startedAt"] = c.L("startedAt"), ["answeredAt"] = c.L("answeredAt"), ["line"] = c.S("lineLabel"),
                    ["queueExt"] = group?.S("ext"), ["queueName"] = group?.S("name"),
                    ["ringingAt"] = (c.S("state") == "ringing" ? c["ringing"].Strs().Select(e => Places.OpByExt(p, e)?.S("name") ?? e) : []).ToArr(),
                    ["quality"] = "good", ["coach"] = c.Bo("coach"), ["transcript"] = c.Bo("transcript") || c.Bo("coach"),
                };
            }).ToArr(),
            ["agents"] = p.Ops.Objs().Where(o => o.Bo("enabled", true)).Select(o =>
            {
                var (status, reason) = Agent(p, o);
                return (JsonNode?)new JsonObject
                {
                    ["extension"] = o.S("extension"), ["name"] = o.S("name"), ["status"] = status, ["reason"] = reason,
                    ["since"] = o.L("_since"), ["me"] = o.S("staffSub") == x.Sub,
                };
            }).ToArr(),
            ["queues"] = queues.Select(g =>
            {
                var q = QueueStats(p, g);
                q["ext"] = g.S("ext");
                q["name"] = g.S("name");
                return (JsonNode?)q;
            }).ToArr(),
            ["today"] = todayFig,
        };
    }

    private static JsonObject History(PlaceRef p, int days)
    {
        var today = Day(p, Store.Now);
        var byDay = p.Place.Arr("calls").Objs().GroupBy(r => Day(p, r.L("startedAtMs") ?? 0))
            .Where(g => g.Key > today.AddDays(-days)).OrderBy(g => g.Key);
        var queues = p.Pbx.Arr("groups").Objs().Where(g => g.Bo("queue")).ToList();
        var names = new JsonObject();
        foreach (var g in queues) names[g.S("ext")!] = g.S("name");
        JsonObject Metrics(IReadOnlyList<JsonObject> rows)
        {
            var f = Figures(rows);
            return new JsonObject
            {
                ["answered"] = f["answered"].C(), ["missed"] = f["missed"].C(), ["abandoned"] = f["abandoned"].C(), ["sl"] = f["slPct"].C(),
                ["asa"] = f["asaSec"].C(), ["csat"] = f["csat"].C(), ["outbound"] = f["outbound"].C(),
            };
        }
        return new JsonObject
        {
            ["today"] = today.ToString("yyyy-MM-dd"), ["queueNames"] = names,
            ["days"] = byDay.Select(d =>
            {
                var rows = d.ToList();
                var qs = new JsonObject();
                foreach (var g in queues) qs[g.S("ext")!] = Metrics(rows.Where(r => r["to"].S("extension") == g.S("ext")).ToList());
                var agents = new JsonObject();
                foreach (var o in p.Ops.Objs())
                    agents[o.S("extension")!] = new JsonObject { ["answered"] = rows.Count(r => r["answeredBy"].S("extension") == o.S("extension")) };
                return (JsonNode?)new JsonObject { ["day"] = d.Key.ToString("yyyy-MM-dd"), ["total"] = Metrics(rows), ["queues"] = qs, ["agents"] = agents };
            }).ToArr(),
        };
    }

    private static JsonObject Context(X x)
    {
        var owner = x.B("foreignOwner") ?? x.Me.S("ownerId")!;
        var p = Places.Check(x, owner, x.B("locationId") ?? "");
        Orders.Advance(p);
        var isOwner = Places.IsOwner(x.Me, owner);
        var op = Places.OpOf(p, x.Sub);
        var order = p.Place.Arr("orders").Objs().LastOrDefault(o => !Orders.Terminal(o.S("state")));
        var pbx = p.Pbx.S("state") switch
        {
            "active" => "active", "suspended" => "suspended", "ended" => "ended",
            _ => order is not null ? "ordered" : "prospect",
        };
        var caps = new List<string>();
        if (isOwner) caps.AddRange(["opsManage", "pbxManage", "agreement", "pbxAdmin", "pbxConfig", "dialCodes"]);
        else if (op?.Bo("admin") == true) caps.AddRange(["opsManage", "pbxManage", "pbxAdmin", "pbxConfig"]);
        else if (op?.Bo("supervisor") == true) caps.Add("opsManage");
        var entries = new List<string> { "pbxCard" };
        if (pbx == "active")
        {
            if (caps.Contains("pbxAdmin")) entries.AddRange(["pbxManage", "manageSettings", "manageTeam"]);
            if (caps.Contains("opsManage")) entries.AddRange(["pbxConsole", "pbxWall", "consoleReserve", "consoleMonitor"]);
            if (p.Pbx.Obj("setup").S("step") is { } step && step != "done" && caps.Contains("pbxConfig")) entries.AddRange(["pbxSetup", "manageWizard"]);
            if (isOwner) entries.Add("orderHistory");
        }
        else if (isOwner)
            entries.AddRange(pbx == "ordered" ? ["orderProvisioning", "orderTopUp", "orderHistory"] : ["pbxSetup", "orderOffer", "orderQuote"]);
        return new JsonObject
        {
            ["kind"] = isOwner ? "owner" : "staff", ["pbx"] = pbx, ["commerce"] = p.Owner.S("commerce") ?? "program",
            ["capabilities"] = caps.ToArr(), ["entries"] = entries.ToArr(), ["locationId"] = p.LocationId,
        };
    }

    public static void Map(WebApplication app)
    {
        app.Get("/v1/phone/board", x => View(x, Places.Scope(x)));
        app.Get("/v1/phone/board/history", x => History(Places.Scope(x), int.TryParse(x.Q("days"), out var d) ? Math.Clamp(d, 1, 366) : 90));
        app.Post("/v1/phone/board/command", x =>
        {
            var p = Places.Scope(x);
            var args = x.Body["args"] as JsonObject ?? new JsonObject();
            var op = args.S("extension") is { } ext ? Places.OpByExt(p, ext) ?? throw new ApiError(404, "not_found", "no such agent") : null;
            if (!Supervisor(x, p) && (op is null || op.S("staffSub") != x.Sub)) throw new ApiError(403, "scope_forbidden", "supervisors only");
            switch (x.B("op"))
            {
                case "agent.pause":
                    op!["paused"] = args.Bo("on");
                    op["pauseReason"] = args.Bo("on") ? args.S("reason") : null;
                    op["pausedAtMs"] = args.Bo("on") ? Store.Now : null;
                    break;
                case "agent.ready":
                    op!["paused"] = false;
                    op["dnd"] = false;
                    op["pauseReason"] = null;
                    break;
                case "agent.dnd":
                    op!["dnd"] = args.Bo("on");
                    break;
                case "queue.reserve":
                    // No queue named: all the place's queues.
                    List<JsonObject> gs = args.S("queue") is { } q ? [p.Pbx.Arr("groups").By("ext", q) ?? throw new ApiError(404, "not_found", "no such queue")]
                        : p.Pbx.Arr("groups").Objs().Where(g => g.Bo("queue")).ToList();
                    var reserve = !gs.All(g => g.Bo("reserve"));
                    foreach (var g in gs) g["reserve"] = reserve;
                    break;
                case "call.coach":
                    var call = p.Place.Arr("live").By("callId", args.S("callId")) ?? throw new ApiError(404, "call_ended", "the call is over");
                    call["coach"] = args.Bo("on");
                    break;
                default: throw new ApiError(422, "target_unsupported", "unknown command");
            }
            Changed(p);
            return new JsonObject();
        });
        app.OnAsync("POST", "/v1/phone/board/monitor", async x =>
        {
            JsonObject ring, monitor;
            lock (Store.Gate)
            {
                var p = Places.Scope(x);
                if (!Supervisor(x, p)) throw new ApiError(403, "policy", "monitoring needs the supervisor right");
                var call = p.Place.Arr("live").By("callId", x.B("callId")) ?? throw new ApiError(409, "call_ended", "the call is over");
                if (call.S("state") != "talking") throw new ApiError(409, "unsupported", "the call is not talking yet");
                if (p.Place.Arr("monitors").Objs().Any(m => m.S("callId") == call.S("callId") && m.S("sub") == x.Sub))
                    throw new ApiError(409, "already", "you already monitor this call");
                monitor = new JsonObject
                {
                    ["id"] = Store.NewId("mon"), ["commandId"] = Store.NewId("cmd"), ["callId"] = call.S("callId"), ["mode"] = x.B("mode") ?? "listen",
                    ["sub"] = x.Sub, ["extension"] = x.B("extension"), ["connectionId"] = x.B("connectionId"),
                };
                p.Place.Arr("monitors").Add(monitor);
                ring = new JsonObject
                {
                    ["from"] = call.S("answeredBy"), ["name"] = "monitor:" + monitor.S("mode"),
                    ["headers"] = new JsonObject { ["X-Garvora-Monitor"] = monitor.S("mode"), ["X-Garvora-Call-Id"] = call.S("callId") },
                };
            }
            var (status, body) = await Calls.ToCallHost("ring", ring);
            lock (Store.Gate)
            {
                if (status != 200) throw new ApiError(409, "no_answer", "this phone has no line the PBX can ring");
                monitor["hostCallId"] = body.S("callId");
                return new JsonObject { ["monitorId"] = monitor.S("id"), ["commandId"] = monitor.S("commandId") };
            }
        });
        app.OnAsync("POST", "/v1/phone/board/monitor/{id}", async x =>
        {
            string? hangup = null;
            JsonObject answer;
            lock (Store.Gate)
            {
                var p = Places.Scope(x);
                var m = p.Place.Arr("monitors").By("id", x.R("id"));
                if (m is null || m.S("sub") != x.Sub) throw new ApiError(404, "not_found", "no such monitor");
                if (x.B("mode") is { } mode) m["mode"] = mode;
                else { p.Place.Arr("monitors").Remove(m); hangup = m.S("hostCallId"); }
                answer = new JsonObject();
            }
            if (hangup is not null)
                try { await Calls.ToCallHost("hangup", new JsonObject { ["callId"] = hangup }); }
                catch (ApiError) { }
            return answer;
        });
        app.Post("/v1/phone/context", Context);
        app.Post("/v1/phone/manage/ports/revoke", x =>
        {
            var ports = x.Me.Arr("ports");
            var open = ports.Objs().Count(p => p.S("state") == "open");
            var pending = ports.Count - open;
            ports.Clear();
            return new JsonObject { ["revoked"] = open, ["retracted"] = pending };
        });
    }
}
