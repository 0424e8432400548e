// Stands in for the Garvora cloud's PBX management API and the PBX it manages: staff, devices, trunks, numbers, routes, ring groups, rules, hours, voicemail, blocklist, diagnostics, audit.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// <c>GET /v1/pbx/{read}?owner=&amp;location=</c> and <c>POST /v1/pbx/ops/{op}</c> over the place's <c>pbx</c>
/// tree. Every write names the revision it was made on (409 when stale), raises it, and is written to the audit log.
/// </summary>
static class Pbx
{
    private static readonly string[] TrunkForm =
        ["name", "host", "port", "transport", "username", "register", "authUsername", "outboundProxy", "fromDomain", "fromUser", "srtp", "maxCalls"];

    /// <summary>The managed place: the business owner or a PBX administrator of it.</summary>
    private static PlaceRef Scope(X x)
    {
        var p = Places.Scope(x);
        if (!Places.IsOwner(x.Me, p.OwnerId) && Places.OpOf(p, x.Sub)?.Bo("admin") != true)
            throw new ApiError(403, "forbidden", "only the owner or an administrator manages the PBX", new JsonObject { ["key"] = "pmErrAccessRevoked" });
        return p;
    }

    private static ApiError Invalid(string field, string key = "pmErrInvalidField") =>
        new(422, "invalid", field + " is not valid", new JsonObject { ["key"] = key, ["field"] = field });

    private static ApiError Gone(string what) => new(404, "not_found", "no such " + what, new JsonObject { ["key"] = "pmErrGone" });

    /// <summary>Whether inbound calls are taken as closed now: the day/night switch, else the opening hours.</summary>
    public static bool Closed(PlaceRef p) =>
        p.Pbx["closed"] is JsonValue v && v.TryGetValue<bool>(out var c) ? c
        : !p.Pbx.Bo("alwaysOpen") && p.Pbx.Arr("hours").Count > 0 && !Places.OpenNow(p.Pbx["hours"], p.Zone);

    /// <summary>What decides whether inbound calls are taken as closed (the program's words): "manual", the day/night switch, once it
    /// was used; else "schedule" while the opening hours close the place; null while they keep it open.</summary>
    private static string? ClosedReason(PlaceRef p) => p.Pbx["closed"] is JsonValue ? "manual" : Closed(p) ? "schedule" : null;

    public static void Audit(PlaceRef p, X x, string group, string note, IEnumerable<string> objects, JsonArray? changes = null)
    {
        p.Pbx.Arr("audit").Add(new JsonObject
        {
            ["id"] = Store.NewId("au"), ["at"] = Store.Iso(Store.Now), ["group"] = group, ["actorName"] = x.Me.S("name"), ["actorKind"] = "person",
            ["via"] = "phone", ["objects"] = objects.ToArr(), ["changes"] = changes ?? new JsonArray(), ["more"] = 0, ["note"] = note,
        });
    }

    private static void Bump(PlaceRef p)
    {
        p.Pbx["rev"] = (p.Pbx.L("rev") ?? 0) + 1;
        Board.Changed(p);
    }

    /// <summary>A trunk registers three seconds after it was (re)configured: it fails without a password or on an unreachable host.</summary>
    private static string TrunkState(JsonObject t)
    {
        if (t.S("state") == "registering" && Store.Now - (t.L("stateAt") ?? 0) > 3000)
        {
            var ok = t.Bo("passwordSet") && !(t.S("host") ?? "").EndsWith(".invalid", StringComparison.Ordinal) && !string.IsNullOrEmpty(t.S("host"));
            t["state"] = ok ? "registered" : "failed";
            t.Arr("history").Add(new JsonObject
            {
                ["at"] = Store.Iso(Store.Now), ["kind"] = ok ? "registered" : "rejected", ["detail"] = ok ? "200 OK" : "401 Unauthorized",
            });
        }
        return t.S("state") ?? (t.Bo("register", true) ? "registered" : "static");
    }

    private static JsonObject TrunkView(JsonObject t)
    {
        var v = new JsonObject();
        foreach (var (k, val) in t) if (k is not ("password" or "history" or "diag" or "discovered" or "state" or "stateAt")) v[k] = val.C();
        var state = TrunkState(t);
        var enabled = t.Bo("enabled", true);
        v["status"] = new JsonObject
        {
            ["level"] = !enabled ? "gray" : state is "registered" or "static" ? "green" : state == "registering" ? "amber" : "red",
            ["off"] = !enabled, ["stopped"] = false, ["code"] = state == "failed" ? "auth_failed" : null,
        };
        return v;
    }

    private static JsonObject OpView(PlaceRef p, JsonObject o)
    {
        var v = new JsonObject();
        v.Take(o, "id", "extension", "name", "kind", "enabled", "staffSub", "externalNumber", "callTranslate", "translateLang", "person");
        v["migrated"] = true;
        v["connections"] = o["connections"].C() ?? new JsonArray();
        v["lastSeenAt"] = Places.Devices(p, o).Select(d => d.S("lastSeenAt")).Where(s => s is not null).Max();
        return v;
    }

    private static IEnumerable<string> Uses(JsonObject rule) =>
        rule["simple"]?["who"].S("ext") is { Length: > 0 } ext ? [ext] : [];

    private static JsonObject Canon(PlaceRef p)
    {
        var pbx = p.Pbx;
        return new JsonObject
        {
            ["rev"] = pbx.L("rev") ?? 0, ["phoneCode"] = pbx.Bo("phoneCode"), ["timezone"] = p.Place.S("timezone"),
            ["routingNow"] = new JsonObject
            {
                ["closed"] = Closed(p), ["reason"] = ClosedReason(p), ["timezone"] = p.Place.S("timezone"),
            },
            ["trunks"] = pbx.Arr("trunks").Objs().Select(t => (JsonNode?)TrunkView(t)).ToArr(),
            ["lines"] = pbx["lines"].C() ?? new JsonArray(),
            ["operators"] = p.Ops.Objs().Select(o => (JsonNode?)OpView(p, o)).ToArr(),
            ["registrations"] = p.Place.Arr("devices").Objs().Select(d => (JsonNode?)new JsonObject
            {
                ["connectionId"] = d.S("connectionId"), ["registered"] = d.Bo("registered") && !d.Bo("revoked"),
            }).ToArr(),
            ["groups"] = pbx["groups"].C() ?? new JsonArray(),
            ["rules"] = pbx.Arr("rules").Objs().Select(r =>
            {
                var v = r.DeepClone().AsObject();
                v["uses"] = Uses(r).ToArr();
                return (JsonNode?)v;
            }).ToArr(),
            ["hours"] = pbx["hours"].C() ?? new JsonArray(),
            ["outbound"] = pbx["outbound"].C(),
            ["blocklist"] = pbx["blocklist"].C() ?? new JsonObject { ["anonymous"] = false, ["entries"] = new JsonArray() },
        };
    }

    /// <summary>Where a line's calls go now: a name or a number, "all" or "voicemail"; null where they reach nobody.</summary>
    private static string? Goes(PlaceRef p, JsonObject line)
    {
        var rule = p.Pbx.Arr("rules").Objs().FirstOrDefault(r => r.S("lineId") == line.S("id") && r.Bo("enabled", true));
        if (rule is null) return null;
        if (Closed(p) && rule["simple"]?["afterHours"] is { } after && after.S("kind") is { } kind and not "same")
            return kind switch { "forward" => after.S("number"), "hangup" => null, _ => kind };
        var who = rule["simple"]?["who"];
        return who.S("kind") switch
        {
            "staff" => Places.OpByExt(p, who.S("ext"))?.S("name") ?? who.S("ext")!,
            "group" => p.Pbx.Arr("groups").By("ext", who.S("ext"))?.S("name") ?? who.S("ext")!,
            var k => k ?? "all",
        };
    }

    private static JsonObject Overview(X x, PlaceRef p)
    {
        var trunks = p.Pbx.Arr("trunks").Objs().ToList();
        var down = trunks.Where(t => t.Bo("enabled", true) && TrunkState(t) is "failed").ToList();
        var devices = p.Place.Arr("devices").Objs().ToList();
        var lines = p.Pbx.Arr("lines").Objs().ToList();
        var unrouted = lines.Where(l => !p.Pbx.Arr("rules").Objs().Any(r => r.S("lineId") == l.S("id") && r.Bo("enabled", true))).ToList();
        var problems = down.Select(t => (JsonNode?)new JsonObject
        {
            ["key"] = "pmPrTrunkDown", ["args"] = new JsonObject { ["name"] = t.S("name") }, ["error"] = true, ["target"] = "Trunk", ["objectId"] = t.S("id"),
        }).Concat(unrouted.Select(l => (JsonNode?)new JsonObject
        {
            ["key"] = "pmPrLineUnrouted", ["args"] = new JsonObject { ["number"] = l.S("number") }, ["error"] = false, ["target"] = "InboundRoutes", ["objectId"] = l.S("id"),
        })).Concat(devices.Where(d => d.Bo("revoked")).Select(d => (JsonNode?)new JsonObject
        {
            ["key"] = "pmPrDeviceRevoked", ["args"] = new JsonObject { ["label"] = d.S("label") }, ["error"] = false, ["target"] = "Phone",
            ["objectId"] = d.S("connectionId"), ["operatorId"] = d.S("operatorId"),
        }));
        var goes = new JsonObject();
        foreach (var l in lines) if (Goes(p, l) is { } to) goes[l.S("id")!] = to;
        var server = p.Pbx.Obj("server");
        var rights = new JsonObject();
        if (!Places.IsOwner(x.Me, p.OwnerId)) rights["rules.translateRu"] = "pmWhyOwnerOnly";
        return new JsonObject
        {
            ["updatedAt"] = Store.Iso(Store.Now), ["timezone"] = p.Place.S("timezone"),
            ["state"] = p.Pbx.S("state") == "active" ? "active" : "preparing",
            ["pbx"] = new JsonObject { ["online"] = server.Bo("online", true), ["seenAt"] = Store.Iso(Store.Now) },
            // A trunk turned off carries no calls: it counts as down, not as working.
            ["trunks"] = new JsonObject { ["total"] = trunks.Count, ["down"] = down.Count + trunks.Count(t => !t.Bo("enabled", true)) },
            ["phones"] = new JsonObject
            {
                ["staff"] = p.Ops.Count, ["total"] = devices.Count, ["online"] = devices.Count(d => d.Bo("registered") && !d.Bo("revoked")),
                ["problem"] = devices.Count(d => d.Bo("revoked") || Reports.Problems(p.Place.Arr("deviceReports").Objs().LastOrDefault(r => r.S("deviceId") == d.S("deviceId"))).Count > 0),
            },
            ["inbound"] = new JsonObject { ["lines"] = lines.Count, ["unrouted"] = unrouted.Count, ["closed"] = Closed(p) },
            ["counts"] = new JsonObject
            {
                ["staff"] = p.Ops.Count, ["trunks"] = trunks.Count, ["routes"] = p.Pbx.Arr("rules").Count, ["rules"] = 7, ["groups"] = p.Pbx.Arr("groups").Count,
            },
            ["problems"] = problems.ToArr(), ["failed"] = new JsonArray(), ["rights"] = rights, ["goes"] = goes,
        };
    }

    private static JsonObject Setup(PlaceRef p)
    {
        var setup = p.Pbx.Obj("setup");
        var checks = new JsonObject
        {
            ["number"] = p.Pbx.Arr("lines").Count > 0 ? "confirmed" : "pending",
            ["ownerExtension"] = p.Ops.Objs().Any(o => Store.Account(o.S("staffSub")).Bo("owner")) ? "confirmed" : "pending",
            ["inbound"] = p.Pbx.Arr("rules").Objs().Any(r => r.Bo("enabled", true)) ? "confirmed" : "pending",
            ["hours"] = p.Pbx.Arr("hours").Count > 0 || p.Pbx.Bo("alwaysOpen") ? "confirmed" : "pending",
            ["testCall"] = p.Place.Arr("calls").Objs().Any(r => r.S("direction") == "inbound" && r.L("startedAtMs") > setup.L("startedAtMs")) ? "confirmed" : "pending",
        };
        return setup.S("step") is null ? new JsonObject() : new JsonObject
        {
            ["step"] = setup.S("step"), ["checks"] = checks, ["draftRefs"] = setup["draftRefs"].C() ?? new JsonObject(), ["operatorId"] = setup.S("operatorId"),
        };
    }

    private static JsonObject Steps(X x, PlaceRef p)
    {
        var vm = p.Pbx.Obj("voicemail");
        var group = p.Pbx.Arr("groups").Objs().FirstOrDefault();
        return new JsonObject
        {
            ["configRevision"] = p.Pbx.L("rev") ?? 0, ["timezone"] = p.Place.S("timezone"),
            ["ownerExtension"] = Places.OpOf(p, x.Sub)?.S("extension"),
            ["hours"] = new JsonObject
            {
                ["problem"] = p.Place.S("timezone") is null ? "pmErrStepTimezone" : null, ["maxWindows"] = 4, ["canKeep"] = p.Pbx.Arr("hours").Count > 0,
                ["alwaysOpen"] = p.Pbx.Bo("alwaysOpen"), ["windows"] = p.Pbx["hours"].C() ?? new JsonArray(),
                ["offHours"] = p.Pbx.S("offHours") ?? "on", ["next"] = new JsonObject { ["key"] = Closed(p) ? "opens" : "closes", ["at"] = null },
            },
            ["voicemail"] = new JsonObject
            {
                ["groupName"] = group?.S("name"), ["groupOverflow"] = group is not null, ["maxSecChoices"] = new JsonArray(30, 60, 120, 300),
                ["greeting"] = vm.S("greeting") ?? "default", ["overflow"] = vm.Bo("overflow", true), ["maxSec"] = vm.L("maxSec") ?? 60,
            },
            ["testNumbers"] = p.Pbx.Arr("lines").Objs().Select(l => (JsonNode?)new JsonObject { ["number"] = l.S("number"), ["lineId"] = l.S("id") }).ToArr(),
        };
    }

    private static JsonObject RulesData(X x, PlaceRef p)
    {
        var pol = p.Pbx.Obj("policies");
        var ops = p.Ops.Objs().Select(o => (JsonNode?)new JsonObject
        {
            ["id"] = o.S("id"), ["extension"] = o.S("extension"), ["name"] = o.S("name"), ["enabled"] = o.Bo("enabled", true),
        }).ToArr();
        var presence = pol.Obj("presence").DeepClone().AsObject();
        presence["operators"] = ops.C();
        var translate = new JsonObject
        {
            ["policy"] = pol["translate"].C() ?? new JsonObject(), ["pricePerMinuteUsd"] = pol.D("translatePricePerMinuteUsd") ?? 0.05,
            ["monthChargedUsd"] = pol.D("translateMonthChargedUsd") ?? 0, ["ruCloud"] = p.Place.S("country") == "RU",
            ["unavailableKey"] = null, ["intercom"] = pol["intercom"].C() ?? new JsonObject(),
        };
        var rb = pol.Obj("recordButton").DeepClone().AsObject();
        rb["country"] ??= p.Place.S("country");
        return new JsonObject
        {
            ["translate"] = translate, ["people"] = People(p), ["recording"] = pol["recording"].C() ?? new JsonObject(), ["recordButton"] = rb,
            ["presence"] = presence, ["aaWatch"] = pol["aaWatch"].C() ?? new JsonObject(), ["connection"] = pol["connection"].C() ?? new JsonObject(),
            ["security"] = pol["security"].C() ?? new JsonObject { ["unblocked"] = new JsonArray() }, ["operators"] = ops, ["failed"] = new JsonArray(),
        };
    }

    private static JsonArray People(PlaceRef p) => Store.Accounts.Objs().Where(a => a.S("ownerId") == p.OwnerId).Select(a => (JsonNode?)new JsonObject
    {
        ["sub"] = a.S("sub"), ["name"] = a.S("name"), ["callTranslate"] = a.S("callTranslate"), ["owner"] = a.Bo("owner"),
    }).ToArr();

    private static JsonObject Desk(PlaceRef p, string login, string password) => new()
    {
        ["login"] = login, ["server"] = p.Pbx.S("sipHost") ?? "sip.garvora.test", ["password"] = password,
    };

    private static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    private static string NextExt(PlaceRef p, int from)
    {
        var used = p.Ops.Objs().Select(o => o.S("extension")).Concat(p.Pbx.Arr("groups").Objs().Select(g => g.S("ext"))).ToHashSet();
        var n = from;
        while (used.Contains(n.ToString())) n++;
        return n.ToString();
    }

    private static JsonObject Op(PlaceRef p, X x) => p.Ops.By("id", x.B("id")) ?? throw Gone("staff member");
    private static JsonObject Trunk(PlaceRef p, string? id) => p.Pbx.Arr("trunks").By("id", id) ?? throw Gone("trunk");
    private static JsonObject Device(PlaceRef p, string? conn) => p.Place.Arr("devices").By("connectionId", conn) ?? throw Gone("device");

    private static JsonObject TrunkDiag(PlaceRef p, JsonObject t)
    {
        var state = TrunkState(t);
        var findings = new JsonArray();
        if (!t.Bo("passwordSet")) findings.Add(new JsonObject { ["code"] = "no_password", ["key"] = "pmTdNoPassword", ["args"] = new JsonObject() });
        if (state == "failed") findings.Add(new JsonObject { ["code"] = "auth_failed", ["key"] = "pmTdAuthFailed", ["args"] = new JsonObject { ["host"] = t.S("host") } });
        if (!p.Pbx.Arr("lines").Objs().Any(l => l.S("trunkId") == t.S("id")))
            findings.Add(new JsonObject { ["code"] = "no_numbers", ["key"] = "pmTdNoNumbers", ["args"] = new JsonObject() });
        return new JsonObject
        {
            ["finishedAt"] = Store.Iso(Store.Now), ["findings"] = findings,
            ["facts"] = new JsonObject { ["host"] = t.S("host"), ["transport"] = t.S("transport") ?? "udp", ["state"] = state },
        };
    }

    private static JsonObject Selftest(PlaceRef p)
    {
        var server = p.Pbx.Obj("server").Bo("online", true);
        // A trunk turned off is found as one that is not up (fixed on its card), not as no trunk at all.
        var trunks = p.Pbx.Arr("trunks").Objs().ToList();
        var up = trunks.Count(t => t.Bo("enabled", true) && TrunkState(t) is "registered" or "static");
        var routed = p.Pbx.Arr("lines").Objs().All(l => p.Pbx.Arr("rules").Objs().Any(r => r.S("lineId") == l.S("id") && r.Bo("enabled", true)));
        var phones = p.Place.Arr("devices").Objs().Any(d => d.Bo("registered")) || p.Ops.Objs().Any(o => o.S("kind") == "external");
        JsonNode Step(string id, string link, string status, string key, string? fix, JsonObject? args = null) => new JsonObject
        {
            ["id"] = id, ["link"] = link, ["status"] = status, ["key"] = key, ["args"] = args ?? new JsonObject(), ["fix"] = fix,
        };
        return new JsonObject
        {
            ["at"] = Store.Iso(Store.Now),
            ["steps"] = new JsonArray(
                Step("pbx", "pmChainPbx", server ? "ok" : "fail", server ? "pmChainOk" : "pmChainPbxDown", server ? null : "server"),
                Step("trunks", "pmChainTrunk", trunks.Count == 0 ? "fail" : up == trunks.Count ? "ok" : up > 0 ? "warn" : "fail",
                    trunks.Count == 0 ? "pmChainNoTrunk" : up == trunks.Count ? "pmChainOk" : "pmChainTrunkDown",
                    trunks.Count == 0 ? "addTrunk" : up == trunks.Count ? null : "trunks", new JsonObject { ["up"] = up, ["total"] = trunks.Count }),
                Step("routes", "pmChainRoute", routed ? "ok" : "warn", routed ? "pmChainOk" : "pmChainUnrouted", routed ? null : "routes"),
                Step("hours", "pmChainRoute", p.Pbx.Arr("hours").Count > 0 || p.Pbx.Bo("alwaysOpen") ? "ok" : "warn",
                    p.Pbx.Arr("hours").Count > 0 || p.Pbx.Bo("alwaysOpen") ? "pmChainOk" : "pmChainNoHours", p.Pbx.Arr("hours").Count > 0 ? null : "hours"),
                Step("phones", "pmChainStaff", phones ? "ok" : "warn", phones ? "pmChainOk" : "pmChainNoPhones", phones ? null : "staff")),
        };
    }

    public static void Map(WebApplication app)
    {
        app.Get("/v1/pbx/status", x => Canon(Scope(x)));
        app.Get("/v1/pbx/overview", x => Overview(x, Scope(x)));
        app.Get("/v1/pbx/setup", x => Setup(Scope(x)));
        app.Get("/v1/pbx/setup/steps", x => Steps(x, Scope(x)));
        app.Get("/v1/pbx/staff/health", x =>
        {
            var p = Scope(x);
            return new JsonObject
            {
                ["items"] = p.Place.Arr("devices").Objs().Select(d => (JsonNode?)new JsonObject
                {
                    ["connectionId"] = d.S("connectionId"), ["operatorId"] = d.S("operatorId"), ["platform"] = d.S("platform"),
                    ["health"] = d.Bo("revoked") || !d.Bo("registered") ? "broken"
                        : Reports.Problems(p.Place.Arr("deviceReports").Objs().LastOrDefault(r => r.S("deviceId") == d.S("deviceId"))).Count > 0 ? "degraded" : "ok",
                }).ToArr(),
            };
        });
        app.Get("/v1/pbx/staff/people", x => new JsonObject { ["items"] = People(Scope(x)) });
        app.Get("/v1/pbx/staff/suggest", x => new JsonObject { ["extension"] = NextExt(Scope(x), 100) });
        app.Get("/v1/pbx/staff/delete-effects", x =>
        {
            var p = Scope(x);
            var op = p.Ops.By("id", x.Q("id")) ?? throw Gone("staff member");
            var ext = op.S("extension");
            return new JsonObject
            {
                ["devices"] = Places.Devices(p, op).Count(),
                ["groups"] = p.Pbx.Arr("groups").Objs().Where(g => g["members"].Strs().Contains(ext)).Select(g => g.S("name")!).ToArr(),
                ["rules"] = p.Pbx.Arr("rules").Objs().Where(r => Uses(r).Contains(ext)).Select(r => r.S("name") ?? r.S("id")!).ToArr(),
                ["voicemail"] = op.Bo("voicemail", true),
            };
        });
        app.Get("/v1/pbx/staff/device", x =>
        {
            var p = Scope(x);
            var d = Device(p, x.Q("id"));
            var reports = p.Place.Arr("deviceReports").Objs().Where(r => r.S("deviceId") == d.S("deviceId")).ToList();
            var last = reports.LastOrDefault();
            var push = Store.Recorded("push").Objs().LastOrDefault(i => i["connections"]?.AsArray().Objs().Any(c => c.S("connectionId") == d.S("connectionId")) == true);
            return new JsonObject
            {
                ["device"] = new JsonObject
                {
                    ["connectionId"] = d.S("connectionId"), ["app"] = true, ["legacy"] = false, ["label"] = d.S("label"), ["platform"] = d.S("platform"),
                    ["enabled"] = !d.Bo("revoked"),
                },
                ["report"] = last is null ? null : new JsonObject
                {
                    ["at"] = last.S("at"), ["osModel"] = d.S("label"), ["osVersion"] = last["body"].S("os"), ["appVersion"] = last["body"].S("appVersion"),
                    ["registered"] = d.Bo("registered"), ["permissions"] = new JsonObject { ["pmPermMic"] = push?["body"]?["health"].Bo("mic", true) ?? true },
                    ["network"] = null, ["wakeDelaySec"] = null, ["wakeHints"] = new JsonArray(), ["wakeFix"] = null,
                    ["runs"] = reports.Where(r => r["body"]?["check"] is JsonObject).Select(r => (JsonNode?)new JsonObject
                    {
                        ["at"] = r.S("at"), ["ok"] = Reports.Problems(r).Count == 0, ["kind"] = r["body"]!["check"].S("mode") ?? "check",
                        ["detail"] = Reports.Problems(r).Count == 0 ? null : string.Join(", ", Reports.Problems(r).Select(pr => pr.S("code"))),
                    }).ToArr(),
                },
                ["stability"] = new JsonObject
                {
                    ["registered"] = d.Bo("registered"), ["registeredAt"] = d.S("registeredAt"), ["days"] = 7, ["drops"] = d.L("drops") ?? 0,
                },
                ["history"] = d["history"].C() ?? new JsonArray(),
                ["push"] = new JsonObject
                {
                    ["kind"] = push?["body"].S("provider") ?? "none", ["registered"] = push is not null, ["lastAt"] = push?.S("at"),
                },
            };
        });
        app.Get("/v1/pbx/trunk/catalog", x =>
        {
            var p = Scope(x);
            var catalog = p.Pbx.Obj("catalog");
            var country = x.Q("country") ?? p.Place.S("country") ?? "DE";
            return new JsonObject
            {
                ["countries"] = catalog.Select(kv => kv.Key).ToArr(), ["country"] = country,
                ["providers"] = catalog[country].C() ?? new JsonArray(), ["pbxAddress"] = p.Pbx.S("publicAddress"),
            };
        });
        app.Get("/v1/pbx/trunk/check", x =>
        {
            var t = Trunk(Scope(x), x.Q("id"));
            var state = TrunkState(t);
            var answer = state is "registered" or "static" ? "ok" : state == "failed" ? "fail" : "waiting";
            return new JsonObject
            {
                ["answers"] = answer, ["registered"] = answer, ["applying"] = state == "registering",
                ["appliedAfterSec"] = state == "registering" ? null : 3, ["failKey"] = state == "failed" ? "pmTcAuthFailed" : null,
                ["failCode"] = state == "failed" ? "401" : null, ["fixKey"] = state == "failed" ? "pmTcCheckPassword" : null,
            };
        });
        app.Get("/v1/pbx/trunk/delete-effects", x =>
        {
            var p = Scope(x);
            var t = Trunk(p, x.Q("id"));
            return new JsonObject
            {
                ["numbers"] = p.Pbx.Arr("lines").Objs().Where(l => l.S("trunkId") == t.S("id")).Select(l => l.S("number")!).ToArr(),
                ["onlyProvider"] = p.Pbx.Arr("trunks").Count == 1,
            };
        });
        app.Get("/v1/pbx/trunk/lines", x =>
        {
            var p = Scope(x);
            var t = Trunk(p, x.Q("id"));
            return new JsonObject
            {
                ["lines"] = p.Pbx.Arr("lines").Objs().Where(l => l.S("trunkId") == t.S("id")).Select(l => l.C()).ToArr(),
                ["discovered"] = t["discovered"].C() ?? new JsonArray(),
            };
        });
        app.Get("/v1/pbx/trunk/diag", x => Trunk(Scope(x), x.Q("id"))["diag"].C() ?? new JsonObject());
        app.Get("/v1/pbx/trunk/history", x => new JsonObject { ["items"] = Trunk(Scope(x), x.Q("id"))["history"].C() ?? new JsonArray() });
        app.Get("/v1/pbx/route/check", x =>
        {
            var p = Scope(x);
            var line = p.Pbx.Arr("lines").By("id", x.Q("line")) ?? throw Gone("number");
            var rules = p.Pbx.Arr("rules").Objs().Where(r => r.S("lineId") == line.S("id") || r.S("lineId") is null && r.S("trunkId") == line.S("trunkId")).ToList();
            var matched = rules.FirstOrDefault(r => r.Bo("enabled", true));
            var closed = Closed(p);
            var simple = matched?["simple"];
            var after = simple?["afterHours"];
            var who = closed && after.S("kind") is { } k && k != "same"
                ? new JsonObject { ["kind"] = k, ["number"] = after.S("number") }
                : new JsonObject { ["kind"] = simple?["who"].S("kind") ?? "voicemail", ["ext"] = simple?["who"].S("ext") };
            IEnumerable<JsonObject> targets = who.S("kind") switch
            {
                "staff" => new[] { Places.OpByExt(p, who.S("ext")) }.OfType<JsonObject>(),
                "group" => p.Pbx.Arr("groups").By("ext", who.S("ext"))?["members"].Strs().Select(e => Places.OpByExt(p, e)).OfType<JsonObject>() ?? [],
                "all" => p.Ops.Objs(),
                _ => [],
            };
            return new JsonObject
            {
                ["closed"] = closed ? ClosedReason(p) : null,
                ["skipped"] = rules.Where(r => !r.Bo("enabled", true)).Select(r => (JsonNode?)new JsonObject { ["ruleId"] = r.S("id"), ["reason"] = "pmSrOff" }).ToArr(),
                ["matched"] = matched?.S("id"), ["result"] = who,
                ["nobody"] = who.S("kind") is "staff" or "group" or "all" && targets.All(o => Places.Presence(p, o).Presence is "offline" or "dnd"),
                ["dependsOnCaller"] = false,
            };
        });
        app.Get("/v1/pbx/rules", x => RulesData(x, Scope(x)));
        app.Get("/v1/pbx/server/status", x =>
        {
            var s = Scope(x).Pbx.Obj("server");
            return new JsonObject
            {
                ["tier"] = s.S("tier") ?? "small", ["lastSeenAt"] = Store.Iso(Store.Now), ["version"] = s.S("version"), ["lastError"] = s["errors"]?.AsArray().Objs().LastOrDefault()?.S("msg"),
                ["health"] = s.Bo("online", true) ? "online" : "frozen", ["healthStale"] = false,
            };
        });
        app.Get("/v1/pbx/server/stats", x =>
        {
            var s = Scope(x).Pbx.Obj("server");
            return new JsonObject
            {
                ["loadPct"] = s.L("loadPct") ?? 12, ["memFreePct"] = s.L("memFreePct") ?? 60, ["diskFreePct"] = s.L("diskFreePct") ?? 70,
                ["hangsDay"] = s.L("hangsDay") ?? 0, ["lastHangAt"] = s.S("lastHangAt"),
            };
        });
        app.Get("/v1/pbx/server/errors", x =>
        {
            var since = DateTimeOffset.TryParse(x.Q("since"), out var t) ? t : DateTimeOffset.MinValue;
            return new JsonObject
            {
                ["items"] = Scope(x).Pbx.Obj("server").Arr("errors").Objs().Where(e => DateTimeOffset.TryParse(e.S("ts"), out var at) && at >= since).Select(e => e.C()).ToArr(),
            };
        });
        app.Get("/v1/pbx/audit", x =>
        {
            var all = Scope(x).Pbx.Arr("audit").Objs().Reverse().ToList();
            var from = int.TryParse(x.Q("cursor"), out var c) ? c : 0;
            return new JsonObject
            {
                ["items"] = all.Skip(from).Take(20).Select(a => a.C()).ToArr(), ["next"] = from + 20 < all.Count ? (from + 20).ToString() : null,
            };
        });

        app.Post("/v1/pbx/ops/{op}", x =>
        {
            var p = Scope(x);
            if (x.Body.L("rev") is { } rev && rev != (p.Pbx.L("rev") ?? 0))
                throw new ApiError(409, "rev_conflict", "the configuration changed meanwhile", new JsonObject { ["key"] = "pmErrConflict" });
            var op = x.R("op");
            var (answer, group, note, objects) = Apply(x, p, op);
            // Checks, probes and a refused delete leave the configuration (and its revision) as it was.
            var kept = op is "trunk.probe" or "trunk.diag" or "diag.selftest" or "device.diag" or "trunk.testCall" or "trunk.register" or "setup.advance"
                || answer.S("status") is "blocked" or "queue";
            if (!kept) Bump(p);
            Audit(p, x, group, note, objects);
            return answer ?? new JsonObject();
        });

        // Test control: makes a staff member (by e-mail) an administrator of the place's PBX ("admin": true), or takes it back.
        app.Post("/_stub/pbx-admin", x =>
        {
            var p = Places.Find(x.B("owner"), x.B("location")) ?? throw new ApiError(404, "not_found", "no such place");
            var sub = Store.AccountByEmail(x.B("email"))?.S("sub");
            var op = Places.OpOf(p, sub) ?? throw new ApiError(404, "not_found", "no staff member with that e-mail");
            op["admin"] = x.Body.Bo("admin");
            return new JsonObject { ["admin"] = op.Bo("admin") };
        }, anon: true);
    }

    private static (JsonObject? Answer, string Group, string Note, string[] Objects) Apply(X x, PlaceRef p, string op)
    {
        var b = x.Body;
        switch (op)
        {
            case "daynight.set":
                p.Pbx["closed"] = b.Bo("closed");
                return (null, "system", b.Bo("closed") ? "closed for the day" : "opened now", []);
            case "staff.create":
            {
                var name = b.S("name")?.Trim();
                if (string.IsNullOrEmpty(name)) throw Invalid("name");
                var ext = b.S("extension") ?? NextExt(p, 100);
                if (!ext.All(char.IsAsciiDigit) || ext.Length is < 2 or > 6) throw Invalid("extension");
                if (Places.OpByExt(p, ext) is not null || p.Pbx.Arr("groups").By("ext", ext) is not null)
                    throw new ApiError(409, "extension_taken", "the extension is taken", new JsonObject { ["key"] = "pmErrConflict", ["field"] = "extension" });
                var external = b.S("kind") == "external";
                if (external && (b.S("externalNumber") ?? "").Count(char.IsAsciiDigit) < 5) throw Invalid("externalNumber");
                var o = new JsonObject
                {
                    ["id"] = Store.NewId("op"), ["extension"] = ext, ["name"] = name, ["kind"] = external ? "external" : "app", ["enabled"] = true,
                    ["staffSub"] = b.S("staffSub"), ["externalNumber"] = external ? b.S("externalNumber") : null, ["trunkId"] = b.S("trunkId"),
                    ["connections"] = external
                        ? new JsonArray(new JsonObject { ["id"] = Store.NewId("conn"), ["kind"] = "external", ["enabled"] = true, ["number"] = b.S("externalNumber") })
                        : new JsonArray(),
                };
                if (!external) o["deskPassword"] = Secret();
                p.Ops.Add(o);
                return (new JsonObject { ["operator"] = OpView(p, o), ["desk"] = external ? null : Desk(p, ext, o.S("deskPassword")!) }, "directory", "staff added", [name]);
            }
            case "staff.update":
            {
                var o = Op(p, x);
                if (b.S("extension") is { } ext && ext != o.S("extension"))
                {
                    if (!ext.All(char.IsAsciiDigit) || ext.Length is < 2 or > 6) throw Invalid("extension");
                    if (Places.OpByExt(p, ext) is not null) throw new ApiError(409, "extension_taken", "the extension is taken", new JsonObject { ["key"] = "pmErrConflict", ["field"] = "extension" });
                    foreach (var g in p.Pbx.Arr("groups").Objs())
                        g["members"] = g["members"].Strs().Select(m => m == o.S("extension") ? ext : m).ToArr();
                }
                if (b.S("name") is { } n && n.Trim().Length == 0) throw Invalid("name");
                o.Take(b, "name", "extension", "staffSub");
                return (null, "directory", "staff changed", [o.S("name")!]);
            }
            case "staff.ring":
            {
                var o = Op(p, x);
                var c = o.Arr("connections").By("id", b.S("connectionId")) ?? throw Gone("connection");
                c["enabled"] = b.Bo("enabled");
                return (null, "directory", "ringing changed", [o.S("name")!]);
            }
            case "staff.resetPassword":
            {
                var o = Op(p, x);
                o["deskPassword"] = Secret();
                o["enabled"] = true;
                return (new JsonObject { ["desk"] = Desk(p, o.S("extension")!, o.S("deskPassword")!) }, "security", "password reset", [o.S("name")!]);
            }
            case "staff.disable":
            {
                var o = Op(p, x);
                o["enabled"] = false;
                return (null, "directory", "staff disabled", [o.S("name")!]);
            }
            case "staff.invite":
            {
                var o = Op(p, x);
                var email = b.S("email")?.Trim() ?? "";
                if (!email.Contains('@')) throw Invalid("email");
                o["invited"] = email;
                if (Store.Accounts.Objs().FirstOrDefault(a => a.S("email") == email && a.S("ownerId") == p.OwnerId) is { } acc) o["staffSub"] = acc.S("sub");
                return (null, "directory", "invited " + email, [o.S("name")!]);
            }
            case "staff.delete":
            {
                var o = Op(p, x);
                // The PBX keeps at least one administrator, forced or not.
                if (o.Bo("admin") && !p.Ops.Objs().Any(a => a != o && a.Bo("admin")))
                    throw new ApiError(409, "last_admin", "the last administrator cannot be deleted", new JsonObject { ["key"] = "pmErrOperatorInUse" });
                var ext = o.S("extension");
                var groups = p.Pbx.Arr("groups").Objs().Where(g => g["members"].Strs().Contains(ext)).ToList();
                var rules = p.Pbx.Arr("rules").Objs().Where(r => Uses(r).Contains(ext)).ToList();
                if (!b.Bo("force"))
                {
                    if (rules.Count > 0)
                        return (new JsonObject { ["status"] = "blocked", ["usedIn"] = rules.Select(r => r.S("name") ?? r.S("id")!).ToArr(), ["key"] = "pmErrOperatorInUse" }, "directory", "delete blocked", [o.S("name")!]);
                    if (groups.FirstOrDefault(g => g.Bo("queue")) is { } q)
                        return (new JsonObject { ["status"] = "queue", ["usedIn"] = new JsonArray(q.S("name")), ["key"] = "pmErrQueueShape" }, "queues", "delete held by a queue", [o.S("name")!]);
                }
                foreach (var g in groups) g["members"] = g["members"].Strs().Where(m => m != ext).ToArr();
                foreach (var r in rules) r["enabled"] = false;
                foreach (var d in Places.Devices(p, o).ToList()) Places.RemoveDevice(p, d, "staffRemoved");
                p.Ops.Remove(o);
                return (new JsonObject { ["status"] = "deleted", ["rulesOff"] = rules.Count }, "directory", "staff deleted", [o.S("name")!]);
            }
            case "staff.translatePerson":
            {
                var o = Op(p, x);
                if (Store.Account(b.S("staffSub") ?? o.S("staffSub")) is { } acc) acc["callTranslate"] = b.S("mode");
                o["callTranslate"] = b.S("mode");
                return (null, "other", "translation right: " + b.S("mode"), [o.S("name")!]);
            }
            case "staff.translateShared":
            {
                var o = Op(p, x);
                o["callTranslate"] = b.S("mode");
                return (null, "other", "translation right: " + b.S("mode"), [o.S("name")!]);
            }
            case "staff.translateLang":
            {
                var o = Op(p, x);
                o["translateLang"] = b.S("lang");
                return (null, "other", "translation language: " + b.S("lang"), [o.S("name")!]);
            }
            case "device.diag":
            {
                var d = Device(p, b.S("connectionId"));
                d["checkRequestedAt"] = Store.Iso(Store.Now);
                // A phone still connected here (the lookup found it) and not turned off answers with a run of what the PBX knows of it;
                // a turned-off one never answers, and the check times out.
                if (!d.Bo("revoked"))
                {
                    var reports = p.Place.Arr("deviceReports");
                    var body = reports.Objs().LastOrDefault(r => r.S("deviceId") == d.S("deviceId"))?["body"].C() as JsonObject ?? new JsonObject();
                    body["reason"] = "check";
                    body["check"] = new JsonObject
                    {
                        ["mode"] = "check", ["results"] = new JsonArray(new JsonObject { ["step"] = "signaling", ["status"] = "ok", ["detail"] = "line connected" }),
                    };
                    reports.Add(new JsonObject
                    {
                        ["id"] = Store.NewId("rep"), ["deviceId"] = d.S("deviceId"), ["connectionId"] = d.S("connectionId"), ["at"] = Store.Iso(Store.Now),
                        ["atMs"] = Store.Now, ["body"] = body,
                    });
                }
                return (new JsonObject { ["requested"] = true }, "system", "device check requested", [d.S("label") ?? ""]);
            }
            case "device.resetPassword":
            {
                var d = Device(p, b.S("connectionId"));
                d["sipPassword"] = Secret();
                d["registered"] = false;
                d.Remove("revoked");
                return (new JsonObject { ["desk"] = Desk(p, d.S("sipUser") ?? d.S("connectionId")!, d.S("sipPassword")!) }, "security", "device password reset", [d.S("label") ?? ""]);
            }
            case "device.revoke":
            {
                var d = Device(p, b.S("connectionId"));
                d["revoked"] = true;
                d["registered"] = false;
                return (null, "security", "device disconnected", [d.S("label") ?? ""]);
            }
            case "trunk.create":
            case "trunk.update":
            {
                var t = op == "trunk.create" ? new JsonObject { ["id"] = Store.NewId("tr"), ["enabled"] = true } : Trunk(p, b.S("id"));
                if (op == "trunk.create" && string.IsNullOrWhiteSpace(b.S("host"))) throw Invalid("host");
                if (b.ContainsKey("name") && string.IsNullOrWhiteSpace(b.S("name"))) throw Invalid("name");
                t.Take(b, TrunkForm);
                if (b.S("password") is { Length: > 0 } pw) { t["password"] = pw; t["passwordSet"] = true; }
                t["state"] = "registering";
                t["stateAt"] = Store.Now;
                if (op == "trunk.create") p.Pbx.Arr("trunks").Add(t);
                return (op == "trunk.create" ? new JsonObject { ["trunkId"] = t.S("id") } : null, "trunks", op == "trunk.create" ? "trunk added" : "trunk changed", [t.S("name") ?? ""]);
            }
            case "trunk.register":
            {
                var t = Trunk(p, b.S("id"));
                t["state"] = "registering";
                t["stateAt"] = Store.Now;
                return (null, "trunks", "trunk re-registered", [t.S("name") ?? ""]);
            }
            case "trunk.probe":
            {
                var t = Trunk(p, b.S("id"));
                return (new JsonObject { ["ok"] = !string.IsNullOrEmpty(t.S("host")) && !t.S("host")!.EndsWith(".invalid", StringComparison.Ordinal) }, "trunks", "trunk probed", [t.S("name") ?? ""]);
            }
            case "trunk.testCall":
            {
                var t = Trunk(p, b.S("id"));
                if ((b.S("number") ?? "").Count(char.IsAsciiDigit) < 3) throw Invalid("number");
                if (TrunkState(t) is not ("registered" or "static")) throw new ApiError(409, "trunk_down", "the trunk is not registered", new JsonObject { ["key"] = "pmTcNotYet" });
                p.Place.Arr("calls").Add(new JsonObject
                {
                    ["callId"] = Store.NewId("pbx"), ["direction"] = "outbound", ["from"] = new JsonObject { ["name"] = "PBX test" },
                    ["to"] = new JsonObject { ["number"] = b.S("number") }, ["peerNumber"] = b.S("number"), ["startedAtMs"] = Store.Now,
                    ["special"] = "testCall", ["trunkName"] = t.S("name"), ["steps"] = new JsonArray(),
                });
                return (null, "trunks", "test call to " + b.S("number"), [t.S("name") ?? ""]);
            }
            case "trunk.autoTranslate":
            {
                var t = Trunk(p, b.S("id"));
                t["autoTranslate"] = b.Bo("on");
                return (null, "trunks", "auto-translate " + (b.Bo("on") ? "on" : "off"), [t.S("name") ?? ""]);
            }
            case "trunk.enable":
            {
                var t = Trunk(p, b.S("id"));
                t["enabled"] = b.Bo("enabled");
                return (null, "trunks", b.Bo("enabled") ? "trunk enabled" : "trunk disabled", [t.S("name") ?? ""]);
            }
            case "trunk.delete":
            {
                var t = Trunk(p, b.S("id"));
                var lines = p.Pbx.Arr("lines").Objs().Where(l => l.S("trunkId") == t.S("id")).ToList();
                var rules = p.Pbx.Arr("rules").Objs().Where(r => r.S("trunkId") == t.S("id") || lines.Any(l => l.S("id") == r.S("lineId"))).ToList();
                var outbound = p.Pbx["outbound"]?["fallback"].S("ref") == t.S("id");
                var staff = p.Ops.Objs().Where(o => o.S("trunkId") == t.S("id")).ToList();
                if (!b.Bo("force") && (rules.Count > 0 || outbound || staff.Count > 0))
                    return (new JsonObject
                    {
                        ["status"] = "blocked", ["canForce"] = staff.Count == 0, ["key"] = staff.Count > 0 ? "pmErrTrunkInUseConnection" : "pmErrTrunkInUse",
                        ["usage"] = rules.Select(r => (JsonNode?)new JsonObject { ["kind"] = "rule", ["name"] = r.S("name") ?? r.S("id") })
                            .Concat(outbound ? [new JsonObject { ["kind"] = "outbound", ["name"] = t.S("name") }] : [])
                            .Concat(staff.Select(o => (JsonNode?)new JsonObject { ["kind"] = "staff", ["name"] = o.S("name"), ["operatorId"] = o.S("id") })).ToArr(),
                    }, "trunks", "delete blocked", [t.S("name") ?? ""]);
                foreach (var r in rules) p.Pbx.Arr("rules").Remove(r);
                foreach (var l in lines) p.Pbx.Arr("lines").Remove(l);
                if (outbound) p.Pbx.Obj("outbound")["fallback"] = null;
                p.Pbx.Arr("trunks").Remove(t);
                return (new JsonObject { ["status"] = "deleted" }, "trunks", "trunk deleted", [t.S("name") ?? ""]);
            }
            case "trunk.diag":
            {
                var t = Trunk(p, b.S("id"));
                t["diag"] = TrunkDiag(p, t);
                return (t["diag"].C()!.AsObject(), "trunks", "trunk diagnostics", [t.S("name") ?? ""]);
            }
            case "line.update":
            {
                var l = p.Pbx.Arr("lines").By("id", b.S("id")) ?? throw Gone("number");
                l.Take(b, "label", "enabled", "language");
                return (null, "trunks", "number changed", [l.S("number") ?? ""]);
            }
            case "line.add":
            case "line.found":
            {
                var t = Trunk(p, b.S("trunkId"));
                var number = b.S("number") ?? "";
                if (number.Count(char.IsAsciiDigit) < 3) throw Invalid("number");
                (t["discovered"] as JsonArray)?.Objs().Where(d => d.S("number") == number).ToList().ForEach(d => t.Arr("discovered").Remove(d));
                if (op == "line.found" && b.S("action") == "ignore") return (null, "trunks", "number ignored", [number]);
                if (p.Pbx.Arr("lines").By("number", number) is not null)
                    throw new ApiError(409, "number_exists", "the number is already there", new JsonObject { ["key"] = "pmErrConflict", ["field"] = "number" });
                var line = new JsonObject { ["id"] = Store.NewId("ln"), ["number"] = number, ["label"] = b.S("label"), ["enabled"] = true, ["trunkId"] = t.S("id") };
                p.Pbx.Arr("lines").Add(line);
                return (new JsonObject { ["lineId"] = line.S("id") }, "trunks", "number added", [number]);
            }
            case "route.simple":
            {
                var line = p.Pbx.Arr("lines").By("id", b.S("lineId")) ?? throw Gone("number");
                if (b["route"] is not JsonObject route) throw Invalid("route");
                var who = route["who"];
                if (who.S("kind") == "staff" && Places.OpByExt(p, who.S("ext")) is null || who.S("kind") == "group" && p.Pbx.Arr("groups").By("ext", who.S("ext")) is null)
                    throw Invalid("who", "pmRtUnknownExt");
                var rule = p.Pbx.Arr("rules").Objs().FirstOrDefault(r => r.S("lineId") == line.S("id") && r["simple"] is JsonObject);
                if (rule is null) p.Pbx.Arr("rules").Add(rule = new JsonObject { ["id"] = Store.NewId("rt"), ["enabled"] = true, ["kind"] = "simple" });
                rule["name"] = b.S("label") ?? rule.S("name") ?? line.S("label") ?? line.S("number");
                rule["lineId"] = line.S("id");
                rule["trunkId"] = line.S("trunkId");
                rule["simple"] = route.C();
                return (new JsonObject { ["ruleId"] = rule.S("id") }, "other", "inbound route saved", [rule.S("name")!]);
            }
            case "route.toggle":
            {
                var r = p.Pbx.Arr("rules").By("id", b.S("id")) ?? throw Gone("rule");
                r["enabled"] = b.Bo("enabled");
                return (null, "other", b.Bo("enabled") ? "rule on" : "rule off", [r.S("name") ?? ""]);
            }
            case "outbound.set":
            {
                var o = p.Pbx.Obj("outbound");
                if (b["fallback"] is JsonObject fb && fb.S("ref") is { } r && Trunk(p, r) is not null) o["fallback"] = fb.C();
                o.Take(b, "enabled", "countriesMode", "countries");
                return (null, "trunks", "outbound changed", []);
            }
            case "group.save":
            {
                var g = b.S("id") is { } id ? p.Pbx.Arr("groups").By("id", id) ?? throw Gone("group") : null;
                if (string.IsNullOrWhiteSpace(b.S("name"))) throw Invalid("name");
                var members = b["members"].Strs().ToList();
                if (members.FirstOrDefault(m => Places.OpByExt(p, m) is null) is { } unknown) throw Invalid("members", "pmRtUnknownExt");
                if (g is null) p.Pbx.Arr("groups").Add(g = new JsonObject { ["id"] = Store.NewId("gr"), ["ext"] = NextExt(p, 600), ["simple"] = true, ["enabled"] = true });
                g.Take(b, "name", "strategy", "timeoutSec", "members");
                return (new JsonObject { ["groupId"] = g.S("id"), ["ext"] = g.S("ext") }, "queues", "group saved", [g.S("name")!]);
            }
            case "group.delete":
            {
                var g = p.Pbx.Arr("groups").By("id", b.S("id")) ?? throw Gone("group");
                if (p.Pbx.Arr("rules").Objs().Any(r => Uses(r).Contains(g.S("ext"))))
                    throw new ApiError(409, "group_in_use", "a route sends calls to the group", new JsonObject { ["key"] = "pmErrOperatorInUse" });
                p.Pbx.Arr("groups").Remove(g);
                return (null, "queues", "group deleted", [g.S("name") ?? ""]);
            }
            case "blocklist.add":
            {
                var number = b.S("number") ?? "";
                if (number.Count(char.IsAsciiDigit) < 3) throw Invalid("number");
                var entries = p.Pbx.Obj("blocklist").Arr("entries");
                if (entries.By("value", number) is not null) throw new ApiError(409, "exists", "already blocked", new JsonObject { ["key"] = "pmErrConflict" });
                entries.Add(new JsonObject { ["kind"] = number.EndsWith('*') ? "prefix" : "number", ["value"] = number.TrimEnd('*'), ["note"] = b.S("note") });
                return (null, "security", "blocked " + number, [number]);
            }
            case "blocklist.remove":
            {
                var entries = p.Pbx.Obj("blocklist").Arr("entries");
                var e = entries.By("value", b.S("value")) ?? throw Gone("entry");
                entries.Remove(e);
                return (null, "security", "unblocked " + b.S("value"), [b.S("value") ?? ""]);
            }
            case "rules.translate" or "rules.intercom" or "rules.recording" or "rules.presence" or "rules.aaWatch" or "rules.connection":
            {
                var name = op[6..];
                if (name == "translate" && b.Bo("allowRu") && !b.Bo("ruConsent") && !p.Policy("translate").Bo("allowRu"))
                    throw new ApiError(422, "ru_consent", "moving data to the RU cloud needs consent", new JsonObject { ["key"] = "pmErrRuConsent", ["field"] = "allowRu" });
                if (name == "translate" && b.Bo("allowRu") && !Places.IsOwner(x.Me, p.OwnerId))
                    throw new ApiError(403, "owner_only", "only the owner allows the RU cloud", new JsonObject { ["key"] = "pmWhyOwnerOnly" });
                if (name == "connection" && b.L("maxDevices") is { } max && max is < 1 or > 10) throw Invalid("maxDevices");
                var policy = p.Policy(name);
                foreach (var (k, v) in b) if (k is not ("id" or "rev" or "ruConsent")) policy[k] = v.C();
                if (name == "intercom" && b.ContainsKey("enabled")) p.Place.Obj("intercom")["enabled"] = b.Bo("enabled");
                return (null, name == "connection" ? "security" : "other", name + " rules changed", []);
            }
            case "rules.recordButton":
            {
                var settings = p.Policy("recordButton").Obj("settings");
                if (p.Policy("recordButton").Bo("forbidden") && b.Bo("enabled")) throw new ApiError(422, "forbidden_here", "the law here forbids it", new JsonObject { ["key"] = "pmErrInvalidField", ["field"] = "enabled" });
                foreach (var (k, v) in b) if (k is not ("id" or "rev")) settings[k] = v.C();
                return (null, "other", "record button changed", []);
            }
            case "security.unblock":
            {
                if (!System.Net.IPAddress.TryParse(b.S("address"), out _)) throw Invalid("address");
                p.Policy("security").Arr("unblocked").Add(new JsonObject { ["address"] = b.S("address"), ["at"] = Store.Iso(Store.Now), ["permanent"] = b.Bo("permanent") });
                return (null, "security", "unblocked " + b.S("address"), [b.S("address")!]);
            }
            case "diag.selftest":
                p.Pbx["selftest"] = Selftest(p);
                return (p.Pbx["selftest"].C()!.AsObject(), "system", "self-test", []);
            case "setup.advance":
            {
                var setup = p.Pbx.Obj("setup");
                setup["step"] = b.S("step") ?? "number";
                setup["startedAtMs"] ??= Store.Now;
                if (b["refs"] is JsonObject refs) foreach (var (k, v) in refs) setup.Obj("draftRefs")[k] = v.C();
                return (Setup(p), "system", "setup: " + setup.S("step"), []);
            }
            case "setup.ownerExtension":
            {
                var mine = Places.OpOf(p, x.Sub);
                if (mine is null)
                {
                    mine = new JsonObject
                    {
                        ["id"] = Store.NewId("op"), ["extension"] = NextExt(p, 100), ["name"] = x.Me.S("name"), ["kind"] = "app", ["enabled"] = true,
                        ["staffSub"] = x.Sub, ["connections"] = new JsonArray(),
                    };
                    p.Ops.Add(mine);
                }
                p.Pbx.Obj("setup")["operatorId"] = mine.S("id");
                return (new JsonObject { ["extension"] = mine.S("extension"), ["operatorId"] = mine.S("id") }, "directory", "owner's extension", [mine.S("name") ?? ""]);
            }
            case "setup.hours":
            {
                foreach (var w in (b["windows"] as JsonArray ?? []).Objs())
                    if (!TimeOnly.TryParseExact(w.S("from"), "HH:mm", out _) || !TimeOnly.TryParseExact(w.S("to"), "HH:mm", out _) || !w["days"].Strs().Any())
                        throw Invalid("windows");
                p.Pbx["hours"] = b["windows"].C() ?? new JsonArray();
                p.Pbx["alwaysOpen"] = b.Bo("alwaysOpen");
                p.Pbx["offHours"] = b.S("offHours") ?? "on";
                p.Pbx.Remove("closed");
                return (null, "system", "opening hours changed", []);
            }
            case "setup.voicemail":
            {
                var vm = p.Pbx.Obj("voicemail");
                vm.Take(b, "overflow", "maxSec", "greeting");
                return (null, "system", "voicemail changed", []);
            }
            default:
                throw new ApiError(404, "unknown_op", "no such operation: " + op, new JsonObject { ["key"] = "pmErrGeneric" });
        }
    }
}
