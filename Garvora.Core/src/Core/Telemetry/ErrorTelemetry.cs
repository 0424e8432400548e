using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Garvora.Core.Config;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Отчёты об ошибках: каждый пойманный сбой ложится файлом в <see cref="ErrorTelemetryOptions.PendingDirectory"/>
/// и уходит POST-ом на <c>{корень API бренда}/v1/telemetry/errors</c>; отправленный файл удаляется.
/// Решает, слать ли вообще, переданный отправитель (согласие пользователя).
/// </summary>
public sealed class ErrorTelemetry(
    ErrorTelemetryOptions options, Func<string, string, CancellationToken, Task<bool>> send, ICoreLog? logs = null)
{
    /// <summary>Путь приёма отчётов под корнем API.</summary>
    public const string Endpoint = "/v1/telemetry/errors";

    private readonly ICoreLog _log = logs ?? NullCoreLog.Instance;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private readonly ConditionalWeakTable<Exception, object> _seen = new();

    /// <summary>Отправитель по HTTP: тело — JSON; true — сервер принял (2xx).</summary>
    public static Func<string, string, CancellationToken, Task<bool>> HttpSender(HttpClient http) =>
        async (url, body, ct) =>
        {
            try
            {
                using var response = await http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"), ct)
                    .ConfigureAwait(false);
                return response.IsSuccessStatusCode;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
        };

    /// <summary>Ловить необработанные исключения процесса и незамеченные исключения задач.</summary>
    public void InstallGlobalHandlers()
    {
        // The process is going down: the report is only queued and goes out on the next start.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Queue(ex, "unhandled");
        };
        TaskScheduler.UnobservedTaskException += (_, e) => Capture(e.Exception, "task.unobserved");
    }

    /// <summary>Записать отчёт о сбое и попытаться отправить очередь. Одно исключение — один отчёт.</summary>
    public void Capture(Exception error, string source)
    {
        if (Queue(error, source)) _ = SendPendingAsync();
    }

    /// <summary>Отправить накопленные отчёты по порядку; первая неудача останавливает отправку до следующего раза.</summary>
    public async Task SendPendingAsync(CancellationToken ct = default)
    {
        if (options.PendingDirectory is not { } dir || !Directory.Exists(dir)) return;
        // A second caller while a send runs returns at once; the running pass sees its file too.
        if (!await _sending.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            var url = Brands.ApiRoot(options.Brand() ?? Brands.Legacy) + Endpoint;
            foreach (var file in Directory.GetFiles(dir, "*.json").Order(StringComparer.Ordinal))
            {
                bool sent;
                try { sent = await send(url, await File.ReadAllTextAsync(file, ct).ConfigureAwait(false), ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
                {
                    _log.Warn("telemetry", "отчёт не отправлен", e);
                    sent = false;
                }
                if (!sent) return;
                File.Delete(file);
            }
        }
        finally { _sending.Release(); }
    }

    /// <summary>Кладёт отчёт в очередь на диске; false — это исключение уже записано или писать некуда.</summary>
    private bool Queue(Exception error, string source)
    {
        if (!_seen.TryAdd(error, source) || options.PendingDirectory is not { } dir) return false;
        try
        {
            var at = DateTimeOffset.UtcNow;
            var id = Guid.NewGuid().ToString("N");
            var body = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["id"] = id,
                ["at"] = at.ToString("O", CultureInfo.InvariantCulture),
                ["app"] = options.App,
                ["version"] = options.Version,
                ["platform"] = options.Platform,
                ["brand"] = options.Brand()?.Domain,
                ["supportCode"] = options.SupportCode?.Invoke(),
                ["location"] = options.Location?.Invoke(),
                ["source"] = source,
                ["type"] = error.GetType().FullName,
                ["message"] = error.Message,
                ["stack"] = error.ToString(),
            });
            Directory.CreateDirectory(dir);
            // The time stamp first keeps the files in capture order for SendPendingAsync.
            File.WriteAllText(Path.Combine(dir, $"{at:yyyyMMddHHmmssfff}-{id}.json"), body);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("telemetry", "отчёт не записан", e);
            return false;
        }
    }
}
