namespace Garvora.Phone.Settings;

/// <summary>A rectangle in device-independent units.</summary>
public readonly record struct WinRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;
}

/// <summary>The window's last normal rectangle, and whether it was zoomed to the work area.</summary>
public readonly record struct SavedWindow(WinRect Rect, bool Maximized);

/// <summary>Where the phone window goes: phone-like sizes, a saved place that still fits a display, and the zoom to the work area's height.</summary>
public static class PhoneWindowLayout
{
    /// <summary>The widest and tallest the window gets (the window's own MaxWidth/MaxHeight).</summary>
    public const double MaxWidth = 428, MaxHeight = 976;

    public static (double Width, double Height) DefaultSize(WinRect work) =>
        (Math.Min(400, work.Width), Math.Min(820, Math.Floor(work.Height * 0.9)));

    public static (double Width, double Height) MinSize(WinRect work) =>
        (Math.Min(320, work.Width), Math.Min(540, work.Height));

    /// <summary>The saved rectangle when at least half of it is on one of the displays; null otherwise.</summary>
    public static WinRect? Restore(SavedWindow? saved, IReadOnlyList<WinRect> displays)
    {
        if (saved is not { Rect: { Width: > 0, Height: > 0 } r }) return null;
        return displays.Any(d => Overlap(r, d) >= r.Width * r.Height / 2) ? r : null;
    }

    /// <summary>The window stretched to the work area's height (within its limits), kept inside the work area.</summary>
    public static WinRect Zoomed(WinRect here, WinRect work)
    {
        var width = Math.Min(Math.Min(here.Width, MaxWidth), work.Width);
        var height = Math.Min(work.Height, MaxHeight);
        var left = Math.Clamp(here.Left, work.Left, Math.Max(work.Left, work.Right - width));
        return new WinRect(left, work.Top, width, height);
    }

    /// <summary>The window already fills the work area's height as far as it may.</summary>
    public static bool IsZoomed(WinRect here, WinRect work) =>
        Math.Abs(here.Top - work.Top) <= 1 && here.Height >= Math.Min(work.Height, MaxHeight) - 1;

    private static double Overlap(WinRect a, WinRect b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left)) * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));
}
