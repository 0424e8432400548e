using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Activation;
using Garvora.Platform.Linux.Autostart;
using Garvora.Platform.Linux.Desktop.Tray;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Protocol;
using Garvora.Platform.Notifications;

namespace Garvora.Platform.Linux.Desktop;

/// <summary>
/// Кто приложение на рабочем столе: ключ каталогов и поверхности (<c>phone</c>), имя исполняемого и
/// .desktop-файла, видимое имя и URL-схемы, которые оно обслуживает.
/// </summary>
public sealed record LinuxAppIdentity(string App, string Binary, string DisplayName, IReadOnlyList<string> Schemes);

/// <summary>
/// Оболочка приложения на рабочем столе Linux: единственный экземпляр, каталоги, аргументы запуска,
/// уведомления, автозапуск и значок в области уведомлений. Закрытие окна прячет его в значок; процесс
/// живёт до «Выход».
/// </summary>
public sealed class LinuxDesktopShell : IDisposable
{
    /// <summary>Код выхода второго экземпляра, когда первый не подтвердил приём аргументов.</summary>
    public const int NoAnswerCode = 1;

    private readonly LinuxActivationRelay? _relay;
    private readonly LinuxProtocol _protocol;
    private readonly FreedesktopNotifications _bus;
    private readonly ICoreLog _log;
    private readonly List<LaunchRequest> _early = [];
    private IClassicDesktopStyleApplicationLifetime? _desktop;
    private bool _attached;
    private bool _quitting;
    private bool _concealed;

    private LinuxDesktopShell(LinuxAppIdentity identity, LinuxAppLayout layout, LinuxActivationRelay? relay,
        string[] args, ICoreLog log)
    {
        _relay = relay;
        _log = log;
        Layout = layout;
        _protocol = new LinuxProtocol(identity.App, identity.Schemes);
        Launch = _protocol.Parse(args);
        _bus = new FreedesktopNotifications(log: log);
        Presenter = new LinuxNotificationPresenter(identity.DisplayName, identity.Binary, bus: _bus, log: log);
        Notifications = new NotificationCenter(Presenter, identity.App, log);
        Autostart = LinuxAutostart.For(identity.App, identity.Binary, identity.DisplayName);
        relay?.Listen(OnForwarded);
    }

    /// <summary>Каталоги приложения, уже созданные.</summary>
    public LinuxAppLayout Layout { get; }

    /// <summary>С чем запущен этот экземпляр.</summary>
    public LaunchRequest Launch { get; }

    public LinuxNotificationPresenter Presenter { get; }

    /// <summary>Показ своих уведомлений приложения через <see cref="Presenter"/>.</summary>
    public NotificationCenter Notifications { get; }

    public LinuxAutostart Autostart { get; }

    /// <summary>Значок; null до <see cref="Attach"/>.</summary>
    public LinuxTray? Tray { get; private set; }

    /// <summary>Окно выходит на экран сразу, кроме запуска при входе в сеанс.</summary>
    public bool ShowWindowAtStart => !Launch.FromAutostart;

    /// <summary>
    /// Повторный запуск передал свои аргументы, или из значка попросили окно (пустой запрос). Всегда на
    /// потоке интерфейса и не раньше <see cref="Attach"/>.
    /// </summary>
    public event Action<LaunchRequest>? Launched;

    /// <summary>
    /// Занять место единственного экземпляра (<paramref name="claim"/>) и собрать оболочку. Место занято —
    /// аргументы уходят первому экземпляру, а результат null: <paramref name="code"/> 0, если тот принял их,
    /// иначе <see cref="NoAnswerCode"/>.
    /// </summary>
    public static LinuxDesktopShell? Start(LinuxAppIdentity identity, string[] args, ICoreLog log, out int code,
        bool claim = true)
    {
        var layout = LinuxAppPaths.For(identity.App);
        code = 0;
        if (!claim) return new LinuxDesktopShell(identity, layout, null, args, log);
        var relay = LinuxActivationRelay.For(layout, log);
        if (relay.IsPrimary) return new LinuxDesktopShell(identity, layout, relay, args, log);
        using (relay)
            code = relay.Forward(args) ? 0 : NoAnswerCode;
        return null;
    }

    /// <summary>
    /// Подключить оболочку к запущенному приложению: значок с меню («Открыть», свои пункты,
    /// автозапуск, «Выход») и закрытие окна в значок. Вызывается на потоке интерфейса.
    /// </summary>
    /// <param name="exit">What «Выход» runs: the application's own exit steps, which end in <see cref="Quit"/>.</param>
    public void Attach(Application app, IClassicDesktopStyleApplicationLifetime desktop, Window window, Bitmap icon,
        TrayTexts texts, IReadOnlyList<TrayItem> items, string title, Action exit)
    {
        _desktop = desktop;
        var menu = new NativeMenu();
        menu.Add(Item(texts.Open, Open));
        var own = new Dictionary<string, NativeMenuItem>(StringComparer.Ordinal);
        foreach (var item in items)
        {
            var native = Item(item.Label, item.Run);
            native.IsVisible = item.Visible;
            own[item.Id] = native;
            menu.Add(native);
        }
        menu.Add(new NativeMenuItemSeparator());
        var autostart = Item(texts.Autostart, () => { });
        autostart.ToggleType = MenuItemToggleType.CheckBox;
        autostart.IsChecked = Autostart.IsEnabled;
        autostart.Click += (_, _) => ToggleAutostart(autostart);
        // The switch in settings changes the same file, so the check mark is re-read each time.
        menu.Opening += (_, _) => autostart.IsChecked = Autostart.IsEnabled;
        menu.Add(autostart);
        menu.Add(new NativeMenuItemSeparator());
        menu.Add(Item(texts.Exit, exit));

        var tray = new TrayIcon { Icon = new WindowIcon(icon), ToolTipText = title, Menu = menu };
        tray.Clicked += (_, _) => Open();
        TrayIcon.SetIcons(app, [tray]);
        Tray = new LinuxTray(tray, icon, own);

        window.Closing += (_, e) =>
        {
            // Exit and the end of the session close for real; the close button only hides.
            if (_quitting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown) return;
            e.Cancel = true;
            window.Hide();
            Conceal(texts);
        };

        lock (_early)
        {
            _attached = true;
            foreach (var request in _early) Raise(request);
            _early.Clear();
        }
    }

    /// <summary>Выйти из приложения: окна закрываются, жизненный цикл завершается.</summary>
    public void Quit()
    {
        _quitting = true;
        _desktop?.Shutdown();
    }

    public void Dispose()
    {
        Tray?.Dispose();
        Presenter.Dispose();
        _bus.Dispose();
        _relay?.Dispose();
    }

    private static NativeMenuItem Item(string header, Action run)
    {
        var item = new NativeMenuItem(header);
        item.Click += (_, _) => run();
        return item;
    }

    private void Open() => Raise(new LaunchRequest([], [], false));

    private void Raise(LaunchRequest request) => Dispatcher.UIThread.Post(() => Launched?.Invoke(request));

    private void OnForwarded(string[] args)
    {
        var request = _protocol.Parse(args);
        _log.Info("activation", $"второй запуск: ссылок {request.Uris.Count}, действий {request.Notifications.Count}");
        // Until Attach the UI thread is not running yet, so the request waits for it.
        lock (_early)
        {
            if (!_attached)
            {
                _early.Add(request);
                return;
            }
        }
        Raise(request);
    }

    private void ToggleAutostart(NativeMenuItem item)
    {
        try { Autostart.Set(!Autostart.IsEnabled); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log.Warn("autostart", "автозапуск не переключён", e); }
        item.IsChecked = Autostart.IsEnabled;
    }

    /// <summary>Один раз за запуск сказать, что окно ушло в значок и приложение работает дальше.</summary>
    private void Conceal(TrayTexts texts)
    {
        if (_concealed) return;
        _concealed = true;
        _ = Notifications.PostAsync(new AppNotification
        {
            Data = new Dictionary<string, string> { ["eventId"] = "tray-concealed", ["type"] = "tray.note" },
            Title = texts.ConcealedTitle,
            Body = texts.ConcealedBody,
            Silent = true,
            ExpiresIn = TimeSpan.FromSeconds(20),
        });
    }
}
