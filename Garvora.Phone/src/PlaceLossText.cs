/*
 * Builds the messages shown when a place is lost. A reason sentence is picked from the loss
 * reason, and the same content is offered as a modal dialog or as an inline banner. Dialog and
 * Banner both call Body, so the reason and next-step lines match in either form.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Device;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;


/// <summary>
/// Reason gives Deleted and StaffRemoved their own sentences. Any other reason value gets the
/// device-revoked sentence.
/// </summary>
internal static class PlaceLossText
{
    /// <summary>The reason as a full sentence.</summary>
    public static string Reason(PlaceLoss loss)
        => loss.Reason switch
        {
            PlaceLossReason.Deleted => PhoneStrings.BrdPlaceLostDeleted,
            PlaceLossReason.StaffRemoved => PhoneStrings.BrdPlaceLostStaffRemoved,
            _ => PhoneStrings.BrdPlaceLostDeviceRevoked,
        };

    /// <summary>The modal <see cref="GarvoraDialog"/> — Pick elsewhere /
    /// OK.</summary>
    public static GarvoraDialog Dialog(PlaceLoss loss)
        => new GarvoraDialog
        {
            Title = PhoneStrings.BrdPlaceLostTitle(loss.LocationName),
            Content = Body(loss),
            PrimaryText = PhoneStrings.BrdPlaceLostPick,
            SecondaryText = PhoneStrings.BrdPlaceLostOk,
            PrimaryTestId = "place_lost_pick",
            SecondaryTestId = "place_lost_ok",
        }.TestId("place_lost_dialog");

    /// <summary>The inline banner: the title in the danger colour above
    /// the reason and the next step.</summary>
    public static Control Banner(PlaceLoss loss)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 12, 0, 4) };
        // The title text is the one the dialog uses as its Title. Here it is tinted through the
        // danger brush resource key.
        sp.Children.Add(Kit.Colored(
            Kit.Text(PhoneStrings.BrdPlaceLostTitle(loss.LocationName),
                "Garvora.Text.Body"),
            "Garvora.Brand.Danger.Brush"));
        // Body builds new controls on each call, because an Avalonia control can have only one
        // parent.
        sp.Children.Add(Body(loss));
        return sp.TestId("place_lost_banner");
    }

    /// <summary>
    /// The reason line comes first, then the next-step line with a 6-unit top gap. Both wrap rather
    /// than clip.
    /// </summary>
    private static Control Body(PlaceLoss loss) => new StackPanel
    {
        Children =
        {
            new TextBlock { Text = Reason(loss), TextWrapping = TextWrapping.Wrap }
                .TestId("place_lost_reason"),
            new TextBlock
            {
                Text = PhoneStrings.BrdPlaceLostNext,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            },
        },
    };
}
