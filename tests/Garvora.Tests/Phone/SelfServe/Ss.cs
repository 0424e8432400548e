using Avalonia.Controls;

namespace Garvora.Tests.Phone.SelfServe;

static class Ss
{
    /// <summary>Signs in through the sign-in screen, or goes on when the program starts signed in
    /// already (the session another test of this run left in the keyring); then waits for Home.</summary>
    public static async Task HomeAsync(this Phone phone, string email = "demo@garvora.test", string password = "garvora-demo")
    {
        await phone.ShellAsync(email, password);
        await Ui.Until(() => phone.Find<Control>("home_pbx") is not null);
    }
}
