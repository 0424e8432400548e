// Stands in for the Garvora cloud's call services and the PBX's call side: call log, callbacks, number cards, CRM, live calls and ringing, connect, recording, translation.
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// Serves the phone endpoints of each place from the in-memory store: call log pages filtered by
/// extension, by location or by outside number, callbacks, number cards that join phone book, CRM
/// cards and history, recordings, connect requests, translation state and a ring board. Two numbers
/// match when, after keeping only digits, each has at least three and one ends with the other. Live
/// calls sit in the place's "live" array: the /_stub routes add, answer, cancel and hang them up,
/// and ring, cancel and hangup call the call host's HTTP API outside Store.Gate. End moves a call
/// from "live" into the "calls" log and opens or bumps a missed-call callback; both End and
/// Answered call Board.Changed, and End and translation writes publish through Coach.Publish. Some
/// states come from elapsed time on each read: a connect is ordering until one second, ringing
/// until four, then ready; a running transcription settles after three seconds; a recording
/// awaiting consent turns to recording after three seconds.
/// </summary>
static class Calls
{
    private const string P = "/v1/phone/places/{owner}/{loc}";
    private static readonly HttpClient CallHost = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>A stored row as clients see it: fields starting with "_" are the stand-in's own.</summary>
    public static JsonObject Row(JsonObject row)
    {
        var o = new JsonObject();
        foreach (var (k, v) in row) if (!k.StartsWith('_')) o[k] = v.C();
        o["steps"] ??= new JsonArray();
        return o;
    }

    private static string Digits(string? s) => new((s ?? "").Where(char.IsAsciiDigit).ToArray());
    private static bool SameNumber(string? a, string? b) =>
        Digits(a) is { Length: >= 3 } x && Digits(b) is { Length: >= 3 } y && (x.EndsWith(y, StringComparison.Ordinal) || y.EndsWith(x, StringComparison.Ordinal));

    public static bool Involves(JsonObject row, string? ext) => ext is not null &&
        (row["from"].S("extension") == ext || row["to"].S("extension") == ext || row["answeredBy"].S("extension") == ext
         || row["_rang"].Strs().Contains(ext));

    /// <summary>The peer's number of a row: the outside party.</summary>
    public static string? Peer(JsonObject row) => row.S("peerNumber") ?? row["from"].S("number") ?? row["to"].S("number");

    /// <summary>One page of the log, newest first, 50 rows.</summary>
    public static JsonObject Page(PlaceRef p, string? ext, bool location, long? before, string? number, int size = 50)
    {
        var rows = p.Place.Arr("calls").Objs()
            .Where(r => location || Involves(r, ext))
            .Where(r => number is null || SameNumber(Peer(r), number))
            .Where(r => before is null || (r.L("startedAtMs") ?? 0) < before)
            .OrderByDescending(r => r.L("startedAtMs") ?? 0).ToList();
        var page = rows.Take(size).ToList();
        return new JsonObject
        {
            ["items"] = page.Select(r => (JsonNode?)Row(r)).ToArr(),
            ["nextBefore"] = rows.Count > size ? page[^1].L("startedAtMs") : null,
        };
    }

    /// <summary>The live call a recording names: by the PBX's call id or the SIP call id the phone knows it by.</summary>
    private static JsonObject? LiveOf(PlaceRef p, string? callRef) =>
        p.Place.Arr("live").Objs().FirstOrDefault(c => c.S("callId") == callRef || c.S("hostCallId") == callRef);

    private static JsonObject Callback(X x, PlaceRef p) =>
        p.Place.Arr("callbacks").By("id", x.R("id")) ?? throw new ApiError(404, "not_found", "no such callback");

    private static JsonObject CallRow(X x, PlaceRef p) =>
        p.Place.Arr("calls").By("callId", x.R("id")) ?? throw new ApiError(404, "not_found", "no such call");

    /// <summary>A transcription runs three seconds; it is done when the call has words to show, else empty.</summary>
    private static JsonObject TextState(JsonObject row, string kind)
    {
        var st = row.Obj("_" + kind + "State");
        if (st.S("status") == "running" && Store.Now - (st.L("startedAtMs") ?? 0) > 3000)
            st["status"] = row["_" + kind] is null ? "empty" : "done";
        if (st.S("status") is null) st["status"] = row["_" + kind] is null ? "none" : "done";
        return st;
    }

    /// <summary>
    /// The plain-http address the recordings are served from, where the stand-in also listens on one: the
    /// player (GStreamer, through GnuTLS) trusts only the system's certificates, not the development one.
    /// </summary>
    public static string? MediaRoot;

    private static JsonObject Recording(X x, JsonObject row)
    {
        if (!row.Bo("recorded")) throw new ApiError(404, "not_recorded", "the call was not recorded");
        var req = x.Http.Request;
        return new JsonObject
        {
            ["state"] = "done", ["durationSec"] = Math.Min(row.L("talkSec") ?? 0, 30),
            ["audioUrl"] = $"{MediaRoot ?? $"{req.Scheme}://{req.Host}"}/v1/phone/media/{Uri.EscapeDataString(row.S("callId")!)}.wav",
            ["ownTranscript"] = false, ["where"] = null, ["access"] = null,
            ["transcript"] = TextState(row, "transcript").C(), ["summary"] = TextState(row, "summary").C(),
        };
    }

    private static JsonObject NumberCard(X x, PlaceRef p, string number)
    {
        var op = Places.OpOf(p, x.Sub);
        var location = Places.IsOwner(x.Me, p.OwnerId);
        var book = p.Place.Obj("phonebook")[number] as JsonObject;
        var crm = p.Place.Arr("crm").Objs().FirstOrDefault(c => c["phones"].Strs().Any(ph => SameNumber(ph, number)));
        var history = Page(p, op?.S("extension"), location, null, number, 20);
        var calls = p.Place.Arr("calls").Objs().Where(r => SameNumber(Peer(r), number)).ToList();
        var open = p.Place.Arr("callbacks").Objs().Count(c => SameNumber(c.S("phone"), number) && c.S("status") == "new");
        return new JsonObject
        {
            ["number"] = number,
            ["book"] = book is null ? null : BookOf(p, book),
            ["shownName"] = book?.S("name") ?? crm?.S("name") ?? calls.Select(c => c.S("peerName")).FirstOrDefault(n => n is not null),
            ["caller"] = new JsonObject
            {
                ["counterparty"] = crm is null ? null : new JsonObject { ["id"] = crm.S("id"), ["name"] = crm.S("name") },
                ["lastCalls"] = calls.Count(c => c.L("startedAtMs") > Store.Now - 30L * 86_400_000),
                ["visitList"] = crm?["visits"].C() ?? new JsonArray(), ["orderList"] = crm?["orders"].C() ?? new JsonArray(), ["openCallbacks"] = open,
            },
            ["crm"] = p.Place.Bo("crmDisabled") ? null : new JsonObject
            {
                ["caps"] = new JsonArray("link", "create"), ["kinds"] = true,
                ["link"] = crm is null ? null : Hit(crm, number),
            },
            ["history"] = new JsonObject
            {
                ["scope"] = location ? "location" : "mine", ["atCap"] = false, ["items"] = history["items"].C(), ["nextBefore"] = history["nextBefore"].C(),
            },
            ["partial"] = false, ["editable"] = !p.Place.Bo("phonebookReadOnly"),
        };
    }

    private static JsonObject BookOf(PlaceRef p, JsonObject book) => new()
    {
        ["name"] = book.S("name"), ["description"] = book.S("description"),
        ["phones"] = p.Place.Obj("phonebook").Count(e => e.Value.S("name") == book.S("name")),
        ["updatedByName"] = book.S("updatedByName"), ["updatedAtMs"] = book.L("updatedAtMs"),
    };

    private static JsonObject Hit(JsonObject c, string? number) => new()
    {
        ["id"] = c.S("id"), ["name"] = c.S("name"), ["kind"] = c.S("kind") ?? "person", ["roleList"] = c["roleList"].C() ?? new JsonArray(),
        ["linked"] = number is not null && c["phones"].Strs().Any(ph => SameNumber(ph, number)),
    };

    /// <summary>Where a "call me first" connect is: ordering for a second, ringing the user's phone for three, then ready.</summary>
    private static JsonObject ConnectState(JsonObject c)
    {
        if (c.S("phase") is "cancelled" or "failed") return new JsonObject { ["id"] = c.S("id"), ["phase"] = c.S("phase"), ["code"] = c.S("code"), ["fast"] = false };
        var age = Store.Now - c.L("at")!.Value;
        return new JsonObject { ["id"] = c.S("id"), ["phase"] = age < 1000 ? "ordering" : age < 4000 ? "ringing" : "ready", ["code"] = null, ["fast"] = false };
    }

    private static JsonObject Translate(PlaceRef p, string callRef, bool status)
    {
        var t = p.Place.Obj("translations")[callRef] as JsonObject ?? new JsonObject { ["state"] = "off" };
        var s = t.DeepClone().AsObject();
        s["switching"] = false;
        s["sameLang"] = t.S("mine") is { } m && m == t.S("guest");
        if (status) foreach (var (k, v) in TranslateStatus(p)) s[k] = v.C();
        return s;
    }

    private static JsonObject TranslateStatus(PlaceRef p)
    {
        var policy = p.Policy("translate");
        return new JsonObject
        {
            ["available"] = policy.Bo("enabled"), ["why"] = policy.Bo("enabled") ? null : "noPlan",
            ["disclose"] = policy.Bo("disclose", true), ["pricePerMinUsd"] = p.Pbx.Obj("policies").D("translatePricePerMinuteUsd") ?? 0.05,
        };
    }

    /// <summary>Applies a translation request (on/off, an offer's answer, an extension) and pushes the new state to the place's socket.</summary>
    private static JsonObject TranslateWrite(X x, PlaceRef p, string callRef, JsonObject b)
    {
        var all = p.Place.Obj("translations");
        var t = all[callRef] as JsonObject ?? new JsonObject { ["state"] = "off" };
        all[callRef] = t;
        if (b["on"] is JsonValue onv && onv.TryGetValue<bool>(out var on))
        {
            if (on && !p.Policy("translate").Bo("enabled")) throw new ApiError(403, "not_available", "translation is off at this place");
            t["state"] = on ? "on" : "off";
            t.Take(b, "mine", "guest");
            t["liveSince"] = on ? Store.Now : null;
            t.Remove("stop");
        }
        if (b.S("offerId") is { } offerId && t["offer"].S("id") == offerId)
        {
            if (b.Bo("yes") && t["offer"].S("kind") == "switch") t["guest"] = t["offer"].S("lang");
            if (b.Bo("yes") && t["offer"].S("kind") == "start") { t["state"] = "on"; t["guest"] = t["offer"].S("lang"); t["liveSince"] = Store.Now; }
            t.Remove("offer");
        }
        if (b.Bo("extend")) { t["lastLive"] = Store.Now; t.Remove("stop"); }
        var snapshot = Translate(p, callRef, false);
        Coach.Publish(p, new JsonObject { ["type"] = "translate", ["callRef"] = callRef, ["state"] = snapshot.C(), ["sub"] = x.Sub });
        return snapshot;
    }

    /// <summary>Ends a live call: it leaves the board, its log row is written and a missed call gets a callback.</summary>
    public static void End(PlaceRef p, JsonObject live)
    {
        p.Place.Arr("live").Remove(live);
        var talked = live.L("answeredAt") is { } a ? (int)((Store.Now - a) / 1000) : 0;
        var started = live.L("startedAt") ?? Store.Now;
        var missed = live.L("answeredAt") is null;
        var target = Places.OpByExt(p, live.S("to"));
        var row = new JsonObject
        {
            ["callId"] = live.S("callId"), ["direction"] = "inbound",
            ["from"] = new JsonObject { ["number"] = live.S("from"), ["name"] = live.S("fromName") },
            ["to"] = new JsonObject { ["extension"] = live.S("to"), ["name"] = target?.S("name") ?? live.S("group") },
            ["peerNumber"] = live.S("from"), ["peerName"] = live.S("fromName"), ["startedAtMs"] = started,
            ["durationSec"] = (int)((Store.Now - started) / 1000), ["ringSec"] = (int)(((live.L("answeredAt") ?? Store.Now) - started) / 1000),
            ["talkSec"] = talked, ["isMissed"] = missed, ["recorded"] = live.Bo("recorded"),
            ["answeredBy"] = live.S("answeredBy") is { } by ? new JsonObject { ["extension"] = by, ["name"] = Places.OpByExt(p, by)?.S("name") } : null,
            ["lineLabel"] = live.S("lineLabel"), ["lineNumber"] = live.S("lineNumber"), ["paRef"] = live.S("callId"),
            ["transferredBy"] = live.S("transferredBy") is { } tb ? new JsonObject { ["extension"] = tb } : null,
            ["steps"] = new JsonArray(
                new JsonObject { ["kind"] = "ring", ["atMs"] = started, ["targets"] = live["ringing"].Strs().Select(e => (JsonNode?)new JsonObject { ["extension"] = e }).ToArr() },
                new JsonObject { ["kind"] = missed ? "hangup" : "answer", ["atMs"] = live.L("answeredAt") ?? Store.Now, ["result"] = missed ? "missed" : "answered" }),
            ["incomplete"] = false, ["_rang"] = live["ringing"].C(),
        };
        p.Place.Arr("calls").Add(row);
        if (missed)
        {
            var open = p.Place.Arr("callbacks").Objs().FirstOrDefault(c => c.S("phone") == live.S("from") && c.S("status") == "new" && c.S("source") == "missed");
            if (open is not null) { open["lastMissedAtMs"] = started; open["attempts"] = (open.L("attempts") ?? 0) + 1; open["rev"] = (open.L("rev") ?? 0) + 1; }
            else
                p.Place.Arr("callbacks").Add(new JsonObject
                {
                    ["id"] = Store.NewId("cb"), ["phone"] = live.S("from"), ["name"] = live.S("fromName"), ["status"] = "new", ["rev"] = 1,
                    ["source"] = "missed", ["missedAtMs"] = started, ["lineLabel"] = live.S("lineLabel"), ["attempts"] = 0, ["callId"] = live.S("callId"),
                });
        }
        Coach.Publish(p, new JsonObject { ["type"] = "ended", ["callId"] = live.S("callId") });
        Board.Changed(p);
    }

    /// <summary>The call is answered by the extension <paramref name="by"/> (else the one it rang): it talks on the board.</summary>
    private static JsonObject Answered(PlaceRef p, JsonObject call, string? by)
    {
        call["state"] = "talking";
        call["answeredAt"] = Store.Now;
        call["answeredBy"] = by ?? call.S("to");
        Board.Changed(p);
        return new JsonObject { ["callId"] = call.S("callId"), ["state"] = "talking" };
    }

    /// <summary>Hands a call to the call host's control API (<c>GARVORA_CALLHOST_URL</c>); the host's answer, or an error code.</summary>
    public static async Task<(int Status, JsonNode? Body)> ToCallHost(string op, JsonObject body)
    {
        var root = Environment.GetEnvironmentVariable("GARVORA_CALLHOST_URL")
            ?? (Environment.GetEnvironmentVariable("GARVORA_CALLHOST_PORT") is { Length: > 0 } port ? "http://127.0.0.1:" + port : null);
        if (root is null) throw new ApiError(503, "callhost_not_configured", "set GARVORA_CALLHOST_URL to the phone's call host");
        try
        {
            using var r = await CallHost.PostAsync(root.TrimEnd('/') + "/" + op, new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
            var text = await r.Content.ReadAsStringAsync();
            return ((int)r.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            throw new ApiError(502, "callhost_unreachable", "the call host did not answer: " + e.Message);
        }
    }

    /// <summary>The live call a test names by its PBX call id or board key.</summary>
    private static (PlaceRef Place, JsonObject Call) Live(string? id)
    {
        foreach (var (o, pl) in Store.AllPlaces())
            if (pl.Arr("live").Objs().FirstOrDefault(c => c.S("callId") == id || c.S("key") == id || c.S("hostCallId") == id) is { } c)
                return (new PlaceRef(o, pl), c);
        throw new ApiError(404, "not_found", "no such live call");
    }

    public static void Map(WebApplication app)
    {
        app.Get(P + "/calls", x =>
        {
            var p = Places.Of(x);
            var op = Places.OpOf(p, x.Sub);
            return Page(p, op?.S("extension"), x.Q("scope") == "location", long.TryParse(x.Q("before"), out var b) ? b : null, x.Q("number"));
        });
        app.Get(P + "/record/my", x =>
        {
            var p = Places.Of(x);
            var ext = Places.MyOp(x, p).S("extension");
            var live = p.Place.Arr("live").Objs().Where(c => c.S("answeredBy") == ext || c["ringing"].Strs().Contains(ext))
                .Select(c => (JsonNode?)new JsonObject
                {
                    ["callId"] = c.S("callId"), ["peerNumber"] = c.S("from"), ["peerName"] = c.S("fromName"), ["startedAtMs"] = c.L("startedAt"), ["lineLabel"] = c.S("lineLabel"),
                });
            var rows = p.Place.Arr("calls").Objs().Where(r => Involves(r, ext) && r.L("startedAtMs") > Store.Now - 86_400_000)
                .OrderByDescending(r => r.L("startedAtMs")).Select(r => (JsonNode?)new JsonObject
                {
                    ["callId"] = r.S("callId"), ["peerNumber"] = Peer(r), ["peerName"] = r.S("peerName"), ["startedAtMs"] = r.L("startedAtMs"), ["lineLabel"] = r.S("lineLabel"),
                });
            return new JsonObject { ["callList"] = live.Concat(rows).ToArr() };
        });
        app.Get(P + "/callbacks", x => new JsonObject
        {
            ["items"] = Places.Of(x).Place.Arr("callbacks").Objs().OrderByDescending(c => c.L("lastMissedAtMs") ?? c.L("missedAtMs") ?? c.L("createdAtMs"))
                .Select(c => c.C()).ToArr(),
        });
        app.Get(P + "/callbacks/{id}", x => Callback(x, Places.Of(x)).C());
        app.Post(P + "/callbacks/{id}/status", x =>
        {
            var c = Callback(x, Places.Of(x));
            if (x.B("status") is not ("done" or "gaveup" or "new")) throw new ApiError(422, "bad_status", "done, gaveup or new");
            c["status"] = x.B("status");
            c["rev"] = (c.L("rev") ?? 0) + 1;
            return c.C();
        });

        app.Get(P + "/calls/{id}/recording", x => Recording(x, CallRow(x, Places.Of(x))));
        app.Post(P + "/calls/{id}/transcribe", x =>
        {
            var row = CallRow(x, Places.Of(x));
            if (!row.Bo("recorded")) throw new ApiError(409, "no_audio", "the call has no recording");
            row["_transcriptState"] = new JsonObject { ["status"] = "running", ["startedAtMs"] = Store.Now };
            x.Status = 202;
            return new JsonObject();
        });
        app.Get(P + "/calls/{id}/texts/{kind}", x =>
        {
            var row = CallRow(x, Places.Of(x));
            var kind = x.R("kind");
            if (kind is not ("transcript" or "summary") || TextState(row, kind).S("status") != "done") throw new ApiError(404, "not_found", "no such text");
            return row["_" + kind].C();
        });
        app.Post(P + "/calls/{id}/forget", x =>
        {
            var p = Places.Of(x);
            var row = CallRow(x, p);
            var forgotten = p.Place.Obj("forgotten").Arr(x.Sub);
            var forgot = Peer(row) is { } peer && !forgotten.Strs().Contains(peer);
            if (forgot) forgotten.Add(Peer(row));
            return new JsonObject { ["forgot"] = forgot };
        });
        app.Post(P + "/calls/{key}/transfer-note", x =>
        {
            var p = Places.Of(x);
            var live = p.Place.Arr("live").Objs().FirstOrDefault(c => c.S("key") == x.R("key")) ?? throw new ApiError(404, "not_found", "the call is over");
            live["transferNote"] = x.B("text");
            live["transferredBy"] = Places.OpOf(p, x.Sub)?.S("name");
            return new JsonObject { ["key"] = x.R("key") };
        });
        app.MapGet("/v1/phone/media/{file}", (string file) =>
        {
            lock (Store.Gate)
            {
                var id = file.EndsWith(".wav", StringComparison.Ordinal) ? file[..^4] : file;
                var row = Store.AllPlaces().SelectMany(t => t.Place.Arr("calls").Objs()).FirstOrDefault(r => r.S("callId") == id && r.Bo("recorded"));
                return row is null ? Results.NotFound() : Results.Bytes(Places.Tone(id, Math.Clamp(row.L("talkSec") ?? 1, 1, 30)), "audio/wav", enableRangeProcessing: true);
            }
        });

        app.Get(P + "/numbers/{number}", x => NumberCard(x, Places.Of(x), x.R("number")));
        app.Put(P + "/phonebook/{number}", x =>
        {
            var p = Places.Of(x);
            if (p.Place.Bo("phonebookReadOnly")) throw new ApiError(403, "read_only", "the phone book is read-only here");
            var (name, description) = ((x.B("name") ?? "").Trim(), x.B("description")?.Trim());
            if (name.Length > 60) throw new ApiError(422, "name_too_long", "at most 60 characters");
            if (description?.Length > 500) throw new ApiError(422, "description_too_long", "at most 500 characters");
            var book = p.Place.Obj("phonebook");
            if (name.Length == 0) book.Remove(x.R("number"));
            else book[x.R("number")] = new JsonObject
            {
                ["name"] = name, ["description"] = description, ["updatedByName"] = x.Me.S("name"), ["updatedAtMs"] = Store.Now,
            };
            var entry = book[x.R("number")] as JsonObject;
            return new JsonObject { ["book"] = entry is null ? null : BookOf(p, entry), ["shownName"] = entry?.S("name") };
        });
        app.Post("/v1/phone/callers", x =>
        {
            var t = Store.AllPlaces().FirstOrDefault(t => t.Place.S("locationId") == x.B("centerId") && t.Owner.S("id") == x.Me.S("ownerId"));
            var p = t.Place is null ? throw new ApiError(404, "not_found", "no such base") : Places.Check(x, t.Owner.S("id")!, t.Place.S("locationId")!);
            if (p.Place.Bo("crmDisabled")) throw new ApiError(403, "quick_clients_disabled", "client cards are off here");
            var crm = p.Place.Arr("crm");
            var phone = x.B("phone") ?? "";
            JsonObject Card() => crm.By("id", x.B("counterpartyId")) ?? throw new ApiError(404, "not_found", "no such card");
            switch (x.B("mode"))
            {
                case "create":
                    var name = x.B("name")?.Trim() ?? "";
                    if (name.Length == 0) throw new ApiError(422, "name_required", "a name is needed");
                    if (crm.Objs().FirstOrDefault(c => c["phones"].Strs().Any(ph => SameNumber(ph, phone))) is { } has)
                        throw new ApiError(409, "already_exists", "the number has a card", new JsonObject
                        {
                            ["card"] = new JsonObject { ["id"] = has.S("id"), ["name"] = has.S("name"), ["matches"] = 1 },
                        });
                    var card = new JsonObject
                    {
                        ["id"] = Store.NewId("cp"), ["name"] = name, ["kind"] = x.B("kind") ?? "person",
                        ["roleList"] = x.B("role") is { } role ? new JsonArray(role) : new JsonArray(), ["phones"] = new JsonArray(phone),
                        ["notes"] = x.B("note") is { } n ? new JsonArray(n) : new JsonArray(),
                    };
                    crm.Add(card);
                    return new JsonObject { ["counterpartyId"] = card.S("id"), ["name"] = name, ["result"] = "created" };
                case "note":
                    var noted = Card();
                    if (string.IsNullOrWhiteSpace(x.B("note"))) throw new ApiError(422, "note_required", "the note is empty");
                    noted.Arr("notes").Add(x.B("note"));
                    return new JsonObject { ["counterpartyId"] = noted.S("id"), ["name"] = noted.S("name"), ["result"] = "noted" };
                case "link":
                    var linked = Card();
                    if (crm.Objs().FirstOrDefault(c => c != linked && c["phones"].Strs().Any(ph => SameNumber(ph, phone))) is not null)
                        throw new ApiError(409, "counterparty_mismatch", "the number belongs to another card");
                    if (!linked["phones"].Strs().Any(ph => SameNumber(ph, phone))) linked.Arr("phones").Add(phone);
                    return new JsonObject { ["counterpartyId"] = linked.S("id"), ["name"] = linked.S("name"), ["result"] = "linked" };
                default: throw new ApiError(422, "bad_mode", "create, note or link");
            }
        });
        app.Get(P + "/crm/search", x =>
        {
            var p = Places.Of(x);
            var (q, role, number) = ((x.Q("q") ?? "").Trim(), x.Q("role"), x.Q("number"));
            var hits = p.Place.Arr("crm").Objs()
                .Where(c => q.Length == 0 || (c.S("name") ?? "").Contains(q, StringComparison.OrdinalIgnoreCase) || c["phones"].Strs().Any(ph => SameNumber(ph, q)))
                .Where(c => role is null || c["roleList"].Strs().Contains(role)).ToList();
            return new JsonObject { ["items"] = hits.Take(20).Select(c => (JsonNode?)Hit(c, number)).ToArr(), ["total"] = hits.Count };
        });

        app.Get("/v1/phone/connect/lines", x => new JsonObject
        {
            ["lines"] = Store.AllPlaces().Where(t => t.Owner.S("id") == (x.Q("owner") ?? x.Me.S("ownerId")) && !t.Place.Bo("deleted"))
                .Select(t => new PlaceRef(t.Owner, t.Place)).Where(p => Places.OpOf(p, x.Sub) is not null)
                .Select(p => (JsonNode?)new JsonObject
                {
                    ["locationId"] = p.LocationId,
                    ["numbers"] = Places.OpOf(p, x.Sub)!.Arr("connections").Objs().Where(c => c.S("number") is not null)
                        .Select(c => (JsonNode?)new JsonObject { ["connectionId"] = c.S("id"), ["number"] = c.S("number"), ["label"] = c.S("label") }).ToArr(),
                    ["manual"] = true, ["manualPending"] = false, ["canOrder"] = p.Pbx.S("state") == "active", ["canConnect"] = true,
                    ["candidateLast4"] = null,
                }).ToArr(),
        });
        app.Post("/v1/phone/connect", x =>
        {
            var p = Places.Check(x, x.Q("owner") ?? x.Me.S("ownerId")!, x.B("locationId") ?? "");
            var op = Places.MyOp(x, p);
            var own = x.B("connectionId") is { } cid ? op.Arr("connections").By("id", cid)?.S("number") ?? throw new ApiError(404, "no_number", "no such number of yours") : x.B("phone");
            if (Digits(own).Length < 5) throw new ApiError(422, "bad_phone", "which phone should ring first?");
            if (Digits(x.B("target")).Length < 3) throw new ApiError(422, "bad_target", "the number to call is too short");
            var c = new JsonObject { ["id"] = Store.NewId("cx"), ["at"] = Store.Now, ["phone"] = own, ["target"] = x.B("target"), ["via"] = x.B("via"), ["sub"] = x.Sub };
            p.Place.Arr("connects").Add(c);
            var line = p.Pbx.Arr("lines").By("id", x.B("via"));
            p.Place.Arr("calls").Add(new JsonObject
            {
                ["callId"] = Store.NewId("pbx"), ["direction"] = "outbound", ["from"] = new JsonObject { ["extension"] = op.S("extension"), ["name"] = op.S("name") },
                ["to"] = new JsonObject { ["number"] = x.B("target") }, ["peerNumber"] = x.B("target"), ["startedAtMs"] = Store.Now,
                ["special"] = "connect", ["lineLabel"] = line?.S("label"), ["lineNumber"] = line?.S("number"), ["steps"] = new JsonArray(),
            });
            return ConnectState(c);
        });
        app.Get("/v1/phone/connect/{id}", x => ConnectState(Connect(x)));
        app.Delete("/v1/phone/connect/{id}", x =>
        {
            var c = Connect(x);
            if (ConnectState(c).S("phase") is "ordering" or "ringing") c["phase"] = "cancelled";
            return ConnectState(c);
        });

        app.Get(P + "/record/policy", x =>
        {
            var p = Places.Of(x);
            var rb = p.Policy("recordButton");
            var op = Places.OpOf(p, x.Sub);
            var allowed = rb.Obj("settings").Bo("enabled") && !rb.Bo("forbidden")
                && (rb.Obj("settings").S("access") is null or "all" || rb.Obj("settings")["operatorIds"].Strs().Contains(op?.S("id")));
            return new JsonObject
            {
                ["allowed"] = allowed, ["region"] = rb.S("country") ?? p.Place.S("country") ?? "DE", ["lawDate"] = rb.S("lawAsOf"),
                ["consent"] = rb.S("consent") ?? "one",
            };
        });
        app.Post(P + "/record", x =>
        {
            var p = Places.Of(x);
            var rb = p.Policy("recordButton");
            if (!rb.Obj("settings").Bo("enabled")) throw new ApiError(403, "forbidden", "recording is off here");
            var r = new JsonObject
            {
                ["id"] = Store.NewId("rec"), ["callRef"] = x.B("callRef"), ["at"] = Store.Now, ["sub"] = x.Sub,
                ["state"] = rb.S("consent") == "both" ? "awaitingConsent" : "recording",
            };
            p.Place.Arr("recordings").Add(r);
            if (LiveOf(p, x.B("callRef")) is { } live) { live["recording"] = true; live["recorded"] = true; }
            return new JsonObject { ["id"] = r.S("id"), ["state"] = r.S("state") };
        });
        app.Get(P + "/record/{id}", x =>
        {
            var r = Places.Of(x).Place.Arr("recordings").By("id", x.R("id")) ?? throw new ApiError(404, "not_found", "no such recording");
            if (r.S("state") == "awaitingConsent" && Store.Now - r.L("at")!.Value > 3000) r["state"] = "recording";
            return new JsonObject { ["id"] = r.S("id"), ["state"] = r.S("state") };
        });
        app.Delete(P + "/record/{id}", x =>
        {
            var p = Places.Of(x);
            var r = p.Place.Arr("recordings").By("id", x.R("id")) ?? throw new ApiError(404, "not_found", "no such recording");
            r["state"] = "idle";
            if (LiveOf(p, r.S("callRef")) is { } live) live["recording"] = false;
            return new JsonObject { ["id"] = r.S("id"), ["state"] = "idle" };
        });

        app.Get("/v1/phone/ring-board", x => RingBoard(x, Places.Scope(x)));

        app.Get(P + "/translate/dial", x => TranslateStatus(Places.Of(x)));
        app.Get(P + "/translate", x => Translate(Places.Of(x), x.Q("callRef") ?? "", true));
        app.Post(P + "/translate", x => TranslateWrite(x, Places.Of(x), x.B("callRef") ?? "", x.Body));
        app.Post(P + "/translate/offer", x => TranslateWrite(x, Places.Of(x), x.B("callRef") ?? "", x.Body));
        app.Post(P + "/translate/extend", x => TranslateWrite(x, Places.Of(x), x.B("callRef") ?? "", new JsonObject { ["extend"] = true }));
        app.Get("/v1/phone/cloud/calls/{id}/translate", x => Translate(Places.Scope(x), "cloud:" + x.R("id"), true));
        app.Post("/v1/phone/cloud/calls/{id}/translate", x => TranslateWrite(x, Places.Scope(x), "cloud:" + x.R("id"), x.Body));

        // Test controls: the PBX rings a phone (through the call host), the caller gives up or another phone answers, the far end hangs up.
        app.OnAsync("POST", "/_stub/ring", async x =>
        {
            JsonObject live, hostBody;
            PlaceRef p;
            lock (Store.Gate)
            {
                var to = x.B("to") ?? throw new ApiError(400, "bad_request", "to: an extension, device or connection");
                p = Store.AllPlaces().Select(t => new PlaceRef(t.Owner, t.Place))
                    .Where(pl => x.B("location") is null || pl.LocationId == x.B("location"))
                    .FirstOrDefault(pl => Places.OpByExt(pl, to) is not null || pl.Pbx.Arr("groups").By("ext", to) is not null
                        || pl.Place.Arr("devices").Objs().Any(d => d.S("deviceId") == to || d.S("connectionId") == to))
                    ?? throw new ApiError(404, "not_found", "nobody with that extension or device");
                var device = p.Place.Arr("devices").Objs().FirstOrDefault(d => d.S("deviceId") == to || d.S("connectionId") == to)
                    ?? p.Place.Arr("devices").Objs().LastOrDefault(d => d.Bo("registered") && p.Ops.By("id", d.S("operatorId"))?.S("extension") == to);
                var ext = device is null ? to : p.Ops.By("id", device.S("operatorId"))?.S("extension") ?? to;
                var group = p.Pbx.Arr("groups").By("ext", ext);
                var line = p.Pbx.Arr("lines").Objs().FirstOrDefault(l => l.S("id") == x.B("lineId")) ?? p.Pbx.Arr("lines").Objs().FirstOrDefault();
                live = new JsonObject
                {
                    ["key"] = Store.NewId("rb"), ["callId"] = Store.NewId("pbx"), ["from"] = x.B("from") ?? "+490000000", ["fromName"] = x.B("name"),
                    ["to"] = ext, ["kind"] = group is null ? "toExtension" : group.S("strategy") == "all" ? "toGroupAll" : "toGroup",
                    ["group"] = group?.S("name"), ["queue"] = group.Bo("queue"), ["state"] = "ringing", ["startedAt"] = Store.Now,
                    ["ringing"] = (group is null ? [ext] : group["members"].Strs()).ToArr(),
                    ["lineId"] = line?.S("id"), ["lineLabel"] = line?.S("label"), ["lineNumber"] = line?.S("number"),
                };
                p.Place.Arr("live").Add(live);
                var headers = new JsonObject
                {
                    ["X-Garvora-Call-Id"] = live.S("callId"), ["X-Garvora-Ring-Key"] = live.S("key"),
                    ["X-Garvora-Ring"] = group is null ? "kind=direct" : $"kind=distributed;group={group.S("name")}", ["X-Garvora-Line"] = live.S("lineLabel"),
                    ["X-Garvora-Line-Number"] = live.S("lineNumber"), ["X-Garvora-Line-Id"] = live.S("lineId"),
                };
                if (x.Body["headers"] is JsonObject extra) foreach (var (k, v) in extra) headers[k] = v.C();
                foreach (var (k, v) in headers.ToList()) if (v is null) headers.Remove(k);
                hostBody = new JsonObject { ["from"] = live.S("from"), ["name"] = live.S("fromName"), ["line"] = x.B("line"), ["user"] = device?.S("sipUser"), ["headers"] = headers };
                Board.Changed(p);
            }
            try
            {
                var (status, body) = await ToCallHost("ring", hostBody);
                lock (Store.Gate)
                {
                    if (status != 200)
                    {
                        p.Place.Arr("live").Remove(live);
                        throw new ApiError(409, "no_line_registered", "the call host has no registered line to ring");
                    }
                    live["hostCallId"] = body.S("callId");
                    return new JsonObject { ["key"] = live.S("key"), ["callId"] = live.S("callId"), ["hostCallId"] = live.S("hostCallId") };
                }
            }
            catch (ApiError e) when (e.Code != "no_line_registered")
            {
                lock (Store.Gate) p.Place.Arr("live").Remove(live);
                throw;
            }
        }, anon: true);
        app.OnAsync("POST", "/_stub/cancel", async x =>
        {
            JsonObject live;
            lock (Store.Gate) live = Live(x.B("callId")).Call;
            if (live.S("hostCallId") is { } hostId)
                await ToCallHost("cancel", new JsonObject { ["callId"] = hostId, ["elsewhere"] = x.B("answeredBy") is not null || x.Body.Bo("elsewhere") });
            lock (Store.Gate)
            {
                var (p, call) = Live(x.B("callId"));
                if (x.B("answeredBy") is { } by) return Answered(p, call, by);
                End(p, call);
                return new JsonObject { ["callId"] = call.S("callId"), ["state"] = call.S("state") };
            }
        }, anon: true);
        app.Post("/_stub/answered", x =>
        {
            var (p, call) = Live(x.B("callId"));
            return Answered(p, call, x.B("by"));
        }, anon: true);
        // The call host tells what the phone did with a call the PBX rang it (the PBX sees it over SIP):
        // answered, declined, ended (hung up, or the phone went away), transferred. Only the leg the PBX
        // rang counts (not a monitor's), and not after another extension answered the call.
        app.Post("/_stub/call-event", x =>
        {
            var (p, call) = Live(x.B("callId"));
            var by = (x.B("user") is { } user && p.Place.Arr("devices").By("sipUser", user) is { } d ? p.Ops.By("id", d.S("operatorId"))?.S("extension") : null)
                ?? call.S("to");
            if (call.S("hostCallId") is { } leg && leg != x.B("hostCallId") || call.S("answeredBy") is { } other && other != by)
                return new JsonObject { ["callId"] = call.S("callId"), ["state"] = call.S("state") };
            if (x.B("event") == "answered") return Answered(p, call, by);
            if (x.B("event") == "transferred") call["transferredBy"] ??= by;
            End(p, call);
            return new JsonObject { ["callId"] = call.S("callId"), ["state"] = "ended" };
        }, anon: true);
        app.OnAsync("POST", "/_stub/hangup", async x =>
        {
            JsonObject live;
            lock (Store.Gate) live = Live(x.B("callId")).Call;
            if (live.S("hostCallId") is { } hostId) await ToCallHost("hangup", new JsonObject { ["callId"] = hostId });
            lock (Store.Gate)
            {
                var (p, call) = Live(x.B("callId"));
                End(p, call);
                return new JsonObject { ["callId"] = call.S("callId"), ["state"] = "ended" };
            }
        }, anon: true);
    }

    private static JsonObject Connect(X x) =>
        Store.AllPlaces().SelectMany(t => t.Place.Arr("connects").Objs()).FirstOrDefault(c => c.S("id") == x.R("id") && c.S("sub") == x.Sub)
        ?? throw new ApiError(404, "not_found", "no such connect");

    private static JsonObject RingBoard(X x, PlaceRef p)
    {
        var mine = p.Ops.Objs().Where(o => o.S("staffSub") == x.Sub).Select(o => o.S("extension")!).ToHashSet();
        var names = new JsonObject();
        foreach (var o in p.Ops.Objs()) names[o.S("extension")!] = o.S("name");
        var now = Store.Now;
        return new JsonObject
        {
            ["now"] = now, ["me"] = mine.ToArr(), ["names"] = names,
            ["calls"] = p.Place.Arr("live").Objs().Select(c =>
            {
                var ringing = c["ringing"].Strs().ToList();
                var answered = c.L("answeredAt") is not null;
                var direct = c.S("kind") == "toExtension" && mine.Contains(c.S("to")!);
                return (JsonNode?)new JsonObject
                {
                    ["key"] = c.S("key"), ["callId"] = c.S("callId"), ["mine"] = ringing.Any(mine.Contains) || mine.Contains(c.S("answeredBy") ?? ""),
                    ["startedAt"] = c.L("startedAt"), ["kind"] = direct ? "toMe" : c.S("kind"), ["group"] = c.S("group"), ["queue"] = c.Bo("queue"),
                    ["queuePosition"] = c.Bo("queue") && !answered ? 1 : null, ["queueWaitMs"] = c.Bo("queue") ? now - c.L("startedAt") : null,
                    ["answered"] = answered, ["answeredBy"] = c.S("answeredBy"), ["recording"] = c.Bo("recording"),
                    ["transferredBy"] = c.S("transferredBy"), ["transferNote"] = c.S("transferNote"),
                    ["slots"] = 4, ["slotSec"] = 15, ["cursorSec"] = (now - c.L("startedAt")!.Value) / 1000.0,
                    ["fallback"] = new JsonObject { ["kind"] = "voicemail", ["atSec"] = 60 },
                    ["ringing"] = answered ? new JsonArray() : ringing.ToArr(),
                    ["rows"] = ringing.Select(e =>
                    {
                        var op = Places.OpByExt(p, e);
                        var status = answered ? e == c.S("answeredBy") ? "answered" : "done"
                            : op?.Bo("dnd") == true ? "declined" : "ringing";
                        return (JsonNode?)new JsonObject
                        {
                            ["extension"] = e, ["name"] = op?.S("name"), ["me"] = mine.Contains(e), ["status"] = status,
                            ["reason"] = op?.Bo("dnd") == true ? "dnd" : null, ["cells"] = new JsonArray(5, 5, 5, 5),
                        };
                    }).ToArr(),
                };
            }).ToArr(),
        };
    }
}
