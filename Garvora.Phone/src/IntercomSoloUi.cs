using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Phone.Intercom;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using GarvoraStrings = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>Solo's hub card and the language helpers for its texts.</summary>
internal static class IntercomSoloUi
{
    /// <summary>
    ///     Maps a language code onto a known UI language: an exact code wins, then the
    ///     code's language family, and otherwise the current UI language.
    /// </summary>
    public static string UiLangOf(string? code)
    {
        string ui = GarvoraLanguage.Current;
        // A null or empty code gives the current UI language.
        if (code is not { Length: > 0 })
        {
            return ui;
        }

        List<string> known = Garvora.UI.Strings.GarvoraLanguages.All.Select(l => l.Code).ToList();
        // The comparison ignores case, and the code is returned with the known list's casing. For
        // example, "pt-br" gives "pt-BR" when "pt-BR" is known.
        if (known.FirstOrDefault(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)) is { } exact)
        {
            // The concrete tag wins; the family is only the fallback.
            return exact;
        }

        // For example, "de-AT" gives "de" when only "de" is known. A code without a hyphen is its
        // own family, so it has already failed the exact match and falls back to the current UI
        // language.
        string family = code.Split('-', StringSplitOptions.None)[0];
        return known.FirstOrDefault(c => string.Equals(c, family, StringComparison.OrdinalIgnoreCase)) ?? ui;
    }

    public static string In(string key, string? lang) =>
        GarvoraStrings.Table.Get(key, UiLangOf(lang));

    public static Control HubCard(PhoneShell shell)
    {
        SoloHub? solo = shell.Host.Solo;
        bool headset = solo is not null && solo.Ui.HardCaps.Headset;

        Button row = Kit.NavRow(GarvoraStrings.CtrIsHubSolo, GarvoraStrings.CtrIsHubSoloHint,
            "icom-hub-solo", () =>
            {
                if (solo is null)
                {
                    // Without Solo, the tap does nothing.
                    return;
                }

                IntercomSoloPage.Open(shell);
            });

        // Greyed, with the reason, once the device check has run and found no headset.
        if (!headset && solo?.Ui.Caps is not null)
        {
            row.Opacity = 0.5;
            AutomationProperties.SetHelpText(row, GarvoraStrings.CtrSoNoHeadsetHint);
        }

        return row;
    }
}
