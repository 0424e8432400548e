using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// The intercom's conversation blocks.
/// </summary>
/// <remarks>A language proposal with its answer buttons, the chip that stands
/// for a pending proposal, the language notice with its revert, and the
/// auto-off, stop-reason and microphone-issue banners, all in calm cards.</remarks>
internal static class IntercomBlocks
{
    /// <summary>The display name of a language code.</summary>
    private static string Lang(string code) => IntercomUi.LangName(code);

    /// <summary>
    /// A language proposal: a calm card with Yes / No
    /// and its a11y announcement, answered on the spot.
    /// </summary>
    public static Control Offer(LangLockOffer o, Action<bool> answer)
    {
        // The prompt doubles as the card's automation name below, so a screen reader reads the
        // same question that is shown.
        var panel = new StackPanel();
        var who = Lang(o.From);
        var prompt = o.Kind == LangOfferKind.Same
            ? PhoneStrings.CtrOfferSame
            : PhoneStrings.CtrOfferSwitch(Lang(o.Lang));
        panel.Children.Add(Kit.Text(prompt));
        var actions = new WrapPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var yes = Kit.Button(
            o.Kind == LangOfferKind.Same ? PhoneStrings.CtrOfferSameYes : PhoneStrings.CtrOfferSwitchYes(Lang(o.Lang)),
            primary: true, testId: "icom-lang-offer-yes", onClick: () => answer(true));
        yes.Margin = new Avalonia.Thickness(0, 0, 8, 4);
        actions.Children.Add(yes);
        var no = Kit.Button(
            o.Kind == LangOfferKind.Same ? PhoneStrings.CtrOfferSameNo : PhoneStrings.CtrOfferSwitchNo(who),
            primary: false, testId: "icom-lang-offer-no", onClick: () => answer(false));
        no.Margin = new Avalonia.Thickness(0, 0, 8, 4);
        actions.Children.Add(no);
        panel.Children.Add(actions);
        // The caption is added only for a switch whose From is set.
        if (o.Kind == LangOfferKind.Switch && !string.IsNullOrEmpty(o.From))
            panel.Children.Add(Kit.Caption(PhoneStrings.CtrOfferContinues(who)));
        var card = Kit.Card(panel);
        Avalonia.Automation.AutomationProperties.SetName(card, prompt);
        Avalonia.Automation.AutomationProperties.SetLiveSetting(card,
            Avalonia.Automation.AutomationLiveSetting.Polite);
        return card.TestId("icom-lang-offer");
    }

    /// <summary>
    /// The offering client's chip: how its proposal stands in the thread
    /// until the other client answers, never a blocking card.
    /// </summary>
    public static Control Chip(LangLockOffer o, Action open)
    {
        // A Same proposal is named by the sender's language, a Switch by the proposed one.
        var who = o.Kind == LangOfferKind.Same ? Lang(o.From) : Lang(o.Lang);
        var b = Kit.Button(PhoneStrings.CtrOfferChip(who), primary: false,
            testId: "icom-lang-offer-chip", onClick: open);
        b.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        Avalonia.Automation.AutomationProperties.SetName(b, PhoneStrings.CtrOfferChipA11y(who));
        var holder = new StackPanel();
        holder.Children.Add(b);
        return holder;
    }

    /// <summary>
    /// The language notice — a calm card with the ✕ a user clears it by,
    /// its revert a one-tap text button.
    /// </summary>
    public static Control Notice(string text, string? prev, Action revert, Action close)
    {
        var panel = new DockPanel();
        var closeB = Kit.TextButton("✕", "icom-lang-notice-close", close);
        Avalonia.Automation.AutomationProperties.SetName(closeB, PhoneStrings.CtrIcGuestClose);
        // Close is docked and added before the text: a DockPanel fills its last child, so the text
        // takes the width left of the ✕.
        DockPanel.SetDock(closeB, Dock.Right);
        panel.Children.Add(closeB);
        var inner = new StackPanel();
        inner.Children.Add(Kit.Text(text));
        // Revert is offered only when there is a previous language; otherwise the revert action is
        // never wired to anything.
        if (!string.IsNullOrEmpty(prev))
        {
            var r = Kit.TextButton(PhoneStrings.CtrNoticeRevert(Lang(prev)),
                "icom-lang-notice-revert", revert);
            r.HorizontalAlignment = HorizontalAlignment.Left;
            inner.Children.Add(r);
        }
        panel.Children.Add(inner);
        var card = Kit.Card(panel);
        Avalonia.Automation.AutomationProperties.SetName(card, text);
        Avalonia.Automation.AutomationProperties.SetLiveSetting(card,
            Avalonia.Automation.AutomationLiveSetting.Polite);
        return card.TestId("icom-lang-notice");
    }

    /// <summary>The auto-off warning's banner: a countdown and a "Keep
    /// the mic on" button (the caller keeps running the clock).</summary>
    public static Control AutoOffWarn(out TextBlock countdown, int sec, Action keep)
    {
        var panel = new StackPanel();
        // The block goes out so the caller can rewrite the countdown each tick. Here it only holds
        // the starting seconds.
        countdown = Kit.Text(PhoneStrings.CtrIcAutoOffWarn(sec));
        panel.Children.Add(countdown);
        var keepB = Kit.Button(PhoneStrings.CtrIcKeepOn, primary: true,
            testId: "icom-keep-on", onClick: keep);
        keepB.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        panel.Children.Add(keepB);
        var card = Kit.Card(panel);
        // Polite lets the warning wait for the screen reader's current speech instead of cutting
        // it off.
        Avalonia.Automation.AutomationProperties.SetLiveSetting(card,
            Avalonia.Automation.AutomationLiveSetting.Polite);
        return card.TestId("icom-auto-off-warn");
    }

    /// <summary>The stop-reason banner: a plain-text box with
    /// its optional one-tap fix action and a close button.</summary>
    public static Control StopReason(string text, string? fixText, Action? fix, Action close)
    {
        var panel = new DockPanel();
        var closeB = Kit.TextButton("✕", "icom-stop-close", close);
        Avalonia.Automation.AutomationProperties.SetName(closeB, PhoneStrings.CtrIcGuestClose);
        DockPanel.SetDock(closeB, Dock.Right);
        panel.Children.Add(closeB);
        var inner = new StackPanel();
        inner.Children.Add(Kit.Text(text).TestId("icom-stop-reason"));
        // The fix button needs both its label and its action; with either one missing, only the
        // text and ✕ show.
        if (fixText is not null && fix is not null)
        {
            var fixB = Kit.Button(fixText, primary: true, testId: "icom-stop-fix",
                onClick: fix);
            fixB.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            inner.Children.Add(fixB);
        }
        panel.Children.Add(inner);
        var card = Kit.Card(panel);
        Avalonia.Automation.AutomationProperties.SetName(card, text);
        return card;
    }

    /// <summary>The microphone-issue banner, marked with the
    /// danger colour, with an optional fix button.</summary>
    public static Control Issue(string text, string? fixText, Action? fix)
    {
        var panel = new StackPanel();
        panel.Children.Add(Kit.Colored(Kit.Text(text), "Garvora.Brand.Danger.Brush").TestId("icom-issue"));
        if (fixText is not null && fix is not null)
        {
            var fixB = Kit.TextButton(fixText, "icom-issue-fix", fix);
            fixB.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(fixB);
        }
        var card = Kit.Card(panel);
        Avalonia.Automation.AutomationProperties.SetName(card, text);
        // Assertive makes the screen reader break off its current speech, unlike the polite cards,
        // because the microphone is not working.
        Avalonia.Automation.AutomationProperties.SetLiveSetting(card,
            Avalonia.Automation.AutomationLiveSetting.Assertive);
        return card;
    }

    /// <summary>The microphone issue's notice line, by its kind.</summary>
    public static string MicIssueText(string issue) =>
        issue == "mic_busy" ? PhoneStrings.CtrErrMicBusy
            : issue == "mic_denied" ? PhoneStrings.CtrErrMicDenied
            : PhoneStrings.CqMicSilent;

    /// <summary>
    /// Opens GNOME's sound settings. Best effort: when the settings program
    /// cannot be started, nothing happens.
    /// </summary>
    public static void OpenMicSettings()
    {
        try
        {
            // The program is started directly, without the shell. A missing program throws
            // Win32Exception, which is caught below, so the UI thread never sees the failure.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "gnome-control-center", "sound") { UseShellExecute = false });
        }
        catch (System.ComponentModel.Win32Exception) { /* no settings to open */ }
        catch (InvalidOperationException) { /* nothing to open */ }
    }
}
