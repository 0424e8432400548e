/*
 * Builds the home row that reports SIP line readiness and opens the call-help page when tapped.
 * Below it, the row stacks the transport, cloud line, intercom and auto-answer rows. Render moves
 * the shell's shared presence text into the row, then calls Paint. Paint recolours the leading
 * icon and text from the engine's line state. It runs again on every engine Changed event while
 * the row is loaded. HomeKit supplies the glyph constants and the flat button and alert card
 * builders used by home rows.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

internal sealed class ReadinessRow : HomeBlock
{
    /// <summary>
    /// The icon is created once and reused across renders, so Paint can restyle it without
    /// rebuilding the row.
    /// </summary>
    private readonly GarvoraIcon _icon;
    /// <summary>
    /// Holds the latest rendered row so Paint can refresh its accessible name. It stays null until
    /// the first Render.
    /// </summary>
    private Button? _row;

    public ReadinessRow(PhoneShell shell) : base(shell)
    {
        _icon = new GarvoraIcon { Margin = new Avalonia.Thickness(0, 0, 12, 0) };
        // The handler is attached on Loaded and detached on Unloaded, so a row that is off screen
        // stops repainting on engine changes.
        Loaded += (_, _) => { if (Shell.Host.Engine is { } engine) engine.Changed += OnLine; };
        Unloaded += (_, _) => { if (Shell.Host.Engine is { } engine) engine.Changed -= OnLine; };
    }

    /// <summary>
    /// Paint is queued on the control's dispatcher instead of running directly on the thread that
    /// raised Changed.
    /// </summary>
    private void OnLine() => WpfCompat.BeginInvoke(Dispatcher, Paint);

    protected override void Render()
    {
        // The shell's presence line moves into the row's content.
        var line = Shell.PresenceLine;
        (line.Parent as Panel)?.Children.Remove(line);
        // The presence line takes the title style here, whatever style it carried in its previous
        // parent.
        WpfCompat.SetResourceReference(line, WpfCompat.StyleProperty, "Garvora.Text.Title");
        line.VerticalAlignment = VerticalAlignment.Center;
        var chevron = new GarvoraIcon { Glyph = HomeKit.ChevronGlyph, Margin = new Avalonia.Thickness(12, 0, 0, 0) };
        WpfCompat.SetResourceReference(chevron, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var top = new DockPanel();
        DockPanel.SetDock(_icon, Dock.Left);
        DockPanel.SetDock(chevron, Dock.Right);
        (_icon.Parent as Panel)?.Children.Remove(_icon);
        top.Children.Add(_icon);
        top.Children.Add(chevron);
        // The presence text is added last so it fills the space between the docked icon and
        // chevron.
        top.Children.Add(line);
        var row = HomeKit.FlatButton(top, minHeight: 48);
        // The negative side margins widen the tap area by 12 on each side. The matching padding
        // puts the content back where it would otherwise sit.
        row.Margin = new Avalonia.Thickness(-12, 0, -12, 0);
        row.Padding = new Avalonia.Thickness(12, 4, 12, 4);
        row.TestId(PhoneUiElements.Id(PhoneUiElement.ReadinessAction));
        AutomationProperties.SetHelpText(row, PhoneStrings.CheckConnection);
        row.Click += (_, _) => CallHelpPage.Open(Shell);
        _row = row;
        var stack = new StackPanel();
        stack.Children.Add(row);
        stack.Children.Add(new TransportFallbackLine(Shell));
        stack.Children.Add(new CloudLineHomeRow(Shell));
        stack.Children.Add(new IntercomHomeRow(Shell));
        stack.Children.Add(new AutoAnswerBadge(Shell));
        Content = stack;
        // Paint runs right away so a freshly built row has its name and colours without waiting
        // for an engine event.
        Paint();
    }

    private void Paint()
    {
        // With no engine, line is null and the row shows the muted computer mark.
        var line = Shell.Host.Engine?.Line;
        var text = Shell.PresenceLine;
        if (_row is not null) AutomationProperties.SetName(_row, text.Text);
        // The checks run in order, and Registered wins. A registered line with a PIN mismatch
        // still shows the ready mark. An unregistered line whose State is Failed shows the error
        // mark in the danger tone. Any other unregistered state shows the muted sync mark. The
        // glyph strings are the same values as HomeKit's Computer, Ready, Error and Sync
        // constants.
        var (glyph, tone) = line is null
            ? ("\uF35A", "Garvora.Brand.TextMuted.Brush")
            : line.Registered ? ("\uF299", "Garvora.Brand.Brand.Brush")
            : line.Revoked || line.PinMismatch || line.State == SipUaRegistrationState.Failed ? ("\uF3F2", "Garvora.Brand.Danger.Brush")
            : ("\uF191", "Garvora.Brand.TextMuted.Brush");
        _icon.Glyph = glyph;
        WpfCompat.SetResourceReference(_icon, TextBlock.ForegroundProperty, tone);
        // Only a registered line turns the presence text to the brand colour. Every other case,
        // including no engine, uses the primary text colour.
        WpfCompat.SetResourceReference(text, TextBlock.ForegroundProperty,
            line is { Registered: true } ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.TextPrimary.Brush");
    }
}

internal static class HomeKit
{
    /// <summary>Trailing navigation mark on the home rows.</summary>
    public const string ChevronGlyph = "\uF2B1";

    /// <summary>The readiness row's leading mark when the line is registered.</summary>
    public const string ReadyGlyph = "\uF299";

    /// <summary>Refused or failed registration.</summary>
    public const string ErrorGlyph = "\uF3F2";

    /// <summary>In-progress SIP registration — spinner.</summary>
    public const string SyncGlyph = "\uF191";

    /// <summary>No readiness at all yet (no engine) — display.</summary>
    public const string ComputerGlyph = "\uF35A";

    public const string InfoGlyph = "\uF4A4";

    /// <summary>A chrome-less stretched button for a content block — a status row's full
    /// card is the tap target.</summary>
    public static Button FlatButton(Control content, double minHeight)
    {
        // The transparent background and zero border hide the button chrome. The stretch
        // alignments make the whole width clickable and let the content fill it.
        var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center, MinHeight = minHeight,
            Background = Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0) };
        return button;
    }

    /// <summary>
    /// Builds a card with a tone-coloured leading mark, an optional action docked right, and the
    /// body filling the rest. The card border takes the same tone brush as the mark.
    /// </summary>
    public static Border Alert(string glyph, string toneBrush, Control body, Control? action)
    {
        var mark = new GarvoraIcon { Glyph = glyph, Margin = new Avalonia.Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top };
        WpfCompat.SetResourceReference(mark, TextBlock.ForegroundProperty, toneBrush);
        var row = new DockPanel();
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        // The action is added before the body so the body stays the last DockPanel child and takes
        // the leftover width.
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            action.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }
        if (body is not null) body.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(body);
        var card = Kit.Card(row);
        card.Padding = new Avalonia.Thickness(16, 12, 8, 12);
        WpfCompat.SetResourceReference(card, Border.BorderBrushProperty, toneBrush);
        return card;
    }
}
