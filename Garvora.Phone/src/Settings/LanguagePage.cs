/*
 * Shows a searchable language list with a "system" entry, marks the stored preference as selected
 * and applies a new pick. Render lays out the hint, search box and list container. RenderList
 * rebuilds only the list, and it also runs on every search text change wired in Init. Each row is
 * a radio button whose Checked handler calls Pick. Pick pops the page, applies the language
 * through SettingsPage only when it differs from the stored one, then invokes the optional
 * callback. A null language preference stands for following the system.
 */
using System;
using System.Globalization;
using System.Linq;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// Sprachwahl mit Suche: Systemsprache und alle Sprachen aus
/// <see cref="GarvoraLanguages.All"/>.
/// </summary>
public sealed class LanguagePage : PhonePage
{
    private const string SystemId = "settings-language-system";

    /// <summary>
    /// This is an optional callback run after a pick, and it stays null when the shell constructor
    /// is used.
    /// </summary>
    private readonly System.Action? _picked;
    /// <summary>
    /// The search box and list are created once and re-added on each Render, so the typed query
    /// survives a rebuild.
    /// </summary>
    private readonly SearchBox _search = new();
    private readonly StackPanel _list = new();

    public LanguagePage(PhoneShell shell)
        : base(shell, PhoneScreen.LanguageSheet, "settings-language-sheet")
    {
        Init();
    }

    public LanguagePage(PhoneHost host, System.Action? picked = null)
        : base(host, PhoneScreen.LanguageSheet, "settings-language-sheet")
    {
        _picked = picked;
        Init();
    }

    private void Init()
    {
        _search.TestId("settings-language-search");
        _search.PropertyChanged += (_, e) =>
        {
            // Other property changes are ignored, and only text changes refilter the list.
            if (e.Property == SearchBox.TextProperty)
            {
                RenderList();
            }
        };
    }

    /// <summary>Der gerade aktive Eintrag: ein Tag oder <see cref="GarvoraLanguage.System"/>.</summary>
    public static string CurrentTag(PhoneHost host) =>
        host.Prefs.Language ?? GarvoraLanguage.System;

    /// <summary>Anzeige unter "Sprache" in den Einstellungen ("System · Español").</summary>
    public static string CurrentLabel(PhoneHost host)
    {
        // When no language info is found for the preference, the label joins the system label with
        // the system language name and drops null or empty parts.
        var current = GarvoraLanguage.Of(host.Prefs.Language);
        return current?.Name ?? string.Join(" · ",
            new[] { PhoneStrings.LangSystem, GarvoraLanguage.Of(GarvoraLanguage.System)?.Name }
                .Where(s => !string.IsNullOrEmpty(s)));
    }

    protected override void Render()
    {
        Body.Children.Clear();
        Body.Children.Add(Kit.Caption(PhoneStrings.LangHint));
        _search.Margin = new Thickness(0, 12, 0, 8);
        AutomationProperties.SetName(_search, UiStrings.Search);
        Body.Children.Add(_search);
        Body.Children.Add(_list);
        RenderList();
    }

    private void RenderList()
    {
        _list.Children.Clear();
        var current = Host.Prefs.Language;
        // Null text counts as an empty query, and surrounding spaces are ignored.
        var query = _search.Text?.Trim() ?? "";
        var rows = new System.Collections.Generic.List<Control>();
        // The system row appears only without a query, so search can never match it.
        if (query.Length == 0)
        {
            rows.Add(Option(PhoneStrings.LangSystem,
                GarvoraLanguage.Of(GarvoraLanguage.System)?.Name, current is null,
                SystemId, code: null, flagTag: GarvoraLanguage.System));
        }
        // Rows are sorted by name case-insensitively with invariant rules, so the order does not
        // depend on the current UI culture.
        var culture = System.StringComparer.Create(CultureInfo.InvariantCulture, CompareOptions.IgnoreCase);
        foreach (var language in GarvoraLanguages.All
                     .Where(l => Matches(l, query))
                     .OrderBy(l => l.Name, culture))
        {
            rows.Add(Option(language.Name, null, current == language.Code,
                "settings-language-" + language.Code, code: language.Code, flagTag: language.Code));
        }
        // With an empty query the system row is always present, so the empty state appears only
        // when a query matches nothing.
        if (rows.Count == 0)
        {
            _list.Children.Add(new EmptyState { Title = UiStrings.NothingFound });
            return;
        }
        _list.Children.Add(Kit.Group(null, rows, 0));
    }

    private static bool Matches(GarvoraLanguageInfo l, string query)
    {
        if (query.Length == 0) return true;
        // A row matches if its display name contains the query, its code starts with it, or its
        // .NET English culture name contains it. For example, a native-named language can be found
        // by typing its English name.
        var english = SafeEnglishName(l.Tag);
        return l.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
               || l.Code.StartsWith(query, StringComparison.OrdinalIgnoreCase)
               || english?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
    }
    /// <summary>
    /// Englischer Kulturname zum Tag, oder null, wenn die Runtime die Kultur
    /// nicht kennt.
    /// </summary>
    private static string? SafeEnglishName(string tag)
    {
        // An unknown tag throws CultureNotFoundException, and returning null makes Matches skip
        // the English-name check.
        try { return CultureInfo.GetCultureInfo(tag).EnglishName; }
        catch (CultureNotFoundException) { return null; }
    }

    private Control Option(string title, string? subtitle, bool selected, string testId,
        string? code, string flagTag)
    {
        // All rows share one group name, so checking one radio unchecks the others.
        var radio = Kit.Radio(new WpfRadioButton
        {
            IsChecked = selected,
            GroupName = "phone-language",
            VerticalContentAlignment = VerticalAlignment.Center,
            MinHeight = 48,
            Margin = new Thickness(16, 2, 16, 2),
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Text(title, "Garvora.Text.Body"));
        if (subtitle is not null)
        {
            text.Children.Add(Kit.Caption(subtitle));
        }
        var flag = LanguageFlag.Of(flagTag);
        flag.Margin = new Thickness(0, 0, 12, 0);
        radio.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children =
            {
                flag,
                text,
            },
        };
        radio.TestId(testId);
        // The accessible name is the title, or "title, subtitle" when a subtitle exists.
        AutomationProperties.SetName(radio, subtitle is null ? title : $"{title}, {subtitle}");
        // The code is null for the system row, which Pick passes on as following the system.
        radio.Checked += (_, _) => Pick(code);
        return radio;
    }

    private void Pick(string? code)
    {
        // erst zurück, dann die Sprache wechseln
        Stack?.Pop(this);
        // Re-picking the active entry, including the system one, skips the language change.
        if (code != Host.Prefs.Language)
        {
            SettingsPage.ApplyLanguage(Host, code);
        }
        // The callback runs even when the language did not change.
        _picked?.Invoke();
    }
}
