/** Garvora.Phone.Ui.SelfServe — Manage from the desk phone.
 *
 * Two capabilities, because the subject is: the wizard/settings are the
 * STAFF's own (OpsManage), while the practice settings belong to the practice
 * owner (PbxManage) — without it the hub says it is read-only. The actual
 * work happens in the web Manage, opened in the browser. */

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Manage;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Phone.Compat;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>"Manage from the desk phone" — one window that OFFERS the entry
/// points the context allows and shows the revoked notice itself when the
/// staff capability is not held.</summary>
sealed class ManageHubWindow : SsWindow
{
    public ManageHubWindow(PbxHub hub) : base(hub, SsText.T("ssManageTitle"), 440, 560)
    {
        Body.TestId("pbx.manage.screen");
        // Activating the hub re-probes, so a changed capability shows without
        // closing and reopening the window. Only after the first load — the
        // initial open already probes.
        Loaded += (_, _) => LoadAsync();
        Activated += (_, _) => { if (IsLoaded && _attempt > 0) LoadAsync(); };
    }

    /// <summary>
    /// Load generation. Each LoadAsync takes a new number, so a slower earlier fetch cannot
    /// overwrite a newer one.
    /// </summary>
    int _attempt;

    /// <summary>The entries visible on the Manage screen for this context that
    /// have a web destination.</summary>
    public static IReadOnlyList<PhoneSsEntry> HubEntries(PhoneSsContext? c) =>
        c is null ? new List<PhoneSsEntry>()
            : PhoneSsEntry.VisibleOn(PhoneSsScreen.Manage, c)
                .Where(WebEntries.ContainsKey).ToList();

    public static readonly IReadOnlyDictionary<PhoneSsEntry, (ManagePurpose Purpose, string? Section)> WebEntries =
        new Dictionary<PhoneSsEntry, (ManagePurpose, string?)>
        {
            // Team opens the Settings purpose narrowed to the "team" section.
            [PhoneSsEntry.ManageWizard] = (ManagePurpose.Wizard, null),
            [PhoneSsEntry.ManageSettings] = (ManagePurpose.Settings, null),
            [PhoneSsEntry.ManageTeam] = (ManagePurpose.Settings, "team"),
        };

    async Task LoadAsync()
    {
        var attempt = ++_attempt;
        Body.Children.Clear();
        Body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
        var result = await Hub.FetchAsync();
        // A newer load started while this one awaited, so this result is stale and is discarded.
        if (attempt != _attempt) return;
        Body.Children.Clear();
        if (result is PhoneContextResult.Unavailable)
        {
            var panel = new StackPanel();
            panel.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body"));
            // Retry goes through LoadAsync, so it also bumps the generation.
            var retry = RetryButton("manage-retry", () => LoadAsync());
            retry.Margin = new Avalonia.Thickness(0, 12, 0, 0);
            panel.Children.Add(retry);
            Body.Children.Add(panel.TestId(PhoneUiElements.Id(PhoneUiElement.ManageRetry)));
            retry.Focus();
            return;
        }
        var context = result.ContextOrNull;
        // A missing context is treated the same as a revoked staff capability.
        if (context is null || !context.Has(PhoneSsCapability.OpsManage))
        {
            Body.Children.Add(Kit.Text(SsText.T("ssManageRevoked"),
                    "Garvora.Text.Body").TestId("manage-revoked"));
            return;
        }
        if (context.Pbx is { } pbx)
        {
            var card = new StackPanel();
            card.Children.Add(Kit.Text(SsText.T(pbx.LabelKey), "Garvora.Text.Section"));
            card.Children.Add(Kit.Caption(SsText.T(pbx.HintKey), 0));
            Body.Children.Add(Kit.Card(card, 0));
        }
        // Without the owner capability, only a read-only note is added. The entries are still
        // offered.
        if (!context.Has(PhoneSsCapability.PbxManage))
            Body.Children.Add(Kit.Caption(SsText.T("ssManageReadOnly"), 12));
        Control? first = null;
        foreach (var entry in HubEntries(context))
        {
            var (purpose, section) = WebEntries[entry];
            // Every other entry, ManageSettings included, falls to the settings title.
            var (title, testId) = entry switch
            {
                _ when entry == PhoneSsEntry.ManageWizard
                    => (SsText.T("ssWizardTitle"), PhoneUiElements.Id(PhoneUiElement.ManageWizard)),
                _ when entry == PhoneSsEntry.ManageTeam
                    => (SsText.T("ssTeamTitle"), PhoneUiElements.Id(PhoneUiElement.ManageTeam)),
                _ => (SsText.T("ssSettingsTitle"), PhoneUiElements.Id(PhoneUiElement.ManageSettings)),
            };
            var row = EntryRow(title, testId, () => Hub.OpenManageWeb(purpose, section));
            // Keyboard focus lands on the first row, or on nothing when no entry is offered.
            first ??= row;
            Body.Children.Add(row);
        }
        first?.Focus();
    }

    /// <summary>One navigation row, a title and an arrow — this surface
    /// NAVIGATES to the web Manage; it never does the work.</summary>
    static Button EntryRow(string label, string testId, Action open)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(Kit.Text(label, "Garvora.Text.Section"));
        var arrow = Kit.Text("›", "Garvora.Text.Section");
        Grid.SetColumn(arrow, 1);
        grid.Children.Add(arrow);
        var button = new Button
        {
            Content = grid,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 52,
            Padding = new Avalonia.Thickness(16, 8),
            Margin = new Avalonia.Thickness(0, 12, 0, 0),
            Cursor = Cursors.Hand,
        };
        AutomationProperties.SetName(button, label);
        button.Click += (_, _) => open();
        return button.TestId(testId);
    }
}

/// <summary>Launcher for the web Manage: the browser is the work surface, this
/// window opens it and offers to open it again.</summary>
sealed class ManageWebWindow : SsWindow
{
    readonly ManageRequest _request;

    public ManageWebWindow(PbxHub hub, ManageRequest request)
        : base(hub, request.Purpose == ManagePurpose.Wizard
            ? SsText.T("ssWizardTitle") : SsText.T("ssSettingsTitle"), 420, 300)
    {
        // Kept so that every Open, on load or from the button, builds the same request.
        _request = request;
        var panel = new StackPanel
        {
            Margin = new Avalonia.Thickness(24), MaxWidth = 520,
            VerticalAlignment = VerticalAlignment.Center,
        };
        panel.Children.Add(Kit.Text(LinuxPhoneStrings.ManageInBrowser, "Garvora.Text.Body"));
        var open = Kit.Button(LinuxPhoneStrings.OpenInBrowser, true, "manage-web-open", Open);
        open.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        panel.Children.Add(open);
        Scaffold.Content = panel;
        panel.TestId("manage.web");
        // The browser is the work surface, the window its launcher — so the
        // handoff is immediate.
        Loaded += (_, _) => Open();
        // Coming back from the browser: refresh the context.
        Activated += (_, _) => Hub.RefreshAsync();
    }

    /// <summary>The fully-resolved web URL. Only an https base is accepted;
    /// otherwise there is no URL.</summary>
    internal static string? Url(string adminWebBase, string lang, ManageRequest request)
    {
        // A null base becomes empty and is rejected. Surrounding spaces and trailing slashes are
        // removed first.
        var baseUrl = (adminWebBase ?? "").Trim().TrimEnd('/');
        if (!baseUrl.StartsWith("https://", StringComparison.Ordinal)) return null;
        // The wizard never gets a section, and sections outside ManageWebPolicy.ManageSections are
        // dropped.
        var query = request.Purpose != ManagePurpose.Wizard
            && request.Section is { } s
            && ManageWebPolicy.ManageSections.Contains(s)
            ? $"?section={s}" : "";
        // Example: lang "de" with section "team" gives {base}/de/phone/manage?section=team. A
        // blank lang becomes "en".
        return $"{baseUrl}/{(string.IsNullOrWhiteSpace(lang) ? "en" : lang)}/phone/manage{query}";
    }

    void Open()
    {
        // The one path for opening the browser (on load and from the button).
        var lang = Garvora.UI.Localization.GarvoraLanguage.Current;
        // Language and base are read at each open, so a change since the window opened takes
        // effect.
        var url = Url(Hub.Host.Auth.Sessions.Brand.AdminWebBase, lang, _request);
        // With no valid URL, the browser is not opened and only a toast is shown.
        if (url != null) PbxHub.OpenExternal(url);
        else Toast(PhoneStrings.LoadFailed);
    }
}
