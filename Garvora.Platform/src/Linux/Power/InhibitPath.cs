namespace Garvora.Platform.Linux.Power;

/// <summary>Каким путём удержан запрет сна.</summary>
public enum InhibitPath
{
    /// <summary>Не пробовали.</summary>
    None,
    /// <summary>Через <c>org.freedesktop.ScreenSaver</c>.</summary>
    ScreenSaver,
    /// <summary>Через <c>org.freedesktop.login1</c>.</summary>
    Logind,
    /// <summary>Ни один путь не сработал.</summary>
    Unavailable,
}
