/*
 * Shows a small rounded badge with a red dot and a recording label on one call card, and keeps it
 * collapsed until told otherwise. After the control loads it subscribes to the hub's change event
 * and re-checks its visibility on every change. Unloading removes that handler. The badge is
 * visible only when all of these hold: the engine still lists the call and it is talking, the
 * element is enabled in the view settings, no manual-recording hook claims the call, and the board
 * reports recording for the call's id and ring key.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garvora.Phone.Calls;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

using Garvora.Phone.Compat;
using static Garvora.Phone.Compat.WpfCompat;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garvora.Phone.Ui.Ring;

// отметка на карточке: что разговор сейчас пишется.
// видимость привязана к записи и к настройке видимости элемента.

[SuppressMessage("Style", "IDE0060")] // обработчики событий оставляют форму (sender, args) по конвенции
internal sealed class RecordingChip : Border
{
    /// <summary>
    /// The hub supplies the engine, view settings and board that Render reads, while the call view
    /// contributes only its id and ring key.
    /// </summary>
    private readonly RingHub _hub;
    private readonly PhoneCallView _call;

    // подключённая сторона держит свои файлы: подпись «пишется» там — обманка.
    public static Func<string, bool>? ManualRecording { get; set; }

    private RecordingChip(RingHub hub, PhoneCallView call)
    {
        _hub = hub;
        _call = call;
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(10, 3, 10, 3);
        Margin = new Thickness(0, 4, 0, 0);
        HorizontalAlignment = HorizontalAlignment.Left;
        WpfCompat.SetResourceReference(this, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock
        {
            Text = "●",
            Foreground = Kit.Red,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        row.Children.Add(Kit.Text(PhoneStrings.RecChip, "Garvora.Text.Body"));
        Child = row;
        this.ToolTip = PhoneStrings.RecChipHint;
        this.TestId(PhoneUiElements.Id(PhoneUiElement.RecChip));
        AutomationProperties.SetName(this, PhoneStrings.RecChip);
        AutomationProperties.SetHelpText(this, PhoneStrings.RecChipHint);
        // Starting collapsed means nothing shows until the first Render after Loaded has decided.
        this.Visibility = Visibility.Collapsed;

        // Subscribing on Loaded pairs with the removal on Unloaded, so a chip that leaves the
        // visual tree is no longer redrawn by the hub, and one that is loaded again subscribes
        // again.
        Loaded += (_, _) =>
        {
            _hub.Changed += Render;
            Render();
        };
        Unloaded += (_, _) => _hub.Changed -= Render;
    }

    /// <summary>
    /// Always builds a new chip, so the nullable result is never null here.
    /// </summary>
    public static Control? For(PhoneShell shell, PhoneCallView call) => new RecordingChip(RingHub.Of(shell), call);

    private void Render()
    {
        // If there is no engine, or it no longer lists the call, this is null and the chip hides.
        var live = _hub.Shell.Host.Engine?.Calls.FirstOrDefault(c => c.Id == _call.Id);
        // The "!= true" test lets both a missing hook and a hook returning false pass on to the
        // board check.
        var rec = live is not null && live.IsTalking && _hub.View.Visible(PhoneUiElement.RecChip)
                  && ManualRecording?.Invoke(_call.Id) != true && _hub.Board.Recording(_call.Id, _call.RingKey);
        this.Visibility = rec ? Visibility.Visible : Visibility.Collapsed;
    }
}
