using Avalonia;
using Avalonia.Controls;

namespace Garvora.UI.Theme;

/// <summary>
/// <c>.Pos("btn-action")</c> — то же, что класс в XAML (<c>Classes="btn-action"</c>):
/// добавляет класс, если его ещё нет.
/// </summary>
public static class PosStyleExtensions
{
    /// <summary>
    /// Returns the same control so the call can be chained when building controls in code.
    /// </summary>
    public static T Pos<T>(this T control, string styleKey) where T : StyledElement
    {
        if (!control.Classes.Contains(styleKey))
            control.Classes.Add(styleKey);
        return control;
    }
}
