using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// <summary>
/// Меню «ещё» у активного звонка: действия разговора и технические подробности.
/// </summary>
internal static class CallMoreMenu
{
    public static void Open(PhoneShell shell, CallView view, PhoneCallView c, Avalonia.Controls.Button anchor)
    {
        // The menu is rebuilt on every open, so items reflect the call's current state.
        // The call screen draws its buttons anew on every change, and a menu hung on the More button closed
        // as that button left the window: the menu hangs on the screen itself, at the button's place.
        var at = anchor.TranslatePoint(default, view) is { } p ? new Rect(p, anchor.Bounds.Size) : (Rect?)null;
        var menu = new WpfContextMenu { PlacementTarget = view, PlacementRect = at, Placement = PlacementMode.Bottom }.TestId("call_more_menu");
        // Во время проверочного звонка действия разговора прячутся — остаются только технические подробности.
        var check = CheckHub.For(shell.Host).Sound.IsCheckCall(c.Id);
        // During a check call only the tech details item is added.
        if (!check)
        {
            PhoneShellFeatures.Features(shell).AddMoreItems(menu, c, view);
            var translate = CallTranslateHub.Of(shell).MenuItem(c, view);
            if (translate is not null)
                menu.Items.Add(translate);
            var intercom = CallIntercomMenu.Of(shell).MenuItem(c);
            if (intercom is not null)
                menu.Items.Add(intercom);
            var task = TaskForms.LiveMenuItem(shell, c);
            if (task is not null)
                menu.Items.Add(task);
            var contact = SaveContactFlow.MenuItem(shell, c.Number, c.Name, null);
            if (contact is not null)
                menu.Items.Add(contact);
            var desk = ClaimDeskPhoneRow.MenuItem(shell.Host, view, c);
            if (desk is not null)
                menu.Items.Add(desk);
            // The separator is added only when some action item was added, so tech details never
            // sit under a lone separator.
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
        }
        var tech = new MenuItem { Header = PhoneStrings.TechDetails }.TestId("call_tech");
        tech.Click += (_, _) => TechAsync(shell, view, c);
        menu.Items.Add(tech);
        menu.IsOpen = true;
    }

    private static async Task TechAsync(PhoneShell shell, Control anchor, PhoneCallView c)
    {
        // With no engine, no dialog is shown.
        if (shell.Host.Engine is not { } engine)
            return;
        var stats = await engine.StatsAsync(c.Id);
        var lines = new List<string>();
        // Null stats leave the list empty, and the dialog shows "—".
        if (stats is not null)
        {
            lines.Add(PhoneStrings.ChkMediaPath(CallView.MediaPathWord(stats.MediaPath)));
            if (stats.Codec is { } codec)
                lines.Add($"codec: {codec}");
            // RTT is shown in whole ms (41.6 → "42 ms"); jitter is shown with one decimal (12.34 →
            // "12.3 ms").
            if (stats.RttMs is { } rtt) lines.Add($"RTT: {rtt:0} ms");
            if (stats.JitterMs is { } jitter) lines.Add($"jitter: {jitter:0.0} ms");
            // Missing counters are shown as 0.
            lines.Add($"lost: {stats.PacketsLost ?? 0} / recv: {stats.PacketsReceived ?? 0}");
            if (stats.IceState is { } ice) lines.Add($"ICE: {ice}");
        }
        var text = Kit.Text(lines.Count == 0 ? "—" : string.Join("\n", lines), "Garvora.Text.Body")
            .TestId(PhoneUiElements.Id(PhoneUiElement.TechDetails));
        await GarvoraDialogs.ShowAsync(anchor, new GarvoraDialog
        {
            Title = PhoneStrings.TechDetails,
            Content = text,
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = false,
        });
    }
}
