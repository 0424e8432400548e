using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;

namespace Garvora.Phone.Compat;

/// <summary>WPF's Visibility, mapped onto IsVisible/Opacity by WpfCompat's Visibility property.</summary>
public enum Visibility { Visible, Hidden, Collapsed }

/// <summary>WPF's Window.ResizeMode, mapped onto Window.CanResize.</summary>
public enum ResizeMode { NoResize, CanResize, CanResizeWithGrip }

/// <summary>WPF's SystemParameters: the desktop work area.</summary>
public static class SystemParameters
{
    private static Window? _probe;

    /// <summary>
    /// The primary screen's working area (without panels) in device-independent units, or the first
    /// screen's when the display names no primary (an X server without one). Read through the main
    /// window; before there is one, through a window that is never shown.
    /// </summary>
    public static Rect WorkArea =>
        ((Application.Current?.MainWindow ?? (_probe ??= new Window())).Screens is { } screens
            && (screens.Primary ?? screens.All.FirstOrDefault()) is { } s)
            ? s.WorkingArea.ToRect(s.Scaling)
            : default;
}

/// <summary>WPF's static Keyboard: the focused element and the current modifier keys.</summary>
public static class Keyboard
{
    /// <summary>The modifiers of the last key press or release anywhere in the app.</summary>
    public static KeyModifiers Modifiers { get; private set; }

    /// <summary>The element with keyboard focus in the active window; null when no window is active.</summary>
    public static IInputElement? FocusedElement =>
        Application.Current?.Windows.FirstOrDefault(w => w.IsActive)?.FocusManager?.GetFocusedElement();

    /// <summary>
    /// Follows every key event of every window from the top, before any control handles it, so
    /// Modifiers is current inside key handlers.
    /// </summary>
    public static void Install()
    {
        InputElement.KeyDownEvent.AddClassHandler<TopLevel>((_, e) => Modifiers = e.KeyModifiers,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>((_, e) => Modifiers = e.KeyModifiers,
            RoutingStrategies.Tunnel, handledEventsToo: true);
    }
}

/// <summary>WPF's static Clipboard over the Avalonia clipboard of a window.</summary>
public static class Clipboard
{
    /// <summary>Puts text on the clipboard through the main window; the copy completes in the background.</summary>
    public static void SetText(string text)
    {
        if (Application.Current?.MainWindow?.Clipboard is { } clipboard) _ = clipboard.SetTextAsync(text);
    }

    /// <summary>The clipboard text, or null when it holds none or the visual is not in a window.</summary>
    public static Task<string?> GetTextAsync(Visual visual) =>
        TopLevel.GetTopLevel(visual)?.Clipboard is { } clipboard ? clipboard.TryGetTextAsync() : Task.FromResult<string?>(null);
}
