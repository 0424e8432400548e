/*
 * Extension that styles a Border for its role, using the alternate surface brush for a guest, the
 * main surface brush for the owner and a shared border brush, then returns the same Border for
 * chaining.
 */
using Avalonia.Controls;
using Garvora.Phone.Compat;

namespace Garvora.Phone.Ui;

/// <summary>Фоны Solo‑side по роли: владелец / гость.</summary>
internal static class SoloSideStyle
{
    public static Border WithBrushes(this Border b, bool guest)
    {
        WpfCompat.SetResourceReference(b, Border.BackgroundProperty,
            guest ? "Garvora.Brand.SurfaceAlt.Brush" : "Garvora.Brand.Surface.Brush");
        WpfCompat.SetResourceReference(b, Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return b;
    }
}
