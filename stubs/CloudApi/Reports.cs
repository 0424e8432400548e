// Stands in for the Garvora cloud's intake services: error telemetry, device and support reports, push installations, UI preferences.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>What the phone reports is stored (and listable for tests under <c>/_stub/</c>); device reports answer with the problems they show and the device's journal, newest first.</summary>
static class Reports
{
    /// <summary>The problems a device report's check shows: an error step is a blocker, a warning a warning.</summary>
    public static List<JsonObject> Problems(JsonObject? report)
    {
        var results = report?["body"]?["check"]?["results"] as JsonArray ?? [];
        return results.Objs().Where(r => r.S("status") is "error" or "warning").SelectMany(r =>
        {
            var codes = r["problems"].Strs().ToList();
            return (codes.Count > 0 ? codes : [r.S("step") ?? "unknown"]).Select(code => new JsonObject
            {
                ["code"] = code, ["severity"] = r.S("status") == "error" ? "blocker" : "warn", ["source"] = "device",
                ["evidence"] = r.S("detail") is { } d ? new JsonObject { ["en"] = d } : null,
            });
        }).ToList();
    }

    private static string SupportCode(JsonObject? device)
    {
        if (device?.S("supportCode") is { } kept) return kept;
        var code = "GV-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
        if (device is not null) device["supportCode"] = code;
        return code;
    }

    private static JsonObject Prefs(X x) => Store.Root.Obj("uiPreferences").Obj($"{x.Q("owner") ?? x.Me.S("ownerId")}|{x.Sub}");

    public static void Map(WebApplication app)
    {
        app.Post("/v1/telemetry/errors", x =>
        {
            var report = x.Body.DeepClone().AsObject();
            report["receivedAt"] = Store.Iso(Store.Now);
            Store.Recorded("telemetry").Add(report);
            x.Status = 202;
            return new JsonObject { ["id"] = x.B("id") };
        }, anon: true);
        app.Post("/v1/phone/places/{owner}/{loc}/devices/{deviceId}/reports", x =>
        {
            var p = Places.Of(x);
            var device = p.Place.Arr("devices").By("deviceId", x.R("deviceId")) ?? throw new ApiError(404, "not_found", "no such device");
            var report = new JsonObject
            {
                ["id"] = Store.NewId("rep"), ["deviceId"] = x.R("deviceId"), ["connectionId"] = device.S("connectionId"), ["at"] = Store.Iso(Store.Now),
                ["atMs"] = Store.Now, ["body"] = x.Body.C(),
            };
            var reports = p.Place.Arr("deviceReports");
            reports.Add(report);
            Store.Recorded("reports").Add(new JsonObject { ["kind"] = "device", ["owner"] = p.OwnerId, ["location"] = p.LocationId, ["report"] = report.C() });
            return new JsonObject
            {
                ["supportCode"] = SupportCode(device),
                ["health"] = new JsonObject { ["registered"] = device.Bo("registered"), ["lastSeenAt"] = device.S("lastSeenAt") },
                ["problems"] = Problems(report).Select(pr => (JsonNode?)pr).ToArr(),
                ["journal"] = reports.Objs().Where(r => r.S("deviceId") == x.R("deviceId")).TakeLast(20).Reverse().Select(r => (JsonNode?)new JsonObject
                {
                    ["id"] = r.S("id"), ["kind"] = r["body"]?["check"] is JsonObject ? "check" : "log", ["atMs"] = r.L("atMs"), ["state"] = "sent",
                }).ToArr(),
            };
        });
        app.Post("/v1/phone/places/{owner}/{loc}/call-reports", x =>
        {
            var p = Places.Of(x);
            Store.Recorded("callReports").Add(new JsonObject
            {
                ["owner"] = p.OwnerId, ["location"] = p.LocationId, ["sub"] = x.Sub, ["at"] = Store.Iso(Store.Now), ["report"] = x.Body.C(),
            });
            x.Status = 202;
            return new JsonObject { ["callId"] = x.B("callId") };
        });
        app.Post("/v1/phone/support/reports", x =>
        {
            var device = Store.AllPlaces().SelectMany(t => t.Place.Arr("devices").Objs()).FirstOrDefault(d => d.S("connectionId") == x.B("connectionId"));
            var code = SupportCode(device);
            Store.Recorded("reports").Add(new JsonObject
            {
                ["kind"] = "support", ["sub"] = x.Sub, ["supportCode"] = code, ["at"] = Store.Iso(Store.Now), ["report"] = x.Body.C(),
            });
            return new JsonObject { ["supportCode"] = code };
        });
        app.Put("/v1/phone/push/installations/{id}", x =>
        {
            foreach (var c in (x.Body["connections"] as JsonArray ?? []).Objs())
            {
                var p = Places.Find(c.S("ownerId"), c.S("locationId"));
                if (p is null || p.Place.Bo("deleted") || p.Place.Arr("devices").By("connectionId", c.S("connectionId")) is not { } d || d.Bo("revoked"))
                    throw new ApiError(410, "line_lost", "the server lost this device's line " + c.S("connectionId"));
            }
            var list = Store.Recorded("push");
            if (list.By("id", x.R("id")) is { } old) list.Remove(old);
            list.Add(new JsonObject
            {
                ["id"] = x.R("id"), ["sub"] = x.Sub, ["at"] = Store.Iso(Store.Now), ["connections"] = x.Body["connections"].C(), ["body"] = x.Body.C(),
            });
            return new JsonObject { ["id"] = x.R("id") };
        });
        app.Delete("/v1/phone/push/installations/{id}", x =>
        {
            var list = Store.Recorded("push");
            var old = list.By("id", x.R("id")) ?? throw new ApiError(404, "not_found", "no such installation");
            list.Remove(old);
            return null;
        });
        app.Get("/v1/ui-preferences/{**key}", x =>
        {
            var doc = Prefs(x)[x.R("key")] as JsonObject ?? throw new ApiError(404, "not_found", "no such document");
            return new JsonObject { ["key"] = x.R("key"), ["preset"] = doc["preset"].C(), ["version"] = doc.L("version") };
        });
        app.Put("/v1/ui-preferences/{**key}", x =>
        {
            var docs = Prefs(x);
            var version = (docs[x.R("key")] as JsonObject).L("version") ?? 0;
            if ((x.Body.L("version") ?? 0) != version) throw new ApiError(409, "version_conflict", "the document changed elsewhere");
            docs[x.R("key")] = new JsonObject
            {
                ["preset"] = x.Body["preset"].C(), ["version"] = version + 1, ["app"] = x.B("app"), ["deviceId"] = x.B("deviceId"),
            };
            return new JsonObject { ["key"] = x.R("key"), ["preset"] = x.Body["preset"].C(), ["version"] = version + 1 };
        });
        app.Get("/sip/my-extension", x => new JsonObject
        {
            ["extensions"] = Store.AllPlaces().Select(t => Places.OpOf(new PlaceRef(t.Owner, t.Place), x.Sub)?.S("extension")).OfType<string>().ToArr(),
        });

        // Test controls: what the phone reported.
        app.Get("/_stub/telemetry", _ => new JsonObject { ["items"] = Store.Recorded("telemetry").C() }, anon: true);
        app.Get("/_stub/reports", _ => new JsonObject { ["items"] = Store.Recorded("reports").C() }, anon: true);
        app.Get("/_stub/push", _ => new JsonObject { ["items"] = Store.Recorded("push").C() }, anon: true);
        app.Get("/_stub/call-reports", _ => new JsonObject { ["items"] = Store.Recorded("callReports").C() }, anon: true);
    }
}
