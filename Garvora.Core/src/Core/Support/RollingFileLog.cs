using System.Globalization;
using System.Text;

namespace Garvora.Core.Support;

/// <summary>
/// Журнал в файлы по дням: <c>{name}-yyyy-MM-dd.log</c> в каталоге <paramref name="dir"/>; файлы старше
/// <see cref="KeepDays"/> дней удаляются при смене дня.
/// </summary>
public sealed class RollingFileLog(string dir, string name, Func<DateTimeOffset>? now = null) : ICoreLog
{
    /// <summary>Сколько дней журнала хранится.</summary>
    public const int KeepDays = 7;

    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.Now);
    private readonly object _lock = new();
    private DateOnly _day;

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null)
    {
        var at = _now();
        var line = $"{at.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)} [{level}] {category}: {message}"
                   + (error is null ? "" : " — " + error) + "\n";
        lock (_lock)
        {
            try
            {
                var day = DateOnly.FromDateTime(at.DateTime);
                // The first write of a new day also drops files that fell out of the kept window.
                if (day != _day)
                {
                    Directory.CreateDirectory(dir);
                    Prune(day);
                    _day = day;
                }
                File.AppendAllText(PathOf(day), line, Encoding.UTF8);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private string PathOf(DateOnly day) =>
        Path.Combine(dir, $"{name}-{day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.log");

    private void Prune(DateOnly today)
    {
        foreach (var file in Directory.EnumerateFiles(dir, name + "-*.log"))
        {
            var stamp = Path.GetFileNameWithoutExtension(file)[(name.Length + 1)..];
            if (DateOnly.TryParseExact(stamp, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                && d < today.AddDays(-KeepDays + 1))
                File.Delete(file);
        }
    }
}
