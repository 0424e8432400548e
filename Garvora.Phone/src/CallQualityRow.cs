/*
 * Builds a centered button whose content is a row of three rising signal bars beside a caption,
 * with a danger-colored warning line beneath. The constructor composes the controls once, and Root
 * is what callers place in a layout. Each Update call recolors the bars and rewrites both texts
 * from a call quality snapshot, or shows the measuring text when no snapshot exists yet.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using static Garvora.Phone.Ui.Kit;

namespace Garvora.Phone.Ui;

internal sealed class CallQualityRow
{
    private readonly Button _button;
    private readonly TextBlock _text;
    private readonly TextBlock _unstable;
    /// <summary>
    /// Three bars of heights 6, 10 and 14, shortest first; Update lights them from the left.
    /// </summary>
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
            // Bottom alignment puts the bars on a common baseline so their heights step upward.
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
        content.Children.Add(_unstable);
        // Caption style and warning brush are looked up by resource key rather than assigned
        // directly.
        WpfCompat.SetResourceReference(_text, WpfCompat.StyleProperty, "Garvora.Text.Caption");
        WpfCompat.SetResourceReference(_unstable, TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // The button starts with empty text and then has its content replaced by the composed
        // panel; clicking it runs open.
        _button = TextButton(string.Empty, null, open);
        _button.Content = content;
        _button.HorizontalAlignment = HorizontalAlignment.Center;
    }

    public Button Root => _button;

    /// <summary>
    /// Lights the bars by the call's quality tier and names it (the score too, unless the badge
    /// is set to its essentials), with a warning while the audio is choppy; null: still measuring.
    /// </summary>
    public void Update(CallQuality? quality, PhoneUiMode? mode)
    {
        // Excellent or Good lights 3 bars, Fair lights 2, any other level lights 1, and a null
        // quality lights none.
        var lit = quality?.Level switch
        {
            null => 0,
            VoiceQuality.Level.Excellent or VoiceQuality.Level.Good => 3,
            VoiceQuality.Level.Fair => 2,
            _ => 1,
        };
        // With no bars lit, Red is chosen but unused, because every bar falls through to Gray.
        var on = lit == 3 ? Green : lit == 2 ? Amber : Red;
        for (var i = 0; i < _bars.Length; i++) _bars[i].Fill = i < lit ? on : Gray;
        // Example: Fair with a score of 3.46 under a dot-decimal culture gives the Fair label plus
        // " · 3.5/5"; in Essentials mode only the label shows.
        _text.Text = quality is null ? PhoneStrings.CqMeasuring
            : PhoneStrings.Table.Get("LaLevel" + quality.Level)
              + (mode == PhoneUiMode.Essentials ? "" : " · " + quality.Figures.Score.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "/5");
        _unstable.Text = quality?.Unstable == true ? PhoneStrings.Table.Get("CqUnstable") : "";
        // Hiding the empty warning removes its space below the row.
        _unstable.IsVisible = _unstable.Text.Length > 0;
    }
}
