using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace Garvora.Phone.Ui.PbxManage;

// Small visual pieces and the "grey out, but say why" rule, shared by every
// sub page. A Grey control still shows, with its reason as a tooltip, because
// "the button is dead" must be answered, it must not just fail.
internal static class PmKit
{
    public static readonly PbxText T = PmHubScreenPane.Text;

    public static Ellipse Dot(PbxLevel level, double size = 10)
    {
        Ellipse dot = new() { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // Any level other than the three named ones shows grey.
        dot.Fill = (level switch
        {
            PbxLevel.Green => Kit.Green,
            PbxLevel.Amber => Kit.Amber,
            PbxLevel.Red => Kit.Red,
            _ => Kit.Gray,
        })!;
        return dot;
    }

    public static void Grey(this Control b, PbxElementState state)
    {
        // An enabled state leaves the control untouched, so this never re-enables anything.
        if (state.IsEnabled)
        {
            return;
        }
        // The tooltip must still show on a disabled control, or hover would say
        // nothing about why.
        b.IsEnabled = false;
        ToolTip.SetShowOnDisabled(b, true);
        // Without a reason the control is still disabled, just with no tooltip.
        if (state.Why is { } why)
        {
            string text = SsText.T(why);
            b.ToolTip = text;
            // The help text doubles as the accessible description, so a screen
            // reader gets the same sentence a sighted user hovers for.
            AutomationProperties.SetHelpText(b, text);
        }
    }

    // The stated reason, as a line under the button, so the reason is readable
    // rather than only reachable through a tooltip.
    public static Button WhyLine(string key, Action<string> why, string testId)
    {
        // The click hands back the untranslated key, not the shown sentence.
        Button b = Kit.TextButton(SsText.T(key), testId, () => why(key));
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        // The plain label is swapped for a wrapping block so a long reason breaks across lines
        // instead of being cut off.
        b.Content = new TextBlock { Text = SsText.T(key), TextWrapping = TextWrapping.Wrap };
        b.Padding = new Thickness(0, 2, 0, 4);
        b.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return b;
    }

    public static Control Action(string label, PbxElementState state, string testId,
        bool primary, Action act, Action<string> why)
    {
        // A disabled action never gets primary styling, whatever the caller asks for.
        Button b = Kit.Button(label, primary && state.IsEnabled, testId, act);
        b.Margin = new Thickness(0, 6, 8, 0);
        if (state.IsEnabled)
        {
            return b;
        }
        // A disabled action comes back wrapped in a panel rather than as the bare button, so
        // callers must not assume the result is a Button.
        Grey(b, state);
        StackPanel row = new();
        row.Children.Add(b);
        if (state.Why is { } reason)
        {
            // The reason line's test id is the button's with "_why" appended, so "x" becomes
            // "x_why".
            row.Children.Add(WhyLine(reason, why, testId + "_why"));
        }
        return row;
    }

    // A single line field.
    public static WpfTextBox Field(string text, string testId, int max = 120)
        => new WpfTextBox { Text = text ?? "", MaxLength = max, MinHeight = 32, Margin = new Thickness(0, 4, 0, 0) }.TestId(testId);

    public static TextBlock FieldLabel(string text) => Kit.Caption(text);

    /// <summary>A field of a form drawn again takes the focus back, caret at the end, once the form is shown
    /// (the form joins its pane after it is built, and a field out of the window takes no focus).</summary>
    public static void FocusWhenShown(WpfTextBox box) =>
        box.AttachedToVisualTree += (_, _) => { box.Focus(); box.CaretIndex = box.Text?.Length ?? 0; };

    public static TextBlock Error(string text, string testId)
        => Kit.Colored(Kit.Caption(text, 4), "Garvora.Brand.Danger.Brush").TestId(testId);

    // Marks a field as wrong with a danger coloured border, and clears the
    // border again when there is no error.
    public static void Mark(Control field, bool error)
    {
        if (error)
        {
            field.SetResourceReference(TemplatedControl.BorderBrushProperty, "Garvora.Brand.Danger.Brush");
        }
        else
        {
            // Clearing, rather than setting a normal brush, lets the style's own border come back.
            field.ClearValue(TemplatedControl.BorderBrushProperty);
        }
    }

    public static TextBlock Title(string text) => Kit.Text(text, "Garvora.Text.Title");

    // A coloured line of text for a list row: a status dot, then the text.
    public static StackPanel DotLine(PbxLevel level, string text)
    {
        IdStack line = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        Ellipse dot = Dot(level);
        dot.Margin = new Thickness(0, 0, 8, 0);
        line.Children.Add(dot);
        line.Children.Add(Kit.Text(text));
        return line;
    }

    // The platform words the desktop sends, rendered for the screen. "windows"
    // reads as "Windows", an empty or missing value reads as the desk wording.
    public static string Platform(string platform) => platform switch
    {
        "android" => "Android",
        "ios" => "iPhone",
        "windows" => "Windows",
        "linux" => "Linux",
        "macos" => "macOS",
        "browser" => "Browser",
        "" or null => SsText.T("pmHowDesk"),
        _ => platform,
    };
}
