/*
 * Drives one place's order screen as a state machine over OrderUiState. Every public action goes
 * through RunAsync, which lets one operation run at a time, calls the ports, and turns each order
 * answer into a stage through Apply. Every change goes through Set, which replaces State and
 * raises StateChanged. Things only the window can do, opening the checkout and re-reading the
 * place's context, go out through Effect. The current attempt (its id, place, order id and done
 * flag) lives in the store, so OpenAsync can resume an unfinished order for the same place. While
 * a payment or provisioning is pending, StartPolling re-reads the order on a background loop until
 * the stage moves on or Stop is called.
 */
using System.Text.Json;
using Garvora.Phone.Api;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Order;

/// <summary>The order screen's stages.</summary>
public enum OrderStage { Start, NoInternet, AccessDenied, CommerceNone, Offer, Review, TopUp, RecheckTopUp, Activate, Provisioning, Active, Disputed, Closed }

/// <summary>What the window must do outside itself: open the checkout, or re-read the place's context.</summary>
public abstract record OrderEffect
{
    public sealed record OpenExternal(string Url) : OrderEffect;
    public sealed record ContextChanged : OrderEffect;
}

/// <summary>Everything the order screen renders from; <see cref="Busy"/> names the operation in flight.</summary>
public sealed record OrderUiState(OrderStage Stage, string? Busy, bool Polling, bool Slow, string? ReasonKey, string? ErrorKey,
    PhoneOrder? Order, PhoneOrderPayment? Payment, PhoneOrderQuote? Quote, PhoneOrderQuote? ActiveQuote, string PresetId, bool Consent,
    long? PriceChangedFrom, ReturnResult? ReturnResult, PhoneSsContext? Ctx)
{
    /// <summary>
    /// The first self-serve preset is the default size, and consent starts off, so every order
    /// needs an explicit yes.
    /// </summary>
    public static OrderUiState Start { get; } = new(OrderStage.Start, null, false, false, null, null, null, null, null, null,
        OrderPresets.SelfServe[0], false, null, null, null);

    /// <summary>
    /// False until OpenAsync has stored a context, whatever the entry.
    /// </summary>
    public bool Visible(PhoneSsEntry entry) => Ctx is { } c && entry.Visible(c);
}

/// <summary>
/// The selling flow of one place: offer → quote → order → payment (checkout in the browser, its
/// return link, polling) → activation → provisioning → active. The latest attempt is kept on disk.
/// </summary>
public sealed class OrderController(PhoneOrderPorts ports, IOrderAttemptStore store)
{
    /// <summary>The phone's URL scheme the checkout returns to.</summary>
    public const string Scheme = "garvora-phone";

    /// <summary>Order states that can still be cancelled.</summary>
    public static IReadOnlySet<string> Cancellable { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "created", "awaiting_payment", "paid", "provisioning" };

    /// <summary>
    /// PaymentSlow applies in the top-up stages and ProvisioningSlow during provisioning; both are
    /// measured from when the current polling loop started.
    /// </summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(5), PaymentSlow = TimeSpan.FromMinutes(1),
        ProvisioningSlow = TimeSpan.FromMinutes(5);

    private string _location = "";
    /// <summary>
    /// Non-null while a polling loop runs; StartPolling refuses to start a second loop, and Stop
    /// cancels and clears it.
    /// </summary>
    private CancellationTokenSource? _poll;
    private DateTimeOffset _pollSince;

    public OrderUiState State { get; private set; } = OrderUiState.Start;

    public event Action<OrderUiState>? StateChanged;
    public event Action<OrderEffect>? Effect;

    private void Set(OrderUiState s)
    {
        State = s;
        StateChanged?.Invoke(s);
    }

    public async Task OpenAsync(string location)
    {
        _location = location;
        // Resetting to Start drops any order or quote from a previous open; Busy "load" also lets
        // the RunAsync call below pass its one-at-a-time check.
        Set(OrderUiState.Start with { Busy = "load" });
        PhoneContextResult ctx;
        // An API failure while reading the context is treated like an unavailable context, so it
        // ends in the no-internet stage.
        try { ctx = await ports.ContextAsync(location); }
        catch (PhoneApiException) { ctx = new PhoneContextResult.Unavailable("offline"); }
        if (ctx is PhoneContextResult.Unavailable) { Set(State with { Stage = OrderStage.NoInternet, Busy = null }); return; }
        // A context answer that is available but carries no context leads to the access-denied
        // stage.
        if (ctx.ContextOrNull is not { } c) { Set(State with { Stage = OrderStage.AccessDenied, Busy = null }); return; }
        Set(State with { Ctx = c });
        // Only an attempt that is unfinished, has an order id and belongs to this place is
        // resumed; an attempt saved for another place falls through to the offer.
        if (store.Load() is { Done: false, OrderId: { } id } a && a.LocationId == location)
        {
            await RunAsync("load", async () => Apply(await ports.OrderAsync(id)));
            return;
        }
        // Without an order to resume, the offer is shown only if the context makes the offer entry
        // visible.
        Set(State with { Busy = null, Stage = PhoneSsEntry.OrderOffer.Visible(c) ? OrderStage.Offer : OrderStage.CommerceNone });
    }

    public Task RetryLoadAsync() => OpenAsync(_location);

    /// <summary>Back in the window: a payment or provisioning that may have moved on is read again.</summary>
    public Task OnResumedAsync() => State.Stage is OrderStage.TopUp or OrderStage.RecheckTopUp or OrderStage.Provisioning
        && State.Busy is null ? RefreshAsync() : Task.CompletedTask;

    /// <summary>A checkout return link: a paid one rechecks the payment at once, a cancelled one is said.</summary>
    public ReturnMatch OnReturn(CheckoutReturnLink link)
    {
        // A link for another or an older attempt is returned as its match and leaves the state
        // untouched.
        var match = ReturnMatches.Of(link, store.Load());
        if (match != ReturnMatch.Current) return match;
        Set(State with
        {
            ReturnResult = link.Result,
            Stage = link.Result == ReturnResult.Paid && State.Stage == OrderStage.TopUp ? OrderStage.RecheckTopUp : State.Stage,
        });
        // A paid return polls until the server confirms the payment; any other result reads the
        // order once.
        if (link.Result == ReturnResult.Paid) StartPolling();
        else _ = RefreshAsync();
        return match;
    }

    public void Stop()
    {
        _poll?.Cancel();
        _poll = null;
    }

    /// <summary>
    /// Choosing a size clears an error left from the previous quote.
    /// </summary>
    public void SelectPreset(string id) => Set(State with { PresetId = id, ErrorKey = null });

    public void SetConsent(bool on) => Set(State with { Consent = on });

    /// <summary>A quote for the chosen size; a new price of the same size is shown against the old one.</summary>
    public Task QuoteAsync() => RunAsync("quote", async () =>
    {
        var q = await ports.QuoteAsync(_location, State.PresetId);
        // In the Activate stage a quote refreshes the activation price instead of the offer's
        // quote.
        var old = State.Stage == OrderStage.Activate ? State.ActiveQuote : State.Quote;
        // Only a different daily price for the same preset counts as a change: an old quote of
        // 1200 and a new one of 1500 for the same preset give PriceChangedFrom 1200, while a
        // different preset gives null.
        var changed = old is { } o && o.PresetId == q.PresetId && o.DailyMinor != q.DailyMinor ? o.DailyMinor : (long?)null;
        // Every quote resets consent, so a new price must be agreed again.
        Set(State.Stage == OrderStage.Activate
            ? State with { ActiveQuote = q, PriceChangedFrom = changed, Consent = false }
            : State with { Stage = OrderStage.Review, Quote = q, PriceChangedFrom = changed, Consent = false });
    });

    public Task ConfirmOrderAsync() => RunAsync("order", async () =>
    {
        // Without a quote or consent nothing is sent, though the call still passes through Busy.
        if (State.Quote is not { } q || !State.Consent) return;
        // A new attempt id in 32-digit hex form goes with the order request and later into the
        // checkout return link, where ReturnMatches ties a return to this attempt.
        var attempt = new OrderAttempt(Guid.NewGuid().ToString("N"), _location, null, false);
        var e = await ports.CreateAsync(_location, q, attempt.AttemptId);
        Apply(e);
        // The attempt is saved after Apply so that it records the order id from the server's
        // answer.
        store.Save(attempt with { OrderId = State.Order?.Id });
        // The place is "ordered" now: its entries (top-up, provisioning) come with a fresh context.
        if ((await ports.ContextAsync(_location)).ContextOrNull is { } c) Set(State with { Ctx = c });
        Effect?.Invoke(new OrderEffect.ContextChanged());
    });

    public Task OpenCheckoutAsync() => RunAsync("checkout", async () =>
    {
        // A checkout needs both an order and a stored attempt, because the attempt id is carried
        // in the return link.
        if (State.Order is not { } o || store.Load() is not { } a) return;
        var url = await ports.CheckoutUrlAsync(o.Id, CheckoutReturnLink.For(Scheme, a.AttemptId, o.Id));
        Effect?.Invoke(new OrderEffect.OpenExternal(url));
        // An old return result is cleared, and polling starts so that a payment made in the
        // browser shows up on the next poll.
        Set(State with { ReturnResult = null });
        StartPolling();
    });

    /// <summary>
    /// Without an order there is nothing to read, and the task completes at once.
    /// </summary>
    public Task RefreshAsync() => State.Order is { } o ? RunAsync("refresh", async () => Apply(await ports.OrderAsync(o.Id))) : Task.CompletedTask;

    public Task ActivateAsync() => RunAsync("activate", async () =>
    {
        // Activation needs the order, an activation quote and fresh consent; otherwise nothing is
        // sent.
        if (State.Order is not { } o || State.ActiveQuote is not { } q || !State.Consent) return;
        Apply(await ports.ActivateAsync(o.Id, q));
        Effect?.Invoke(new OrderEffect.ContextChanged());
    });

    public Task CancelAsync() => RunAsync("cancel", async () =>
    {
        if (State.Order is not { } o) return;
        Apply(await ports.CancelAsync(o.Id));
        Effect?.Invoke(new OrderEffect.ContextChanged());
    });

    /// <summary>Forgets a finished order and offers a new one.</summary>
    public void StartOver()
    {
        // Polling stops and the stored attempt is cleared so a later OpenAsync does not resume the
        // old order; the place's context is kept.
        Stop();
        store.Clear();
        Set(State with { Stage = OrderStage.Offer, Order = null, Payment = null, Quote = null, ActiveQuote = null, Consent = false,
            PriceChangedFrom = null, ReturnResult = null, ErrorKey = null, ReasonKey = null, Polling = false, Slow = false });
    }

    /// <summary>An order answer ({order, payment}) as the stage it puts the screen in.</summary>
    private void Apply(JsonElement e)
    {
        var o = PhoneOrder.Parse(e.GetProperty("order"));
        // The payment part is optional; without it, Payment becomes null.
        var payment = e.TryGetProperty("payment", out var p) ? PhoneOrderPayment.Parse(p) : null;
        // Unknown order states end in Closed. While the order awaits payment, RecheckTopUp is held
        // only if the screen is already in it and the payment has not failed or been refunded; a
        // payment state of "failed" drops it back to TopUp.
        var stage = o.State switch
        {
            "created" or "awaiting_payment" => State.Stage == OrderStage.RecheckTopUp && payment?.State is not ("failed" or "refunded")
                ? OrderStage.RecheckTopUp : OrderStage.TopUp,
            "paid" => OrderStage.Activate,
            "provisioning" => OrderStage.Provisioning,
            "active" => OrderStage.Active,
            "disputed" => OrderStage.Disputed,
            _ => OrderStage.Closed,
        };
        // Payment is in progress when the stage is a top-up stage and the payment state is
        // "created" or "pending"; both is-patterns bind before the &&.
        var payingNow = stage is OrderStage.TopUp or OrderStage.RecheckTopUp && payment?.State is "created" or "pending";
        // Reaching Active from another live stage changes the place's entries; opening an order
        // that is already active, from Start, raises no effect.
        if (stage == OrderStage.Active && State.Stage != OrderStage.Active && State.Stage != OrderStage.Start)
            Effect?.Invoke(new OrderEffect.ContextChanged());
        // A finished order marks its attempt done, but only when the stored attempt is for this
        // order, so OpenAsync will no longer resume it.
        if (o.Terminal || stage is OrderStage.Active or OrderStage.Closed)
            if (store.Load() is { } a && a.OrderId == o.Id) store.Save(a with { Done = true });
        // On entering Activate, the activation quote defaults to the order's own quote. Polling
        // stays on only if it was already on and something is still pending.
        Set(State with
        {
            Stage = stage, Order = o, Payment = payment, ErrorKey = null,
            ActiveQuote = stage == OrderStage.Activate ? State.ActiveQuote ?? o.Quote : State.ActiveQuote,
            Polling = State.Polling && (payingNow || stage is OrderStage.RecheckTopUp or OrderStage.Provisioning),
        });
        // StartPolling does nothing if a loop already runs; in other stages the loop is stopped
        // once Polling has gone false above.
        if (stage == OrderStage.Provisioning || (stage == OrderStage.RecheckTopUp)) StartPolling();
        else if (!State.Polling) Stop();
    }

    /// <summary>One operation in flight at a time; its failure becomes a text key, a lost connection "no internet".</summary>
    private async Task RunAsync(string busy, Func<Task> op)
    {
        // A second operation is dropped while one runs, except while loading, because OpenAsync
        // itself sets Busy "load" before calling in here.
        if (State.Busy is not null && State.Busy != "load") return;
        Set(State with { Busy = busy, ErrorKey = null });
        try { await op(); }
        catch (PhoneApiException e) when (e.Offline)
        {
            // Going offline during load swaps the screen to the no-internet stage; for other
            // operations the stage stays and only an error text shows.
            Set(busy == "load" ? State with { Stage = OrderStage.NoInternet } : State with { ErrorKey = "noInternet" });
        }
        catch (PhoneApiException e) when (e.Status is 401 or 403 && busy == "load")
        {
            // Only during load does 401 or 403 change the stage; elsewhere these fall to the
            // generic error key below.
            Set(State with { Stage = OrderStage.AccessDenied });
        }
        catch (PhoneApiException e) { Set(State with { ErrorKey = PhoneSelfServeModel.ErrorKey(e.Code) }); }
        finally { Set(State with { Busy = null }); }
    }

    /// <summary>Reads the order every 5 s while a payment or provisioning is pending; a long wait is marked slow.</summary>
    private void StartPolling()
    {
        // Only one loop runs; a second call keeps the first loop and its start time.
        if (_poll is not null) return;
        _poll = new CancellationTokenSource();
        _pollSince = DateTimeOffset.UtcNow;
        var ct = _poll.Token;
        // Slow is reset each time a new loop starts.
        Set(State with { Polling = true, Slow = false });
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(PollEvery, ct); }
                catch (OperationCanceledException) { return; }
                // Without an order the loop keeps waiting rather than stopping.
                if (State.Order is not { } o) continue;
                // A failed read is ignored and tried again on the next tick.
                try { Apply(await ports.OrderAsync(o.Id)); }
                catch (PhoneApiException) { }
                var waited = DateTimeOffset.UtcNow - _pollSince;
                // For example, 70 s into a payment wait passes the 1-minute limit and marks it
                // slow; in provisioning it takes over 5 minutes.
                var slow = waited > (State.Stage == OrderStage.Provisioning ? ProvisioningSlow : PaymentSlow);
                if (slow != State.Slow) Set(State with { Slow = slow });
                // Any other stage, such as Activate after payment, ends the loop; Stop cancels the
                // token, so the while condition fails.
                if (State.Stage is not (OrderStage.TopUp or OrderStage.RecheckTopUp or OrderStage.Provisioning))
                {
                    Set(State with { Polling = false, Slow = false });
                    Stop();
                }
            }
        }, ct);
    }
}
