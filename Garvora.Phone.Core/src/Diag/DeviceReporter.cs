using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Check;
using Garvora.Phone.Device;

namespace Garvora.Phone.Diag;

/// <summary>Что сервер видит у устройства: код, важность (<c>blocker</c>, <c>warn</c>, …), чья это беда
/// (<c>device</c>, <c>pbx</c>, <c>both</c>) и пояснение по языкам.</summary>
public sealed record PhoneReportProblem(string Code, string Severity, string Source, IReadOnlyDictionary<string, string>? Evidence = null)
{
    /// <summary>Пояснение на этом языке, иначе английское; нет — null.</summary>
    public string? EvidenceFor(string lang) =>
        Evidence?.GetValueOrDefault(lang) ?? Evidence?.GetValueOrDefault(lang.Split('-')[0]) ?? Evidence?.GetValueOrDefault("en");
}

/// <summary>Журнал сервера по этому устройству: что он получил и что с этим сделал.</summary>
public static class RemoteJournal
{
    public enum States { Pending, Sent, Failed }

    /// <summary>Запись журнала: вид (<c>log</c> или <c>check</c>), когда и в каком она состоянии.</summary>
    public sealed record Entry(string Id, string Kind, long AtMs, States State);
}

/// <summary>Ответ сервера на отчёт устройства.</summary>
public sealed record DeviceReportAnswer(string? SupportCode, JsonElement? Health, IReadOnlyList<PhoneReportProblem>? Problems,
    IReadOnlyList<RemoteJournal.Entry>? Journal);

/// <summary>
/// Отчёты устройства в облако: версия, система, последняя проверка связи и хвост журнала уходят на место
/// устройства (<c>POST …/devices/{id}/reports</c>); без связи отчёт ждёт в очереди до следующей отправки.
/// Ответ приносит код для поддержки, здоровье, найденные беды и журнал сервера.
/// </summary>
public sealed class DeviceReporter(
    PhoneApi api, Func<PhoneDeviceAccount?> account, string deviceId, string version, string logDir, ICoreLog log,
    Func<DateTimeOffset>? now = null)
{
    /// <summary>Строк журнала в отчёте.</summary>
    public const int LogLines = 200;

    private readonly List<JsonObject> _queue = [];
    private readonly SemaphoreSlim _sending = new(1, 1);

    public event Action? Changed;

    /// <summary>Отчётов ждут отправки.</summary>
    public int Queued { get { lock (_queue) return _queue.Count; } }

    public long? LastSentAtMs { get; private set; }

    /// <summary>Код, по которому поддержка найдёт это устройство.</summary>
    public string? SupportCode { get; private set; }

    /// <summary>Здоровье устройства у сервера; null — сервер ещё не отвечал.</summary>
    public JsonElement? Health { get; private set; }

    public IReadOnlyList<PhoneReportProblem> Problems { get; private set; } = [];

    public IReadOnlyList<RemoteJournal.Entry> Remote { get; private set; } = [];

    /// <summary>Последняя проверка связи.</summary>
    public PhoneCheckRun? LastRun { get; private set; }

    /// <summary>Система для отчётов: <c>PRETTY_NAME</c> из <c>/etc/os-release</c>.</summary>
    public static string OsLabel { get; } = ReadOsLabel();

    public Task CheckFinishedAsync(PhoneCheckRun run)
    {
        LastRun = run;
        return ReportAsync("check");
    }

    /// <summary>Поставить отчёт в очередь и отправить очередь; без подключения к месту отчёта нет.</summary>
    public async Task ReportAsync(string reason)
    {
        if (account() is not { } a) return;
        lock (_queue) _queue.Add(Body(reason));
        Changed?.Invoke();
        await _sending.WaitAsync().ConfigureAwait(false);
        try
        {
            while (true)
            {
                JsonObject next;
                lock (_queue) { if (_queue.Count == 0) break; next = _queue[0]; }
                var answer = await api.SendAsync<DeviceReportAnswer>(HttpMethod.Post,
                    PhoneApi.PlacePath(a.OwnerId, a.LocationId, $"/devices/{Uri.EscapeDataString(deviceId)}/reports"), next).ConfigureAwait(false);
                lock (_queue) _queue.RemoveAt(0);
                LastSentAtMs = (now?.Invoke() ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
                Apply(answer);
            }
        }
        catch (PhoneApiException e)
        {
            // The report stays queued and goes with the next one.
            log.Warn("report", $"отчёт устройства не отправлен: {e.Status} {e.Code}");
        }
        finally
        {
            _sending.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>Хвост журнала: последние <see cref="LogLines"/> строк самого свежего файла.</summary>
    internal IReadOnlyList<string> LogTail()
    {
        if (!Directory.Exists(logDir)) return [];
        var file = Directory.GetFiles(logDir, "*.log").Order(StringComparer.Ordinal).LastOrDefault();
        if (file is null) return [];
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8);
        var tail = new Queue<string>();
        while (reader.ReadLine() is { } line)
        {
            tail.Enqueue(line);
            if (tail.Count > LogLines) tail.Dequeue();
        }
        return [.. tail];
    }

    internal void UseSupportCode(string? code)
    {
        if (code is null) return;
        SupportCode = code;
        Changed?.Invoke();
    }

    private void Apply(DeviceReportAnswer answer)
    {
        SupportCode = answer.SupportCode ?? SupportCode;
        Health = answer.Health ?? Health;
        Problems = answer.Problems ?? Problems;
        Remote = answer.Journal ?? Remote;
    }

    private JsonObject Body(string reason) => new()
    {
        ["reason"] = reason,
        ["appVersion"] = version,
        ["os"] = OsLabel,
        ["check"] = LastRun is { } run ? new JsonObject
        {
            ["mode"] = run.Mode.ToString().ToLowerInvariant(),
            ["startedAtMs"] = run.StartedAtMs,
            ["finishedAtMs"] = run.FinishedAtMs,
            ["results"] = new JsonArray([.. run.Results.Select(r => (JsonNode)new JsonObject
            {
                ["step"] = PhoneCheckSteps.Id(r.Step),
                ["status"] = r.Status.ToString().ToLowerInvariant(),
                ["detail"] = r.Detail,
                ["problems"] = new JsonArray([.. r.Problems.Select(p => (JsonNode)p)]),
            })]),
        } : null,
        ["log"] = new JsonArray([.. LogTail().Select(l => (JsonNode)l)]),
    };

    private static string ReadOsLabel()
    {
        try
        {
            if (File.Exists("/etc/os-release")
                && File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) is { } line)
                return line["PRETTY_NAME=".Length..].Trim('"');
        }
        catch (IOException) { }
        return RuntimeInformation.OSDescription;
    }
}

/// <summary>
/// Отчёт для поддержки: заголовок (версия, система, место, код поддержки), строки вызвавшего экрана и хвост
/// журнала; уходит на <c>POST /v1/phone/support/reports</c> или сохраняется текстом.
/// </summary>
public sealed class SupportReport(PhoneApi api, Func<PhoneDeviceAccount?> account, DeviceReporter reporter, string version)
{
    public const string Path = "/v1/phone/support/reports";

    public Task<string> RenderTextAsync(string source, IReadOnlyList<string> lines) => Task.Run(() =>
    {
        var a = account();
        var head = new[]
        {
            $"Garvora Phone {version} · {DeviceReporter.OsLabel}",
            $"source: {source}",
            a is null ? "place: —" : $"place: {a.OwnerId}/{a.LocationId} · connection {a.ConnectionId}",
            $"support code: {reporter.SupportCode ?? "—"}",
        };
        return string.Join('\n', head.Concat(lines.Count == 0 ? [] : ["", .. lines]).Concat(["", "log:", .. reporter.LogTail()])) + "\n";
    });

    /// <summary>Отправить отчёт; код поддержки из ответа становится кодом устройства.</summary>
    public async Task SendAsync(string source, IReadOnlyList<string> lines)
    {
        var body = new JsonObject
        {
            ["source"] = source,
            ["connectionId"] = account()?.ConnectionId,
            ["text"] = await RenderTextAsync(source, lines).ConfigureAwait(false),
        };
        var answer = await api.CallAsync(HttpMethod.Post, Path, body).ConfigureAwait(false);
        reporter.UseSupportCode(answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("supportCode", out var c)
            && c.ValueKind == JsonValueKind.String ? c.GetString() : null);
    }
}
