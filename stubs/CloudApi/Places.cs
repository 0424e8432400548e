// Stands in for the Garvora cloud's places and devices service: places, this device's line, the user's number, plan, directory, ring signals, favourites, desk phones.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>A place with its organisation.</summary>
sealed record PlaceRef(JsonObject Owner, JsonObject Place)
{
    public string OwnerId => Owner.S("id")!;
    public string LocationId => Place.S("locationId")!;
    public JsonObject Pbx => Place.Obj("pbx");
    public JsonArray Ops => Pbx.Arr("operators");
    public JsonObject Policy(string name) => Pbx.Obj("policies").Obj(name);
    public string Topic => OwnerId + "/" + LocationId;
    public TimeZoneInfo Zone => Places.Zone(Place.S("timezone"));
}

static class Places
{
    private const string P = "/v1/phone/places/{owner}/{loc}";

    public static PlaceRef? Find(string? owner, string? loc) =>
        Store.AllPlaces().Where(x => x.Place.S("locationId") == loc && (owner is null || x.Owner.S("id") == owner))
            .Select(x => new PlaceRef(x.Owner, x.Place)).FirstOrDefault();

    /// <summary>The account owns the business, or has a number at the place.</summary>
    public static bool Member(JsonObject me, string owner, PlaceRef p) => IsOwner(me, owner) || OpOf(p, me.S("sub")) is not null;

    public static bool IsOwner(JsonObject me, string? owner) => me.Bo("owner") && me.S("ownerId") == owner;

    /// <summary>The place of the route (<c>{owner}/{loc}</c>): 404 unknown, 410 deleted, 403 not the user's.</summary>
    public static PlaceRef Of(X x) => Check(x, x.R("owner"), x.R("loc"));

    /// <summary>The place of a query (<c>?owner=&amp;location=</c>); the owner defaults to the user's business.</summary>
    public static PlaceRef Scope(X x, string locKey = "location") =>
        Check(x, x.Q("owner") is { Length: > 0 } o ? o : x.Me.S("ownerId")!, x.Q(locKey) ?? x.B("locationId") ?? x.B("location") ?? "");

    public static PlaceRef Check(X x, string owner, string loc)
    {
        var p = Find(owner, loc) ?? throw new ApiError(404, "not_found", "no such place");
        if (p.Place.Bo("deleted")) throw new ApiError(410, "place_deleted", "the place was deleted");
        if (!Member(x.Me, owner, p)) throw new ApiError(403, "forbidden", "not your place");
        return p;
    }

    public static JsonObject? OpOf(PlaceRef p, string? sub) => sub is null ? null : p.Ops.Objs().FirstOrDefault(o => o.S("staffSub") == sub);
    public static JsonObject MyOp(X x, PlaceRef p) => OpOf(p, x.Sub) ?? throw new ApiError(404, "no_extension", "no number at this place");
    public static JsonObject? OpByExt(PlaceRef p, string? ext) => p.Ops.By("extension", ext);
    public static IEnumerable<JsonObject> Devices(PlaceRef p, JsonObject op) => p.Place.Arr("devices").Objs().Where(d => d.S("operatorId") == op.S("id"));

    public static TimeZoneInfo Zone(string? id)
    {
        try { return id is null ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Utc; }
    }

    /// <summary>Whether weekly windows (days 0 = Sunday, "HH:mm", overnight when from &gt; to) are open now in a zone.</summary>
    public static bool OpenNow(JsonNode? windows, TimeZoneInfo zone)
    {
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
        var minute = now.Hour * 60 + now.Minute;
        int M(string? hm) => TimeOnly.TryParseExact(hm, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.Hour * 60 + t.Minute : 0;
        return (windows as JsonArray ?? []).Objs().Any(w =>
        {
            var days = w["days"].Strs().Select(int.Parse).ToList();
            int from = M(w.S("from")), to = M(w.S("to")), today = (int)now.DayOfWeek, yesterday = (today + 6) % 7;
            return from <= to ? days.Contains(today) && minute >= from && minute < to
                : days.Contains(today) && minute >= from || days.Contains(yesterday) && minute < to;
        });
    }

    /// <summary>A colleague's presence: dnd, talking or ringing on a live call, available when a phone of theirs is registered, else offline.</summary>
    public static (string Presence, JsonObject? Call) Presence(PlaceRef p, JsonObject op)
    {
        var ext = op.S("extension");
        var call = p.Place.Arr("live").Objs().FirstOrDefault(c => c.S("answeredBy") == ext || c.S("from") == ext
            || c.S("state") == "ringing" && c["ringing"].Strs().Contains(ext));
        if (call is not null) return (call.S("state") == "ringing" ? "ringing" : "talking", call);
        if (op.Bo("dnd")) return ("dnd", null);
        if (!op.Bo("enabled", true)) return ("offline", null);
        if (op.S("kind") == "external" || Devices(p, op).Any(d => d.Bo("registered"))) return (op.Bo("paused") ? "away" : "available", null);
        return ("offline", null);
    }

    /// <summary>Which calls ring a connection, from the user's plan: in it at all, only in some slots, group calls, direct calls.</summary>
    public static JsonObject RingPlan(JsonObject op, string connectionId)
    {
        var plan = Plan(op);
        string Mask(string side) => plan[side]?["masks"]?[connectionId]?.GetValue<string>() ?? "";
        var personal = Mask("personal");
        var direct = plan.Bo("directFollows", true) || plan["direct"] is null ? personal : Mask("direct");
        bool group = personal.Contains('1'), dir = direct.Contains('1');
        return new JsonObject
        {
            ["included"] = group || dir, ["partial"] = personal.Contains('0') && group || direct.Contains('0') && dir,
            ["group"] = group, ["direct"] = dir,
        };
    }

    /// <summary>The user's ring plan, made on first use with every connection ringing in all slots, but the paid (outside) ones, which the tariff does not allow.</summary>
    public static JsonObject Plan(JsonObject op)
    {
        if (op["plan"] is JsonObject plan) return plan;
        plan = new JsonObject
        {
            ["rev"] = 1, ["slotSec"] = 5, ["maxSlots"] = 12, ["directFollows"] = true, ["directLocked"] = false, ["paidAllowed"] = false,
            ["personal"] = new JsonObject { ["slots"] = 4, ["masks"] = new JsonObject(), ["variants"] = new JsonArray(), ["variantNowKnown"] = true },
        };
        foreach (var c in op.Arr("connections").Objs()) plan["personal"]!["masks"]![c.S("id")!] = c.S("kind") == "external" ? "0000" : "1111";
        op["plan"] = plan;
        return plan;
    }

    private static JsonObject Transport() => new()
    {
        ["iceServers"] = new JsonArray(
            new JsonObject { ["urls"] = new JsonArray("stun:stun.garvora.test:3478") },
            new JsonObject
            {
                ["urls"] = new JsonArray("turn:turn.garvora.test:3478?transport=udp", "turns:turn.garvora.test:443?transport=tcp"),
                ["username"] = (Store.Now / 1000 + 12 * 3600) + ":phone", ["credential"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(15)),
            }),
        ["turnExpiresAt"] = Store.Iso(Store.Now + 12 * 3600_000), ["turnUnavailable"] = false,
    };

    private static JsonObject PlaceRow(JsonObject me, PlaceRef p)
    {
        Orders.Advance(p);
        var op = OpOf(p, me.S("sub"));
        var con = p.Policy("connection");
        var devices = op is null ? 0 : Devices(p, op).Count();
        var max = (int)(con.L("maxDevices") ?? 3);
        var connected = op is not null && Devices(p, op).Any();
        var block = op is null ? "noExtension" : !op.Bo("enabled", true) ? "deviceDisabled"
            : !con.Bo("selfDevices", true) ? "selfServiceDisabled" : devices >= max && !connected ? "deviceLimit" : "none";
        return new JsonObject
        {
            ["locationId"] = p.LocationId, ["name"] = p.Place.S("name"), ["pbx"] = p.Pbx.S("state") ?? "none",
            ["extension"] = op?.S("extension"), ["displayName"] = op?.S("name"), ["allowed"] = block == "none", ["block"] = block,
            ["devices"] = devices, ["maxDevices"] = max, ["connected"] = connected, ["ownerId"] = p.OwnerId,
            ["ownerName"] = p.Owner.S("name"), ["brand"] = p.Owner.S("brand") ?? "",
        };
    }

    private static JsonObject Favorites(X x)
    {
        var owner = Store.Owner(x.R("owner")) ?? throw new ApiError(404, "not_found", "no such business");
        if (x.Me.S("ownerId") != x.R("owner") && !Store.AllPlaces().Any(t => t.Owner == owner && OpOf(new(t.Owner, t.Place), x.Sub) is not null))
            throw new ApiError(403, "forbidden", "not your business");
        if (!owner.Bo("transferFavorites", true)) throw new ApiError(404, "feature_off", "no transfer favourites here");
        return owner.Obj("favorites").Obj(x.Sub + "|" + (x.Q("ns") ?? ""));
    }

    private static JsonObject FavoritesAnswer(X x, JsonObject f) => new()
    {
        ["items"] = f["items"].C() ?? new JsonArray(), ["max"] = 30, ["externalAllowed"] = Store.Owner(x.R("owner")).Bo("transferExternal", true),
    };

    private static JsonObject RingSignals(X x, PlaceRef p)
    {
        var rs = p.Place.Obj("ringSignals");
        var mine = rs.Obj("mine")[x.Sub] as JsonObject;
        var inherited = new JsonObject();
        foreach (var kind in new[] { "distributed", "direct", "internal", "transfer" })
            inherited[kind] = rs.Obj("venue")[kind] is { } v
                ? new JsonObject { ["signal"] = v.C(), ["source"] = "location" } : new JsonObject { ["signal"] = "factory", ["source"] = "factory" };
        var effective = inherited.DeepClone().AsObject();
        if (mine?["set"] is JsonObject set)
            foreach (var (k, v) in set) effective[k] = new JsonObject { ["signal"] = v.C(), ["source"] = "connection" };
        return new JsonObject
        {
            ["rev"] = mine.L("rev") ?? 0, ["featureReady"] = rs.Bo("featureReady", true), ["canChange"] = true, ["appOverride"] = null,
            ["ringSignals"] = mine?["set"].C(), ["inherited"] = inherited, ["effective"] = effective,
            ["choices"] = rs["choices"].C() ?? new JsonArray(), ["assets"] = rs["assets"].C() ?? new JsonArray(),
        };
    }

    private static JsonObject DeskPhones(X x, PlaceRef p)
    {
        var mine = p.Ops.Objs().Where(o => o.S("staffSub") == x.Sub).ToList();
        var exts = mine.Select(o => o.S("extension")).ToHashSet();
        var dial = p.Policy("deskDial");
        return new JsonObject
        {
            ["phones"] = p.Place.Arr("deskPhones").Objs().Where(d => d.S("sub") == x.Sub).Select(d => (JsonNode?)new JsonObject
            {
                ["phoneId"] = d.S("phoneId"), ["label"] = d.S("label"), ["vendor"] = d.S("vendor"), ["model"] = d.S("model"),
                ["extension"] = d.S("extension"), ["method"] = d.S("method"), ["boundAt"] = d.S("boundAt"),
            }).ToArr(),
            ["dialBinds"] = p.Place.Arr("dialBinds").Objs().Where(b => exts.Contains(b.S("extension"))).Select(b => (JsonNode?)new JsonObject
            {
                ["phoneId"] = b.S("phoneId"), ["label"] = b.S("label"), ["extension"] = b.S("extension"), ["at"] = b.S("at"),
                ["stillBound"] = p.Place.Arr("deskPhones").By("phoneId", b.S("phoneId"))?.S("sub") == x.Sub,
            }).ToArr(),
            ["journalUnreadable"] = false, ["policy"] = dial.S("policy") ?? "optional",
            ["pinMin"] = dial.L("pinMin") ?? 4, ["pinMax"] = dial.L("pinMax") ?? 8,
            ["extensions"] = mine.Select(o => (JsonNode?)BindExtension(o, dial)).ToArr(),
        };
    }

    private static JsonObject BindExtension(JsonObject op, JsonObject dial) => new()
    {
        ["extension"] = op.S("extension"), ["operatorId"] = op.S("id"), ["bindByDial"] = dial.S("policy") != "off",
        ["pinSet"] = op.S("bindPin") is not null, ["pinSetAt"] = op.S("bindPinAt"),
    };

    public static void Map(WebApplication app)
    {
        app.Get("/v1/phone/places", x =>
        {
            var mine = Store.AllPlaces().Select(t => new PlaceRef(t.Owner, t.Place))
                .Where(p => !p.Place.Bo("deleted") && Member(x.Me, p.OwnerId, p)).ToList();
            if (mine.Count == 0) throw new ApiError(404, "no_telephony", "no telephony for this account");
            return new JsonObject
            {
                ["places"] = mine.Select(p => (JsonNode?)PlaceRow(x.Me, p)).ToArr(),
                ["owner"] = Store.Owner(x.Me.S("ownerId")) is not null && x.Me.Bo("owner"),
            };
        });
        app.Get("/v1/locations", x => new JsonObject
        {
            ["items"] = Store.AllPlaces().Where(t => t.Owner.S("id") == x.Me.S("ownerId") && !t.Place.Bo("deleted"))
                .Select(t => (JsonNode?)new JsonObject { ["id"] = t.Place.S("locationId"), ["name"] = t.Place.S("name") }).ToArr(),
        });
        app.Get("/v1/phone/staff/me", x => new JsonObject { ["isOwner"] = x.Me.Bo("owner") });

        app.Post(P + "/devices", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var state = p.Pbx.S("state") ?? "none";
            if (state == "none") throw new ApiError(409, "not_deployed", "the place has no PBX");
            if (state != "active") throw new ApiError(409, "pbx_not_ready", "the PBX is being prepared");
            if (!op.Bo("enabled", true)) throw new ApiError(409, "no_extension", "the number is disabled");
            var con = p.Policy("connection");
            if (!con.Bo("selfDevices", true)) throw new ApiError(403, "self_service_disabled", "devices are connected by the administrator");
            var deviceId = x.B("deviceId") ?? throw new ApiError(400, "bad_request", "deviceId");
            var device = Devices(p, op).FirstOrDefault(d => d.S("deviceId") == deviceId);
            if (device is null)
            {
                var mine = Devices(p, op).ToList();
                if (mine.Count >= (con.L("maxDevices") ?? 3))
                    throw new ApiError(409, "device_limit", "all device slots are taken", new JsonObject
                    {
                        ["devices"] = mine.Select(d => (JsonNode?)new JsonObject
                        {
                            ["deviceId"] = d.S("deviceId"), ["connectionId"] = d.S("connectionId"), ["label"] = d.S("label"),
                            ["platform"] = d.S("platform"), ["lastSeenAt"] = d.S("lastSeenAt"),
                        }).ToArr(),
                    });
                device = new JsonObject
                {
                    ["deviceId"] = deviceId, ["connectionId"] = Store.NewId("conn"), ["operatorId"] = op.S("id"), ["sub"] = x.Sub,
                    ["connectedAt"] = Store.Iso(Store.Now), ["registered"] = false,
                };
                p.Place.Arr("devices").Add(device);
                op.Arr("connections").Add(new JsonObject
                {
                    ["id"] = device.S("connectionId"), ["kind"] = "account", ["enabled"] = true, ["label"] = x.B("label"), ["platform"] = x.B("platform"),
                });
                var plan = Plan(op);
                plan["personal"]!["masks"]![device.S("connectionId")!] = new string('1', (int)(plan["personal"].L("slots") ?? 4));
                Pbx.Audit(p, x, "directory", "device connected: " + x.B("label"), [op.S("name")!]);
            }
            device.Take(x.Body, "label", "platform", "os");
            device["lastSeenAt"] = Store.Iso(Store.Now);
            device["sipUser"] = op.S("extension") + "-" + device.S("connectionId")![^4..];
            device["sipPassword"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            device.Remove("revoked");
            return new JsonObject
            {
                ["connectionId"] = device.S("connectionId"), ["extension"] = op.S("extension"), ["displayName"] = op.S("name"),
                ["locationName"] = p.Place.S("name"),
                ["sip"] = new JsonObject
                {
                    ["username"] = device.S("sipUser"), ["password"] = device.S("sipPassword"), ["host"] = p.Pbx.S("sipHost") ?? "sip.garvora.test",
                    ["port"] = 5061, ["transport"] = "tls", ["tlsPinSha256"] = null, ["authUser"] = device.S("sipUser"),
                },
                ["transport"] = Transport(),
            };
        });
        app.Delete(P + "/devices/{deviceId}", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var device = Devices(p, op).FirstOrDefault(d => d.S("deviceId") == x.R("deviceId") || d.S("connectionId") == x.R("deviceId"))
                ?? throw new ApiError(404, "not_found", "no such device");
            RemoveDevice(p, device, null);
            return new JsonObject { ["alreadyGone"] = false, ["revoked"] = true, ["removed"] = true };
        });
        app.Get(P + "/devices/{deviceId}/transport", x =>
        {
            var p = Of(x);
            if (p.Place.Arr("devices").By("deviceId", x.R("deviceId")) is null) throw new ApiError(404, "not_found", "no such device");
            return Transport();
        });
        app.Post(P + "/devices/{deviceId}/status", x =>
        {
            var p = Of(x);
            var device = p.Place.Arr("devices").Objs().FirstOrDefault(d => d.S("deviceId") == x.R("deviceId") && d.S("connectionId") == x.B("connectionId"));
            if (device is null)
                return new JsonObject { ["connected"] = false, ["lossReason"] = p.Place.Obj("losses").S(x.B("connectionId") ?? "") ?? "deleted" };
            if (device.Bo("revoked")) return new JsonObject { ["connected"] = false, ["lossReason"] = "deviceRevoked" };
            device["lastSeenAt"] = Store.Iso(Store.Now);
            if (x.Body["registered"] is JsonValue r && r.TryGetValue<bool>(out var reg) && reg != device.Bo("registered"))
            {
                device["registered"] = reg;
                if (reg) device["registeredAt"] = Store.Iso(Store.Now);
                else device["drops"] = (device.L("drops") ?? 0) + 1;
            }
            var op = p.Ops.By("id", device.S("operatorId"));
            return new JsonObject
            {
                ["connected"] = true, ["ringPlan"] = op is null ? null : RingPlan(op, device.S("connectionId")!),
                ["turnHealth"] = new JsonObject { ["problem"] = null },
            };
        });

        app.Get(P + "/my/extension", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var presence = p.Policy("presence");
            bool Allowed(string k) => presence.Obj(k).S("access") is null or "all" || presence.Obj(k)["operatorIds"].Strs().Contains(op.S("id"));
            var con = p.Policy("connection");
            var reports = p.Place.Arr("deviceReports");
            return new JsonObject
            {
                ["extension"] = op.S("extension"), ["displayName"] = op.S("name"), ["kind"] = op.S("kind") == "external" ? "external" : "user",
                ["externalNumber"] = op.S("externalNumber"), ["enabled"] = op.Bo("enabled", true), ["dnd"] = op.Bo("dnd"),
                ["dndControl"] = new JsonObject { ["on"] = op.Bo("dnd"), ["supported"] = true, ["pending"] = false, ["via"] = "api" },
                ["selfPause"] = new JsonObject { ["paused"] = op.Bo("paused"), ["sinceMs"] = op.L("pausedAtMs") },
                ["presenceAllow"] = new JsonObject { ["dnd"] = Allowed("dnd"), ["pause"] = Allowed("onSite") },
                ["deviceInventory"] = new JsonObject
                {
                    ["limit"] = con.L("maxDevices") ?? 3,
                    ["items"] = Devices(p, op).Select(d =>
                    {
                        var last = reports.Objs().LastOrDefault(r => r.S("deviceId") == d.S("deviceId"));
                        var problems = Reports.Problems(last);
                        return (JsonNode?)new JsonObject
                        {
                            ["connectionId"] = d.S("connectionId"), ["deviceId"] = d.S("deviceId"), ["kind"] = "app", ["platform"] = d.S("platform"),
                            ["name"] = d.S("label"), ["status"] = d.Bo("revoked") ? "disabled" : d.Bo("registered") ? "online" : d["registeredAt"] is null ? "neverSeen" : "offline",
                            ["lastSeenAt"] = d.S("lastSeenAt"), ["connectedAt"] = d.S("connectedAt"), ["countsTowardLimit"] = true,
                            ["details"] = new JsonObject { ["osName"] = d.S("os"), ["osVersion"] = last?["body"].S("os"), ["appVersion"] = last?["body"].S("appVersion") },
                            ["actions"] = new JsonObject
                            {
                                ["disconnect"] = new JsonObject { ["allowed"] = true, ["reason"] = "" },
                                ["edit"] = new JsonObject { ["allowed"] = con.Bo("ownSchedule", true), ["reason"] = con.Bo("ownSchedule", true) ? "" : "admin" },
                            },
                            ["ringPlan"] = RingPlan(op, d.S("connectionId")!),
                            ["health"] = new JsonObject
                            {
                                ["state"] = last is null ? "unknown" : problems.Count > 0 ? "problem" : "ok",
                                ["problems"] = problems.Select(pr => (JsonNode?)new JsonObject { ["code"] = pr.S("code"), ["severity"] = pr.S("severity") }).ToArr(),
                                ["reportAt"] = last?.S("at"), ["lastCheckAt"] = last?["body"]?["check"] is JsonObject ? last.S("at") : null,
                            },
                        };
                    }).ToArr(),
                },
                ["deviceList"] = Devices(p, op).Select(d => (JsonNode?)new JsonObject { ["connectionId"] = d.S("connectionId"), ["registered"] = d.Bo("registered") }).ToArr(),
            };
        });
        app.Get(P + "/my/connections", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var con = p.Policy("connection");
            return new JsonObject
            {
                ["extension"] = op.S("extension"), ["timezone"] = p.Place.S("timezone") ?? "Etc/UTC",
                ["list"] = op.Arr("connections").Objs().Select(c => (JsonNode?)new JsonObject
                {
                    ["id"] = c.S("id"), ["label"] = c.S("label"), ["number"] = c.S("number"),
                    ["sipUsername"] = p.Place.Arr("devices").By("connectionId", c.S("id"))?.S("sipUser"), ["enabled"] = c.Bo("enabled", true),
                    ["schedule"] = c["schedule"].C(), ["openNow"] = c["schedule"] is JsonObject s && s.S("kind") == "weekly" ? OpenNow(s["windows"], p.Zone) : true,
                    ["canEditLabel"] = true, ["canEditSchedule"] = con.Bo("ownSchedule", true), ["paid"] = c.S("kind") == "external",
                }).ToArr(),
                ["applyPending"] = false, ["unreadable"] = false, ["maxWindows"] = 4, ["canEditPlan"] = true,
                ["canConnectDevices"] = con.Bo("selfDevices", true), ["plan"] = Plan(op).C(),
            };
        });
        app.Patch(P + "/my/connections/{id}", x =>
        {
            var p = Of(x);
            var c = MyOp(x, p).Arr("connections").By("id", x.R("id")) ?? throw new ApiError(404, "not_found", "no such connection");
            if (x.Body.ContainsKey("schedule") && !p.Policy("connection").Bo("ownSchedule", true))
                throw new ApiError(403, "forbidden", "the administrator sets the schedule");
            c.Take(x.Body, "label", "schedule");
            return new JsonObject { ["id"] = c.S("id") };
        });
        app.Put(P + "/my/plan", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var plan = Plan(op);
            if (x.Body.L("rev") != plan.L("rev")) throw new ApiError(409, "rev_conflict", "the plan changed meanwhile");
            if (!p.Policy("connection").Bo("selfDevices", true) && !p.Policy("connection").Bo("ownSchedule", true))
                throw new ApiError(403, "self_service_disabled", "the administrator sets the plan");
            plan.Take(x.Body, "slotSec", "directFollows");
            foreach (var side in new[] { "personal", "direct" })
                if (x.Body[side] is JsonObject s)
                {
                    var kept = plan[side] as JsonObject ?? new JsonObject { ["variants"] = new JsonArray(), ["variantNowKnown"] = true };
                    kept.Take(s, "slots", "masks");
                    plan[side] = kept;
                }
                else if (side == "direct" && x.Body.Bo("directFollows")) plan.Remove("direct");
            plan["rev"] = plan.L("rev")!.Value + 1;
            return new JsonObject { ["rev"] = plan.L("rev") };
        });
        app.Get(P + "/my/queues", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var closed = Pbx.Closed(p);
            return new JsonObject
            {
                ["items"] = p.Pbx.Arr("groups").Objs().Where(g => g["members"].Strs().Contains(op.S("extension"))).Select(g => (JsonNode?)new JsonObject
                {
                    ["name"] = g.S("name"), ["extension"] = g.S("ext"), ["mode"] = g.Bo("queue") ? "queue" : "ring",
                    ["member"] = new JsonObject
                    {
                        ["state"] = closed ? "outsideHours" : op.Bo("paused") ? "paused" : Presence(p, op).Presence == "offline" ? "offline" : "active",
                        ["pauseReason"] = op.S("pauseReason"),
                    },
                    ["queue"] = g.Bo("queue") ? Board.QueueStats(p, g) : null,
                }).ToArr(),
            };
        });
        app.Get(P + "/my/translate-lang", x =>
        {
            var p = Of(x);
            return TranslateLang(p, MyOp(x, p), x.Sub, true);
        });
        app.Put(P + "/my/translate-lang", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            p.Place.Obj("myLang")[x.Sub] = x.B("lang");
            return TranslateLang(p, op, x.Sub, false);
        });
        app.Post(P + "/my/availability", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var (kind, on) = (x.B("kind"), x.Body.Bo("on"));
            var presence = p.Policy("presence");
            var rule = kind switch { "dnd" => "dnd", "inOffice" => "onSite", "autoAnswer" => "autoAnswer", _ => throw new ApiError(400, "bad_kind", "kind") };
            if (presence.Obj(rule).S("access") is "none" || presence.Obj(rule).S("access") is "list" && !presence.Obj(rule)["operatorIds"].Strs().Contains(op.S("id")))
                throw new ApiError(403, "forbidden", "the administrator does not allow this switch");
            op[kind] = on;
            if (kind == "inOffice") { op["paused"] = on; op["pausedAtMs"] = on ? Store.Now : null; }
            Board.Changed(p);
            return new JsonObject { ["kind"] = kind, ["on"] = on };
        });
        app.Get(P + "/cloud-line", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            if (!p.Place.Bo("cloudLine") || p.Pbx.S("state") != "active") throw new ApiError(404, "no_cloud_line", "the place gives no cloud line");
            op["cloudLinePassword"] ??= Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            return new JsonObject
            {
                ["username"] = "cl-" + op.S("extension"), ["password"] = op.S("cloudLinePassword"), ["host"] = "cloud-sip.garvora.test",
                ["port"] = 5061, ["transport"] = "tls", ["tlsPinSha256"] = null, ["domain"] = p.Pbx.S("sipHost"),
            };
        });
        app.Get(P + "/conferences", x => new JsonObject { ["items"] = Of(x).Place["conferences"].C() ?? new JsonArray() });
        app.Get(P + "/directory", x =>
        {
            var p = Of(x);
            var items = p.Ops.Objs().Where(o => o.Bo("enabled", true)).Select(o =>
            {
                var (presence, call) = Presence(p, o);
                return (JsonNode?)new JsonObject
                {
                    ["extension"] = o.S("extension"), ["name"] = o.S("name"), ["me"] = o.S("staffSub") == x.Sub, ["presence"] = presence,
                    ["inCall"] = call is not null, ["direction"] = call is null ? null : call.S("from") == o.S("extension") ? "outbound" : "inbound",
                    ["since"] = call is null ? null : Store.Iso(call.L("startedAt") ?? Store.Now), ["kind"] = o.S("dirKind") ?? "person",
                };
            }).Concat(p.Pbx.Arr("groups").Objs().Where(g => g.Bo("enabled", true)).Select(g => (JsonNode?)new JsonObject
            {
                ["extension"] = g.S("ext"), ["name"] = g.S("name"), ["me"] = false, ["kind"] = "group",
            })).Concat((p.Place["conferences"] as JsonArray ?? []).Objs().Select(c => (JsonNode?)new JsonObject
            {
                ["extension"] = c.S("extension"), ["name"] = c.S("title"), ["me"] = false, ["kind"] = "room",
            }));
            return new JsonObject { ["items"] = items.ToArr() };
        });
        app.Get(P + "/my-lines", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var lines = p.Pbx.Arr("lines").Objs().Where(l => l.Bo("enabled", true)).ToList();
            return new JsonObject
            {
                ["lines"] = lines.Select(l => (JsonNode?)new JsonObject
                {
                    ["via"] = l.S("id"), ["label"] = l.S("label"), ["number"] = l.S("number"), ["inboundOnly"] = l.Bo("inboundOnly"),
                }).ToArr(),
                ["defaultVia"] = op.S("defaultVia") ?? lines.FirstOrDefault(l => !l.Bo("inboundOnly"))?.S("id"),
                ["defaultEditable"] = p.Policy("connection").Bo("pickLine"),
                ["conference"] = (p.Place["conferences"] as JsonArray)?.Count > 0, ["park"] = p.Pbx.Bo("park", true),
            };
        });
        app.Get(P + "/ring-signals", x => RingSignals(x, Of(x)));
        app.Put(P + "/ring-signals", x =>
        {
            var p = Of(x);
            var mine = p.Place.Obj("ringSignals").Obj("mine");
            var rev = mine[x.Sub].L("rev") ?? 0;
            if ((x.Body.L("rev") ?? 0) != rev) throw new ApiError(409, "rev_conflict", "the ring signals changed meanwhile");
            mine[x.Sub] = new JsonObject { ["rev"] = rev + 1, ["set"] = x.Body["ringSignals"].C() };
            return RingSignals(x, p);
        });
        app.Get(P + "/ring-signals/assets/{id}", x =>
        {
            var rs = Of(x).Place.Obj("ringSignals");
            var id = x.R("id");
            if (rs["choices"]?.AsArray().By("id", id) is null && rs["assets"]?.AsArray().By("id", id) is null)
                throw new ApiError(404, "not_found", "no such sound");
            return new JsonObject { ["data"] = Convert.ToBase64String(Tone(id)), ["mime"] = "audio/wav" };
        });
        app.Get("/v1/phone/owners/{owner}/transfer-favorites", x => FavoritesAnswer(x, Favorites(x)));
        app.Put("/v1/phone/owners/{owner}/transfer-favorites", x =>
        {
            var f = Favorites(x);
            var items = x.Body["items"] as JsonArray ?? [];
            if (items.Count > 30) throw new ApiError(422, "too_many", "at most 30 favourites", new JsonObject { ["max"] = 30 });
            if (!Store.Owner(x.R("owner")).Bo("transferExternal", true) && items.Objs().Any(i => i.S("kind") == "external"))
                throw new ApiError(422, "external_not_allowed", "outside numbers are not allowed");
            f["items"] = items.C();
            return FavoritesAnswer(x, f);
        });

        app.Get(P + "/my/desk-phones", x => DeskPhones(x, Of(x)));
        app.Delete(P + "/my/desk-phones/{phoneId}", x =>
        {
            var p = Of(x);
            var d = p.Place.Arr("deskPhones").By("phoneId", x.R("phoneId"));
            if (d is null || d.S("sub") != x.Sub) throw new ApiError(404, "not_mine", "the phone is not bound to you");
            foreach (var k in new[] { "sub", "extension", "operatorId", "method", "boundAt" }) d.Remove(k);
            return null;
        });
        app.Put(P + "/my/desk-phones/pins/{operatorId}", x =>
        {
            var p = Of(x);
            var op = p.Ops.By("id", x.R("operatorId"));
            if (op is null || op.S("staffSub") != x.Sub) throw new ApiError(404, "not_mine", "not your number");
            var dial = p.Policy("deskDial");
            if (x.B("pin") is { } pin)
            {
                if (pin.Length < (dial.L("pinMin") ?? 4) || pin.Length > (dial.L("pinMax") ?? 8) || !pin.All(char.IsAsciiDigit))
                    throw new ApiError(422, "pin_invalid", "the PIN has the wrong length or is not digits");
                op["bindPin"] = pin;
                op["bindPinAt"] = Store.Iso(Store.Now);
            }
            else { op.Remove("bindPin"); op.Remove("bindPinAt"); }
            return BindExtension(op, dial);
        });
        app.Post(P + "/my/desk-phones/{phoneId}/claim", x =>
        {
            var p = Of(x);
            var op = MyOp(x, p);
            var d = p.Place.Arr("deskPhones").By("phoneId", x.R("phoneId")) ?? throw new ApiError(404, "not_found", "no such phone");
            if (d.S("sub") is { } other && other != x.Sub) throw new ApiError(409, "claimed", "a colleague claimed the phone");
            d["sub"] = x.Sub; d["extension"] = op.S("extension"); d["operatorId"] = op.S("id"); d["method"] = "claim"; d["boundAt"] = Store.Iso(Store.Now);
            p.Place.Arr("dialBinds").Add(new JsonObject
            {
                ["phoneId"] = d.S("phoneId"), ["label"] = d.S("label"), ["extension"] = op.S("extension"), ["at"] = Store.Iso(Store.Now), ["callId"] = x.B("callId"),
            });
            return new JsonObject { ["label"] = d.S("label") };
        });

        // Test control: the place is lost for an account's devices ("deleted", "staffRemoved" or "deviceRevoked").
        app.Post("/_stub/place-lost", x =>
        {
            var p = Find(x.B("owner"), x.B("location")) ?? throw new ApiError(404, "not_found", "no such place");
            var reason = x.B("reason") ?? "deleted";
            var sub = x.B("sub") ?? Store.AccountByEmail(x.B("email"))?.S("sub");
            var devices = p.Place.Arr("devices").Objs().Where(d => (sub is null || d.S("sub") == sub) && (x.B("device") is not { } only || d.S("deviceId") == only)).ToList();
            switch (reason)
            {
                case "deleted": p.Place["deleted"] = true; break;
                case "deviceRevoked": foreach (var d in devices) d["revoked"] = true; break;
                case "staffRemoved":
                    foreach (var d in devices) RemoveDevice(p, d, "staffRemoved");
                    foreach (var op in p.Ops.Objs().Where(o => sub is null || o.S("staffSub") == sub)) op.Remove("staffSub");
                    break;
                default: throw new ApiError(400, "bad_reason", "deleted, staffRemoved or deviceRevoked");
            }
            return new JsonObject { ["reason"] = reason, ["devices"] = devices.Count };
        }, anon: true);

        // The call host tells that a SIP line registered or unregistered ({user, registered}), as the PBX sees it over SIP:
        // the device that logs in as that user is online or not (since when, its registration history: the last 20), and the board follows.
        app.Post("/_stub/registration", x =>
        {
            var reg = x.Body.Bo("registered");
            foreach (var (owner, place) in Store.AllPlaces())
                foreach (var d in place.Arr("devices").Objs().Where(d => d.S("sipUser") == x.B("user") && d.Bo("registered") != reg))
                {
                    d["registered"] = reg;
                    if (reg) d["registeredAt"] = Store.Iso(Store.Now);
                    var history = d.Arr("history");
                    history.Add(new JsonObject { ["at"] = Store.Iso(Store.Now), ["kind"] = reg ? "registered" : "unregistered" });
                    while (history.Count > 20) history.RemoveAt(0);
                    Board.Changed(new PlaceRef(owner, place));
                }
            return new JsonObject { ["user"] = x.B("user"), ["registered"] = reg };
        }, anon: true);
    }

    /// <summary>Takes a device and its connection off the place; a loss reason is what its status answers afterwards.</summary>
    public static void RemoveDevice(PlaceRef p, JsonObject device, string? lossReason)
    {
        var conn = device.S("connectionId")!;
        p.Place.Arr("devices").Remove(device);
        if (lossReason is not null) p.Place.Obj("losses")[conn] = lossReason;
        if (p.Ops.By("id", device.S("operatorId")) is { } op)
        {
            if (op.Arr("connections").By("id", conn) is { } c) op.Arr("connections").Remove(c);
            (Plan(op)["personal"]?["masks"] as JsonObject)?.Remove(conn);
            (Plan(op)["direct"]?["masks"] as JsonObject)?.Remove(conn);
        }
    }

    private static JsonObject TranslateLang(PlaceRef p, JsonObject op, string sub, bool missingIs404)
    {
        var mine = p.Place.Obj("myLang").S(sub);
        var admin = op.S("translateLang");
        var fallback = p.Place.S("lang") ?? "en";
        if (mine is null && admin is null && p.Place.S("lang") is null && missingIs404) throw new ApiError(404, "not_set", "no translation language set");
        return new JsonObject
        {
            ["lang"] = mine, ["default"] = admin ?? fallback, ["effective"] = mine ?? admin ?? fallback,
            ["by"] = mine is not null ? "self" : admin is not null ? "admin" : null, ["editable"] = true,
        };
    }

    /// <summary>A short WAV tone whose pitch follows the sound's id: the ring sound the PBX would hand out.</summary>
    public static byte[] Tone(string id, double seconds = 1.2)
    {
        const int rate = 8000;
        var freq = 400 + id.Sum(c => c) % 600;
        var samples = (int)(rate * seconds);
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16); w.Write("data"u8); w.Write(samples * 2);
        for (var i = 0; i < samples; i++)
            w.Write((short)(Math.Sin(2 * Math.PI * freq * i / rate) * 8000 * (i % rate < rate * 0.6 ? 1 : 0)));
        w.Flush();
        return ms.ToArray();
    }
}
