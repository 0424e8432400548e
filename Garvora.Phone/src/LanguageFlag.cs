using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AvaloniaEffect = Avalonia.Media.IEffect;
using Garvora.Phone.I18n;

namespace Garvora.Phone.Ui;

/// <summary>The country flag shown next to a language name.
///
/// <para>Only where <see cref="LanguageFlags"/> names one. Otherwise an empty, transparent
/// square of the same size: that action uses no flag rather than a wrong one, and choosing
/// at random would make the same strings render differently between runs and every hex
/// snapshot a coin flip.</para>
///
/// <para>Read from the Flags assets by file name.</para>
///
/// <para><b>No matching flag is an empty, transparent square and never a stand-in.</b> Several
/// named here are published by no body a country corresponds to (Esperanto, Interlingua): a
/// stand-in would be a different, and wrong, symbol.</para>
///
/// <para>Decoded once. An ImageBrush per row rather than a shared instance would decode every
/// language on every screen that shows one.</para>
///
/// <para>The frame is a soft black shadow: black holds against any flag's colours, and the
/// shadow keeps the step down visible on the dark rows. It is a fixed distance rather than a
/// proportion of the tile, so it does not grow with it.</para>
/// </summary>
internal static class LanguageFlag
{
    /// <summary>
    /// Keyed by flag file name. A null value is a stored miss, not an absent entry.
    /// </summary>
    private static readonly Dictionary<string, IImage?> Cache = new();

    /// <summary>A fixed distance, not a proportion of the tile.</summary>
    private static readonly AvaloniaEffect Hairline = new DropShadowEffect
    {
        Color = Colors.Black,
        OffsetX = 0,
        OffsetY = 0,
        BlurRadius = 2,
        Opacity = 0.45
    };

    public static Control Of(string languageTag, double width = 24, double height = 18)
    {
        // The flag tile needs both a named file and a successful decode. Failing either gives the
        // empty square.
        if (LanguageFlags.ImageFile(languageTag) is { } file &&
            Load(file) is { } image)
        {
            var tile = new Image
            {
                Source = image,
                Width = width,
                Height = height,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                // Black, so the tile's outline still reads against a white neighbour.
                Effect = Hairline
            };

            // Flags are held at a few pixels, which is where the scaling quality shows.
            RenderOptions.SetBitmapInterpolationMode(tile, BitmapInterpolationMode.HighQuality);

            // A test id, not a name. The tile sits inside the picker's own button, which its
            // language name already names: a second accessible would read the flag's words and
            // then the name, running the same label into itself.
            Garvora.UI.Controls.TestIdExtensions.TestId(tile,
                Phone.UiModel.PhoneUiElements.Id(
                    Phone.UiModel.PhoneUiElement.TitleBarLanguageFlag));
            AutomationProperties.SetName(tile, "");

            return tile;
        }

        // Sized, not empty: a zero-width tile would shear the name that follows it.
        return new Border { Width = width, Height = height, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>The flag with its language written next to it, in the order reading goes.
    ///
    /// <para>The flag does not stretch: pulling it to the pair's height would draw a bar across a
    /// language's name.</para></summary>
    public static StackPanel WithText(string languageTag, Control text, double width = 16, double height = 12)
    {
        var pair = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        // These defaults are smaller than those of Of (16×12 against 24×18) but keep the same 4:3
        // shape.
        var flag = Of(languageTag, width, height);

        // Flag first, then a 6-pixel gap on its right before the text.
        flag.Margin = new Thickness(0,0,6,0);

        pair.Children.Add(flag);
        pair.Children.Add(text);

        return pair;
    }

    /// <summary>Cached in every case rather than only on success: a language with no flag is
    /// asked for on every redraw and the miss is the expected answer.</summary>
    private static IImage? Load(string file)
    {
        // This also hits for cached nulls, so a language without a flag is looked up and failed
        // only once.
        if (Cache.TryGetValue(file, out var cached))
        {
            return cached;
        }

        IImage? image = null;

        try
        {
            // A path the build did not produce decodes to no image at all, not to an error in
            // the client.
            using var stream = AssetLoader.Open(new Uri($"avares://garvora-phone/Flags/{file}"));

            // The decode runs while the stream is still open. The stream is disposed when the try
            // block ends.
            image = new Bitmap(stream);
        }
        catch (Exception exception) when (exception is IOException or UriFormatException or NotSupportedException)
        {
            // No flag for this language, or one the renderer cannot read: empty is the answer.
        }

        Cache[file] = image;

        return image;
    }
}
