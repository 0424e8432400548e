using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Garvora.Phone.UiModel;

namespace Garvora.Tests.Phone.Log;

/// <summary>H2, H5, H6: the lamp board's layouts, choosing favourite colleagues, the colleague row's menu.</summary>
public class ColleagueTests
{
    /// <summary>
    /// H6: a click on a colleague row opens its menu under it, which stays open while the list is drawn
    /// again; "add to favourites" in it stars the colleague.
    /// </summary>
    [AvaloniaFact]
    public async Task The_colleague_menu_adds_a_favourite()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "colleague_102") is not null);
        var row = LogUi.Find<Button>(phone, "colleague_102")!;
        Ui.Click(row);
        Assert.True(row.ContextMenu!.IsOpen);
        await shell.Data.RefreshDirectoryAsync();
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "colleague_102") is { } now && now != row && now.ContextMenu!.IsOpen);
        var fav = LogUi.Find<Button>(phone, "colleague_102")!.ContextMenu!.Items.OfType<MenuItem>().First(m => m.Header as string == "Add to favorites");
        fav.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Assert.Contains("102", phone.Host.Prefs.Favorites(phone.Host.Sub!));
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "colleague_102")?.ContextMenu?.Items.OfType<MenuItem>()
            .Any(m => m.Header as string == "Remove from favorites") == true);
    }

    /// <summary>H2: the lamp board switches between list and tiles, keeping every lamp.</summary>
    [AvaloniaFact]
    public async Task The_lamp_board_switches_to_tiles()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        await LogUi.Until(phone, () => LogUi.Find<RadioButton>(phone, "blf_layout_grid") is not null);
        LogUi.Find<RadioButton>(phone, "blf_layout_grid")!.IsChecked = true;
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "blf_tile-garvora:103") is not null && LogUi.Shows(phone, "Boris Kim"));
        Assert.Null(LogUi.Find<Button>(phone, "colleague_103"));
    }

    /// <summary>H3: a lamp's call button on the lamp board calls that colleague.</summary>
    [AvaloniaFact]
    public async Task A_lamp_calls_its_colleague()
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Contacts);
        await LogUi.ClickWhenShown(phone, "contacts_blf");
        await LogUi.ClickWhenShown(phone, "blf-row-garvora:103-call");
        await LogUi.Until(phone, () => LogUi.Find<Button>(phone, "call_end") is not null && LogUi.Shows(phone, "Boris Kim"));
        Assert.Contains(phone.Host.Engine!.Calls, c => c.Number.StartsWith("103", StringComparison.Ordinal));
        Ui.Click(LogUi.Find<Button>(phone, "call_end")!);
    }
}
