using Garvora.Core.Config;

namespace Garvora.Core.Telemetry;

/// <summary>Настройки телеметрии ошибок одного приложения.</summary>
/// <param name="Brand">Бренд на момент отчёта; null — бренд ещё не известен.</param>
public sealed record ErrorTelemetryOptions(string App, string Version, Func<BrandInfo?> Brand)
{
    /// <summary>Платформа в отчёте (<c>linux</c>, <c>windows</c>).</summary>
    public string Platform { get; init; } = "";

    /// <summary>Каталог неотправленных отчётов; null — отчёты не копятся.</summary>
    public string? PendingDirectory { get; init; }

    /// <summary>Код поддержки пользователя на момент отчёта.</summary>
    public Func<string?>? SupportCode { get; init; }

    /// <summary>Место (location) на момент отчёта.</summary>
    public Func<string?>? Location { get; init; }
}
