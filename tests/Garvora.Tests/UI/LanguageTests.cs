/*
 * Checks how the UI language is resolved from the Linux locale variables, and how a user override
 * replaces the system language until it is cleared. The override and its Changed event are
 * process-wide, so these tests run in a collection that is not parallelized.
 */
using System.Globalization;
using Garvora.UI.Localization;

namespace Garvora.Tests.UI;

/// <summary>
/// DisableParallelization keeps this collection from running at the same time as other test
/// collections.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class UiLanguageSerial
{
    public const string Name = "UI: app language";
}

/// <summary>The UI language: the user's choice over the Linux locale.</summary>
[Collection(UiLanguageSerial.Name)]
public sealed class LanguageTests
{
    /// <summary>
    /// LANGUAGE is a colon list whose first entry wins. LC_ALL beats LANG, and codeset and modifier
    /// are stripped, so "de_DE@euro" gives "de". LC_ALL "C" yields null despite LANG, and an empty
    /// LANGUAGE counts as unset.
    /// </summary>
    [Theory]
    [InlineData(null, null, "ru_RU.UTF-8", "ru")]
    [InlineData("uk:ru", null, "en_US.UTF-8", "uk")]
    [InlineData(null, "de_DE@euro", "ru_RU.UTF-8", "de")]
    [InlineData(null, "C", "ru_RU.UTF-8", null)]
    [InlineData("", null, null, null)]
    public void Linux_locale_variables_in_gettext_order(string? language, string? lcAll, string? lang, string? code)
    {
        // A null entry stands for an unset variable. The reader function sees only these three
        // names.
        var env = new Dictionary<string, string?> { ["LANGUAGE"] = language, ["LC_ALL"] = lcAll, ["LANG"] = lang };
        Assert.Equal(code, LinuxLanguage.FromEnvironment(n => env.GetValueOrDefault(n)));
    }

    [Fact]
    public void Override_wins_over_the_system_language_until_cleared()
    {
        var changes = 0;
        EventHandler count = (_, _) => changes++;
        GarvoraLanguage.Changed += count;
        try
        {
            // The override is chosen to differ from the system language so that the switch can be
            // observed.
            GarvoraLanguage.SetOverride(GarvoraLanguage.System == "ru" ? "en" : "ru");
            // Setting the value that is already current must not raise Changed. Only the first set
            // and the clear count toward the expected 2.
            GarvoraLanguage.SetOverride(GarvoraLanguage.Current);
            Assert.NotEqual(GarvoraLanguage.System, GarvoraLanguage.Current);
            Assert.Equal(CultureInfo.GetCultureInfo(GarvoraLanguage.Current), GarvoraLanguage.Culture);
            // A whitespace-only override clears it, and Current falls back to System.
            GarvoraLanguage.SetOverride(" ");
            Assert.Equal(GarvoraLanguage.System, GarvoraLanguage.Current);
            Assert.Equal(2, changes);
        }
        finally
        {
            GarvoraLanguage.Changed -= count;
            GarvoraLanguage.SetOverride(null);
        }
    }
}
