using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux;
using Garvora.Tests.Hosts;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Theme;

namespace Garvora.Tests.Phone;

/// <summary>B3: sign in by e-mail and password, or with Google, against the cloud stand-in; N2: its language button.</summary>
public class SignInTests
{
    [AvaloniaFact]
    public async Task Password_sign_in_leaves_the_sign_in_screen()
    {
        using var phone = new Phone();
        await phone.SignInAsync();
        Assert.Null(phone.Find<Control>("sign-in"));
        Assert.True(await phone.Host.Auth.Sessions.IsSignedInAsync());
    }

    [AvaloniaFact]
    public async Task A_wrong_password_stays_on_the_sign_in_screen_with_a_message()
    {
        using var phone = new Phone();
        await phone.SignInAsync(password: "not-the-password");
        Assert.NotNull(phone.Find<Control>("sign-in"));
        Assert.NotEmpty(phone.Find<TextBlock>("sign-in-message")!.Text!);
        Assert.False(await phone.Host.Auth.Sessions.IsSignedInAsync());
    }

    [AvaloniaFact]
    public async Task A_language_picked_on_the_sign_in_screen_turns_its_own_rows_too()
    {
        // The picked language is applied through the theme, as the program installs it.
        GarvoraTheme.Install(Avalonia.Application.Current!, UiPreferences.Default);
        try
        {
            using var phone = new Phone();
            await Ui.Until(() => phone.Find<Button>("sign-in-language") is not null);
            Ui.Click(phone.Find<Button>("sign-in-language")!);
            await Ui.Until(() => phone.Find<RadioButton>("settings-language-ru") is not null);
            phone.Find<RadioButton>("settings-language-ru")!.IsChecked = true;
            await Ui.Until(() => Ui.Texts(phone.Find<Button>("p2p-onboarding")).Contains("Включить звонки между устройствами"));
            Assert.Contains("Свой SIP-аккаунт", Ui.Texts(phone.Find<Button>(PhoneUiElements.Id(PhoneUiElement.OwnSip))));
        }
        finally { GarvoraTheme.Uninstall(); GarvoraLanguage.SetOverride(null); }
    }

    /// <summary>
    /// "Sign in with Google" hands the provider page (https) to the desktop portal. The desktop's part follows:
    /// the browser opens the page, which sends it to the program's own scheme, and that scheme's handler (a
    /// second start) hands the answer to the window, which ends signed in.
    /// </summary>
    [AvaloniaFact]
    public async Task Google_sign_in_runs_through_the_browser_and_back()
    {
        using var phone = new Phone();
        await Ui.Until(() => phone.Find<Button>("sign-in-google") is not null);
        Ui.Click(phone.Find<Button>("sign-in-google")!);
        string Opened() => Regex.Matches(Host.Mock(Host.Session, UrlLauncher.PortalName, UrlLauncher.PortalPath, "GetMethodCalls", "OpenURI"),
            "'(https://[^']*/v1/auth/social/google[^']*)'").LastOrDefault()?.Groups[1].Value ?? "";
        await Ui.Until(() => Opened().StartsWith(Cloud.Root, StringComparison.Ordinal));
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await browser.GetAsync(Opened());
        phone.Window.Activate([page.Headers.Location!.OriginalString]);
        await Ui.Until(() => phone.Find<Control>("sign-in") is null);
        Assert.Equal("demo@garvora.test", await phone.Host.Auth.Sessions.CurrentEmailAsync());
    }
}
