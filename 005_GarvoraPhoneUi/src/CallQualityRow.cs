using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using static Garvora.Phone.Ui.Kit;

namespace Garvora.Phone.Ui;

internal sealed class CallQualityRow
{
    private readonly Button _button;
    private readonly TextBlock _text;
    private readonly TextBlock _unstable;
    private readonly Rectangle[] _bars;

    public CallQualityRow(Action open)
    {
        _text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        _unstable = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        // Heights rise 6, 10, 14 so the three bars read as a signal meter.
        _bars =
        [
            new Rectangle { Width = 4, Height = 6 },
            new Rectangle { Width = 4, Height = 10 },
            new Rectangle { Width = 4, Height = 14 }
        ];
        var bars = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        foreach (var bar in _bars)
        {
            // Bottom alignment lines the shorter bars up with the base of the tallest one instead
            // of centering them.
            bar.VerticalAlignment = VerticalAlignment.Bottom;
            bar.Margin = new Thickness(0, 0, 2, 0);
            bar.RadiusX = bar.RadiusY = 1;
            bars.Children.Add(bar);
        }
        var content = new StackPanel();
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children = { bars, _text }
        };
        content.Children.Add(row);
        // Warning line sits under the bars-and-caption row, centered and wrapped, in the danger
        // brush.
        content.Children.Add(_unstable);
        WpfCompat.SetResourceReference(_text, WpfCompat.StyleProperty, "Garvora.Text.Caption");
        WpfCompat.SetResourceReference(_unstable, TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // The empty label does not matter, because the next line replaces the button content with
        // the stacked panel.
        _button = TextButton(string.Empty, null, open);
        _button.Content = content;
        _button.HorizontalAlignment = HorizontalAlignment.Center;
    }

    public Button Root => _button;
}
