using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace Garvora.Tests.Phone;

/// <summary>B3: sign in by e-mail and password against the cloud stand-in.</summary>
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
}
