/*
 * Builds the settings tab by walking the screen's sections from PhoneScreens. Each modeled row id
 * is turned into a control through one switch, and the rows are wrapped in a group whose look
 * depends on the section id. Rows that have a phone-platform exception are dropped first, and the
 * tel-links, outbox and P2P rows are added next to fixed neighbours when the section model does
 * not list them. Attach subscribes to host view changes and transfer-hub changes, and Detach
 * removes the same handlers; either event rebuilds the whole body. The static helpers at the end
 * pop the page stack before switching location, disconnecting or applying a language.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Auth;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.P2p;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System.Linq;

namespace Garvora.Phone.Ui.Settings;

/// <summary>The settings tab — the app's settings grouped into sections, each row opening its own screen.</summary>
public sealed class SettingsPage : PhonePage
{
    /// <summary>
    /// Handed on to MyNumberPage and AccountPage; the sign-out callback is also run by the sign-out
    /// row once the user confirms.
    /// </summary>
    private readonly Func<Task> _switchLocation;
    private readonly Func<Task> _signOut;

    public SettingsPage(PhoneShell shell, Func<Task> switchLocation, Func<Task> signOut) : base(shell, PhoneScreen.Settings, "settings_screen")
    {
        _switchLocation = switchLocation;
        _signOut = signOut;
    }

    /// <summary>
    /// Looked up again on each access rather than stored, so Attach and Detach both go through
    /// XferHub.Of(Shell).
    /// </summary>
    private XferHub Xfer => XferHub.Of(Shell);

    protected override void Attach()
    {
        Host.ViewChanged += OnViewChanged;
        Xfer.Changed += Render;
        // Not awaited: the favourites row stays absent until the hub holds a list, and a later
        // Changed event re-renders the page.
        Xfer.RefreshFavoritesAsync();
    }

    protected override void Detach()
    {
        Host.ViewChanged -= OnViewChanged;
        // Mirrors Attach handler for handler, so every Attach needs a matching Detach or Render
        // would run once per extra subscription.
        Xfer.Changed -= Render;
    }

    /// <summary>
    /// Queued on the dispatcher instead of rendering inside the event handler.
    /// </summary>
    private void OnViewChanged() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        // Every render throws all row controls away and rebuilds them, so a row shows only what
        // Host and Shell hold at that moment.
        Body.Children.Clear();
        foreach (var section in PhoneScreens.Sections(Screen))
        {
            var group = Section(section);
            if (group is not null) Body.Children.Add(group);
        }
    }

    private Control? Section(PhoneScreenSection section)
    {
        // Rows with a phone-platform exception are removed here, and the index lookups below
        // search this filtered list.
        var modeled = section.Rows!.Where(r => PhoneUiModel.Exception(r.TestId, PhoneUiPlatform.Phone) is null).ToList();
        // Row can return null, and those entries are kept, so before any insertion a control's
        // index equals its row's index in modeled.
        var rows = modeled.Select(Row).ToList();
        // Added only if the model lacks it, right after call help. For example, with [sound,
        // call_help, about] help is 1 and the row goes in at 2; without call help it is appended
        // at the end.
        if (section.Id == "settings_main" && modeled.All(r => r.TestId != "settings.telLinks"))
        {
            var help = modeled.FindIndex(r => r.TestId == "settings_call_help");
            rows.Insert(help < 0 ? rows.Count : help + 1, TelLinksUi.SettingsRow(Shell));
        }
        if (section.Id == "settings_main" && modeled.All(r => r.TestId != "settings_outbox"))
        {
            // Row returns null for the outbox when no account is signed in, so nothing is inserted
            // then.
            if (Row(new PhoneScreenItem("settings_outbox", "nav", "obxTitle", null)) is { } outboxRow)
            {
                // Wherever My groups sits in the list — a new preset reordering it does not move this.
                var after = modeled.FindIndex(r => r.TestId == "settings_my_groups");
                // Placed after My groups wherever that row sits, or appended at the end if it is
                // absent.
                rows.Insert(after < 0 ? rows.Count : after + 1, outboxRow);
            }
        }
        // The P2P row appears only in a section that contains SIP lines, directly after that row.
        var lines = modeled.FindIndex(r => r.TestId == "settings.sipLines");
        if (lines >= 0 && modeled.All(r => r.TestId != "settings.p2p"))
            rows.Insert(lines + 1, P2pUi.SettingsRow(Host, p => Shell.Pages.Push(p)));
        // Unknown sections become null when they have no rows, and Render skips them; the
        // interface group gets its own heading label.
        return section.Id switch
        {
            "settings_interface_group" => new StackPanel
            {
                Children =
                {
                    Kit.GroupLabel(PhoneStrings.SettingsInterface),
                    Kit.Group(section.Id, rows, 0),
                }
            },
            "settings_main" => Kit.Group(section.Id, rows),
            "settings_account" => Account(section.Id, rows),
            _ => rows.Count > 0 ? Kit.Group(section.Id, rows) : null,
        };
    }

    /// <summary>
    /// Maps a row id to its control; unmatched ids give null. The outbox, desk-phone and
    /// open-on-answer rows exist only while an account is signed in.
    /// </summary>
    private Control? Row(PhoneScreenItem r) => r.TestId switch
    {
        "settings.language" => Kit.NavRow(PhoneStrings.LangTitle, LanguagePage.CurrentLabel(Host),
            PhoneUiElements.Id(PhoneUiElement.LanguageMenu), () => Open(new LanguagePage(Shell)),
            // The language is told by its flag, next to its name.
            t => LanguageFlag.WithText(LanguagePage.CurrentTag(Host), t)),
        "global.viewButton" => Kit.NavRow(PhoneStrings.ViewButton, ViewSummary()!,
            PhoneUiElements.Id(PhoneUiElement.SettingsView), () => Open(new ViewPage(Shell))),
        "settings.gestures" => Kit.NavRow(PhoneStrings.SaGestures,
            null, PhoneUiElements.Id(PhoneUiElement.GesturesOpen), () => Open(new GesturesPage(Host))),
        "settings.sipLines" => Kit.NavRow(PhoneStrings.SaLinesTitle,
            SipLinesSummary(), PhoneUiElements.Id(PhoneUiElement.SipLinesOpen),
            () => Open(new SipLinesPage(Host))),
        "settings_sound" => Kit.NavRow(PhoneStrings.SoundAndNotifications,
            null, "settings_sound", () => Open(new SoundPage(Shell))),
        "settings_my_number" => Kit.NavRow(PhoneStrings.MyWorkNumber, MyNumberSummary(),
            "settings_my_number", () => Open(new MyNumberPage(Shell, _switchLocation))),
        "dial.defaultLine" => PhoneShellFeatures.Features(Shell).DefaultLineRow(),
        "settings_my_groups" => Kit.NavRow(PhoneStrings.MyGroups, (string?)null,
            "settings_my_groups", () => Open(new MyGroupsPage(Shell))),
        "settings_outbox" => Host.Connector.Account is null ? null : Kit.NavRow(PhoneStrings.ObxTitle,
            OutboxSummary(), "settings_outbox", () => Shell.Pages.Push(new OutboxPage(Shell))),
        "settings_my_desk_phones" => Host.Connector.Account is null ? null : Kit.NavRow(PhoneStrings.DphTitle,
            PhoneStrings.DphSettingsHint, "settings_my_desk_phones", () => Open(new MyDeskPhonesPage(Shell))),
        "settings.transferFavorites" => TransferFavoritesRow(),
        "settings.openClientOnAnswer" => Host.Connector.Account is null ? null : Kit.SwitchRow(PhoneStrings.IncOpenOnAnswer,
            PhoneStrings.IncOpenOnAnswerHint, Host.Prefs.OpenClientOnAnswer,
            PhoneUiElements.Id(PhoneUiElement.OpenOnAnswerSwitch), on => Host.Prefs.OpenClientOnAnswer = on),
        "settings_call_help" => Kit.NavRow(PhoneStrings.CallHelp, null, "settings_call_help",
            () => Open(new CallHelpPage(Shell))),
        "settings.telLinks" => TelLinksUi.SettingsRow(Shell),
        "global.aiConsent" => AiConsentUi.SettingRow(Shell, Render),
        "settings_about" => Kit.NavRow(PhoneStrings.AboutApp,
            PhoneStrings.AppVersion(Program.Version), "settings_about", () => Open(new AboutPage(Shell))),
        "account.screen" => Kit.NavRow(PhoneStrings.SsAccountTitle,
            null, "account.screen",
            () => Open(new AccountPage(Shell, _switchLocation, _signOut))),
        "sign_out" => SignOutRow(),
        _ => null,
    };

    /// <summary>What the SIP lines row says — the line count, or an invitation to add one when there is none.</summary>
    private string? SipLinesSummary()
    {
        var lines = Host.Local.States;
        // With no lines the row invites adding one; otherwise SipLineText formats the count of
        // states.
        return lines.Count == 0 ? PhoneStrings.SaLinesAdd : SipLineText.Count(lines);
    }

    private string? OutboxSummary()
    {
        // Rejected items take priority over waiting ones: with 2 rejected and 5 pending the
        // summary shows the attention count 2; with neither it shows nothing.
        var rejected = Shell.Data.Pending.Count(a => a.Rejected);
        if (rejected > 0) return PhoneStrings.ObxAttentionCount(rejected);
        var pending = OutboxPage.Count(Shell);
        return pending > 0 ? PhoneStrings.ObxWaitingCount(pending) : null;
    }

    /// <summary>The transfer favourites row — nothing when the favourites are hidden or not loaded.</summary>
    private Control? TransferFavoritesRow()
    {
        // Returns null when the repository is missing, hidden, or has no list yet; a loaded list
        // with 0 items reads as not set.
        if (Xfer.Favorites is not { Hidden: false } repo || repo.List is not { } list) return null;
        var value = list.Items.Count > 0 ? PhoneStrings.XfCount(list.Items.Count) : PhoneStrings.XfNotSet;
        return Kit.NavRow(PhoneStrings.XfTitle, value, PhoneUiElements.Id(PhoneUiElement.TransferFavoritesRow),
            () => Open(new TransferFavoritesPage(Shell)));
    }

    /// <summary>“Account” groups the identity card — or a not-signed-in note — with the section's own rows
    /// under its own heading.</summary>
    private Control Account(string id, IReadOnlyList<Control> rows)
    {
        var account = Host.Connector.Account;
        // Non-empty name parts are joined with " · ", so with only a display name just that name
        // is shown.
        var card = Kit.InfoRow(PhoneStrings.AppAccountTitle, account is null
            ? PhoneStrings.AppNotSignedIn
            : PhoneStrings.AppSignedInAs(string.Join(" · ", new[] { account.DisplayName, account.LocationName }
                .Where(s => !string.IsNullOrEmpty(s)))));
        // The identity card always leads, ahead of the section's own rows.
        return new StackPanel { Children = { Kit.Group(id, [card, .. rows]) } };
    }

    private Control SignOutRow()
    {
        // A missing engine counts as no active call; the check runs once per render, so enablement
        // reflects the last rebuild.
        var active = Host.Engine?.Calls.Any(c => c.IsActive) ?? false;
        var multi = Host.MultiBrand;
        var button = Kit.TextButton(multi ? PhoneStrings.MbSignOutAll : PhoneStrings.SignOut, "sign_out", async () =>
        {
            string? email = null;
            // A failure reading the email is ignored, and the account name then falls back to an
            // empty string.
            try { email = await Host.Auth.Sessions.CurrentEmailAsync(); } catch (Exception) { }
            var account = email ?? "";
            // Location names of the connector's lines with blanks dropped; when none remain, the
            // no-places wording is used.
            var places = string.Join(", ", Host.Connector.Lines.Select(l => l.LocationName).Where(n => !string.IsNullOrEmpty(n)));
            var text = string.IsNullOrEmpty(places)
                ? PhoneStrings.SignOutEffectNoPlaces(account)
                : PhoneStrings.SignOutEffect(account, places);
            // With several brands, the sign-out-all warning is put in front of the effect text.
            if (multi) text = $"{PhoneStrings.MbSignOutAllConfirm}\n\n{text}";
            if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Shell, PhoneStrings.SignOutConfirm, text,
                PhoneStrings.SignOut, "sign_out_confirm"))
                return;

            // The page stack is cleared before the sign-out callback runs.
            Shell.Pages.PopAll();
            await _signOut();
        });
        button.IsEnabled = !active;
        button.Margin = new Thickness(0);
        button.Padding = new Thickness(16, 6, 12, 6);
        button.MinHeight = 56;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Text alone comes out red.
        button.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // Without a live call the button stands alone; otherwise it is wrapped with an explanatory
        // caption.
        if (!active) return button;

        // While a call is live the sign-out is disabled and says why.
        var stack = new StackPanel { Children = { button } };
        var caption = Kit.Caption(PhoneStrings.EndCallFirst);
        caption.Margin = new Thickness(16, 0, 16, 8);
        stack.Children.Add(caption);
        return stack;
    }

    private string ViewSummary()
    {
        var view = Shell.View;
        // The preset's label comes from the string table; a customized view wraps that label in
        // the customized wording.
        var name = PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(view.Preset));
        return view.IsCustomized ? $"{PhoneStrings.CustomizedByYou(name)}" : name;
    }

    private string? MyNumberSummary()
    {
        var account = Host.Connector.Account;
        // The extension from Shell.Data wins, with the account's extension as fallback; with both
        // an extension and a location the summary reads "internal number · location".
        var extension = Shell.Data.Extension?.Extension ?? account?.Extension;
        var parts = new[] { extension is null ? null : PhoneStrings.InternalNumber(extension), account?.LocationName }
            .Where(s => !string.IsNullOrEmpty(s)).ToList();
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    internal static async Task SwitchLocationAsync(PhoneShell shell, Func<Task> switchLocation)
    {
        // Same order as sign-out: clear pages, then run the callback.
        shell.Pages.PopAll();
        await switchLocation();
    }

    internal static async Task DisconnectThisAsync(PhoneShell shell, Func<Task> disconnect)
    {
        // A missing engine counts as no calls; with a live call only a toast is shown and nothing
        // is disconnected.
        if (shell.Host.Engine?.HasActiveCalls ?? false)
        {
            GarvoraToasts.Show(shell, PhoneStrings.EndCallFirst);
            return;
        }

        var account = shell.Host.Connector.Account;
        // Without an account there is no place to leave, so the method returns without a dialog.
        if (account is null) return;

        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(shell, PhoneStrings.DisconnectFromPlace(account.LocationName),
            PhoneStrings.DisconnectFromPlaceEffect(account.LocationName), PhoneStrings.AppDisconnect, null))
            return;

        shell.Pages.PopAll();
        await disconnect();
    }

    internal static void ApplyLanguage(PhoneHost host, string code)
    {
        // The preference is saved, then the theme is reapplied with its current preferences except
        // for the new language code.
        host.Prefs.Language = code;
        GarvoraTheme.Apply(GarvoraTheme.Preferences with { Language = code });
    }
}
