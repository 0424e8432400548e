/*
 * Defines a small logging sink: every entry is a level, a category, a message and an optional
 * exception, written through one interface method. The extension methods only fix the level and
 * forward the call. NullCoreLog is a shared sink that drops everything, for code that needs an
 * ICoreLog but no output.
 */
namespace Garvora.Core.Support;

/// <summary>Уровень записи журнала.</summary>
public enum CoreLogLevel
{
    /// <summary>
    /// The levels run from least to most severe, so their values go from Debug 0 to Error 3 and can
    /// be compared.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error,
}

/// <summary>Приёмник журнала: одна запись — уровень, категория, сообщение и необязательное исключение.</summary>
public interface ICoreLog
{
    void Write(CoreLogLevel level, string category, string message, Exception? error = null);
}

/// <summary>Журнал, который всё отбрасывает.</summary>
public sealed class NullCoreLog : ICoreLog
{
    /// <summary>
    /// The private constructor makes Instance the only NullCoreLog, so all callers share it.
    /// </summary>
    public static readonly NullCoreLog Instance = new();

    private NullCoreLog() { }

    public void Write(CoreLogLevel level, string category, string message, Exception? error = null) { }
}

/// <summary>Короткие формы <see cref="ICoreLog.Write"/> по уровням.</summary>
public static class CoreLogExtensions
{
    public static void Debug(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Debug, category, message, error);

    public static void Info(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Info, category, message, error);

    public static void Warn(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Warn, category, message, error);

    public static void Error(this ICoreLog log, string category, string message, Exception? error = null)
        => log.Write(CoreLogLevel.Error, category, message, error);
}
