/*
 * Builds the call screen's buttons: round glyph actions with a caption and an optional detail
 * line, the larger answer and hang-up buttons, and a 12-key DTMF pad. Action and Big both stack a
 * circle and text into a column and hand it to Bare, which wraps it in a transparent Button
 * carrying the test id, the accessible name and the click callback. The keypad reuses ActionSize
 * for its keys so they line up with the action circles.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.UI.Controls;
using System;
using System.Diagnostics.CodeAnalysis;
using Garvora.Phone.Strings;

namespace Garvora.Phone.Ui;

/// <summary>Call controls: round glyph action buttons with the name BELOW,
/// the large answer / hang-up buttons and the DTMF keypad.</summary>
[ExcludeFromCodeCoverage]
internal static class CallButtons
{
    public const double ActionSize = 60;
    public const double BigSize = 68;

    /// <summary>A round glyph button with its name below, exposed as a
    /// normal button named like every other call action.
    /// <paramref name="sub"/> is the picked alternative's name (phone, a
    /// mailbox owner, a meeting theme) - picked-brand acting must be
    /// visible under the action name.</summary>
    public static Button Action(string concept, string label, bool on, bool enabled, string testId,
        Action click, string? state = null, string? sub = null, string? actionLabel = null)
    {
        // A corner radius of half the side turns the square border into a circle: 30 for the 60 px
        // ActionSize.
        var circle = new Border
        {
            Width = ActionSize, Height = ActionSize, CornerRadius = new CornerRadius(ActionSize / 2),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Resource references rather than fixed brushes, so the fill follows a theme change; on
        // picks the brand fill, off the alternate surface.
        circle.SetResourceReference(Border.BackgroundProperty, on ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.SurfaceAlt.Brush");
        var glyph = new GarvoraIcon
        {
            Concept = concept, FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        // A white glyph only on the brand fill; otherwise the glyph is bound to the primary text
        // brush so it stays readable on the surface colour.
        if (on) glyph.Foreground = Brushes.White;
        else glyph.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        circle.Child = glyph;
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(circle);
        var caption = Kit.Text(label);
        caption.TextAlignment = TextAlignment.Center;
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Margin = new Thickness(0, 4, 0, 0);
        // Caps the caption at 120 px, twice the circle's width, so a long label can't widen the
        // column without limit.
        caption.MaxWidth = 120;
        column.Children.Add(caption);
        if (sub is not null)
        {
            var detail = Kit.Caption(sub, 0);
            detail.TextAlignment = TextAlignment.Center;
            detail.HorizontalAlignment = HorizontalAlignment.Center;
            // The detail line is kept to one line and cut with an ellipsis past 120 px, so a long
            // mailbox owner or meeting theme never pushes the layout down.
            detail.TextTrimming = TextTrimming.CharacterEllipsis;
            detail.TextWrapping = TextWrapping.NoWrap;
            detail.MaxWidth = 120;
            column.Children.Add(detail);
        }
        // Only label becomes the accessible name; sub is visual only, and the extra spoken context
        // comes from state and actionLabel below.
        var button = Bare(column, testId, label, click);
        button.IsEnabled = enabled;
        // Disabled buttons are also dimmed to 38% opacity, on top of IsEnabled blocking clicks.
        button.Opacity = enabled ? 1 : .38;
        // ItemStatus and HelpText are set only when a value is passed, so null leaves both
        // untouched.
        if (state is not null) AutomationProperties.SetItemStatus(button, state);
        if (actionLabel is not null) AutomationProperties.SetHelpText(button, actionLabel);
        return button;
    }

    /// <summary>Accept / hang up: 68 px circle + caption, the usual call
    /// screen answer/end idiom.</summary>
    public static Button Big(string concept, Brush color, string label, string testId, Action click)
    {
        // Unlike Action, the fill is the caller's brush set directly, not a theme resource, and
        // the glyph is always white.
        var circle = new Border
        {
            Width = BigSize, Height = BigSize, CornerRadius = new CornerRadius(BigSize / 2),
            Background = color, HorizontalAlignment = HorizontalAlignment.Center,
        };
        circle.Child = new GarvoraIcon
        {
            Concept = concept, FontSize = 28, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var column = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        column.Children.Add(circle);
        var caption = Kit.Text(label, "Garvora.Text.Section");
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Margin = new Thickness(0, 6, 0, 0);
        column.Children.Add(caption);
        return Bare(column, testId, label, click);
    }

    /// <summary>Transparent, borderless button around the content; keeps
    /// the control's own Enter/Space activation and AT name.</summary>
    private static Button Bare(Control content, string testId, string name, Action click)
    {
        // No background, border or visible chrome; the content supplies the whole look while the
        // Button keeps its own Enter/Space activation.
        var button = new Button
        {
            Content = content, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center, Cursor = Compat.Cursors.Hand,
        }.TestId(testId).A11yName(name);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>3-column 12-key DTMF grid; the digits sent so far show above
    /// it, trimmed to the last 24.</summary>
    public static Control DtmfKeypad(string dialed, Action<string> onDigit, Action onClose)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        panel.TestId("call_dtmf");
        var shown = Kit.Text(dialed, "Garvora.Text.Title");
        shown.HorizontalAlignment = HorizontalAlignment.Center;
        shown.MinHeight = 28;
        panel.Children.Add(shown);
        // Twelve keys fill the 3 x 4 grid row by row: 1 2 3, 4 5 6, 7 8 9, * 0 #.
        var grid = new UniformGrid { Columns = 3, Rows = 4, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (char c in "123456789*0#")
        {
            // A fresh string in each iteration, so every key's lambda captures its own digit.
            string digit = c.ToString();
            var key = PhoneChips.Key(digit, "dtmf_" + digit, () =>
            {
                // The digit goes to the caller first; the text above the grid is then updated
                // locally, without waiting for the caller to pass it back.
                onDigit(digit);
                // Keeps only the last 24 characters: with 24 shown, pressing 5 gives 25, and the
                // first one is dropped. A dialed string already longer than 24 is trimmed on the
                // first press.
                shown.Text = (shown.Text + digit).Length > 24 ? (shown.Text + digit)[^24..] : shown.Text + digit;
            });
            // Keys share the 60 px ActionSize with the round action buttons.
            key.Width = key.Height = ActionSize;
            key.Margin = new Thickness(8, 4, 8, 4);
            grid.Children.Add(key);
        }
        panel.Children.Add(grid);
        var close = Kit.TextButton(PhoneStrings.CloseKeypad, "call_dtmf_close", onClose);
        close.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(close);
        return panel;
    }
}
