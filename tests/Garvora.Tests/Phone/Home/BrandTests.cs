using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Garvora.Phone.Strings;
using Garvora.Phone.Compat;

namespace Garvora.Tests.Phone.Home;

/// <summary>B5: the brand rows of the account page and the connect screen, against the stand-in's two ru brands
/// (garvora.ru, partner-demo.ru), which answer as the main cloud does once the person agreed to the ru circuit.</summary>
public class BrandTests
{
    /// <summary>Opens settings, then the account page, and agrees to search the ru brands.</summary>
    static async Task ConsentOnAccountPageAsync(Phone phone)
    {
        foreach (var id in new[] { "header_settings", "account.screen", "account-brand-consent" })
        {
            await Ui.Until(() => phone.Find<Button>(id) is not null);
            Ui.Click(phone.Find<Button>(id)!);
        }
    }

    /// <summary>The account page's row of a brand: its name and status as one name for narration.</summary>
    static string? Row(Phone phone, string brand) =>
        phone.Find<TextBlock>("account-brand-" + brand) is { } row ? AutomationProperties.GetName(row) : null;

    static string Places(string brand) => brand + " · " + PhoneStrings.MbAccountBrandPlaces(0);

    [AvaloniaFact]
    public async Task Ru_brands_are_searched_after_consent_and_a_disconnected_brand_reconnects()
    {
        using var phone = new Phone();
        await phone.ShellAsync();
        await ConsentOnAccountPageAsync(phone);
        // The password of the sign-in finds the person at both brands.
        await Ui.Until(() => Row(phone, "garvora.ru") == Places("garvora.ru") && Row(phone, "partner-demo.ru") == Places("partner-demo.ru"));
        Ui.Click(phone.Find<Button>("account-brand-disconnect-garvora.ru")!);
        await Ui.Until(() => phone.Find<TextBlock>("account-brand-notice")?.Text == PhoneStrings.MbBrandDisconnected("garvora.ru"));
        Assert.Equal("garvora.ru · " + PhoneStrings.MbBrandDisconnected("garvora.ru"), Row(phone, "garvora.ru"));
        // Connecting at another place lists the brand as disconnected, with its reconnect.
        Ui.Click(phone.Find<Button>("settings-switch-location")!);
        await Ui.Until(() => phone.Find<Button>("places-brand-reconnect-garvora.ru") is not null);
        Ui.Click(phone.Find<Button>("places-brand-reconnect-garvora.ru")!);
        await Ui.Until(() => phone.Find<Control>("places-brand-garvora.ru") is not null && phone.Find<Control>("places-brand-status-garvora.ru") is null);
    }

    /// <summary>A restored session holds no password: the row asks for one and signs in with the session's e-mail.</summary>
    [AvaloniaFact]
    public async Task After_a_restored_session_a_brand_row_signs_in_with_the_password_typed_for_it()
    {
        var first = new Phone();
        await first.ShellAsync();
        first.Window.Exit();
        first.Host.Dispose();
        using var phone = new Phone(first.Data);
        // No session of the brand is kept from another test.
        phone.Host.Auth.Secrets.Delete("brand.garvora.ru.auth.session");
        await ConsentOnAccountPageAsync(phone);
        await Ui.Until(() => Row(phone, "garvora.ru") == "garvora.ru · " + PhoneStrings.MbStatusNeedsSignin);
        Ui.Click(phone.Find<Button>("account-brand-signin-garvora.ru")!);
        void Submit(string password)
        {
            phone.Find<PasswordBox>("account-brand-signin-password")!.Password = password;
            Dispatcher.UIThread.RunJobs();
            Ui.Click(phone.Find<Button>("account-brand-signin-submit")!);
        }
        Submit("not-the-password");
        await Ui.Until(() => phone.Find<TextBlock>("account-brand-signin-error") is { IsVisible: true } e && e.Text == PhoneStrings.AppBadCredentials);
        Submit("garvora-demo");
        await Ui.Until(() => Row(phone, "garvora.ru") == Places("garvora.ru"));
    }
}
