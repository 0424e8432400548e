using System.Globalization;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;

namespace Garvora.Phone.UiModel;

/// <summary>
/// The caller dossier's content: whether the card is in, what is open now, recent calls, earlier
/// contacts, money (null: no money section), and the business record to open.
/// </summary>
public sealed record CallerDossierModel(bool Loaded, IReadOnlyList<DossierRow> Now, bool ShowRecent, IReadOnlyList<DossierRow> Recent,
    bool ShowHistory, IReadOnlyList<DossierRow> History, IReadOnlyList<MoneyRow>? Money, string? BusinessId);

/// <summary>The caller dossier built from the caller card.</summary>
public static class CallerDossier
{
    /// <summary>
    /// The dossier of a card (null while it loads): open callbacks, the last visit and order now;
    /// how often the caller rang lately; earlier visits and orders. Dates in the device's zone <paramref name="tz"/>.
    /// </summary>
    public static CallerDossierModel Build(PhoneCallerCard? card, PhoneTexts texts, string? guest, string tz, long nowMs)
    {
        if (card is null) return new(false, [], true, [], true, [], null, null);
        var zone = Zone(tz);
        string Date(long ms) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), zone)
            .ToString("d", CultureInfo.CurrentCulture);
        DossierRow Visit(string id, PhoneClientVisit v) => new(id, texts.Text("IncDosVisit", "Visit {at}", ("at", v.At)), v.Status);
        DossierRow Order(string id, PhoneClientOrder o) => new(id,
            o.Number is { } n ? texts.Text("IncDosOrderNo", "Order №{number}", ("number", n)) : texts.Text("IncDosOrder", "Order"),
            string.Join(" · ", new[] { o.AtMs is { } at ? Date(at) : null, o.Total is { } sum ? sum.ToString("0.##", CultureInfo.CurrentCulture) : null }
                .OfType<string>()) is { Length: > 0 } s ? s : null);

        var now = new List<DossierRow>();
        if (card.OpenCallbacks is > 0 and var open)
            now.Add(new("dossier_now_callbacks", texts.Text("IncDosCallbacks", "Open callbacks: {count}", ("count", open))));
        if (card.VisitList.Count > 0) now.Add(Visit("dossier_now_visit", card.VisitList[0]));
        if (card.OrderList.Count > 0) now.Add(Order("dossier_now_order", card.OrderList[0]));
        IReadOnlyList<DossierRow> recent = card.LastCalls is > 0 and var calls
            ? [new("dossier_recent_calls", texts.Text("IncDosRecentCalls", "The {guest} called {count} times lately", ("guest", guest ?? ""), ("count", calls)))]
            : [];
        IReadOnlyList<DossierRow> history = [.. card.VisitList.Skip(1).Select(v => Visit("dossier_history_visit", v)),
            .. card.OrderList.Skip(1).Select(o => Order("dossier_history_order", o))];
        return new(true, now, card.LastCalls is not null, recent, true, history, null, card.Counterparty?.Id);
    }

    /// <summary>The incoming window opens the dossier in place (instead of beside it) when its text is large.</summary>
    public static bool LargeFont(PhoneUiPrefs view) => view.Size == PhoneUiSize.Larger || view.Scale >= PhoneUiScale.S115;

    /// <summary>The dossier section a card chip leads to: callbacks are open now, visits and orders are history.</summary>
    public static string ChipSection(string chip) => chip switch
    {
        "visits" or "orders" => "history",
        "recent" => "recentCalls",
        _ => "now",
    };

    private static TimeZoneInfo Zone(string tz)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(tz); }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }
}
