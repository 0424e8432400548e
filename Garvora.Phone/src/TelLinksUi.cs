using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Garvora.Phone.Handoff;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Platform;
using Garvora.Phone.Settings;
using Garvora.Phone.UiModel;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Ссылки tel: — статус ассоциации, карта в «Настройках» и подсказка на экране звонков
/// (пороги — в доменной TelLinks).</summary>
public static class TelLinksUi
{
    public const string SettingsId = "settings.telLinks";
    public const string HintId = "home.telLinksHint";

    // Куда в «Настройках» встаёт карта: раздел и строка, после которой.
    public const string SettingsSection = "settings_main";
    public const string SettingsAfter = "settings_call_help";

    /// <summary>Подсказка встаёт после блока home.away или home.dnd.</summary>
    public static bool HintAfter(string blockId) => blockId == "home.away" || blockId == "home.dnd";

    /// <summary>«Уже связано» / «Спрашивать» / «Другое приложение…».</summary>
    public static string StateText(TelLinkStatus s) =>
        s.State == TelLinkState.Ready ? PhoneStrings.TelLinksHandled
        : s.State == TelLinkState.Ask ? PhoneStrings.TelLinksAsk
        : s.App is { } app ? PhoneStrings.TelLinksOther(app) : PhoneStrings.TelLinksOtherApp;

    /// <summary>Карта состояния ассоциации: заголовок, строка состояния, «Открыть настройки» и инструкция.</summary>
    public static Control SettingsRow(PhoneShell shell)
    {
        var log = shell.Host.Log;
        var state = Kit.Caption(StateText(TelLinkAssociation.Query())).TestId("tel-links-state");
        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(PhoneStrings.TelLinksTitle, "Garvora.Text.Body", 0).TestId(SettingsId));
        stack.Children.Add(state);
        var buttons = new WrapPanel { Margin = new(-14, 4, 0, 0) };
        buttons.Children.Add(Kit.TextButton(PhoneStrings.TelLinksOpenSystem, "tel-links-open", () => TelLinkAssociation.OpenSettings(log)));
        buttons.Children.Add(Kit.TextButton(PhoneStrings.TelLinksHowTo, "tel-links-how", () => _ = HowToAsync(shell)));
        stack.Children.Add(buttons);
        // карта — чтобы обновить строку состояния, когда пользователь вернулся из Параметров в окно
        Window? window = null;
        var box = new Border { Padding = new(16, 10, 16, 6), Child = stack };
        // This re-queries the association whenever the window is activated, so the state line
        // updates after the user returns from system settings.
        void refresh(object? sender, EventArgs e) => state.Text = StateText(TelLinkAssociation.Query());
        box.Loaded += (_, _) =>
        {
            // The window is kept so that Unloaded unsubscribes from the same window it subscribed
            // to. Without that, a removed card would keep refreshing on every activation.
            window = box.GetWindow();
            if (window is not null) window.Activated += refresh;
        };
        box.Unloaded += (_, _) => { if (window is not null) window.Activated -= refresh; };
        return box.TestId("settings-tel-links");
    }

    /// <summary>«Как настроить»: инструкция, что это даёт, и замечание об экстренных номерах.</summary>
    public static Task HowToAsync(Control anchor) =>
        GarvoraDialogs.AlertAsync(anchor, PhoneStrings.TelLinksTitle, string.Join("\n\n", PhoneStrings.TelLinksHowWindows, PhoneStrings.TelLinksWhat, PhoneStrings.TelLinksEmergencyNote));

    /// <summary>Подсказка про ссылки tel: на экране звонков: карта с «Открыть настройки» и «Закрыть».
    /// Показывается только когда есть смысл (TelLinks.ShowHint).</summary>
    public static Control? HintCard(PhoneShell shell, Action rerender)
    {
        var prefs = shell.Host.Prefs;
        var engine = shell.Host.Engine;
        var callLive = engine?.Calls.Any(c => c.IsActive) ?? false;
        // This returns before Query, so the association is not looked up when the hint was
        // dismissed or a call is active.
        if (prefs.TelHintDismissed || callLive)
            return null;
        var link = TelLinkAssociation.Query();
        if (!TelLinks.ShowHint(prefs.TelHintDismissed, link.State, callLive))
            return null;

        var stack = new StackPanel();
        stack.Children.Add(Kit.Text(PhoneStrings.TelHintTitle, "Garvora.Text.Section").TestId(HintId));
        stack.Children.Add(Kit.Caption(PhoneStrings.TelHintText, 4));
        var buttons = new WrapPanel { Margin = new(0, 8, 0, 0) };
        buttons.Children.Add(Kit.Button(PhoneStrings.TelLinksOpenSystem, primary: true, testId: "tel-links-hint-open", () =>
        {
            TelLinkAssociation.OpenSettings(shell.Host.Log);
            // Opening system settings also dismisses the hint for good.
            dismiss();
        }));
        var dismissButton = Kit.TextButton(PhoneStrings.TelHintDismiss, "tel-links-hint-dismiss", dismiss);
        dismissButton.Margin = new(8, 0, 0, 0);
        buttons.Children.Add(dismissButton);
        stack.Children.Add(buttons);
        var card = Kit.Card(stack, 12);
        card.Padding = new(16, 12, 16, 12);
        return card.TestId("tel-links-hint");

        // The flag is saved in prefs before rerender, so the rebuilt screen gets null from
        // HintCard and the card disappears.
        void dismiss()
        {
            prefs.TelHintDismissed = true;
            rerender();
        }
    }

    /// <summary>Окно на экстренный номер: «с компьютера экстренные звонки недоступны». Если доступна связь с
    /// телефоном — кнопка «Набрать с телефона»; без неё — только сообщение.</summary>
    public static async Task ShowEmergencyAsync(Control anchor, string number, Garvora.Core.Support.ICoreLog log)
    {
        // The number is never dialled from here. It can only go out through the phone link, and
        // only after the user confirms.
        log.Info("tel", "экстренный номер — не набираем, окно «с компьютера невозможно»");
        var text = Kit.Text(PhoneStrings.TelEmergencyText + "\n\n" + number, "Garvora.Text.Body").TestId("tel-emergency");
        text.TextWrapping = TextWrapping.Wrap;
        // Without a phone link the dialog has only the message and no second button.
        if (!await TelLinkAssociation.PhoneLinkAvailableAsync())
        {
            await GarvoraDialogs.ShowAsync(anchor, new GarvoraDialog { Title = PhoneStrings.TelEmergencyTitle, Content = text, ShowSecondary = false });
            return;
        }
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.TelEmergencyTitle,
            Content = text,
            PrimaryText = PhoneStrings.TelEmergencyViaPhone,
            SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true,
            PrimaryTestId = "tel-emergency-via-phone",
        };
        // The phone call starts only when the primary button was chosen (ShowAsync returned true).
        if (await GarvoraDialogs.ShowAsync(anchor, dialog))
            await TelLinkAssociation.CallViaPhoneLinkAsync(number, log);
    }
}
