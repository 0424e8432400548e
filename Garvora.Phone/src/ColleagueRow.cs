/*
 * Builds one clickable directory row as a four-column grid: a 4-unit side bar, the name and status
 * text, a round call button and a "more" button. Build takes the favorite flag from the caller, or
 * else looks the extension up in the host's favorites for the current sub. One context menu is
 * shared by right-click, the "more" button and a click on the row itself. MenuFor fills that menu
 * according to whether the entry is the user, whether Talk can reach it and whether a sub is set.
 * PresenceText turns kind and presence codes into the strings shown in the row and in its label.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

// Строка коллеги в списке — общая для «Открыть» и «Избранного».
internal static class ColleagueRow
{
    public static Control Build(PhoneShell shell, PhoneDirectoryEntry e, bool compact, bool? favorite = null, WpfContextMenu? menu = null)
    {
        var prefs = shell.View;
        // True for an active call, meaning InCall is true or presence is "talking", and not for
        // presence "ringing". It drives the red bar, the bold name and the in-call-since suffix.
        bool ringing = e.InCall == true || e.Presence == "talking";
        // An explicit favorite argument wins. Without one, the row is a favorite only when a sub
        // is set and its favorites contain this extension.
        bool fav = favorite ?? (shell.Host.Sub is { } sub0
            && System.Linq.Enumerable.Contains(shell.Host.Prefs.Favorites(sub0), e.Extension));

        var root = new Grid
        {
            MinHeight = 64,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(4) },   // слева — красный прямоугольник (если сейчас звонит)
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        var bar = new Border { Background = ringing ? Kit.Red : Brushes.Transparent, CornerRadius = new CornerRadius(2) };
        root.Children.Add(bar);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 8, 0, 8) };
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        if (fav)                                              // маленькая звезда рядом с именем
        {
            var star = new GarvoraIcon { Glyph = "\uF710", Margin = new Thickness(0, 0, 4, 0), FontSize = 14 };
            star.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            nameRow.Children.Add(star);
        }
        var nameText = Kit.Text(e.Name, "Garvora.Text.Title", 0);
        nameText.TextTrimming = TextTrimming.CharacterEllipsis;     // длинное имя обрезается, …
        nameText.TextWrapping = TextWrapping.NoWrap;                // а не переносится на вторую строку
        if (ringing) nameText.FontWeight = FontWeights.Bold;
        nameRow.Children.Add(nameText);
        text.Children.Add(nameRow);
        text.Children.Add(Kit.Caption(e.Me ? PhoneStrings.InternalNumber(e.Extension) + " · " + PhoneStrings.YouMark : PhoneStrings.InternalNumber(e.Extension)));
        if (!e.Me)
        {
            var presence = PresenceText(e);
            // The since suffix needs all of these: a non-compact row, the element turned on in
            // view prefs, a Since value, an active call, and a successful parse. A timestamp
            // without an offset is read as UTC and shown as short local time. An unparseable value
            // simply leaves the suffix out.
            if (!compact && prefs.Visible(PhoneUiElement.ColleaguePresenceSince) && e.Since is { } sinceInfo
                && ringing
                && DateTimeOffset.TryParse(sinceInfo, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var sinceAt))
                presence += " · " + PhoneStrings.PresenceInCallSince(sinceAt.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture));
            var pres = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            pres.Children.Add(Kit.PresenceDot(e.Presence, 10));
            pres.Children.Add(Kit.Caption(presence));
            text.Children.Add(pres);
        }
        Grid.SetColumn(text, 1);
        root.Children.Add(text);

        // A caller-supplied menu is reused. Otherwise one is built here and serves the
        // right-click, the "more" button and the row click alike.
        menu ??= MenuFor(shell, e);                  // одно меню — в строке не дублируем
        // The user's own row gets no call button. Column 2 is Auto width, so it collapses to
        // nothing.
        if (!e.Me)
        {
            var call = PhoneChips.RoundCall(PhoneStrings.Call, "call_" + e.Extension,
                () => shell.Dial(e.Extension, e.Name), 48);
            Grid.SetColumn(call, 2);
            root.Children.Add(call);
        }
        var more = MoreButton(menu);
        Grid.SetColumn(more, 3);
        root.Children.Add(more);
        if (e.Me) root.TestId(PhoneUiElements.Id(PhoneUiElement.ColleaguesMeRow));

        // The row label is name plus the "you" mark for the user's own row, and name plus
        // PresenceText for others. It does not include the since suffix.
        var row = CallsView.Clickable(root, "colleague_" + e.Extension,
            e.Me ? e.Name + ", " + PhoneStrings.YouMark : e.Name + ", " + PresenceText(e),
            () => Open(menu, root));
        row.ContextMenu = menu;
        return row;
    }

    // «···» рядом со строкой списка коллег: то же WPF-меню, что и по правому клику.
    public static Button MoreButton(WpfContextMenu menu)
    {
        var more = new Button
        {
            Content = new GarvoraIcon { Concept = "more" },
            ToolTip = PhoneStrings.More,
            VerticalAlignment = VerticalAlignment.Center,
        };
        more.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Style.IconButton");
        more.TestId(PhoneUiElements.Id(PhoneUiElement.ColleagueActionsMore));
        AutomationProperties.SetName(more, PhoneStrings.More);
        more.Click += (_, _) => Open(menu, more);
        return more;
    }

    /// <summary>
    /// The placement target is set on every open because the same menu can be opened from either
    /// the row or the "more" button.
    /// </summary>
    public static void Open(WpfContextMenu menu, Control at)
    {
        menu.PlacementTarget = at;           // под элементом, на котором нажали
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Items come in this order: Call, Talk when allowed, the favorite toggle, Copy number, then
    /// the remind-later items. For the user's own entry only Copy number is added.
    /// </summary>
    public static WpfContextMenu MenuFor(PhoneShell shell, PhoneDirectoryEntry e)
    {
        var menu = new WpfContextMenu();
        string? sub = shell.Host.Sub;
        if (!e.Me)
        {
            var call = new MenuItem { Header = PhoneStrings.Call };
            call.Click += (_, _) => shell.Dial(e.Extension, e.Name);
            menu.Items.Add(call);
            if (shell.Host.Talk?.CanTalkTo(e.Extension) is true)
            {
                var talk = new MenuItem { Header = PhoneStrings.CtrTkCall }.TestId("talk-action");
                talk.Click += (_, _) => TalkUi.Start(shell, e.Extension, null);
                menu.Items.Add(talk);
            }
        }
        if (sub is not null && !e.Me)
        {
            // The favorite label is fixed when the menu is built. Clicking it toggles the favorite
            // and starts a directory refresh without awaiting it.
            bool star = System.Linq.Enumerable.Contains(shell.Host.Prefs.Favorites(sub), e.Extension);
            var fav = new MenuItem { Header = star ? PhoneStrings.FavRemove : PhoneStrings.FavAdd };
            fav.Click += (_, _) => { ColleagueOrderUi.Toggle(shell.Host, e.Extension); _ = shell.Data.RefreshDirectoryAsync(); };
            menu.Items.Add(fav);
        }
        var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => ContactsView.Copy(shell, e.Extension);
        menu.Items.Add(copy);
        if (!e.Me) RemindLaterUi.AddMenuItems(shell, menu, e);
        return menu;
    }

    /// <summary>
    /// Kind is checked before presence, so group, room and bot entries ignore presence entirely.
    /// For example, presence "ringing" with Direction "out" gives PresenceDialing, and any other
    /// direction gives PresenceRinging. An unrecognised code gives PresenceUnknown.
    /// </summary>
    public static string PresenceText(PhoneDirectoryEntry e) => e.Kind switch
    {
        "group" or "room" => PhoneStrings.PresenceGroup,
        "bot" => PhoneStrings.PresenceAssistant,
        _ => e.Presence switch
        {
            "free" => PhoneStrings.PresenceAvailable,
            "ringing" => e.Direction == "out" ? PhoneStrings.PresenceDialing : PhoneStrings.PresenceRinging,
            "talking" => PhoneStrings.PresenceInCall,
            "paused" => PhoneStrings.PresenceAway,
            "dnd" => PhoneStrings.Dnd,
            "offline" => PhoneStrings.PresenceOffline,
            _ => PhoneStrings.PresenceUnknown,
        },
    };
}
