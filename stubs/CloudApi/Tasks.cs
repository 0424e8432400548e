// Stands in for the Garvora cloud's task service: callback tasks made, edited, taken, snoozed, given back and cancelled.
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>Callback tasks live with the place's callbacks (<c>source: "task"</c>); every change raises the revision and is signalled on the place's socket.</summary>
static class Tasks
{
    private static (PlaceRef Place, JsonObject Task) Find(X x, string id)
    {
        foreach (var (o, pl) in Store.AllPlaces().Where(t => t.Owner.S("id") == x.R("owner")))
            if (pl.Arr("callbacks").By("id", id) is { } t)
                return (Places.Check(x, x.R("owner"), pl.S("locationId")!), t);
        throw new ApiError(404, "not_found", "no such task");
    }

    /// <summary>
    /// Raises the revision and signals the place's socket: an open task nobody holds is offered
    /// (<c>task.offer</c>), a taken or closed one is withdrawn (<c>task.taken</c>, <c>task.closed</c>, <c>task.changed</c>).
    /// </summary>
    private static JsonObject Changed(PlaceRef p, JsonObject task, string what)
    {
        task["rev"] = (task.L("rev") ?? 0) + 1;
        var type = task.S("status") != "new" ? "task.closed" : task.S("assignee") is null ? "task.offer" : what == "claim" ? "task.taken" : "task.changed";
        Coach.Publish(p, new JsonObject { ["type"] = type, ["id"] = task.S("id"), ["waiting"] = task.S("assignee") is null, ["rev"] = task.L("rev") });
        return task.C()!.AsObject();
    }

    private static void Open(JsonObject task)
    {
        if (task.S("status") != "new") throw new ApiError(410, "closed", "the task is closed");
    }

    public static void Map(WebApplication app)
    {
        app.Post("/v1/phone/owners/{owner}/tasks", x =>
        {
            var p = Places.Check(x, x.R("owner"), x.B("locationId") ?? "");
            var phone = x.B("phone") ?? throw new ApiError(422, "phone_required", "whom to call back?");
            var assignee = x.B("assignee");
            var task = new JsonObject
            {
                ["id"] = Store.NewId("task"), ["phone"] = phone, ["name"] = x.B("name"), ["status"] = "new", ["rev"] = 0, ["source"] = "task",
                ["missedAtMs"] = Store.Now, ["lineLabel"] = x.B("lineLabel"), ["attempts"] = 0, ["comment"] = x.B("comment"),
                ["assignee"] = assignee, ["assigneeName"] = assignee is null ? null : Store.Account(assignee)?.S("name"),
                ["dueAtMs"] = x.Body.L("dueAtMs"), ["createdAtMs"] = Store.Now, ["createdBy"] = x.Sub,
                ["callId"] = x.B("pbxCallId") ?? x.B("callId"), ["origin"] = x.B("source"),
            };
            p.Place.Arr("callbacks").Add(task);
            x.Status = 201;
            return Changed(p, task, "created");
        });
        app.Patch("/v1/phone/owners/{owner}/tasks/{id}", x =>
        {
            var (p, task) = Find(x, x.R("id"));
            Open(task);
            if (x.Body.L("rev") != task.L("rev")) throw new ApiError(409, "revision_conflict", "the task changed meanwhile", new JsonObject { ["task"] = task.C() });
            task.Take(x.Body, "name", "comment");
            return Changed(p, task, "edited");
        });
        foreach (var action in new[] { "claim", "snooze", "release", "cancel" })
            app.Post("/v1/phone/places/{owner}/{loc}/callbacks/{id}/" + action, x =>
            {
                var p = Places.Of(x);
                var task = p.Place.Arr("callbacks").By("id", x.R("id")) ?? throw new ApiError(404, "not_found", "no such task");
                Open(task);
                if (x.Body.L("rev") is { } rev && rev != task.L("rev")) throw new ApiError(409, "revision_conflict", "the task changed meanwhile");
                switch (action)
                {
                    case "claim":
                        if (task.S("assignee") is { } other && other != x.Sub) throw new ApiError(409, "taken", "a colleague has it");
                        task["assignee"] = x.Sub;
                        task["assigneeName"] = x.Me.S("name");
                        break;
                    case "snooze":
                        task["dueAtMs"] = Math.Max(task.L("dueAtMs") ?? 0, Store.Now) + 3600_000;
                        task["assignee"] = null;
                        task["assigneeName"] = null;
                        break;
                    case "release":
                        if (task.S("assignee") != x.Sub) throw new ApiError(409, "not_yours", "the task is not yours");
                        task["assignee"] = null;
                        task["assigneeName"] = null;
                        break;
                    case "cancel":
                        if (task.S("createdBy") != x.Sub && task.S("assignee") != x.Sub && !x.Me.Bo("owner"))
                            throw new ApiError(403, "forbidden", "only its maker or holder cancels a task");
                        task["status"] = "cancelled";
                        break;
                }
                return Changed(p, task, action);
            });
    }
}
