// Stands in for the PBX's direct ("PA") channel (POST …/places/{owner}/{loc}/pa/{op}): the ops the phone sends its PBX, answered from the place's state.
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// One endpoint per op. Most ops are the cloud endpoints of the same thing (lines, connect, recording,
/// board, monitoring, directory) called with the op's arguments; the PBX's own reads (journal, caller
/// card, media, coach frames, grant, line check) are answered here. A place without a PBX answers
/// <c>no_channel</c>.
/// </summary>
static class Pa
{
    private const string P = "/v1/phone/places/{owner}/{loc}";

    public static void Map(WebApplication app) => app.OnAsync("POST", P + "/pa/{op}", async x =>
    {
        var a = x.Body;
        var (owner, loc) = (x.R("owner"), x.R("loc"));
        var place = new Dictionary<string, string?> { ["owner"] = owner, ["loc"] = loc };
        Dictionary<string, string?> With(string k, string? v) => new(place) { [k] = v };
        var scope = new Dictionary<string, string?> { ["owner"] = a.S("owner") ?? owner, ["location"] = a.S("location") ?? loc };
        lock (Store.Gate)
        {
            var p = Places.Of(x);
            if (p.Pbx.S("state") != "active") throw new ApiError(409, "no_channel", "the place has no PBX channel");
        }
        var op = x.R("op");
        switch (op)
        {
            case "self.view": return await Api.Invoke(x, "GET", P + "/my-lines", a, place);
            case "lines.default.set":
                lock (Store.Gate)
                {
                    var p = Places.Of(x);
                    if (a.S("via") is { } via && p.Pbx.Arr("lines").By("id", via) is null) throw new ApiError(404, "not_found", "no such line");
                    Places.MyOp(x, p)["defaultVia"] = a.S("via");
                }
                return await Api.Invoke(x, "GET", P + "/my-lines", a, place);
            case "linecheck": return await Linecheck(x, a.S("deviceId"));
            case "connect.start":
                return await Api.Invoke(x, "POST", "/v1/phone/connect", new JsonObject
                {
                    ["locationId"] = a.S("location") ?? loc, ["connectionId"] = a["connectionId"].C(), ["phone"] = a["phone"].C(),
                    ["target"] = a["target"].C(), ["via"] = a["via"].C(),
                }, place, new Dictionary<string, string?> { ["owner"] = a.S("owner") ?? owner });
            case "connect.status": return await Api.Invoke(x, "GET", "/v1/phone/connect/{id}", a, With("id", a.S("id")));
            case "connect.cancel": return await Api.Invoke(x, "DELETE", "/v1/phone/connect/{id}", a, With("id", a.S("id")));
            case "record.start": return await Api.Invoke(x, "POST", P + "/record", new JsonObject { ["callRef"] = a.S("ref") }, place);
            case "record.status": return await Api.Invoke(x, "GET", P + "/record/{id}", a, With("id", a.S("id")));
            case "record.stop": return await Api.Invoke(x, "DELETE", P + "/record/{id}", a, With("id", a.S("id")));
            case "board.snapshot": return await Api.Invoke(x, "GET", "/v1/phone/board", a, place, scope);
            case "agent.pause" or "agent.ready" or "agent.dnd" or "queue.reserve" or "call.coach":
                return await Api.Invoke(x, "POST", "/v1/phone/board/command", new JsonObject
                {
                    ["owner"] = owner, ["location"] = loc, ["op"] = op, ["args"] = a.C(),
                }, place, scope);
            case "monitor.start": return await Api.Invoke(x, "POST", "/v1/phone/board/monitor", a, place, scope);
            case "monitor.control":
                return await Api.Invoke(x, "POST", "/v1/phone/board/monitor/{id}", new JsonObject { ["mode"] = a["mode"].C() },
                    With("id", a.S("monitorId")), scope);
            case "directory":
                var dir = (await Api.Invoke(x, "GET", P + "/directory", a, place))!.AsObject();
                dir["atMs"] = Store.Now;
                dir["fromCache"] = false;
                return dir;
        }
        lock (Store.Gate)
        {
            var p = Places.Of(x);
            switch (op)
            {
                case "coach.frames":
                    var since = a.L("since") ?? 0;
                    var frames = p.Place.Arr("coachLog").Objs().Where(f => f.L("seq") > since).ToList();
                    return new JsonObject { ["frames"] = frames.Select(f => Coach.For(f, x.Sub).C()).ToArr(), ["seq"] = frames.Select(f => f.L("seq") ?? 0).DefaultIfEmpty(since).Max() };
                case "journal.recording":
                    var row = p.Place.Arr("calls").Objs().FirstOrDefault(r => (r.S("paRef") ?? r.S("callId")) == a.S("ref"));
                    // A row with "_paFile": false was recorded in the cloud only: the PBX keeps no file of it.
                    return row is { } r && r.Bo("recorded") && r.Bo("_paFile", true) ? new JsonObject { ["file"] = "rec/" + r.S("callId") + ".wav" } : new JsonObject();
                case "media.fetch":
                    var file = a.S("file") ?? "";
                    var id = file.StartsWith("rec/", StringComparison.Ordinal) && file.EndsWith(".wav", StringComparison.Ordinal) ? file[4..^4] : null;
                    var rec = p.Place.Arr("calls").Objs().FirstOrDefault(r => r.S("callId") == id && r.Bo("recorded"))
                        ?? throw new ApiError(404, "not_found", "no such file");
                    return new JsonObject
                    {
                        ["data"] = Convert.ToBase64String(Places.Tone(id!, Math.Clamp(rec.L("talkSec") ?? 1, 1, 30))), ["mime"] = "audio/wav",
                    };
                case "caller.card":
                    var number = p.Place.Arr("live").By("callId", a.S("ref"))?.S("from")
                        ?? p.Place.Arr("calls").Objs().Where(c => c.S("callId") == a.S("ref")).Select(Calls.Peer).FirstOrDefault();
                    if (number is null) return new JsonObject();
                    var book = p.Place.Obj("phonebook")[number] as JsonObject;
                    var crm = p.Place.Arr("crm").Objs().FirstOrDefault(c => c["phones"].Strs().Contains(number));
                    var name = book?.S("name") ?? crm?.S("name");
                    return name is null ? new JsonObject() : new JsonObject
                    {
                        ["name"] = name, ["company"] = crm?.S("kind") == "company" ? crm.S("name") : null, ["label"] = book?.S("description"),
                        ["atMs"] = Store.Now, ["validUntilMs"] = Store.Now + 10 * 60_000, ["minimal"] = crm is null,
                    };
                case "grant":
                    return new JsonObject { ["untilMs"] = Store.Now + (p.Pbx.L("grantHours") ?? 24) * 3600_000 };
                default:
                    throw new ApiError(404, "unknown_op", "the PBX does not know " + op);
            }
        }
    });

    /// <summary>The PBX rings the device now, as a check of its incoming calls; the answer names the command and the device's ring plan.</summary>
    private static async Task<JsonNode?> Linecheck(X x, string? deviceId)
    {
        JsonObject answer;
        lock (Store.Gate)
        {
            var p = Places.Of(x);
            var op = Places.MyOp(x, p);
            var device = Places.Devices(p, op).FirstOrDefault(d => d.S("deviceId") == deviceId) ?? throw new ApiError(404, "not_found", "no such device");
            answer = new JsonObject { ["commandId"] = Store.NewId("cmd"), ["ringPlan"] = Places.RingPlan(op, device.S("connectionId")!) };
        }
        var (status, _) = await Calls.ToCallHost("ring", new JsonObject
        {
            ["from"] = "PBX", ["name"] = "Line check", ["headers"] = new JsonObject { ["X-Garvora-Ring"] = "check", ["X-Garvora-Call-Id"] = answer.S("commandId") },
        });
        if (status != 200) throw new ApiError(409, "no_line_registered", "the phone has no registered line to ring");
        return answer;
    }
}
