using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Garvora.Phone.Board;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>
/// Shared pieces of the board: tile rendering and the controls both screens use.
/// </summary>
internal static class BoardUi
{
    private static IControlTemplate? _plain;

    public static Brush? ToneBrush(WallTone t) => t switch
    {
        WallTone.Green => Kit.Green,
        WallTone.Amber => Kit.Amber,
        WallTone.Red => Kit.Red,
        _ => null,
    };

    /// <summary>A value as shown to a person: numbers as themselves, durations as
    /// clock time, percentages as a number, ratings with their count, staffing as a pair.</summary>
    public static string Value(WallValue v) => v switch
    {
        WallValue.Count c => c.N.ToString(System.Globalization.CultureInfo.CurrentCulture),
        WallValue.Seconds s => WallModel.FormatDuration(s.Sec),
        WallValue.Percent p => p.Pct.ToString(System.Globalization.CultureInfo.CurrentCulture) + " %",
        WallValue.Rating r => r.Avg.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)
              + (r.Votes is { } n ? " (" + n.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")" : ""),
        WallValue.OfStaffed o => o.Ready.ToString(System.Globalization.CultureInfo.CurrentCulture)
              + " / " + o.Staffed.ToString(System.Globalization.CultureInfo.CurrentCulture),
        _ => "—",
    };

    /// <summary>One tile: its label and, when it has a history, the whole tile opens it.</summary>
    public static Control Tile(WallTileView t, double valueSize, Action? onOpen = null)
    {
        StackPanel body = new();
        body.Children.Add(Kit.Caption(SsText.T(t.Tile.LabelKey)));
        TextBlock value = Kit.Text(Value(t.Value), "Garvora.Text.Title", 2);
        value.FontSize = valueSize;
        if (ToneBrush(t.Tone) is { } brush) value.Foreground = brush;
        body.Children.Add(value);

        Border card = Kit.Card(body); card.Margin = new(0, 0, 8, 8); card.MinWidth = 140;
        AutomationName(card, SsText.T(t.Tile.LabelKey) + ": " + Value(t.Value));
        if (onOpen == null) return card.TestId("tile-" + t.Tile.Id);

        return Clickable(card, SsText.T(t.Tile.LabelKey) + ": " + Value(t.Value),
                         HistoryHint(t.Tile.LabelKey), onOpen)
            .TestId("tile-" + t.Tile.Id);
    }

    /// <summary>What opening something does, in plain words.</summary>
    public static string HistoryHint(string labelKey) => WallHistoryStrings.Fill(
        HistoryStrings.OpenHint, ("metric", SsText.T(labelKey)));

    public static WallHistoryStrings HistoryStrings => WallHistoryStrings.For(GarvoraLanguage.Current);

    /// <summary>A control that looks like its content and opens something when pressed,
    /// whole at it, nothing drawn around it, so the board keeps its picture.
    /// With a name and what it opens, because it is several controls: it reads as
    /// one button.</summary>
    public static Button Clickable(Control content, string name, string hint, Action onOpen)
    {
        // The button is the control the keyboard reaches and the screen reader
        // reads; the content three levels deep in it is not found by either.
        _plain ??= Tpl.Make<ContentControl>((c, scope) =>
        {
            Border border = new() { Background = Brushes.Transparent };
            border.Child = Tpl.Presenter(c, scope);
            return border;
        });

        Button b = new()
        {
            Content = content,
            Template = _plain,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Padding = new(0),
        };
        b.ToolTip = hint;
        AutomationName(b, name);
        AutomationProperties.SetHelpText(b, hint);
        b.Click += (_, _) => onOpen();
        return b;
    }

    public static void AutomationName(Avalonia.StyledElement d, string name) =>
        AutomationProperties.SetName(d, name);

    /// <summary>The banner that says the numbers are old, and how old they are when that is known.</summary>
    public static StateBanner Stale(long? ageSec) => new StateBanner
    {
        Kind = Garvora.UI.Theme.StateBannerKind.Warning,
        Text = SsText.T("brdStale") + (ageSec is { } a ? " · " + WallModel.FormatDuration((int)Math.Min(a, int.MaxValue)) : ""),
        Margin = new(0, 0, 0, 8),
    }.TestId("board-stale");

    /// <summary>One message in the middle of an otherwise empty screen.</summary>
    public static StackPanel Message(string text, string testId, Action? retry = null)
    {
        StackPanel s = new StackPanel().TestId(testId);
        s.Children.Add(Kit.Text(text, "Garvora.Text.Body"));
        if (retry != null)
        {
            Button again = Kit.Button(PhoneStrings.Retry, primary: true, "board-retry", retry);
            again.Margin = new(0, 12, 0, 0);
            s.Children.Add(again);
        }
        return s;
    }

    /// <summary>
    /// Puts fresh content in a panel the way that does not move whatever the
    /// person has, so the screen they are on is what they still see. Whatever
    /// had keyboard focus is found again by what it is, in what it was, and gets
    /// focus once it is loaded; if that is gone, nothing is touched.
    /// </summary>
    public static void Rebuild(Panel host, Action build)
    {
        string? focused = Keyboard.FocusedElement is Control c && IsInside(c, host) ? c.TestIdOf() : null;
        host.Children.Clear();
        build();
        if (focused == null) return;

        Control? found = Find(host, focused);
        if (found != null)
        {
            if (!found.IsLoaded)
            {
                found.Loaded += (_, _) => found.Focus();
                return;
            }
            found.Focus();
        }
    }

    private static bool IsInside(Control d, Control root) =>
        ReferenceEquals(d, root) || d.GetLogicalAncestors().Any(x => ReferenceEquals(x, root));

    private static Control? Find(Control root, string id) =>
        root.GetLogicalDescendants().OfType<Control>().FirstOrDefault(c => c.TestIdOf() == id);
}
