namespace Garvora.UiPersonalization;

/// <summary>
/// Компоненты фасада Garvora.UiPersonalization, общие для Windows и Linux; какие из них встроены
/// в хосты Linux — LinuxCapabilities.
/// </summary>
public static class WindowsCapabilities
{
    public static readonly IReadOnlyList<string> Components =
        ["view-panel", "sync-problem", "server-problem", "assistant-input-form"];
}
