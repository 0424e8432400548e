using System;
using Garvora.Core.Support;
using Garvora.Platform.Linux.Resources;

namespace Garvora.Phone.Platform;

/// <summary>
/// Следит за сигналом logind <c>PrepareForSleep</c> на системной шине D-Bus и после пробуждения
/// вызывает переданный обработчик; слежку ведёт <see cref="LogindSleepWatcher"/> из 001. Без системной
/// шины (headless/контейнер) слежка не запускается.
/// </summary>
public static class SleepWatch
{
    /// <summary>Запускает слежку; <c>null</c>, если системная шина D-Bus недоступна.</summary>
    public static IDisposable? Start(Action resumed, ICoreLog log) =>
        // PrepareForSleep carries true before sleep and false after wake, and only false invokes resumed.
        LogindSleepWatcher.Start(sleeping => { if (!sleeping) resumed(); }, log, Tmds.DBus.Protocol.DBusAddress.System);
}
