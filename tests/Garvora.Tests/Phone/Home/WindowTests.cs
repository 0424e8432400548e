using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Garvora.Phone.Settings;
using Garvora.Phone.Ui.Settings;

namespace Garvora.Tests.Phone.Home;

/// <summary>B1: the main window's phone size, its zoom button, the view's UI scale and the saved placement.</summary>
public class WindowTests
{
    [AvaloniaFact]
    public async Task The_window_is_phone_sized_zooms_scales_and_reopens_where_it_was_left()
    {
        var first = new Phone();
        var shell = await first.ShellAsync();
        var w = first.Window;
        Assert.InRange(w.Width, 320, PhoneWindowLayout.MaxWidth);
        var normal = (w.Width, w.Height);

        // The frame's zoom button stretches the window to the work area's height, a second press gives the size back.
        Ui.Click(first.Find<Button>("frame_zoom")!);
        await Ui.Until(() => w.Bounds.Height == w.Height);
        Assert.True(w.Height > normal.Height);
        Ui.Click(first.Find<Button>("frame_zoom")!);
        await Ui.Until(() => w.Bounds.Height == w.Height);
        Assert.Equal(normal, (w.Width, w.Height));

        // The view's zoom scales the window's content.
        shell.Pages.Push(new ViewPage(shell));
        await Ui.Until(() => first.Find<ToggleButton>("scale_130") is not null);
        first.Find<ToggleButton>("scale_130")!.IsChecked = true;
        await Ui.Until(() => Ui.All<LayoutTransformControl>(w).Any(c => c.LayoutTransform is ScaleTransform { ScaleX: 1.3 }));

        // Closing keeps the place; the next start opens there.
        w.Position = new PixelPoint(40, 30);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        w.Close();
        first.Host.Dispose();
        using var second = new Phone(first.Data);
        Assert.Equal(new PixelPoint(40, 30), second.Window.Position);
        Assert.Equal(normal, (second.Window.Width, second.Window.Height));
    }
}
