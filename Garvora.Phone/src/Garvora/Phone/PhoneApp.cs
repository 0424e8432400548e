/*
 * Avalonia application class. Initialize installs the theme using UI preferences from
 * Program.Host, chosen by the --lang argument, or the defaults when there is no host.
 * OnFrameworkInitializationCompleted attaches the main window, tray, dispatcher error handler and
 * relaunch routing to the shell made in Program.Main. It then shows the window at once or starts
 * it hidden in the tray. It relies on Program.Host and Program.Shell being set before Avalonia
 * starts; without them it only runs the base method.
 */
using Garvora.Core.Support;

namespace Garvora.Phone;

/// <summary>Приложение Avalonia: тема, главное окно, трей.</summary>
public sealed class PhoneApp : Avalonia.Application
{
    public override void Initialize()
    {
        // When the lifetime is not a classic desktop one, the process arguments are used instead.
        // ArgValue scans for the name, so the executable path in that list does no harm.
        var args = (ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                   ?.Args ?? Environment.GetCommandLineArgs();
        // Пользовательские предпочтения UI кладутся в глобальные ресурсы до window.Show().
        Garvora.UI.Theme.GarvoraTheme.Install(this,
            Program.Host?.UiPreferences(Program.ArgValue(args, "--lang"))
            ?? Garvora.UI.Preferences.UiPreferences.Default,
            Garvora.UI.Theme.GarvoraPalette.Default);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Any missing piece skips all window and tray setup, so the app runs with only the base
        // initialization.
        if (ApplicationLifetime is not Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            || Program.Host is not { } host
            || Program.Shell is not { } shell)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        Garvora.Phone.Compat.Keyboard.Install();

        var args = desktop.Args ?? [];

        // Необработанное исключение интерфейса — в телеметрию и журнал, процесс продолжает работу.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Program.Telemetry?.Capture(e.Exception, "avalonia.dispatcher");
            Program.Log.Error("dispatcher", "необработанное исключение интерфейса", e.Exception);
            // Marking the exception handled is what keeps the dispatcher from ending the process
            // after logging it.
            e.Handled = true;
        };

        var window = new Garvora.Phone.Ui.PhoneWindow(host, Program.Log);
        desktop.MainWindow = window;
        Garvora.Phone.Ui.PhoneViewSync.Start(host, window);
        // The tray items include one that hangs up every call through host.Engine. It does nothing
        // when the engine is null.
        shell.Attach(this, desktop, window, Program.Icon(), new()
        {
            Open = Garvora.Phone.Strings.PhoneStrings.WinTrayOpen,
            Exit = Garvora.Phone.Strings.PhoneStrings.WinTrayExit,
            Autostart = Garvora.Phone.Strings.PhoneStrings.WinAutostart,
            ConcealedTitle = Garvora.Phone.Ui.PhoneWindow.AppTitle,
            ConcealedBody = Garvora.Phone.Strings.PhoneStrings.WinTrayHint,
        }, [Garvora.Phone.Ui.PhoneTray.EndCallsItem(() => host.Engine?.HangupAll())], Garvora.Phone.Ui.PhoneWindow.AppTitle, window.Exit);

        // Повторный запуск и переход по ссылке — в уже открытое окно.
        shell.Launched += req =>
        {
            window.Activate([.. req.Uris, .. req.Notifications]);
        };
        // The handler posts to the UI thread, so window.Activate runs there whatever thread raises
        // the presenter event.
        shell.Presenter.Activated += n => Avalonia.Threading.Dispatcher.UIThread.Post(() => window.Activate([n.Launch]));

        if (Program.ArgValue(args, "--smoke") is { } profile)
        {
            Garvora.Phone.Platform.PhoneSmoke.Attach(window, desktop, profile,
                cef: !args.Contains("--smoke-no-cef"));
            // In smoke mode the window gets an empty list, so launch arguments are not passed to
            // it as they are in the branch below.
            window.ShowFront([]);
        }
        else if (shell.ShowWindowAtStart
                 || Program.CallRequestOf(args) is not null
                 || args.Any(Garvora.Phone.Handoff.CallRequestParser.IsLinkWithoutNumber))
            window.ShowFront(args);
        else
        {
            // The desktop lifetime shows its MainWindow as it starts, once this method returns: a
            // launch at login makes the window the main one only when the loop runs, still hidden.
            desktop.MainWindow = null;
            Avalonia.Threading.Dispatcher.UIThread.Post(() => desktop.MainWindow = window);
            // Reached when nothing asks for the window at start: there is no show-at-start
            // setting, no call request and no link without a number.
            window.StartHidden();
            Program.Log.Info("start",
                "автозапуск — окно в трее, регистрация держится");
        }

        // Every path that gets past the early return ends here, after MainWindow has been settled
        // for this launch.
        base.OnFrameworkInitializationCompleted();
    }
}
