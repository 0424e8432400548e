/*
 * Builds the intercom entry dialogs for the phone shell and routes taps on an entry view to the
 * matching flow. Tap dispatches on the view's tap kind. Enable runs EnableAsync, which repeats a
 * consent dialog until the hub accepts or the user cancels. Setup shows an issue card through
 * IssueAsync, whose fix button either retries or opens an admin web page through OpenAdmin. The
 * other kinds open talk or intercom pages. Labels come from the phone string table when they are
 * displayed.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using System;
using System.Threading.Tasks;
using static Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>Intercom entry UI.</summary>
static class IntercomSimpleUi
{
    /// <summary>Render a catalogue-free label (backend reason, phone mask).</summary>
    public static string Text(IcText t) => t.Text((key, p, value) => p == null ? Table.Get(key) : Table.Format(key, (p, value)));

    /// <summary>A phone key, resolved at display time.</summary>
    public static string Str(string key) => Table.Get(IcText.Pascal(key));

    /// <summary>
    /// Builds the admin URL from the brand's admin web base, the current UI language and the given
    /// path, then hands it to PbxHub to open externally.
    /// </summary>
    public static void OpenAdmin(PhoneShell shell, string path) => PbxHub.OpenExternal(IntercomAdmin.Url(
        shell.Host.Auth.Sessions.Brand.AdminWebBase, GarvoraLanguage.Current, path));

    /// <summary>Turn on the service: explain, collect RU consent if needed, request.</summary>
    public static async Task<bool> EnableAsync(PhoneShell shell)
    {
        // With no intercom hub on the host, no dialog is shown and the result is false.
        if (shell.Host.Intercom is not { } hub)
        {
            return false;
        }
        var offer = hub.Overview?.Enable;
        // A missing overview, a missing offer or an offer that cannot be used gets an alert
        // telling the user to ask the owner.
        if (offer == null || !offer.Can)
        {
            await GarvoraDialogs.AlertAsync(shell, CtrIcTitle, CtrIsOffAskOwner, "icom-enable-ask-owner");
            return false;
        }
        // The error and consent values live outside the loop, so each rebuilt dialog shows the
        // backend's last issue and keeps the checkbox state the user chose.
        string? error = null;
        var consent = false;
        while (true)
        {
            var panel = new StackPanel();
            var hint = Kit.Text(CtrIsEnableHint, "Garvora.Text.Body", 0).TestId("icom-enable-hint");
            hint.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(hint);
            if (offer.MonthlyCapUsd is { } cap)
            {
                panel.Children.Add(Kit.Caption(CtrIsEnableCap(IntercomEnable.FmtUsd(cap)), 8).TestId("icom-enable-cap"));
            }
            // Stays null when no consent is needed, and then the submit button is enabled from the
            // start.
            WpfCheckBox? check = null;
            if (offer.NeedsConsent)
            {
                var warn = Kit.Caption(CtrIsEnableRuWarn, 12).TestId("icom-enable-ru");
                warn.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(warn);
                check = new WpfCheckBox
                {
                    Content = new TextBlock { Text = CtrIsEnableRuConsent, TextWrapping = TextWrapping.Wrap },
                    Margin = new Avalonia.Thickness(0, 12, 0, 0),
                    IsChecked = consent,
                }.TestId("icom-enable-consent");
                panel.Children.Add(check);
            }
            if (error != null)
            {
                var issue = Kit.Colored(Kit.Caption(error, 8), "Garvora.Brand.Danger.Brush").TestId("icom-enable-error");
                issue.TextWrapping = TextWrapping.Wrap;
                // Assertive makes screen readers announce the backend error as soon as the dialog
                // reappears.
                AutomationProperties.SetLiveSetting(issue, AutomationLiveSetting.Assertive);
                panel.Children.Add(issue);
            }
            // Submit starts enabled only if there is no checkbox or consent was already ticked on
            // an earlier pass.
            var dialog = new GarvoraDialog
            {
                Title = CtrIcTitle,
                Content = panel,
                PrimaryText = CtrIsEnable,
                SecondaryText = CtrIcCancel,
                PrimaryTestId = "icom-enable-submit",
                SecondaryTestId = "icom-enable-cancel",
                IsPrimaryEnabled = check == null || consent,
            }.TestId("icom-enable");
            if (check != null)
            {
                // Keeps submit in step with the checkbox, so a consent-required request cannot be
                // sent unticked.
                check.IsCheckedChanged += (_, _) => dialog.IsPrimaryEnabled = check.IsChecked == true;
            }
            if (!await GarvoraDialogs.ShowAsync(shell, dialog))
            {
                return false;
            }
            // No checkbox means consent is sent as false.
            consent = check?.IsChecked == true;
            // A null key means the service was enabled. Otherwise the key is resolved to text, and
            // the loop shows the dialog again with that error under the form.
            var issueKey = await hub.EnableAsync(consent);
            if (issueKey == null)
            {
                return true;
            }
            error = Str(issueKey);
        }
    }

    /// <summary>Walk an entry with no service yet onto the issue card.</summary>
    public static async Task IssueAsync(PhoneShell shell, IntercomIssueCard card, string title,
        Action? retry = null, string testId = "icom-issue")
    {
        var text = GarvoraDialogs.Message(Str(card.TextKey)).TestId("icom-issue-text");
        // A fix button appears only when the card has a fix other than None and a fix key. A Retry
        // fix also needs a retry callback. For example, a Retry card with no callback gets a
        // single close button.
        var fix = card.Fix != IntercomFix.None && card.FixKey != null && (card.Fix != IntercomFix.Retry || retry != null);
        var dialog = new GarvoraDialog
        {
            Title = title,
            Content = text,
            PrimaryText = fix ? Str(card.FixKey!) : CtrIcGuestClose,
            SecondaryText = CtrIcGuestClose,
            ShowSecondary = fix,
            PrimaryTestId = fix ? "icom-issue-fix" : "icom-issue-close",
            SecondaryTestId = "icom-issue-close",
        }.TestId(testId);
        // Dismissal ends here. So does a press when there is no fix, because the primary button is
        // then just close.
        if (!await GarvoraDialogs.ShowAsync(shell, dialog) || !fix)
        {
            return;
        }
        // Non-retry fixes map to an admin path for the place's location. A null path opens
        // nothing.
        if (card.Fix == IntercomFix.Retry)
        {
            retry?.Invoke();
        }
        else if (IntercomAdmin.PathOf(card.Fix, shell.Host.Intercom?.Place?.LocationId) is { } path)
        {
            OpenAdmin(shell, path);
        }
    }

    public static async void Tap(PhoneShell shell, IntercomEntryView view)
    {
        switch (view.Tap)
        {
            case IntercomEntryTap.Enable:
                if (await EnableAsync(shell))
                {
                    IntercomHubPage.Open(shell);
                }
                return;
            case IntercomEntryTap.Setup:
                // The card's text depends on whether the current user owns the entry. Retry
                // refreshes the entry from the hub.
                await IssueAsync(shell, IntercomIssueCard.Of(view.Arg, shell.Host.Intercom?.Entry.Owner == true),
                    CtrIcTitle, () => shell.Host.Intercom?.RefreshEntryAsync());
                return;
            case IntercomEntryTap.Join:
                // Does nothing unless the view carries a room and a talk service exists.
                if (view.Arg is { } room && shell.Host.Talk is { } talk)
                {
                    var joined = await talk.JoinAsync(room);
                    // A joined session opens the talk screen. Otherwise an error key becomes a
                    // toast, and neither opens nothing.
                    if (joined.Session is { } session)
                    {
                        TalkScreenPage.Open(shell, session);
                    }
                    else if (joined.ErrorKey is { } issueKey)
                    {
                        GarvoraToasts.Show(shell, TalkUi.Error(issueKey));
                    }
                }
                return;
            case IntercomEntryTap.Roster:
                TalkRosterPage.Open(shell);
                return;
            case IntercomEntryTap.Staff:
                // Opens the hub page first, then the staff page for the view's argument.
                IntercomHubPage.Open(shell);
                IntercomStaffPage.Open(shell, view.Arg);
                return;
            case IntercomEntryTap.Hub:
                IntercomHubPage.Open(shell);
                return;
        }
    }
}
