using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Garvora.Phone.Strings;
using Control = Avalonia.Controls.Control;
using KeyEventArgs = Avalonia.Input.KeyEventArgs;
using TextBlock = Avalonia.Controls.TextBlock;
using TextWrapping = Avalonia.Media.TextWrapping;
using Garvora.Phone.Discovery;
using System.Threading.Tasks;

namespace Garvora.Phone.Ui;

/// <summary>Per-place connection state. Groupware brands get their
/// own testids anchored on the row-name caption; telephone rows keep the
/// pre-existing account-sip-* ids.</summary>
[ExcludeFromCodeCoverage]
internal static class BrandRows
{
    /// <summary>
    /// Ids for brand rows are built by appending the brand. With a null brand most become a bare
    /// prefix ending in a dash, except AccountBrand, which then gives the list id. Any other
    /// element falls back to the shared id table.
    /// </summary>
    public static string Anchor(PhoneUiElement e, string? brand = null) => e switch
    {
        PhoneUiElement.PlacesBrand => "places-brand-" + brand,
        PhoneUiElement.PlacesBrandStatus => "places-brand-status-" + brand,
        PhoneUiElement.PlacesLimit => "places-limit",
        PhoneUiElement.PlacesRuConsent => "places-ru-consent",
        PhoneUiElement.IncomingBrand => "incoming-brand",
        PhoneUiElement.CallBrand => "call-brand",
        PhoneUiElement.AccountBrand => brand is null ? "account-brands" : "account-brand-" + brand,
        PhoneUiElement.AccountBrandDisconnect => "account-brand-disconnect-" + brand,
        PhoneUiElement.AccountBrandReconnect => "account-brand-reconnect-" + brand,
        PhoneUiElement.AccountSignOutAll => "account-sign-out-all",
        _ => PhoneUiElements.Id(e),
    };

    /// <summary>Status caption under/over a row name. null == "connected".
    /// During a rediscovery an unresolved preview lost its outcome, so the
    /// caption says "searching…" until the sweep lands (never a blank/ok
    /// row the next poll may contradict).</summary>
    public static string? StatusText(BrandOutcome? o, bool searching)
    {
        // A sweep only replaces a missing or Connected outcome. A real failure status still shows
        // during a rediscovery, so the user is not told "searching…" about a brand that has
        // already failed.
        if (searching && (o is null || o.Status == BrandStatus.Connected))
            return PhoneStrings.MbStatusSearching;
        // A null outcome, Connected or any status not listed gives null, which callers treat as
        // "no caption".
        return o?.Status switch
        {
            BrandStatus.NoPlaces => PhoneStrings.MbStatusNoPlaces,
            BrandStatus.NoAccount => PhoneStrings.MbStatusNoAccount,
            BrandStatus.NeedsSignin => PhoneStrings.MbStatusNeedsSignin,
            BrandStatus.LinkRequired => PhoneStrings.MbStatusLinkRequired(o.Brand),
            BrandStatus.Error => PhoneStrings.MbStatusError,
            BrandStatus.Disconnected => PhoneStrings.MbBrandDisconnected(o.Brand),
            _ => null,
        };
    }

    /// <summary>Name + status caption, with the inline sign-in form under
    /// the error (iPhone account-row shape, reused for sign-in-capable
    /// groupware brands). Never shown while searching.</summary>
    public static Control Header(string brand, BrandOutcome? o, bool searching,
        Func<string, string, Task<BrandSignIn>>? signIn = null,
        Func<string, Task>? reconnect = null)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        var name = Kit.Label(brand).TestId(Anchor(PhoneUiElement.PlacesBrand, brand));
        stack.Children.Add(name);
        var status = StatusText(o, searching);
        if (status is not null)
        {
            var row = Kit.Caption(status).TestId(Anchor(PhoneUiElement.PlacesBrandStatus, brand));
            // Error is painted in danger colour only outside a sweep. During a sweep the error
            // text still shows, but uncoloured.
            if (o?.Status == BrandStatus.Error && !searching) Kit.Colored(row, "Garvora.Brand.Danger.Brush");
            stack.Children.Add(row);
        }
        // Name + status as ONE control for narration (account_list);
        // not keyboard-focusable: sighted users already see both lines.
        AutomationProperties.SetName((StyledElement)name, status is null ? brand : brand + " · " + status);
        // The sign-in and reconnect forms are never built during a sweep, so neither can be used
        // while the outcome is about to change.
        if (signIn is not null && !searching && BrandHub.SignInOffered(o))
            stack.Children.Add(SignIn(brand, pw => signIn(brand, pw)));
        if (reconnect is not null && !searching && o?.Status == BrandStatus.Disconnected)
            stack.Children.Add(Reconnect(brand, reconnect, "places-brand-reconnect-" + brand));
        return stack;
    }

    /// <summary>Per-brand "Відновити" for a disconnected row, like the
    /// telephone list - one verified account attaches every place, then the
    /// normal discovery sweep repopulates the row. testId differs per screen
    /// (same contract as sign-out).</summary>
    public static Button Reconnect(string brand, Func<string, Task> reconnect, string testId)
    {
        // The button refers to itself inside its own click handler, so it is declared before it is
        // assigned.
        Button? go = null;
        go = Kit.TextButton(PhoneStrings.MbBrandReconnect, testId, () =>
        {
            // Disabled on the first click so repeated clicks cannot start parallel reconnects.
            // Nothing in this method enables it again, and the task is not awaited.
            go!.IsEnabled = false;
            _ = reconnect(brand);
        });
        return go;
    }

    /// <summary>Collapsed per-row disclosure (iPhone mb-signin shape),
    /// password box + Submit; busy guard + failure recovery like the first
    /// sign-in page. The caller owns the outcome mapping: Connected collapses
    /// the form + posts "searching…"; anything else shows the hint instead.</summary>
    public static Control SignIn(string brand, Func<string, Task<BrandSignIn>> submit, string prefix = "places-brand-signin")
    {
        var stack = new StackPanel();
        var form = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The form starts collapsed; only the open button reveals it.
        form.Visibility = Visibility.Collapsed;
        var pw = new PasswordBox { Margin = new Thickness(0, 4, 0, 0) }
            .TestId(prefix + "-password");
        AutomationProperties.SetName((StyledElement)pw, PhoneStrings.AppPassword);
        var error = Kit.Colored(Kit.Caption("", 4), "Garvora.Brand.Danger.Brush").TestId(prefix + "-error");
        error.Visibility = Visibility.Collapsed;
        Button? open = null;
        open = Kit.TextButton(PhoneStrings.AppSignIn, prefix + "-" + brand, () =>
        {
            // Opening swaps the disclosure button for the form and moves focus to the password
            // box, so typing and Enter work at once.
            form.Visibility = Visibility.Visible; open!.Visibility = Visibility.Collapsed; pw.Focus();
        });
        open.HorizontalAlignment = HorizontalAlignment.Left;
        // Guards the two entry points (Submit and Enter) against overlapping sends.
        bool busy = false;
        Button? go = null;
        async Task send()
        {
            string value = pw.Password;
            // An empty password is ignored without showing an error.
            if (busy || value.Length == 0) return;
            busy = true; go!.IsEnabled = false; go!.Content = PhoneStrings.AppSigningIn;
            error.Visibility = Visibility.Collapsed;
            BrandSignIn outcome;
            try { outcome = await submit(value); }
            catch (Exception e) when (e is not OperationCanceledException) { outcome = BrandSignIn.Error; }
            // Restored before the outcome is checked, so success and failure both leave Submit
            // usable again.
            busy = false; go!.IsEnabled = true; go!.Content = PhoneStrings.AppSignIn;
            if (outcome == BrandSignIn.Connected) { pw.Password = ""; form.Visibility = Visibility.Collapsed; return; }
            error.Text = outcome switch
            {
                BrandSignIn.BadCredentials => PhoneStrings.AppBadCredentials,
                BrandSignIn.NoAccount => PhoneStrings.MbStatusNoAccount,
                _ => PhoneStrings.MbStatusError,
            };
            // Screen readers get the error text as the control name, not just as visual text.
            AutomationProperties.SetName((StyledElement)error, error.Text);
            error.Visibility = Visibility.Visible;
        }
        // Fire-and-forget is acceptable here because send catches its own non-cancel failures.
        go = Kit.Button(PhoneStrings.AppSignIn, true, prefix + "-submit", () => _ = send());
        go.HorizontalAlignment = HorizontalAlignment.Left;
        go.Margin = new Thickness(0, 8, 0, 0);
        pw.KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = send(); };
        form.Children.Add(pw);
        form.Children.Add(error);
        form.Children.Add(go);
        stack.Children.Add(open);
        stack.Children.Add(form);
        return stack;
    }

    public static Control Limit(int on, int total) =>
        Kit.Caption(PhoneStrings.MbPlacesLimit(on, total), 8).TestId(Anchor(PhoneUiElement.PlacesLimit));

    /// <summary>One RU brand's 152-ФЗ consent question (single or
    /// combined) + Так / Ні; Ні also keeps the session signed-in.</summary>
    public static Control Consent(IReadOnlyList<string> brands, Action yes, Action no)
    {
        var card = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Several brands share one combined question, joined as "A, B".
        card.Children.Add(Kit.Text(PhoneStrings.MbConsentQuestion(string.Join(", ", brands)))
            .TestId(Anchor(PhoneUiElement.PlacesRuConsent)));
        card.Children.Add(Kit.Caption(PhoneStrings.MbConsentHint, 4));
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        bar.Children.Add(Kit.Button(PhoneStrings.MbConsentYes, false, Anchor(PhoneUiElement.PlacesRuConsent) + "-yes", yes));
        var deny = Kit.TextButton(PhoneStrings.MbConsentNo, Anchor(PhoneUiElement.PlacesRuConsent) + "-no", no);
        deny.Margin = new Thickness(12, 0, 0, 0);
        bar.Children.Add(deny);
        card.Children.Add(bar);
        return card;
    }

    /// <summary>
    /// A centred one-line caption. The text may be trimmed with an ellipsis, so the full text is
    /// also set as the accessible name.
    /// </summary>
    public static Control Line(string text, PhoneUiElement element)
    {
        var caption = Kit.Caption(text, 4);
        caption.TextAlignment = TextAlignment.Center;
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetName((StyledElement)caption, text);
        return caption.TestId(Anchor(element));
    }
}
