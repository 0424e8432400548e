using Garvora.Core.Support;
using Garvora.Core.Telemetry;

namespace Garvora.Phone.Diag;

/// <summary>Журнал телефона: всё пишется в файл, ошибки с исключением ещё и уходят отчётом в телеметрию.</summary>
public sealed class TelemetryLog(ICoreLog file, Func<ErrorTelemetry?> telemetry) : ICoreLog
{
    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        file.Write(level, category, message, error);
        if (level == CoreLogLevel.Error && error is not null) telemetry()?.Capture(error, category);
    }
}
