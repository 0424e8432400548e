/*
 * Builds the translation controls shown during a call: an offer card, or outside the sheet a
 * compact chip that opens it, a duration warning with an extend action, and a stop-reason card.
 * Block reads the session's Ui state once, stacks only the pieces that are present and returns
 * null when none are. Each card wires its buttons to async session methods and sets their enabled
 * state from Answering or Busy at build time, so changes appear only when the block is rebuilt.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

internal static class CallTranslateFlow
{
    /// <summary>
    /// Public identifiers attached to the generated cards and buttons, so code outside this class
    /// can refer to the same values.
    /// </summary>
    public const string AnchorOffer = "translate-offer";
    public const string AnchorOfferYes = "translate-offer-yes";
    public const string AnchorOfferNo = "translate-offer-no";
    public const string AnchorOfferChip = "translate-offer-chip";
    public const string AnchorStopReason = "translate-stop-reason";
    public const string AnchorStopFix = "translate-stop-fix";
    public const string AnchorDurationWarn = "translate-duration-warn";
    public const string AnchorExtend = "translate-extend";

    /// <summary>
    /// UTC Unix milliseconds, the clock that LiveSinceMs and LastLiveMs are measured against when
    /// passed to Minutes.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public static Control? Block(CallTranslateSession s, Func<string, string> langName,
        bool inSheet, Action? openSheet)
    {
        var ui = s.Ui;
        // Inside the sheet the full Offer is shown; outside it the OfferCard variant is used
        // instead.
        var offer = inSheet ? ui.Offer : ui.OfferCard;
        // The chip needs somewhere to send its click, so it exists only outside the sheet and only
        // with an openSheet callback; the later openSheet! relies on this check.
        var chip = !inSheet && openSheet is not null ? ui.OfferChip : null;
        var hasBlock = offer is not null
            || chip is not null
            || ui.Warn is not null
            || ui.StopReason is not null;
        // Returning null rather than an empty panel lets the caller leave the slot out entirely.
        if (!hasBlock) return null;
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0), };
        if (offer is not null) panel.Children.Add(Offer(s, offer, langName));
        if (chip is not null) panel.Children.Add(Chip(chip, langName, openSheet!));
        if (ui.Warn is not null) panel.Children.Add(Warn(s));
        if (ui.StopReason is not null) panel.Children.Add(Stop(s, ui.StopReason, langName));
        return panel;
    }

    private static Control Offer(CallTranslateSession s, TranslateOffer o,
        Func<string, string> langName)
    {
        // OfferTexts chooses the string keys and language codes for this offer, taking the current
        // guest language into account.
        var t = CallTranslateLogic.OfferTexts(o, s.Ui.CurrentGuest);

        // Fills the lang and from placeholders with display names; an absent language code becomes
        // an empty string rather than failing.
        string Key(string key) => PhoneStrings.Table.Format(key,
            ("lang", t.Lang is { } l ? langName(l) : ""),
            ("from", t.From is { } f ? langName(f) : ""));

        var question = Key(t.QuestionKey);
        var body = new StackPanel();
        var lbl = Kit.Text(question, "Garvora.Text.Body");
        lbl.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(lbl);
        var choices = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), };
        var busy = s.Ui.Answering;
        var yes = Kit.Button(Key(t.YesKey), true, AnchorOfferYes,
            () => s.AnswerOfferAsync(true));
        yes.Margin = new Thickness(0, 0, 8, 4);
        yes.MinHeight = 36;
        yes.IsEnabled = !busy;
        choices.Children.Add(yes);
        var no = Kit.Button(Key(t.NoKey), false, AnchorOfferNo,
            () => s.AnswerOfferAsync(false));
        no.Margin = new Thickness(0, 0, 8, 4);
        no.MinHeight = 36;
        no.IsEnabled = !busy;
        choices.Children.Add(no);
        body.Children.Add(choices);
        if (t.ContinuesKey is { } cont)
        {
            var note = Kit.Caption(Key(cont));
            note.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(note);
        }

        var card = Kit.Card(body).TestId(AnchorOffer);
        // The formatted question also serves as the accessible name of the group.
        return UiaGroup.Of(card, PhoneUiElements.Id(PhoneUiElement.TranslateOfferCard), question);
    }

    private static Control Chip(TranslateOffer o, Func<string, string> langName, Action openSheet)
    {
        // The visible label carries only a short code, while the accessible name uses the full
        // language name.
        var label = PhoneStrings.CtrOfferChip(CallTranslateChip.Code(o.Lang));
        var name = PhoneStrings.CtrOfferChipA11y(langName(o.Lang));
        var chip = PhoneChips.Toggle(label, on: false, testId: AnchorOfferChip,
            a11y: name, onClick: openSheet);
        chip.HorizontalAlignment = HorizontalAlignment.Center;
        return UiaGroup.Of(chip, PhoneUiElements.Id(PhoneUiElement.TranslateOfferChip), name);
    }

    private static Control Warn(CallTranslateSession s)
    {
        var ui = s.Ui;
        // Counts from LiveSinceMs to the present, so the minute shown is fixed at the moment the
        // card is built.
        var min = CallTranslateLogic.Minutes(ui.LiveSinceMs, Now());
        var text = PhoneStrings.CtrDurationWarn(min);
        var dock = new DockPanel { LastChildFill = true, };
        var extend = Kit.TextButton(PhoneStrings.CtrExtend, AnchorExtend,
            () => s.ExtendAsync());
        extend.IsEnabled = !ui.Answering;
        DockPanel.SetDock(extend, Dock.Right);
        // Extend is docked right before the label is added because with LastChildFill the last
        // child takes the remaining width; reversing the order would let the button fill it.
        dock.Children.Add(extend);
        var lbl = Kit.Text(text, "Garvora.Text.Body");
        lbl.TextWrapping = TextWrapping.Wrap;
        lbl.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(lbl);
        var card = Kit.Card(dock).TestId(AnchorDurationWarn);
        return UiaGroup.Of(card, PhoneUiElements.Id(PhoneUiElement.TranslateDurationWarnCard), text);
    }

    private static Control Stop(CallTranslateSession s, TranslateStopUi r,
        Func<string, string> langName)
    {
        var ui = s.Ui;
        // Once LastLiveMs is set the duration is frozen there; with LiveSinceMs 0 and LastLiveMs
        // 180000 the span is 180000 ms however late the card is drawn.
        var minutes = CallTranslateLogic.Minutes(ui.LiveSinceMs, ui.LastLiveMs ?? Now());
        // With no known guest language the lang placeholder falls back to the CtrAuto string.
        var guestName = ui.CurrentGuest is { } g ? langName(g) : PhoneStrings.CtrAuto;
        var text = PhoneStrings.Table.Format(r.TextKey,
            ("min", minutes), ("lang", guestName));
        var dock = new DockPanel { LastChildFill = true, };
        // A "side_failed" stop gets no close button, so it cannot be dismissed from this card.
        if (r.Reason != "side_failed")
        {
            var close = Kit.TextButton("✕", "translate-stop-close", s.DismissStop);
            close.A11yName(PhoneStrings.CtrDone);
            close.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(close, Dock.Right);
            dock.Children.Add(close);
        }

        var body = new StackPanel();
        var lbl = Kit.Text(text, "Garvora.Text.Body");
        lbl.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(lbl);
        if (r.WhyKey is { } why)
        {
            var whyLbl = Kit.Caption(PhoneStrings.Table.Get(why));
            whyLbl.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(whyLbl);
        }

        // The fix button needs both a label key and a Fix value; a key alone shows nothing.
        if (r.FixKey is { } fix && r.Fix.HasValue)
        {
            var fixBtn = Kit.TextButton(PhoneStrings.Table.Get(fix), AnchorStopFix,
                () => s.StopFixAsync());
            fixBtn.HorizontalAlignment = HorizontalAlignment.Left;
            // Gated on Busy, whereas the offer and extend buttons check Answering.
            fixBtn.IsEnabled = !ui.Busy;
            body.Children.Add(fixBtn);
        }

        dock.Children.Add(body);
        var card = Kit.Card(dock).TestId(AnchorStopReason);
        return UiaGroup.Of(card, PhoneUiElements.Id(PhoneUiElement.TranslateStopReasonCard), text);
    }
}
