/*
 * Shows the self-serve selling flow for one location and rebuilds the whole screen from an
 * OrderController's state on every change. The controller's StateChanged and Effect events are
 * posted to the UI thread. Render clears Body and calls one helper per stage, then adds the
 * reason, error, history and cancel parts. Buttons call the controller's async methods and are
 * usually disabled while an operation is busy. On Loaded the controller is opened for the hub's
 * location before any pending checkout return is taken. Later returns are taken only after the
 * start stage, and Closed unsubscribes from the hub and stops the controller.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage;
using Garvora.Phone.Order;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Phone.Ui;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>
/// The selling flow. One controller, one screen; the order state lives in the controller.
/// </summary>
internal sealed class OrderWindow : SsWindow
{
    /// <summary>
    /// Holds all order state; the window reads _ctl.State when rendering and changes state only by
    /// calling controller methods.
    /// </summary>
    private readonly OrderController _ctl;
    /// <summary>
    /// Read once when the window is built and passed to OpenAsync on Loaded; a null LocationId is
    /// replaced so the argument is never null.
    /// </summary>
    private readonly string _location;

    public OrderWindow(PbxHub hub) : base(hub, SsText.T("ssOfferTitle"), 520, 720)
    {
        _location = hub.LocationId ?? "";
        // The Api and ForeignOwnerId are passed as delegates rather than values, so the ports can
        // read them when they are invoked instead of at construction.
        _ctl = new OrderController(
            new PhoneOrderPorts(() => hub.Host.Api, hub.Client, () => hub.ForeignOwnerId),
            hub.OrderStore());
        Body.TestId("order.screen");
        // BeginInvoke runs rendering and effects on the UI thread after the raising call returns;
        // Render ignores the event argument and reads _ctl.State, so it draws whatever state is
        // current when it runs.
        _ctl.StateChanged += _ => Dispatcher.BeginInvoke(Render);
        _ctl.Effect += e => Dispatcher.BeginInvoke(() => OnEffect(e));
        // OpenAsync is awaited before TakeReturn, so a checkout return that was already waiting
        // when the window opened goes to a controller that has loaded this location;
        // OnReturnArrived skips the start stage for the same reason.
        Loaded += async (_, _) =>
        {
            await _ctl.OpenAsync(_location);
            TakeReturn();
        };
        // The hub's event holds a reference to this window, so the handler is removed in Closed
        // together with stopping the controller.
        hub.ReturnArrived += OnReturnArrived;
        // The resume task is discarded; nothing here awaits it or observes its failure.
        Activated += (_, _) => _ = _ctl.OnResumedAsync();
        Closed += (_, _) => { hub.ReturnArrived -= OnReturnArrived; _ctl.Stop(); };
    }

    /// <summary>A return arrives from the checkout. It is handed to this window's controller
    /// through <see cref="OrderController.OnReturn"/> once the window has left its start stage.</summary>
    private void OnReturnArrived()
    {
        // The stage check runs on the UI thread; while the controller is still at Start, the
        // return is not taken here, and the Loaded handler takes it after OpenAsync.
        Dispatcher.BeginInvoke(() =>
        {
            if (_ctl.State.Stage != OrderStage.Start) TakeReturn();
        });
    }

    private void TakeReturn()
    {
        // A null link means no return is waiting, and the controller is not called.
        var link = Hub.TakeReturn();
        if (link == null) return;
        // The match result from the controller is only logged; the screen changes through the
        // controller's StateChanged event.
        var match = _ctl.OnReturn(link);
        Hub.Host.Log.Info("order", $"возврат из кассы: {match}");
    }

    private static CultureInfo Culture => CultureInfo.CurrentUICulture;

    private void OnEffect(OrderEffect e)
    {
        switch (e)
        {
            // Effects are one-shot actions, not state, so they are handled here instead of in
            // Render.
            case OrderEffect.OpenExternal o: PbxHub.OpenExternal(o.Url); break;
            // The refresh task is not awaited.
            case OrderEffect.ContextChanged: Hub.RefreshAsync(); break;
        }
    }

    // --- Rendering. Every stage is a function of state; a busy operation disables its
    // controls. -------------------------------------------------------------------------------------

    private void Render()
    {
        // Every render starts from an empty Body, so no control or event handler outlives one
        // state; helpers only append.
        var s = _ctl.State;
        Body.Children.Clear();
        // The indeterminate bar is added first, above the stage content, whenever an operation is
        // busy or a payment is being polled.
        if (s.Busy != null || s.Polling)
        {
            Body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4,
                Margin = new Thickness(0, 0, 0, 8) });
        }

        // TopUp and RecheckTopUp share one helper, which stops after the payment note for
        // RecheckTopUp; any stage not listed, such as Start, adds nothing here.
        switch (s.Stage)
        {
            case OrderStage.NoInternet:
                Body.Children.Add(Kit.Text(PhoneStrings.NoInternet, "Garvora.Text.Body"));
                Body.Children.Add(Spaced(RetryButton("order-retry", () => _ctl.RetryLoadAsync())));
                break;
            case OrderStage.AccessDenied:
                Body.Children.Add(Kit.Text(SsText.T("ssManageRevoked"), "Garvora.Text.Body")
                    .TestId("order-denied"));
                break;
            case OrderStage.CommerceNone: Companion(s); break;
            case OrderStage.Offer: Offer(s); break;
            case OrderStage.Review: Review(s); break;
            case OrderStage.TopUp:
            case OrderStage.RecheckTopUp: TopUp(s); break;
            case OrderStage.Activate: Activate(s); break;
            case OrderStage.Provisioning: Provisioning(s); break;
            case OrderStage.Active: Active(s); break;
            case OrderStage.Disputed:
                Body.Children.Add(Kit.Text(SsText.T("ssPaymentDisputed"), "Garvora.Text.Body")
                    .TestId("order-disputed"));
                break;
            case OrderStage.Closed: ClosedStage(s); break;
            default: break;
        }

        // Reason and error are added after the stage content for every stage, so a stage helper
        // only has to avoid repeating them.
        if (s.ReasonKey != null)
        {
            Body.Children.Add(Kit.Text(SsText.T(s.ReasonKey), "Garvora.Text.Body", 8).TestId("order-reason"));
        }

        if (s.ErrorKey != null)
        {
            Body.Children.Add(Kit.Colored(Kit.Text(SsText.T(s.ErrorKey), "Garvora.Text.Body", 8),
                "Garvora.Brand.Danger.Brush").TestId("order-error"));
        }

        // History needs both an order and the OrderHistory entry to be visible.
        if (s.Order != null && s.Visible(PhoneSsEntry.OrderHistory)) History(s);

        // Cancellation only before provisioning; disabled while anything is in flight.
        var o = s.Order;
        // Cancel is offered for any state in the controller's Cancellable set except
        // "provisioning"; the confirmation dialog runs in CancelAsync.
        if (o != null && OrderController.Cancellable.Contains(o.State)
            && o.State != "provisioning")
        {
            var cancel = Kit.TextButton(SsText.T("ssCancelOrder"), "order-cancel", () => CancelAsync());
            // The button stays visible while busy but cannot be pressed, so a second request
            // cannot start during one in flight.
            cancel.IsEnabled = s.Busy == null;
            Body.Children.Add(Spaced(cancel));
        }
    }

    /// <summary>
    /// Only the top margin is replaced; left, right and bottom are kept, and the same control is
    /// returned so calls can be chained.
    /// </summary>
    private static T Spaced<T>(T e, double top = 12) where T : Control
    {
        e.Margin = new Thickness(e.Margin.Left, top, e.Margin.Right, e.Margin.Bottom);
        return e;
    }

    /// <summary>
    /// A full-width primary button with the default 12 top spacing; callers pass the enabled rule,
    /// usually no busy operation.
    /// </summary>
    private Button Primary(string text, string testId, bool enabled, Action onClick)
    {
        var b = Kit.Button(text, primary: true, testId: testId, onClick: onClick);
        b.IsEnabled = enabled;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        return Spaced(b);
    }

    /// <summary>
    /// The panel is added to Body before the caller fills it, so the order of Section calls sets
    /// the vertical order on screen.
    /// </summary>
    private StackPanel Section(string testId)
    {
        var e = new StackPanel();
        e.TestId(testId);
        Body.Children.Add(e);
        return e;
    }

    private void Companion(OrderUiState s)
    {
        var c = Section(PhoneUiElements.Id(PhoneUiElement.CommerceOffer));
        c.Children.Add(Kit.Text(SsText.T("ssCommerceNoneTitle"), "Garvora.Text.Section"));
        c.Children.Add(Kit.Text(SsText.T("ssOfferByoc"), "Garvora.Text.Body", 6));
        // The general body text is left out when a reason is set, because Render shows the reason
        // after this section.
        if (s.ReasonKey == null) c.Children.Add(Kit.Text(SsText.T("ssCommerceNoneBody"), "Garvora.Text.Body", 6));
    }

    private void Offer(OrderUiState s)
    {
        var c = Section(PhoneUiElements.Id(PhoneUiElement.CommerceOffer));
        c.Children.Add(Kit.Text(SsText.T("ssPbxNoneHint"), "Garvora.Text.Body"));
        c.Children.Add(Kit.Text(SsText.T("ssOfferByoc"), "Garvora.Text.Body", 6));
        // Falls back to the external hint when Ctx is null or its commerce hint key is null.
        c.Children.Add(Kit.Caption(SsText.T(s.Ctx?.Commerce.HintKey ?? "ssCommerceExternalHint"), top: 6));

        // The self-serve presets, one radio button each.
        c.Children.Add(Kit.Label(SsText.T("ssOfferSize")));
        var presets = new StackPanel();
        // The Checked handler is attached after the initializer sets IsChecked, so building the
        // checked button does not call SelectPreset again.
        foreach (var id in OrderPresets.SelfServe)
        {
            var radio = new WpfRadioButton
            {
                Content = OrderText.Preset(id),
                IsChecked = id == s.PresetId,
                GroupName = "order-preset",
                MinHeight = 36,
                Margin = new Thickness(0, 4, 0, 0),
            }.TestId("order-preset-" + id);
            radio.Checked += (_, _) => _ctl.SelectPreset(id);
            presets.Children.Add(radio);
        }
        c.Children.Add(presets);
        // The quote request is shown only when the OrderQuote entry is visible and is disabled
        // while busy.
        if (s.Visible(PhoneSsEntry.OrderQuote))
        {
            var next = Primary(SsText.T("ssNextQuote"), "order-quote-request",
                enabled: s.Busy == null, onClick: () => _ctl.QuoteAsync());
            c.Children.Add(next);
        }
    }

    // --- Money rendering. Minor units only. -------------------------------------------------------

    private static string M(long minor, string currency) => OrderText.Money(minor, currency, Culture);

    /// <summary>
    /// Builds the quote card from one quote; every amount is formatted in that quote's currency.
    /// </summary>
    private static Border QuoteFacts(PhoneOrderQuote q)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.Text(OrderText.Preset(q.PresetId), "Garvora.Text.Section"));
        panel.Children.Add(Kit.Text(SsText.F("ssQuotePerDay", ("price", M(q.DailyMinor, q.Currency))),
            "Garvora.Text.Title", 4));
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteEstimate", ("price", M(q.Estimate30DaysMinor,
            q.Currency))), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Caption(SsText.T("ssQuoteEstimateHint")));
        // The rate text appears only when tax is "added_on_top" and a rate is present; any other
        // mode, or a missing rate, shows the tax-included text.
        var tax = q.TaxMode == "added_on_top" && q.TaxRateBps is int rate
            ? SsText.F("ssQuoteTaxOnTop", ("rate", OrderText.Rate(rate)))
            : SsText.T("ssQuoteTaxIncluded");
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteTax", ("tax", tax)), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteCountry", ("country",
            OrderText.Country(q.Country, Culture))), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Text(SsText.F("ssQuotePlacement", ("region",
            OrderText.Placement(q.Cloud, Culture))), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteRequired", ("price", M(q.RequiredBalanceMinor,
            q.Currency))), "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Text(SsText.F("ssQuoteRecommended", ("price", M(q.RecommendedTopUpMinor,
            q.Currency))), "Garvora.Text.Body", 4));
        // The balance line appears only when the quote carries an available balance.
        if (q.AvailableBalanceMinor is long available)
            panel.Children.Add(Kit.Text(SsText.F("ssQuoteBalance", ("price", M(available, q.Currency))),
                "Garvora.Text.Body", 4));
        panel.Children.Add(Kit.Caption(SsText.F("ssQuoteChargeRule", ("days", 7)),
            top: 6));
        panel.Children.Add(Kit.Caption(SsText.T("ssQuoteNotIncluded"), top: 4));
        panel.Children.Add(Kit.Caption(SsText.T("ssQuoteOffer") + " · " + q.TermsVersion, top: 4));
        panel.Children.Add(Kit.Caption(SsText.F("ssQuoteValidUntil", ("time", OrderText.DateTime(
            q.ExpiresAt, Culture))), top: 4));
        return Kit.Card(panel, 8);
    }

    private static void PriceChanged(OrderUiState s, PhoneOrderQuote q, Panel p)
    {
        // With no earlier price nothing is added; with an earlier daily price of 1200 and a new
        // one of 1500, both amounts are shown in the quote's currency.
        if (s.PriceChangedFrom is not long old) return;
        p.Children.Add(Kit.Colored(Kit.Text(SsText.F("ssQuoteChanged", ("old", M(old, q.Currency)),
            ("new", M(q.DailyMinor, q.Currency))), "Garvora.Text.Body", 6), "Garvora.Brand.Danger.Brush")
            .TestId("order-price-changed"));
    }

    private WpfCheckBox Consent(OrderUiState s)
    {
        // The switch shows s.Consent and reports changes to SetConsent; the confirm and activate
        // buttons read s.Consent, so they enable only on a later render.
        var box = Kit.Switch(SsText.T("ssQuoteConsent"), null, s.Consent, "order-consent", _ctl.SetConsent);
        box.Margin = new Thickness(0, 12, 0, 0);
        return box;
    }

    /// <summary>
    /// Checked against the current time only while rendering, so a quote that expires on an idle
    /// screen still looks valid until the next render.
    /// </summary>
    private static bool Expired(PhoneOrderQuote q) =>
        q.Expired(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>
    /// A missing quote draws nothing. An expired quote offers only a new quote. Otherwise consent
    /// and confirm appear only when sales are available, and without them the facts are shown with
    /// no way to confirm.
    /// </summary>
    private void Review(OrderUiState s)
    {
        var q = s.Quote;
        if (q == null) return;
        var p = Section(PhoneUiElements.Id(PhoneUiElement.QuoteReview));
        p.Children.Add(Kit.Text(SsText.T("ssQuoteTitle"), "Garvora.Text.Section"));
        PriceChanged(s, q, p);
        p.Children.Add(QuoteFacts(q));
        if (Expired(q))
        {
            p.Children.Add(Kit.Text(SsText.T("ssQuoteExpired"), "Garvora.Text.Body", 8));
            p.Children.Add(Primary(SsText.T("ssNextQuote"), "order-quote-refresh",
                s.Busy == null, () => _ctl.QuoteAsync()));
            return;
        }

        if (q.SalesAvailable)
        {
            p.Children.Add(Consent(s));
            p.Children.Add(Primary(SsText.T("ssQuoteConfirm"), "order-confirm",
                s.Consent && s.Busy == null, () => _ctl.ConfirmOrderAsync()));
        }
    }

    /// <summary>
    /// Draws the payment note, then the top-up section unless the payment is being rechecked; both
    /// the top-up and invoice buttons open the checkout.
    /// </summary>
    private void TopUp(OrderUiState s)
    {
        var o = s.Order;
        if (o == null) return;
        PaymentNote(s);
        if (s.Stage == OrderStage.RecheckTopUp) return;
        var p = Section(PhoneUiElements.Id(PhoneUiElement.OrderTopUp));
        p.Children.Add(Kit.Text(SsText.T("ssTopUpTitle"), "Garvora.Text.Section"));
        p.Children.Add(Kit.Text(SsText.F("ssQuoteRequired", ("price", M(o.Quote.RequiredBalanceMinor,
            o.Quote.Currency))), "Garvora.Text.Body", 6));
        p.Children.Add(Kit.Text(SsText.F("ssQuoteRecommended", ("price", M(o.Quote.RecommendedTopUpMinor,
            o.Quote.Currency))), "Garvora.Text.Body", 4));
        p.Children.Add(Kit.Caption(SsText.T(s.Ctx?.Commerce.HintKey ?? "ssCommerceExternalHint"), top: 6));
        if (s.Visible(PhoneSsEntry.OrderTopUp))
        {
            // The button is relabelled as a retry when either the order's payment status or the
            // payment record says "failed".
            var retry = o.PaymentStatus == "failed" || s.Payment?.State == "failed";
            p.Children.Add(Primary(SsText.T(retry ? "ssPaymentRetry" : "ssTopUpCta"),
                "order-top-up", s.Busy == null, () => _ctl.OpenCheckoutAsync()));
        }

        if (s.Visible(PhoneSsEntry.OrderInvoice))
        {
            var invoice = Kit.Button(SsText.T("ssInvoiceCta"), primary: false,
                testId: PhoneUiElements.Id(PhoneUiElement.OrderInvoice),
                onClick: () => _ctl.OpenCheckoutAsync());
            invoice.IsEnabled = s.Busy == null;
            invoice.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Added to Body rather than to the section, so it appears just below the section that
            // was already added.
            Body.Children.Add(Spaced(invoice, 8));
        }
    }

    private void PaymentNote(OrderUiState s)
    {
        var o = s.Order;
        if (o == null) return;
        var pay = s.Payment;
        // The first match wins: recheck, then refunded, then failed, then a cancelled checkout
        // return, then polling. For example, a failed payment that is still polled shows the
        // failed text, and the checking hint below still appears because Polling is set.
        var status = s.Stage == OrderStage.RecheckTopUp ? SsText.T("ssPaymentChecking")
            : pay?.State == "refunded" || o.PaymentStatus == "refunded" ? SsText.T("ssPaymentRefunded")
            : pay?.State == "failed" || o.PaymentStatus == "failed" ? SsText.T("ssPaymentFailed")
            : s.ReturnResult == ReturnResult.Cancelled ? SsText.T("ssPaymentCancelled")
            : s.Polling ? SsText.T("ssPaymentChecking") : null;
        // Without a status and without the slow flag the section is skipped entirely.
        if (status == null && !s.Slow) return;
        var p = Section(PhoneUiElements.Id(PhoneUiElement.OrderPaymentStatus));
        if (status != null) p.Children.Add(Kit.Text(status, "Garvora.Text.Section"));
        if (s.Stage == OrderStage.RecheckTopUp || s.Polling)
            p.Children.Add(Kit.Caption(SsText.T("ssPaymentCheckingHint"), top: 4));
        if (s.Slow)
        {
            p.Children.Add(Kit.Text(SsText.T("ssPaymentSlow"), "Garvora.Text.Body", 6));
            var refresh = Kit.Button(PhoneStrings.Retry, false, "order-refresh", () => _ctl.RefreshAsync());
            refresh.IsEnabled = s.Busy == null;
            p.Children.Add(Spaced(refresh, 8));
        }
    }

    /// <summary>
    /// Shown once the payment is credited and uses the quote to activate. An expired quote offers
    /// only a new quote. The full quote card is repeated only when the price changed, and
    /// activation needs consent and no busy operation.
    /// </summary>
    private void Activate(OrderUiState s)
    {
        var q = s.ActiveQuote;
        if (q == null) return;
        var p = Section(PhoneUiElements.Id(PhoneUiElement.OrderPaymentStatus));
        p.Children.Add(Kit.Text(SsText.T("ssPaymentCredited"), "Garvora.Text.Section"));
        PriceChanged(s, q, p);
        if (Expired(q))
        {
            p.Children.Add(Kit.Text(SsText.T("ssQuoteExpired"), "Garvora.Text.Body", 8));
            p.Children.Add(Primary(SsText.T("ssNextQuote"), "order-quote-refresh",
                s.Busy == null, () => _ctl.QuoteAsync()));
            return;
        }

        if (s.PriceChangedFrom != null) p.Children.Add(QuoteFacts(q));
        p.Children.Add(Consent(s));
        p.Children.Add(Primary(SsText.T("ssActivate"), "order-activate",
            s.Consent && s.Busy == null, () => _ctl.ActivateAsync()));
        p.Children.Add(Kit.Caption(SsText.T("ssProvNoCharge"), top: 6));
    }

    private void Provisioning(OrderUiState s)
    {
        var o = s.Order;
        if (o == null) return;
        // The stage comes from both the order state and the machine status; a null result leaves
        // every step unchecked.
        var stage = PhoneSsProvisioningStage.Of(o.State, o.VmStatus);
        var p = Section(PhoneUiElements.Id(PhoneUiElement.OrderProvisioning));
        p.Children.Add(Kit.Text(SsText.T("ssProvTitle"), "Garvora.Text.Section"));
        var order = new[]
        {
            PhoneSsProvisioningStage.Request, PhoneSsProvisioningStage.Machine,
            PhoneSsProvisioningStage.Network, PhoneSsProvisioningStage.Ready,
        };
        // IndexOf gives -1 for a stage outside the four steps, such as Retrying, so no step is
        // checked or highlighted then.
        var at = stage == null ? -1 : Array.IndexOf(order, stage);
        for (var i = 0; i < order.Length; i++)
        {
            // Steps up to and including the current one get a check. For example, Network is at
            // index 2, so Request, Machine and Network are checked, Network is in the section
            // style, and Ready keeps a dot.
            var label = (at >= 0 && i <= at ? "✓ " : "· ") + SsText.T(order[i].LabelKey);
            p.Children.Add(Kit.Text(label, order[i] == stage ? "Garvora.Text.Section" : "Garvora.Text.Body",
                top: 4));
        }

        if (stage == PhoneSsProvisioningStage.Retrying)
            p.Children.Add(Kit.Text(SsText.T("ssProvRetrying"), "Garvora.Text.Body", 6));
        p.Children.Add(Kit.Caption(SsText.T("ssProvNoCharge"), top: 6));
        if (s.Slow) p.Children.Add(Spaced(Kit.Button(PhoneStrings.Retry, false,
            "order-refresh", () => _ctl.RefreshAsync()), 8));
    }

    private void Active(OrderUiState s)
    {
        var p = Section(PhoneUiElements.Id(PhoneUiElement.OrderProvisioning));
        p.Children.Add(Kit.Text(SsText.T("ssProvReady"), "Garvora.Text.Section"));
        p.Children.Add(Kit.Text(SsText.T("ssPbxActiveHint"), "Garvora.Text.Body", 6));
        // The setup button opens the manage web page for PBX setup and is shown only when the
        // PbxSetup entry is visible.
        if (s.Visible(PhoneSsEntry.PbxSetup))
            p.Children.Add(Primary(SsText.T("ssSetupCta"), "order-open-setup",
                true, () => Hub.OpenManageWeb(ManagePurpose.PbxSetup, null)));
    }

    private void ClosedStage(OrderUiState s)
    {
        var o = s.Order;
        if (o == null) return;
        // Only "failed_final" and the two cancel states get their own text; every other closed
        // state shows the ended text.
        var text = o.State switch
        {
            "failed_final" => SsText.T("ssProvFailed"),
            "cancelled" or "cancelling" => SsText.T("sseOrderCancelled"),
            _ => SsText.T("ssPbxEnded"),
        };
        Body.Children.Add(Kit.Text(text, "Garvora.Text.Body").TestId("order-closed"));
        // Starting over needs a terminal order and the OrderOffer entry to be visible.
        if (o.Terminal && s.Visible(PhoneSsEntry.OrderOffer))
            Body.Children.Add(Primary(SsText.T("ssNextQuote"), "order-start-over", true,
                _ctl.StartOver));
    }

    /// <summary>
    /// Builds a card with the ordered preset and daily price. The status comes from the payment
    /// record when one exists and from the order otherwise, and the amount prefix appears only with
    /// a payment record.
    /// </summary>
    private void History(OrderUiState s)
    {
        var o = s.Order;
        if (o == null) return;
        var p = new StackPanel();
        p.Children.Add(Kit.Text(SsText.T("ssHistoryTitle"), "Garvora.Text.Section"));
        p.Children.Add(Kit.Text(OrderText.Preset(o.Quote.PresetId) + " · " + SsText.F("ssQuotePerDay",
            ("price", M(o.Quote.DailyMinor, o.Quote.Currency))), "Garvora.Text.Body", 4));
        var p2 = s.Payment;
        var status = PaymentStatusText(p2?.State ?? o.PaymentStatus);
        p.Children.Add(Kit.Caption(p2 == null ? status : M(p2.AmountMinor, p2.Currency) + " · " + status,
            top: 4));
        Body.Children.Add(Kit.Card(p, 16).TestId(PhoneUiElements.Id(PhoneUiElement.OrderHistory)));
    }

    /// <summary>
    /// Maps payment status strings to texts; "created" and "pending" share the checking text, and
    /// any unknown value shows the empty-history text.
    /// </summary>
    private static string PaymentStatusText(string status) => status switch
    {
        "settled" => SsText.T("ssPaymentCredited"),
        "created" or "pending" => SsText.T("ssPaymentChecking"),
        "failed" => SsText.T("ssPaymentFailed"),
        "refunded" => SsText.T("ssPaymentRefunded"),
        "disputed" => SsText.T("ssPaymentDisputed"),
        _ => SsText.T("ssHistoryEmpty"),
    };

    /// <summary>
    /// Asks for confirmation of the irreversible cancel first; if it is declined, the controller is
    /// not called.
    /// </summary>
    private async Task CancelAsync()
    {
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Scaffold, SsText.T("ssCancelOrder"),
            SsText.T("ssCancelOrderConfirm"), SsText.T("ssCancelOrder"))) return;
        await _ctl.CancelAsync();
    }
}
