// A small widget toolkit; styling goes through Garvora.* resource keys.
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.UI.Controls;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;
using Thickness = Avalonia.Thickness;
using Garvora.Phone.Compat;
namespace Garvora.Phone.Ui;

/// <summary>
/// Builds the Avalonia controls for the phone screens from small factory methods that attach styles
/// and brushes by resource key rather than fixed values. Text and Caption sit under most other
/// builders, and Card is the surface that Group and Section wrap their rows in. Row builders such
/// as NavRow, SwitchRow, Disclosure and InfoRow mark their result through Flush in a shared weak
/// table, and Section checks that table to decide whether to add its own 16-unit side inset. Caller
/// callbacks are wired to Click, Checked or Unchecked events, so they run only on later user
/// changes. Fixed status brushes, PresenceDot, Avatar and Duration cover presence colors, contact
/// initials and call-time text.
/// </summary>
internal static class Kit
{
    /// <summary>
    /// Only the presence of a key matters, and the stored value is never read. The table holds its
    /// keys weakly, so marking a row as flush does not keep that control alive.
    /// </summary>
    static readonly ConditionalWeakTable<Control, object> FlushRows = new();

    // Headings carry an automation heading level.
    public static TextBlock Text(string text, string style = "Garvora.Text.Body", double top = 0)
    {
        // The top margin is applied here, and callers such as GroupLabel later replace the whole
        // margin.
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
        // A resource reference rather than a one-time lookup, so the style follows any later
        // change to the resource under that key.
        t.SetResourceReference(WpfCompat.StyleProperty, style);
        if (HeadingOf(style) is { } level) AutomationProperties.SetHeadingLevel(t, level);
        return t;
    }

    /// <summary>
    /// Only the Title and Section styles map to heading levels, so Label and GroupLabel give level
    /// 2, Section headers and Disclosure titles give level 1, and Body and Caption text gets none.
    /// </summary>
    static int? HeadingOf(string style) => style switch
    {
        "Garvora.Text.Title" => 1,
        "Garvora.Text.Section" => 2,
        _ => null,
    };

    public static TextBlock Caption(string text, double top = 0)
        => Text(text, "Garvora.Text.Caption", top);

    // Section-styled label.
    public static TextBlock Label(string text, double top = 12)
        => Text(text, "Garvora.Text.Section", top);

    // Tint a TextBlock with a resource brush key.
    public static TextBlock Colored(this TextBlock t, string brushKey)
    {
        // Returns the same block so the call can be chained after Text or Caption.
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    public static Button Button(string text, bool primary, string testId, Action onClick)
    {
        // Left alignment keeps the button at its content width instead of stretching across a
        // card.
        var btn = new Button { Content = text, MinHeight = 36, Padding = new(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left };
        // Non-primary buttons get no explicit style and use whatever the default button style is.
        if (primary) btn.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Style.PrimaryButton");
        if (testId is not null) btn.TestId(testId);
        // The accessible name is the visible text, so screen readers announce the label.
        AutomationProperties.SetName(btn, text);
        // The sender and arguments are dropped, so the callback cannot tell which button raised
        // it.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    // A plain (not primary) button.
    public static Button Button(string text, string testId, Action onClick) => Button(text, false, testId, onClick);

    public static Button TextButton(string text, string testId, Action onClick)
    {
        // Starts from a plain button so it keeps the same test id, accessible name and click
        // wiring, then removes the fill and border and tints the text with the brand brush.
        var b = Button(text, false, testId, onClick);
        b.Background = Brushes.Transparent;
        b.BorderThickness = new Thickness(0);
        b.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return b;
    }

    // A labelled toggle using the Garvora.Switch style.
    public static WpfCheckBox Switch(string title, string hint, bool value, string testId, Action<bool> onChange)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Text(title));
        if (hint is not null) stack.Children.Add(Caption(hint));
        // The initial value is set inside SwitchBox before the handlers below are attached, so
        // onChange does not fire for the starting state.
        var c = SwitchBox(value, enabled: true);
        c.Content = stack;
        c.Margin = new Thickness(0, 6, 0, 6);
        if (testId is not null) c.TestId(testId);
        AutomationProperties.SetName(c, title);
        // Checked and Unchecked fire on every change to IsChecked, including changes made from
        // code, so onChange receives each new value.
        c.Checked += (_, _) => onChange(true);
        c.Unchecked += (_, _) => onChange(false);
        return c;
    }

    // A bare switch (used inside settings rows).
    public static WpfCheckBox SwitchBox(bool value, bool enabled = true)
    {
        // Creates no event handlers; callers attach their own, as Switch and SwitchRow do.
        var c = new WpfCheckBox
        {
            IsChecked = value,
            IsEnabled = enabled,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 36,
        };
        c.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Switch");
        return c;
    }

    public static WpfRadioButton Radio(WpfRadioButton rb)
    {
        // Mutates and returns the same radio button so it can wrap an object initializer, as
        // Segmented does.
        rb.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Radio");
        return rb;
    }

    // A horizontal segmented choice built from radio templates.
    public static WrapPanel Segmented<T>(IEnumerable<T> values, T selected, Func<T, string> label, Action<T> onPick, string group, Func<T, string>? testId = null)
    {
        // Entries wrap onto further lines when the width runs out, and the right margin of 16 on
        // each entry spaces them apart.
        var wrap = new IdWrap { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var v in values)
        {
            var text = label(v);
            // Radios in different panels that share the same group name are still exclusive with
            // one another, so each segmented choice needs its own group string.
            var rb = Radio(new WpfRadioButton
            {
                Content = text,
                GroupName = group,
                IsChecked = EqualityComparer<T>.Default.Equals(v, selected),
                Margin = new Thickness(0, 0, 16, 4),
                MinHeight = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
            });
            AutomationProperties.SetName(rb, text);
            if (testId is not null) rb.TestId(testId(v));
            // Only the newly checked radio raises Checked, so onPick receives just the chosen
            // value. The starting selection does not trigger it, because IsChecked is set before
            // the handler is attached.
            rb.Checked += (_, _) => onPick(v);
            wrap.Children.Add(rb);
        }
        return wrap;
    }

    // A bordered surface card (Garvora.Card).
    public static Border Card(Control content, double top = 0)
    {
        // The style that the Garvora.Card key resolves to supplies the card's look. Group and
        // Section set the padding afterwards.
        var b = new IdBorder { Child = content, Margin = new Thickness(0, top, 0, 0) };
        b.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Card");
        return b;
    }

    // Accent-colored section header.
    public static TextBlock GroupLabel(string text, double top = 16)
    {
        var t = Text(text, "Garvora.Text.Section", top);
        // Replaces the margin that Text set, keeping the same top value but adding a 16 left inset
        // to line up with row content and a 6 bottom gap.
        t.Margin = new Thickness(16, top, 0, 6);
        t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return t;
    }

    // Cards holding grouped rows separated by hairlines.
    public static Border Group(string? testId, IEnumerable<Control> rows, double top = 12)
    {
        var panel = new StackPanel();
        foreach (var row in rows)
        {
            // Null rows are skipped, so a caller can pass conditional entries directly.
            if (row is null) continue;
            var wrap = new Border
            {
                Child = row,
                BorderThickness = new Thickness(0, panel.Children.Count > 0 ? 1 : 0, 0, 0),
            };
            wrap.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
            // The wrapper follows the row's visibility, so hiding a row also hides its border line
            // and the space it takes.
            wrap.Bind(Visual.IsVisibleProperty, row.GetObservable(Visual.IsVisibleProperty));
            panel.Children.Add(wrap);
        }
        var card = Card(panel, top);
        // Vertical padding only; rows provide their own horizontal spacing, such as the 16-unit
        // insets in FlatRow and SwitchRow.
        card.Padding = new Thickness(0, 4, 0, 4);
        if (testId is not null) card.TestId(testId);
        return card;
    }

    public static Border Section(string? title, string? testId, IEnumerable<Control> content, double top = 12)
    {
        var panel = new StackPanel();
        if (title is not null)
        {
            // The title uses the Title style, so it is exposed as a level-1 heading.
            var header = Text(title, "Garvora.Text.Title");
            header.Margin = new Thickness(16, 4, 16, 4);
            panel.Children.Add(header);
        }
        foreach (var c in content)
        {
            if (c is null) continue;
            // Rows marked through Flush already carry their own side padding, so wrapping them in
            // the 16-unit inset border would double it.
            panel.Children.Add(IsFlush(c)
                ? c
                : new Border { Padding = new Thickness(16, 4, 16, 4), Child = c });
        }
        var card = Card(panel, top);
        card.Padding = new Thickness(0, 8, 0, 8);
        if (testId is not null) card.TestId(testId);
        return card;
    }

    // The row already spans the card, so it is added without the inset.
    public static T Flush<T>(T row) where T : Control
    {
        // AddOrUpdate lets a control be marked more than once without throwing.
        FlushRows.AddOrUpdate(row, true);
        return row;
    }

    static bool IsFlush(Control e) => FlushRows.TryGetValue(e, out _);

    // A navigation row (whole row is a flat button): title + optional subtitle ›.
    public static Button NavRow(string title, string? subtitle, string testId, Action onClick, Func<Control, Control>? wrapSubtitle = null)
    {
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(Text(title));
        if (!string.IsNullOrEmpty(subtitle))
            body.Children.Add(wrapSubtitle is null ? Caption(subtitle) : wrapSubtitle(Caption(subtitle)));
        var chevron = new GarvoraIcon { Glyph = "\uF2B1" };
        chevron.Margin = new Thickness(12, 0, 0, 0);
        chevron.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");

        var stack = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        // The chevron is docked right and added first, so the body, as the last child, fills the
        // remaining width.
        stack.Children.Add(chevron);
        stack.Children.Add(body);

        var btn = FlatRow(stack);
        btn.TestId(testId);
        // For title "Ringtone" and subtitle "Default", the accessible name is "Ringtone, Default".
        AutomationProperties.SetName(btn, string.IsNullOrEmpty(subtitle) ? title : title + ", " + subtitle);
        btn.Click += (_, _) => onClick();
        // Marked flush because FlatRow already pads the content 16 on the left.
        return Flush(btn);
    }

    // A settings row: text block left, switch right; whole row toggles.
    public static Grid SwitchRow(string title, string? hint, bool value, string testId, Action<bool> onChange)
    {
        // The margin gives the row its own inset, which is why it is returned as a flush row.
        var grid = new Grid { MinHeight = 56, Margin = new Thickness(16, 4, 12, 4), Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text(title));
        if (hint is not null) text.Children.Add(Caption(hint));
        grid.Children.Add(text);

        var sw = SwitchBox(value);
        sw.Margin = new Thickness(12, 0, 0, 0);
        if (testId is not null) sw.TestId(testId);
        AutomationProperties.SetName(sw, title);
        // An empty help text is set when there is no hint.
        AutomationProperties.SetHelpText(sw, hint ?? "");
        sw.Checked += (_, _) => onChange(true);
        sw.Unchecked += (_, _) => onChange(false);
        Grid.SetColumn(sw, 1);
        grid.Children.Add(sw);

        // The whole row toggles: release on the text flips the switch.
        text.PointerReleased += (_, e) =>
        {
            // Flipping IsChecked raises Checked or Unchecked, so onChange runs just as if the
            // switch itself had been clicked. A disabled switch ignores taps on the text, and a
            // missing value counts as off.
            if (e.InitialPressMouseButton == MouseButton.Left && sw.IsEnabled) sw.IsChecked = !sw.IsChecked.GetValueOrDefault();
        };

        return Flush(grid);
    }

    /// <summary>
    /// Expects a row built by SwitchRow. First throws if the grid has no switch child.
    /// </summary>
    public static WpfCheckBox SwitchOf(Grid row)
        => (WpfCheckBox)row.Children.OfType<WpfCheckBox>().First();

    // An expandable "heading" row for disclosure sections.
    public static StackPanel Disclosure(string title, string testId, Func<Control> content,
        bool open = false, Action<bool>? toggled = null)
    {
        var stack = new StackPanel();
        // The chevron glyph reflects the open state.
        var chevron = new GarvoraIcon { Glyph = open ? "\uF2B7" : "\uF2A4" };
        chevron.Margin = new Thickness(12, 0, 0, 0);
        var row = new DockPanel();
        DockPanel.SetDock(chevron, Dock.Right);
        row.Children.Add(chevron);
        row.Children.Add(Text(title, "Garvora.Text.Title"));
        var btn = FlatRow(row);
        btn.TestId(testId);
        AutomationProperties.SetName(btn, title);
        var body = new ContentControl { Visibility = open ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8) };
        // Content is built lazily: immediately only when the section starts open, otherwise on the
        // first expand.
        if (open) body.Content = content();
        btn.Click += (_, _) =>
        {
            // The next state is the opposite of the current visibility.
            var show = body.Visibility != Visibility.Visible;
            // Once built, the content is kept when the section collapses, so its state survives
            // later toggles and content() runs at most once.
            if (show && body.Content is null) body.Content = content();
            body.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            chevron.Glyph = show ? "\uF2B7" : "\uF2A4";
            // toggled receives the new state, true after opening.
            toggled?.Invoke(show);
        };
        stack.Children.Add(btn);
        stack.Children.Add(body);
        return Flush(stack);
    }

    // A transparent info row (non-interactive).
    public static StackPanel InfoRow(string title, string? subtitle)
    {
        // Carries its own 16-unit side margin, which is why it is marked flush.
        var s = new StackPanel { Margin = new Thickness(16, 10, 16, 10), MinHeight = 36 };
        s.Children.Add(Text(title));
        if (!string.IsNullOrEmpty(subtitle)) s.Children.Add(Caption(subtitle));
        return Flush(s);
    }

    // A flat, row-shaped button.
    static Button FlatRow(Control content) => new()
    {
        Content = content,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Center,
        MinHeight = 56,
        Padding = new Thickness(16, 6, 12, 6),
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
    };

    // Left and right padding of a content column.
    public const double ColumnPadH = 16;

    // Page container: centered, max width, vertical scroll.
    public static ScrollViewer Centered(Control content, double maxWidth = 460)
        => new()
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = new Border
                {
                    MaxWidth = maxWidth,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = content,
                },
            },
        };

    // Semantic status colors (ARGB).
    public static readonly SolidColorBrush Red = Brush(0xFFDC2626);
    public static readonly SolidColorBrush Amber = Brush(0xFFF59E0B);
    public static readonly SolidColorBrush Green = Brush(0xFF10B981);
    public static readonly SolidColorBrush Gray = Brush(0xFF9CA3AF);
    public static readonly SolidColorBrush Blue = Brush(0xFF3B82F6);

    /// <summary>
    /// Splits a packed ARGB value into bytes. For 0xFFDC2626, alpha is 0xFF, red 0xDC, green 0x26
    /// and blue 0x26.
    /// </summary>
    public static SolidColorBrush Brush(uint argb) =>
        Frozen(new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)));

    static SolidColorBrush Frozen(SolidColorBrush b) { b.Freeze(); return b; }

    // A colored presence dot.
    public static Ellipse PresenceDot(string presence, double size = 10)
    {
        var dot = new Ellipse { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // Unknown or unexpected presence strings fall back to gray. "paused" and "dnd" share the
        // same amber.
        dot.Fill = presence switch
        {
            "free" => Green,
            "ringing" => Blue,
            "talking" => Red,
            "paused" or "dnd" => Amber,
            _ => Gray,
        };
        return dot;
    }

    public static Border Avatar(string name, string number, double size = 40)
    {
        // Falls back to the number when the name is blank.
        var d = string.IsNullOrWhiteSpace(name) ? number : name;
        // Takes the first letter of up to two space-separated words. "ann lee" gives "AL", and
        // "Mary Ann Lee" gives "MA".
        var initials = new string(d.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2)
            .Select(static w => char.ToUpperInvariant(w[0])).ToArray());
        // An empty result, for example from an empty number with a blank name, shows "#".
        if (initials.Length == 0) initials = "#";
        // Picks one of the six colors below by hashing the same text used for the initials, so a
        // given contact keeps its color within a process run.
        var hash = (uint)(Math.Abs(d.GetHashCode(StringComparison.Ordinal)) % 6);
        var colors = new uint[] { 0xFF0EA5E9, 0xFF10B981, 0xFF8B5CF6, 0xFFF59E0B, 0xFFEF4444, 0xFF14B8A6 };
        var avatar = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new(size / 2),
            Background = Brush(colors[hash]),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock { Text = initials, Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, FontSize = size * 0.4, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        return avatar;
    }

    public static Grid Row(Control? lead, string title, string? subtitle, params Control[] trailing)
    {
        // Column 0 holds the optional lead at its natural width, column 1 takes the remaining
        // space for the text, and column 2 holds the trailing controls.
        var grid = new IdGrid { Margin = new Thickness(0, 4, 0, 4), MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The lead stays in the default column 0. With no lead, that auto column collapses to zero
        // width.
        if (lead is not null) grid.Children.Add(lead);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Text(title ));
        if (!string.IsNullOrEmpty(subtitle)) text.Children.Add(Caption(subtitle));
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var t in trailing) actions.Children.Add(t);
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);
        return grid;
    }

    /// <summary>
    /// An hour or more gives h:mm:ss, otherwise m:ss with the minutes unpadded. 3725 seconds gives
    /// "1:02:05", and 125 seconds gives "2:05".
    /// </summary>
    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
}
