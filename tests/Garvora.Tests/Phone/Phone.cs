using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Support;
using Garvora.Phone;
using Garvora.Phone.Compat;
using Garvora.Phone.Ui;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Secrets;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone;

/// <summary>
/// The program as Program.Main and PhoneApp join it, on the headless platform: a PhoneHost over a
/// fresh data folder and its PhoneWindow, against the cloud stand-in of <see cref="Cloud"/>.
/// </summary>
public sealed class Phone : IDisposable
{
    private const string SessionSecret = "auth.session";

    public string Data { get; } = Directory.CreateTempSubdirectory("garvora-phone-").FullName;
    public PhoneHost Host { get; }
    public PhoneWindow Window { get; }

    /// <param name="data">A data folder to start from (a second start of the same install); null: a new one.</param>
    public Phone(string? data = null)
    {
        if (data is not null) Data = data;
        var env = new Dictionary<string, string?>
        {
            [LinuxAppPaths.DataRootVariable] = Data,
            ["XDG_RUNTIME_DIR"] = Path.Combine(Data, "run"),
        };
        var layout = LinuxAppPaths.Resolve(Program.App, n => env.GetValueOrDefault(n) ?? Environment.GetEnvironmentVariable(n)).Ensure();
        // The run's one keyring holds every test phone's secrets: a new install starts signed out
        // (this computer stays the same device with its lines, as the cloud counts devices per person).
        if (data is null) LinuxSecrets.Open(layout, NullCoreLog.Instance).Store.Delete(SessionSecret);
        Host = new PhoneHost(layout, NullCoreLog.Instance);
        Window = new PhoneWindow(Host, NullCoreLog.Instance);
        Window.ShowFront([]);
    }

    /// <summary>The control with this test id in the window (or in an open dialog), or null.</summary>
    public T? Find<T>(string testId) where T : Control =>
        Ui.Find<T>(Window, testId);

    /// <summary>Signs in through the sign-in screen and waits for the next screen.</summary>
    public Task SignInAsync(string email = "demo@garvora.test", string password = "garvora-demo") =>
        Ui.SignInAsync(Window, email, password);

    /// <summary>
    /// Signs in unless a session came back from the keyring (the run's phones share it), takes the
    /// place the cloud may offer this device instead of connecting it, and waits for the shell.
    /// </summary>
    public Task<PhoneShell> ShellAsync(string email = "demo@garvora.test", string password = "garvora-demo") =>
        Ui.ShellAsync(Window, email, password);

    public void Dispose()
    {
        // The program ends as the tray's Exit ends it (a close only hides the window, which keeps its logind
        // watch on the system bus to the end of the run).
        Window.Exit();
        // The connect screen's place hubs are the process's (PbxHub.ForPlace keeps one per place until a sign-out
        // or a connect closes them), holding this phone's host and window: the next test phone would open its
        // PBX windows from them. They are closed with the phone, by the step sign-out takes.
        var places = (Task)typeof(PhoneWindow).Assembly.GetType("Garvora.Phone.Ui.SelfServe.PbxHub")!
            .GetMethod("ClosePlacesAsync")!.Invoke(null, [TimeSpan.Zero, null])!;
        while (!places.IsCompleted) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(5); }
        Host.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}

/// <summary>Finding, clicking and waiting in the program's controls.</summary>
public static class Ui
{
    public static T? Find<T>(ILogical root, string testId) where T : Control =>
        All<T>(root).FirstOrDefault(c => c.TestIdOf() == testId);

    public static IEnumerable<T> All<T>(ILogical root) where T : Control =>
        (root is T self ? [self] : Enumerable.Empty<T>()).Concat(root.GetLogicalDescendants().OfType<T>())
            .Concat(root is Visual v && TopLevel.GetTopLevel(v) is { } top && !ReferenceEquals(top, root)
                ? [] : Enumerable.Empty<T>());

    /// <summary>What <see cref="Phone.SignInAsync"/> does, in any phone's window.</summary>
    public static async Task SignInAsync(Window w, string email, string password)
    {
        await Until(() => Find<TextBox>(w, "sign-in-email") is not null);
        SubmitSignIn(w, email, password);
        await Until(() => Find<Control>(w, "sign-in") is null || Find<TextBlock>(w, "sign-in-message")?.Text is { Length: > 0 });
    }

    /// <summary>What <see cref="Phone.ShellAsync"/> does, in any phone's window.</summary>
    public static async Task<PhoneShell> ShellAsync(Window w, string email, string password)
    {
        PhoneShell? Shell() => All<PhoneShell>(w).FirstOrDefault();
        await Until(() => Find<TextBox>(w, "sign-in-email") is not null || Shell() is not null);
        if (Shell() is null) await SignInAsync(w, email, password);
        await Until(() => Shell() is not null || Find<Button>(w, "connect-places-go") is not null);
        if (Shell() is null && Find<CheckBox>(w, "connect-place-loc-main") is { } place)
        {
            if (place.IsChecked != true) place.IsChecked = true;
            await Until(() => Find<Button>(w, "connect-places-go")?.IsEnabled == true);
            Click(Find<Button>(w, "connect-places-go")!);
        }
        await Until(() => Shell() is not null);
        return Shell()!;
    }

    /// <summary>Signs out in the settings as the user does (asked first), and waits for the sign-in screen.</summary>
    public static async Task SignOutAsync(Window w)
    {
        All<PhoneShell>(w).First().OpenSettings();
        await Until(() => Find<Button>(w, "sign_out") is not null);
        Click(Find<Button>(w, "sign_out")!);
        Button? Yes() => w.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.TestIdOf() == "sign_out_confirm_yes");
        await Until(() => Yes() is not null);
        Click(Yes()!);
        await Until(() => Find<Control>(w, "sign-in") is not null);
    }

    /// <summary>Types the e-mail and password into the sign-in screen shown in the window and presses Sign in.</summary>
    public static void SubmitSignIn(Window w, string email, string password)
    {
        Find<TextBox>(w, "sign-in-email")!.Text = email;
        Find<PasswordBox>(w, "sign-in-password")!.Password = password;
        Dispatcher.UIThread.RunJobs();
        Click(Find<Button>(w, "sign-in-submit")!);
    }

    /// <summary>The texts shown in a control, joined by "|" ("" without the control).</summary>
    public static string Texts(Control? c) => c is null ? "" : string.Join("|", All<TextBlock>(c).Select(t => t.Text));

    /// <summary>Raises the button's click as a user's press does.</summary>
    public static void Click(Button b) => b.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    /// <summary>Runs the UI thread until the condition holds; fails after the timeout.</summary>
    public static async Task Until(Func<bool> done, int timeoutMs = 30000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (!done())
        {
            if (Environment.TickCount64 > end) throw new TimeoutException("the program did not get there in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }
}
