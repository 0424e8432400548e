namespace Garvora.Platform.Linux.Tray;

/// <summary>Доступность значка в панели.</summary>
public enum TrayHostState
{
    /// <summary>
    /// The icon can be shown: both the session bus and a tray host are present.
    /// </summary>
    Available,
    /// <summary>Шина есть, но нет хозяина панели.</summary>
    NoHost,
    /// <summary>Нет сессионной шины.</summary>
    NoBus,
}

/// <summary>Что делать при закрытии главного окна.</summary>
public enum CloseAction
{
    HideToTray,
    Minimize,
    Exit,
}
