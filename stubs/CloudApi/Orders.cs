// Stands in for the Garvora cloud's order service and its billing provider: PBX quotes, orders, checkout (never paid by itself), activation and provisioning.
using System.Net;
using System.Text.Json.Nodes;

namespace Garvora.Stubs.CloudApi;

/// <summary>
/// Orders of a place's PBX. Billing is a plain stand-in: a checkout page that waits, and an order
/// that stays unpaid until a test marks it paid (<c>POST /_stub/orders/{id}/paid</c>). A paid order
/// is activated by the owner, then provisions over six seconds and turns the place's PBX on.
/// </summary>
static class Orders
{
    private static readonly Dictionary<string, long> DefaultDaily = new() { ["small"] = 190, ["medium"] = 390, ["large"] = 790 };

    public static bool Terminal(string? state) => state is "active" or "cancelled" or "failed_final";

    private static (PlaceRef Place, JsonObject Order) Find(X x)
    {
        foreach (var (o, pl) in Store.AllPlaces())
            if (pl.Arr("orders").By("id", x.R("id")) is { } order)
            {
                var p = new PlaceRef(o, pl);
                if (!Places.IsOwner(x.Me, p.OwnerId)) throw new ApiError(403, "owner_only", "only the owner orders");
                return (p, order);
            }
        throw new ApiError(404, "not_found", "no such order");
    }

    /// <summary>Moves the place's provisioning orders along.</summary>
    public static void Advance(PlaceRef p)
    {
        foreach (var o in p.Place.Arr("orders").Objs()) Progress(p, o);
    }

    /// <summary>Moves provisioning along by time; when it is done the place's PBX is active.</summary>
    private static void Progress(PlaceRef p, JsonObject order)
    {
        if (order.S("state") != "provisioning") return;
        var age = Store.Now - (order.L("provisionAt") ?? Store.Now);
        order["vmStatus"] = age < 2000 ? "requested" : age < 4000 ? "creating" : age < 6000 ? "configuring" : "ready";
        if (age < 6000) return;
        order["state"] = "active";
        var pbx = p.Pbx;
        pbx["state"] = "active";
        pbx["rev"] ??= 1;
        pbx["sipHost"] ??= "sip." + p.LocationId + ".garvora.test";
        pbx.Obj("server")["tier"] = order["quote"].S("presetId");
        pbx.Obj("setup")["step"] ??= "number";
    }

    private static JsonObject Answer(PlaceRef p, JsonObject order)
    {
        Progress(p, order);
        var o = new JsonObject();
        o.Take(order, "id", "state", "paymentStatus", "vmStatus", "quote");
        o["terminal"] = Terminal(order.S("state"));
        return new JsonObject { ["order"] = o, ["payment"] = order["payment"].C() };
    }

    public static void Map(WebApplication app)
    {
        app.Post("/v1/phone/orders/quote", x =>
        {
            var p = Places.Check(x, x.B("foreignOwner") ?? x.Me.S("ownerId")!, x.B("locationId") ?? "");
            if (!Places.IsOwner(x.Me, p.OwnerId)) throw new ApiError(403, "owner_only", "only the owner orders");
            var preset = x.B("presetId") ?? "small";
            var daily = p.Owner.Obj("pricing").L(preset) ?? (DefaultDaily.TryGetValue(preset, out var d) ? d : throw new ApiError(422, "target_unsupported", "no such size"));
            var balance = p.Owner.L("balanceMinor") ?? 0;
            var quote = new JsonObject
            {
                ["quoteId"] = Store.NewId("q"), ["presetId"] = preset, ["dailyMinor"] = daily, ["currency"] = p.Owner.S("currency") ?? "EUR",
                ["estimate30DaysMinor"] = daily * 30, ["taxMode"] = "included", ["taxRateBps"] = 1900, ["country"] = p.Place.S("country") ?? "DE",
                ["cloud"] = "de-fra", ["requiredBalanceMinor"] = daily * 30, ["recommendedTopUpMinor"] = Math.Max(0, daily * 30 - balance),
                ["availableBalanceMinor"] = balance, ["termsVersion"] = "2025-01", ["expiresAt"] = Store.Now + 15 * 60_000,
                ["salesAvailable"] = true,
            };
            p.Place.Arr("quotes").Add(quote);
            return quote.C();
        });
        app.Post("/v1/phone/orders", x =>
        {
            var p = Places.Check(x, x.Me.S("ownerId")!, x.B("locationId") ?? "");
            if (!Places.IsOwner(x.Me, p.OwnerId)) throw new ApiError(403, "owner_only", "only the owner orders");
            if (p.Place.Arr("orders").Objs().FirstOrDefault(o => o.S("attemptId") == x.B("attemptId")) is { } again) return Answer(p, again);
            var quote = p.Place.Arr("quotes").By("quoteId", x.B("quoteId"));
            if (quote is null || quote.L("expiresAt") < Store.Now || quote.S("termsVersion") != x.B("termsVersion"))
                throw new ApiError(409, "quote_stale", "ask for a new quote");
            if (!x.Body.Bo("consent")) throw new ApiError(422, "consent_required", "the terms must be accepted");
            if (p.Pbx.S("state") == "active" || p.Place.Arr("orders").Objs().Any(o => !Terminal(o.S("state"))))
                throw new ApiError(409, "commerce_not_allowed", "the place already has a PBX or an open order");
            var order = new JsonObject
            {
                ["id"] = Store.NewId("ord"), ["attemptId"] = x.B("attemptId"), ["state"] = "awaiting_payment", ["paymentStatus"] = "created",
                ["vmStatus"] = null, ["quote"] = quote.C(),
                ["payment"] = new JsonObject { ["state"] = "created", ["amountMinor"] = quote.L("recommendedTopUpMinor"), ["currency"] = quote.S("currency") },
            };
            p.Place.Arr("orders").Add(order);
            return Answer(p, order);
        });
        app.Get("/v1/phone/orders/{id}", x =>
        {
            var (p, order) = Find(x);
            return Answer(p, order);
        });
        app.Post("/v1/phone/orders/{id}/checkout", x =>
        {
            var (_, order) = Find(x);
            if (order.S("state") is not ("created" or "awaiting_payment")) throw new ApiError(409, "target_unsupported", "nothing to pay");
            order["returnUrl"] = x.B("returnUrl");
            order["paymentStatus"] = "pending";
            order.Obj("payment")["state"] = "pending";
            var req = x.Http.Request;
            return new JsonObject { ["url"] = $"{req.Scheme}://{req.Host}/billing/checkout/{Uri.EscapeDataString(order.S("id")!)}" };
        });
        app.Post("/v1/phone/orders/{id}/activate", x =>
        {
            var (p, order) = Find(x);
            if (order.S("state") != "paid") throw new ApiError(409, "payment_required", "the order is not paid yet");
            if (!x.Body.Bo("consent")) throw new ApiError(422, "consent_required", "the terms must be accepted");
            if (x.B("termsVersion") != order["quote"].S("termsVersion")) throw new ApiError(409, "quote_stale", "the terms changed");
            order["state"] = "provisioning";
            order["provisionAt"] = Store.Now;
            return Answer(p, order);
        });
        app.Post("/v1/phone/orders/{id}/cancel", x =>
        {
            var (p, order) = Find(x);
            if (order.S("state") is not ("created" or "awaiting_payment" or "paid")) throw new ApiError(409, "target_unsupported", "the order can no longer be cancelled");
            order["state"] = "cancelled";
            order.Obj("payment")["state"] = order.S("paymentStatus") == "settled" ? "refunded" : "cancelled";
            return Answer(p, order);
        });

        // The billing provider's checkout page: it shows what is due and waits; nothing here pays.
        app.MapGet("/billing/checkout/{id}", (string id) =>
        {
            lock (Store.Gate)
            {
                var order = Store.AllPlaces().SelectMany(t => t.Place.Arr("orders").Objs()).FirstOrDefault(o => o.S("id") == id);
                if (order is null) return Results.NotFound();
                var pay = order.Obj("payment");
                return Results.Content($"<!doctype html><title>Checkout</title><h1>Order {WebUtility.HtmlEncode(id)}</h1>"
                    + $"<p>Amount due: {pay.L("amountMinor") / 100.0:0.00} {WebUtility.HtmlEncode(pay.S("currency"))}</p>"
                    + $"<p>Status: {WebUtility.HtmlEncode(order.S("paymentStatus"))}. This billing stand-in takes no payment.</p>", "text/html");
            }
        });
        // Test control: the billing provider reports the order paid; the answer carries the checkout return link.
        app.Post("/_stub/orders/{id}/paid", x =>
        {
            var (p, order) = Store.AllPlaces().SelectMany(t => t.Place.Arr("orders").Objs().Select(o => (new PlaceRef(t.Owner, t.Place), o)))
                .FirstOrDefault(t => t.o.S("id") == x.R("id"));
            if (order is null) throw new ApiError(404, "not_found", "no such order");
            if (order.S("state") is not ("created" or "awaiting_payment")) throw new ApiError(409, "not_payable", "the order is " + order.S("state"));
            order["state"] = "paid";
            order["paymentStatus"] = "settled";
            order.Obj("payment")["state"] = "settled";
            var answer = Answer(p, order);
            answer["returnUrl"] = order.S("returnUrl") is { } r ? r + "&result=paid" : null;
            return answer;
        }, anon: true);
    }
}
