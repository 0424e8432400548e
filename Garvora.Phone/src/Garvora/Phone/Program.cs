using Avalonia;
using Garvora.Core.Support;

namespace Garvora.Phone;

/// <summary>Точка входа Linux-телефона: shell, Avalonia, жизненный цикл.</summary>
public static class Program
{
    /// <summary>Идентификатор канала телеметрии и бэкенда.</summary>
    public const string App = "phone";

    public const string TelemetryProduct = "phone";

    /// <summary>Вход через Telegram/Google/Apple. Клиентские id — из <c>Garvora.Client.Config</c>.</summary>
    public static readonly Garvora.Auth.Social.SocialAppConfig Social =
        Garvora.Client.Config.Clients.SocialConfig();

    public static readonly Garvora.Platform.Linux.Desktop.LinuxAppIdentity Identity =
        Garvora.Client.Config.AppIdentity.Phone;

    /// <summary>Аргумент разовой регистрации обработчика схем в пользовательской XDG-базе.</summary>
    public const string RegisterProtocolArg = "--register-protocol";

    /// <summary>Версия сборки в виде «major.minor.build».</summary>
    public static string Version => typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "0";

    internal static Garvora.Platform.Linux.Desktop.LinuxDesktopShell? Shell { get; private set; }

    internal static PhoneHost? Host { get; private set; }

    internal static Garvora.Core.Support.ICoreLog Log { get; private set; } = null!;

    internal static Garvora.Core.Telemetry.ErrorTelemetry? Telemetry { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        // --version без рантайма Avalonia.
        if (args.Contains("--version"))
        {
            Console.WriteLine(Version);
            return 0;
        }

        // A smoke run does not claim the single-instance slot, so it can start next to a running
        // copy. Claiming and autostart are skipped even when "--smoke" has no profile value after
        // it.
        var smoke = args.Contains("--smoke");
        Shell = Garvora.Platform.Linux.Desktop.LinuxDesktopShell.Start(
            Identity, args, StderrLog.Instance, out var code, claim: !smoke);
        // A null shell means another instance already holds the slot. Code 0 means the arguments
        // were handed to it; any other code means it did not answer.
        if (Shell is null)
        {
            Console.WriteLine(code == 0
                ? "garvora-phone: передано первому экземпляру"
                : "garvora-phone: первый экземпляр не ответил");
            return code;
        }

        // This is disposed when Main returns, which is after the finally below, so the host is
        // disposed before the shell.
        using var shell = Shell;
        if (args.Contains(RegisterProtocolArg))
            RegisterProtocol();

        // The override has to be set before the first localized text is read; the start log line
        // below already reads GarvoraLanguage.Current.
        var lang = ArgValue(args, "--lang");
        if (lang is not null)
            Garvora.UI.Localization.GarvoraLanguage.SetOverride(lang);
        var layout = shell.Layout;

        // Телеметрия: не пинг сервера, отсылка только по согласию.
        var logs = new Garvora.Core.Support.RollingFileLog(layout.Data.Logs, "phone");
        // The host is declared before the telemetry so the lambdas capture the variable. Until it
        // is assigned, the brand falls back to Brands.Legacy and the support code and location are
        // null.
        PhoneHost? host = null;
        var telemetry = new Garvora.Core.Telemetry.ErrorTelemetry(
            Garvora.Platform.Linux.LinuxTelemetry.Options(layout, Version, () => host?.TelemetryBrand ?? Garvora.Core.Config.Brands.Legacy) with
            {
                SupportCode = () => host?.SupportCode,
                Location = () => host?.Connector.Account?.LocationId,
            },
            NoReportsWithoutConsent(Garvora.Core.Telemetry.ErrorTelemetry.HttpSender(
                new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) }), () => host), logs: logs);
        // Global handlers are installed before PhoneHost is built, so a crash in its constructor
        // is also captured.
        telemetry.InstallGlobalHandlers();
        Telemetry = telemetry;
        var log = new Garvora.Phone.Diag.TelemetryLog(logs, () => telemetry);
        Log = log;
        var installChannel = Garvora.Platform.Linux.LinuxInstall.Current(App);
        log.Info("start", $"v{Version} linux channel={Garvora.Platform.Linux.LinuxInstall.Tag(installChannel)} lang={Garvora.UI.Localization.GarvoraLanguage.Current} autostart={shell.Launch.FromAutostart}");

        // Свои уведомления и автозапуск — через общий с Windows-телефоном фасад.
        Garvora.Platform.Notifications.WindowsToastPresenter.Shared = shell.Presenter;
        Garvora.Phone.Platform.PhoneAutostart.Attach(shell.Autostart);
        host = new PhoneHost(layout, log)
        {
            SipTrace = args.Contains("--sip-trace"),
            FakeMedia = args.Contains("--fake-media"),
            Desktop = shell,
        };
        Host = host;
        host.Api.Telemetry = telemetry;
        host.StatusApi.Telemetry = telemetry;
        host.PbxManage.Telemetry = telemetry;
        // Fire-and-forget. By now host is set, so pending reports pass the consent check in
        // NoReportsWithoutConsent.
        _ = telemetry.SendPendingAsync();
        log.Info("start", $"секреты: {host.Secrets}; звук: {Garvora.Phone.Platform.LinuxAudio.Player() ?? "нет проигрывателя"}");

        // Автозапуск по умолчанию — кроме дымового прогона.
        if (!smoke)
            Garvora.Phone.Platform.PhoneAutostart.EnsureDefault(layout.Data.Root, log);

        try
        {
            // OnExplicitShutdown: closing the window does not end the lifetime; the process keeps
            // running from the tray until an explicit exit.
            return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        }
        finally
        {
            // Политика закрытия: окно скрывается, жизнь — до выхода из процесса.
            host.Dispose();
        }
    }

    /// <summary>
    /// Сообщение о падении уходит только с согласия: пока согласия нет или телеметрия
    /// выключена, отправка считается выполненной и ничего не шлёт.
    /// </summary>
    static Func<string, string, CancellationToken, Task<bool>> NoReportsWithoutConsent(
        Func<string, string, CancellationToken, Task<bool>> send, Func<PhoneHost?> host) =>
        (url, body, ct) =>
        {
            // While no host exists yet, the consent check is skipped. Without consent it returns
            // true without sending, so the caller sees success.
            var current = host();
            return current is null || current.TelemetryAllowed ? send(url, body, ct) : Task.FromResult(true);
        };

    /// <summary>Разовая регистрация ``tel:``/``phone:`` в пользовательской XDG-базе.</summary>
    static void RegisterProtocol()
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("нет пути процесса");
        // When started as "dotnet app.dll", ProcessPath is the dotnet host. The assembly path is
        // then passed as a prefix, e.g. exe /usr/bin/dotnet gives prefix [.../garvora-phone.dll].
        IReadOnlyList<string>? prefix = Path.GetFileNameWithoutExtension(exe) == "dotnet"
            ? [typeof(Program).Assembly.Location] : null;
        var result = Garvora.Platform.Linux.Protocol.LinuxProtocol.RegisterUser(
            Identity.Binary, Identity.DisplayName, exe, Identity.Schemes,
            Environment.GetEnvironmentVariable, StderrLog.Instance, prefix);
        Console.WriteLine($"garvora-phone: обработчик схем — {result}");
    }

    public static Avalonia.AppBuilder BuildAvaloniaApp() =>
        Avalonia.AppBuilder.Configure<PhoneApp>()
            .UsePlatformDetect()
            .WithInterFont()
            // Явный WmClass — как у Windows AppUserModelID: без него GNOME видит
            // исполняемый файл dotnet и не связывает окно с приложением в доке.
            .With(new Avalonia.X11PlatformOptions { WmClass = Identity.Binary })
            .LogToTrace();

    /// <summary>Из <c>tel:</c>-ссылки — запрос звонка; принимает копию из присланных аргументов.</summary>
    public static Garvora.Phone.Handoff.CallRequest? CallRequestOf(IEnumerable<string> args) =>
        args.Select(Garvora.Phone.Handoff.CallRequestParser.Parse).FirstOrDefault(r => r is not null);

    /// <summary>Значение аргумента вида <c>--name value</c>.</summary>
    public static string? ArgValue(IReadOnlyList<string> args, string name)
    {
        // The i + 1 bound requires a value after the name, and the first match wins. ["--lang",
        // "en"] gives "en"; a trailing "--lang", or one followed by another "--" flag, gives null.
        for (var i = 0; i + 1 < args.Count; i++)
            if (args[i] == name) return args[i + 1].StartsWith("--", StringComparison.Ordinal) ? null : args[i + 1];
        return null;
    }

    internal static Avalonia.Media.Imaging.Bitmap Icon() =>
        new(Avalonia.Platform.AssetLoader.Open(new Uri("avares://garvora-phone/Assets/garvora-phone.png")));
}

/// <summary>Журнал в stderr до появления файлового журнала.</summary>
internal sealed class StderrLog : Garvora.Core.Support.ICoreLog
{
    /// <summary>
    /// Only the exception message is written, not the stack trace.
    /// </summary>
    public static readonly StderrLog Instance = new();

    public void Write(Garvora.Core.Support.CoreLogLevel level, string category, string message, Exception? error = null)
        => Console.Error.WriteLine($"[{level}] {category}: {message}{(error is null ? "" : " — " + error.Message)}");
}
