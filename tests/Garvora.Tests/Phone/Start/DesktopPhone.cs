using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Desktop.Tray;

namespace Garvora.Tests.Phone.Start;

/// <summary>
/// The program as Program.Main and PhoneApp join it with its desktop shell (which the harness's Phone
/// lacks): the shell on the host, attached to the window with the tray's "End calls" item; a log kept.
/// </summary>
internal sealed class DesktopPhone : IDisposable, ICoreLog
{
    private readonly string _data = Directory.CreateTempSubdirectory("garvora-desk-").FullName;
    public ConcurrentQueue<string> Lines { get; } = new();
    public LinuxDesktopShell Shell { get; }
    public PhoneHost Host { get; }
    public PhoneWindow Window { get; }

    public DesktopPhone(bool sipTrace = false)
    {
        var layout = LinuxAppPaths.Resolve(Program.App, n => n == LinuxAppPaths.DataRootVariable ? _data : Environment.GetEnvironmentVariable(n)).Ensure();
        Shell = LinuxDesktopShell.Start(Program.Identity, [], this, out _, claim: false)!;
        Host = new PhoneHost(layout, this) { Desktop = Shell, SipTrace = sipTrace };
        Window = new PhoneWindow(Host, this);
        AttachTray(Shell, Window, Window.Exit, [new TrayItem("tray-end", PhoneStrings.End, () => Host.Engine?.HangupAll()) { Visible = false }]);
        Window.ShowFront([]);
    }

    /// <summary>The shell's tray on the window, as PhoneApp attaches it; its Exit runs <paramref name="exit"/> (PhoneApp: the window's).</summary>
    internal static void AttachTray(LinuxDesktopShell shell, Window window, Action exit, IReadOnlyList<TrayItem> items) =>
        shell.Attach(Application.Current!, new ClassicDesktopStyleApplicationLifetime(), window,
            new Bitmap(AssetLoader.Open(new Uri("avares://garvora-phone/Assets/garvora-phone.png"))), new()
            {
                Open = PhoneStrings.WinTrayOpen, Exit = PhoneStrings.WinTrayExit, Autostart = PhoneStrings.WinAutostart,
                ConcealedTitle = PhoneWindow.AppTitle, ConcealedBody = PhoneStrings.WinTrayHint,
            }, items, PhoneWindow.AppTitle, exit);

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null) =>
        Lines.Enqueue($"{category}: {message}");

    /// <summary>Signed in (unless the run's shared keyring already holds a session), the line registered.</summary>
    public async Task SignedInAsync()
    {
        await Ui.Until(() => Ui.Find<TextBox>(Window, "sign-in-email") is not null || Ui.All<PhoneShell>(Window).Any());
        if (Ui.Find<TextBox>(Window, "sign-in-email") is not null) Ui.SubmitSignIn(Window, "demo@garvora.test", "garvora-demo");
        await Ui.Until(() => Host.Engine?.Line.Registered == true && Ui.All<PhoneShell>(Window).Any(), 30000);
    }

    /// <summary>Types the number on the dial screen and presses Call.</summary>
    public async Task DialAsync(string number)
    {
        Ui.All<PhoneShell>(Window).First().OpenTab(PhoneTab.Dial);
        var input = PhoneUiElements.Id(PhoneUiElement.Input);
        await Ui.Until(() => Ui.Find<TextBox>(Window, input) is not null);
        Ui.Find<TextBox>(Window, input)!.Text = number;
        await Ui.Until(() => Ui.Find<Button>(Window, "dial_call")!.IsEnabled);
        Ui.Click(Ui.Find<Button>(Window, "dial_call")!);
    }

    public void Dispose()
    {
        Host.Dispose();
        Shell.Dispose();
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }
}
