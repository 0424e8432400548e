/*
 * Builds the sound settings screen (ring volume, audio device pickers, headset and media-key
 * switches, auto-answer, PBX ring signals, the translation language block, system links and an
 * advanced media route section), plus a small page that hosts the transfer favorites editor.
 * Render rebuilds the whole body each time it runs. Device pickers and the autostart switch are
 * filled in later, into placeholders that Render creates. The translation block sits in a
 * ContentControl held in a field, so FillTranslateLang can swap its content whenever XferHub
 * raises Changed. Attach subscribes to that event and Detach unsubscribes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Core.Support;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Platform;
using Garvora.Phone.Platform.Headset;
using Garvora.Phone.Strings;
using Garvora.Phone.Transfer;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Ui.Settings;

/// <summary>Звук: громкость звонка, устройства, автоответ, язык перевода.</summary>
public sealed class SoundPage : PhonePage
{
    /// <summary>
    /// Held as a field so it survives Render calls and the Changed handler can replace its content;
    /// Render re-adds it to the cleared body every time.
    /// </summary>
    private readonly ContentControl _translateLang = Kit.Flush(new ContentControl());

    public SoundPage(PhoneShell shell)
        : base(shell, PhoneScreen.Sound, "settings_sound_screen")
    {
    }

    /// <summary>
    /// Resolved through XferHub.Of(Shell) on every access.
    /// </summary>
    private XferHub Xfer => XferHub.Of(Shell);

    protected override void Attach()
    {
        // Subscribing before the refresh lets a Changed raised by that refresh reach the handler.
        Xfer.Changed += FillTranslateLang;
        // Discarded task: Attach returns at once, and the block updates through Changed when the
        // language arrives.
        _ = Xfer.RefreshLangAsync();
    }

    protected override void Detach()
    {
        // Pairs with Attach; without it the hub would keep rebuilding the block of a page that is
        // no longer shown.
        Xfer.Changed -= FillTranslateLang;
        // Stops a ring preview started by a volume commit, so it does not keep sounding after the
        // page is left.
        RingPreview.Stop();
    }

    protected override void Render()
    {
        // Everything below is rebuilt from scratch, including re-adding the persistent translation
        // block.
        Body.Children.Clear();
        // Empty placeholder that LoadDevicesAsync fills once devices are known.
        var audio = new StackPanel();
        // Placeholder that LoadAutostartAsync fills with the autostart switch.
        var advanced = Kit.Flush(new ContentControl());
        Body.Children.Add(Kit.Section(PhoneStrings.IncomingSound,
            "settings_incoming_sound",
            [RingVolume()], 0));
        Body.Children.Add(Kit.Section(PhoneStrings.WinAudioDevices, "settings_audio_devices", [
            audio,
            Kit.SwitchRow(PhoneStrings.WinHeadsetButtons, PhoneStrings.WinHeadsetButtonsHint,
                Host.Prefs.HeadsetButtons,
                "settings-headset-buttons", on =>
                {
                    Host.Prefs.HeadsetButtons = on;
                    // The preference is saved even when no headset hub exists; a live hub is told
                    // to re-read it.
                    HeadsetHub.Current?.PrefsChanged();
                }),
            Kit.SwitchRow(PhoneStrings.WinMediaKeyAnswer, PhoneStrings.WinMediaKeyAnswerHint,
                Host.Prefs.MediaKeyAnswer,
                "settings-media-key-answer", on =>
                {
                    Host.Prefs.MediaKeyAnswer = on;
                    HeadsetHub.Current?.PrefsChanged();
                })]));
        Body.Children.Add(AutoAnswerCard("settings.autoAnswer"));
        Body.Children.Add(Kit.Group("settings_pbx_ring", [
            Kit.SwitchRow(PhoneStrings.RsPbxSignalsTitle,
                PhoneStrings.WinRsPbxSignalsHint,
                Host.Prefs.PbxRingSignals,
                "settings-pbx-ring-signals",
                on =>
                {
                    Host.Prefs.PbxRingSignals = on;
                    CoreLogExtensions.Info(Host.Log, "ring", "«Сигналы АТС» " + (on ? "включены" : "выключены"));
                }),
            // Пункт видит только залогиненный: сигналы на аккаунт.
            Host.Connector.Account != null
                ? Kit.NavRow(PhoneStrings.RsMySignalsTitle, null, "settings_my_ring_signals",
                    () => GarvoraDialogs.ShowAsync(Shell, new MyRingSignalsDialog(Host)))
                : null]));
        // Перевод — в звуке: он про то, КАК ты говоришь.
        Body.Children.Add(_translateLang);
        // Called directly so the block shows the current Xfer.Lang now, not only after the next
        // Changed.
        FillTranslateLang();
        Body.Children.Add(Kit.Section(PhoneStrings.SettingsSystemTitle,
            "settings_system",
            [Kit.NavRow(PhoneStrings.NotificationSettings, null,
                    "open_notification_settings",
                    () => OpenUri("ms-settings:notifications")),
                advanced]));
        // Чего большинству не нужно: маршрут медиа.
        Body.Children.Add(Kit.Group(null, [Kit.Disclosure(
            PhoneStrings.AdvancedSettings, "settings_advanced", Advanced)]));
        // Not awaited: Render finishes immediately and the pickers appear when the task completes.
        _ = LoadDevicesAsync(audio);
        _ = LoadAutostartAsync(advanced);
    }

    /// <summary>Блок перевода: язык, на котором ты говоришь. Показывает Xfer.Lang.</summary>
    private void FillTranslateLang()
    {
        // A null Lang means there is nothing to show, so the block is emptied rather than left
        // with stale content.
        var mine = Xfer.Lang;
        if (mine == null)
        {
            // Языка нет — блок пуст.
            _translateLang.Content = null;
            return;
        }
        var hub = CallTranslateHub.Of(Shell);
        // With no explicit Lang, the text says the language follows location and names
        // mine.Default; otherwise it names mine.Effective.
        string lang = mine.Lang == null
            ? PhoneStrings.CtrSetLangAsLocation(hub.LangName(mine.Default))
            : hub.LangName(mine.Effective);
        // The admin suffix is added only for an explicitly set language whose By equals "admin".
        if (mine.Lang != null && mine.By == "admin") lang += " · " + PhoneStrings.CtrSetLangByAdmin;
        // Язык здесь не меняется — показать это, не молчать.
        Control lang_ctl = mine.Editable
            ? Kit.NavRow(PhoneStrings.CtrSetLangTitle, lang, PhoneUiElements.Id(PhoneUiElement.TranslateLangRow),
                () => Open(new TranslateLangPage(Shell)),
                t => LanguageFlag.WithText(mine.Effective, t))
            : Kit.InfoRow(PhoneStrings.CtrSetLangTitle, lang + " · "
                + PhoneStrings.CtrSetLangReadOnly).TestId("translate-lang-readonly");
        // The row and the sound hint caption are wrapped together, replacing whatever the block
        // held before.
        _translateLang.Content = Kit.Section(null, null, [
            lang_ctl,
            Kit.Caption(PhoneStrings.CtrSetLangSoundHint).TestId("translate-lang-sound-hint")]);
    }

    /// <summary>Блок автоответа: режим, задержка и интерком.</summary>
    private Control AutoAnswerCard(string testId)
    {
        // Snapshot used only for the initial control state; the handlers below re-read the live
        // preference.
        var set = Host.Prefs.AutoAnswer;
        var delay = Kit.Text(DelayText(set.DelaySec), "Garvora.Text.Body", 4);
        // A range of 0 to 10 with snapping at step 1 keeps the delay in whole seconds.
        var slider = new Slider
        {
            Minimum = 0, Maximum = 10, Value = set.DelaySec,
            SmallChange = 1, LargeChange = 1, TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Margin = new Thickness(0, 2, 8, 0),
        };
        slider.TestId("auto-answer-delay");
        // The accessible name uses the delay text for the maximum, 10.
        AutomationProperties.SetName(slider,
            PhoneStrings.AaDelay(10));
        void Commit()
        {
            // Re-reading Host.Prefs.AutoAnswer instead of set keeps Mode and Intercom changes made
            // since the card was built; the with-copy changes only DelaySec.
            Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer
                with { DelaySec = (int)Math.Round(slider.Value) };
        }
        // Only the label follows dragging; preferences are written by Commit.
        slider.ValueChanged += (_, e) => delay.Text = DelayText((int)Math.Round(e.NewValue));
        // Commit runs on release, key up and focus loss, and may write the same value more than
        // once.
        slider.PointerCaptureLost += (_, _) => Commit();
        slider.KeyUp += (_, _) => Commit();
        slider.LostFocus += (_, _) => Commit();
        var delayBox = new StackPanel();
        // The delay matters only when every call is auto-answered, so it is hidden otherwise.
        delayBox.Visibility = set.Mode == AutoAnswerMode.All ? Visibility.Visible : Visibility.Collapsed;
        delayBox.Children.Add(delay);
        delayBox.Children.Add(slider);
        // Состояние — словами: подпись под выключателем меняется вживую.
        bool on = set.Mode == AutoAnswerMode.All;
        // Declared before the switch because its callback captures it; it is assigned after the
        // row exists.
        TextBlock? modeState = null;
        var mode = Kit.SwitchRow(PhoneStrings.AaMode,
            on ? PhoneStrings.AaModeAll : PhoneStrings.AaModeOff,
            on, "auto-answer-mode",
            v =>
            {
                // Same live re-read as Commit, so a pending delay or intercom value is not
                // overwritten.
                Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer
                    with { Mode = v ? AutoAnswerMode.All : AutoAnswerMode.Off };
                CoreLogExtensions.Info(Host.Log, "call",
                    "автоответ " + (v ? "на все звонки" : "выключен"));
                delayBox.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
                // Null when the lookup below finds no caption; the preference still changes, only
                // the text stays.
                if (modeState != null)
                    modeState.Text = v ? PhoneStrings.AaModeAll : PhoneStrings.AaModeOff;
            });
        // Takes the second TextBlock in the row's first StackPanel as the state caption, which
        // depends on how Kit.SwitchRow lays out its children.
        modeState = mode.Children.OfType<StackPanel>().FirstOrDefault()
            ?.Children.OfType<TextBlock>().Skip(1).FirstOrDefault();
        // Интерком — отдельный выключатель.
        var intercom = Kit.SwitchRow(PhoneStrings.AaIntercom, PhoneStrings.AaIntercomHint,
            set.Intercom, "auto-answer-intercom",
            v => Host.Prefs.AutoAnswer = Host.Prefs.AutoAnswer with { Intercom = v });
        return Kit.Section(PhoneStrings.AaCardTitle, testId, [
            mode,
            Kit.Caption(PhoneStrings.AaModeHint),
            delayBox,
            intercom,
            Kit.Caption(PhoneStrings.AaAllPlaces)]);
    }

    /// <summary>
    /// Zero maps to AaDelayNow; for example 5 gives AaDelay(5).
    /// </summary>
    private static string DelayText(int sec)
        => sec > 0 ? PhoneStrings.AaDelay(sec) : PhoneStrings.AaDelayNow;

    private Control RingVolume()
    {
        var section = new StackPanel { Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        var value = Kit.Caption(Host.Prefs.RingVolume + " %");
        section.Children.Add(Kit.Text(PhoneStrings.WinRingVolume, "Garvora.Text.Body"));
        // No snapping, so values are rounded, for example 47.6 shows and saves as 48 %.
        var slider = new Slider
        {
            Minimum = 0, Maximum = 100, Value = Host.Prefs.RingVolume,
            SmallChange = 5, LargeChange = 10, TickFrequency = 10,
            Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        slider.TestId("settings-ring-volume");
        AutomationProperties.SetName(slider, PhoneStrings.WinRingVolume);
        // Бегунок не пишет в prefs на каждый шаг: пишем на отпускание мыши,
        // клавишу и потерю фокуса — и превью: подвигал и послушал звук.
        slider.ValueChanged += (_, e) => value.Text = (int)Math.Round(e.NewValue) + " %";
        // Last value written; it lets Commit skip repeats.
        int committed = Host.Prefs.RingVolume;
        void Commit()
        {
            var v = (int)Math.Round(slider.Value);
            // Prevents a second write and preview when, for example, a drag to 70 ends and focus
            // loss fires Commit again with 70.
            if (v == committed) return;
            committed = v;
            Host.Prefs.RingVolume = v;
            // Plays the new volume right away so the change can be heard.
            RingPreview.Play(Host, v);
        }
        slider.PointerCaptureLost += (_, _) => Commit();
        slider.KeyUp += (_, _) => Commit();
        slider.LostFocus += (_, _) => Commit();
        var line = new DockPanel();
        // The value is docked right and added before the slider, so the slider, as last child,
        // fills the remaining width.
        DockPanel.SetDock(value, Dock.Right);
        value.VerticalAlignment = VerticalAlignment.Center;
        line.Children.Add(value);
        line.Children.Add(slider);
        section.Children.Add(line);
        section.Children.Add(Kit.Caption(PhoneStrings.WinRingVolumeHint));
        return section;
    }

    /// <summary>
    /// Passed to Kit.Disclosure as the builder for the advanced content.
    /// </summary>
    private Control Advanced()
    {
        var section = new StackPanel();
        section.Children.Add(Kit.SwitchRow(
            PhoneStrings.MediaTurnsOnly,
            PhoneStrings.MediaTurnsOnlyHint,
            Host.Prefs.ForceTurnsOnly,
            "settings-media-turns-only",
            on =>
            {
                Host.Prefs.ForceTurnsOnly = on;
                // The preference is always saved; a running engine, if present, also gets the
                // value at once.
                PhoneEngine? e = Host.Engine;
                if (e != null) e.ForceTurnsOnly = on;
            }));
        // Куда идёт медиа: по последней дорожке движка.
        var tech = Kit.Caption(TransportFallbackLine.MediaTechLine(Host.Engine?.LastMediaPath))
            .TestId("transport-media");
        tech.Margin = new Thickness(16, 0, 16, 8);
        section.Children.Add(tech);
        return section;
    }

    private async Task LoadDevicesAsync(StackPanel into)
    {
        RtcMediaFactory? media = Host.Media;
        // Without a media factory the device area stays empty.
        if (media == null) return;
        try
        {
            AudioDevicesUi.AddPickers(into, Host, await media.DevicesAsync());
        }
        catch (Exception error)
        {
            // On failure the error is logged and a privacy caption is shown in place of the
            // pickers.
            CoreLogExtensions.Warn(Host.Log, "media", "устройства: " + error.Message, null);
            into.Children.Add(Kit.Caption(PhoneStrings.WinMicPrivacy));
        }
    }

    private async Task LoadAutostartAsync(ContentControl into)
    {
        // Awaited first because both the switch value and whether it can change come from this
        // state.
        var state = await PhoneAutostart.GetAsync();
        var toggle = Kit.SwitchRow(PhoneStrings.WinAutostart,
            state.CanChange ? PhoneStrings.WinAutostartHint : PhoneStrings.WinAutostartLocked,
            state.Enabled,
            "settings-autostart",
            on => _ = PhoneAutostart.SetAsync(on));
        // When the setting can't be changed, the switch is disabled and the hint explains the
        // lock.
        Kit.SwitchOf(toggle).IsEnabled = state.CanChange;
        into.Content = toggle;
    }

    private void OpenUri(string uri)
    {
        // Opening is delegated together with the log, so errors can be recorded there.
        SystemSettings.Open(uri, Host.Log);
    }

}

/// <summary>Страница избранных для перевода звонка.</summary>
public sealed class TransferFavoritesPage : PhonePage
{
    public TransferFavoritesPage(PhoneShell shell)
        : base(shell, PhoneScreen.TransferFavorites, "transfer_favorites_screen")
    {
    }

    /// <summary>
    /// Only the "refresh" header action is handled; every other action returns null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) => a.Action switch
    {
        "refresh" => () => XferHub.Of(Shell).RefreshFavoritesAsync(),
        _ => null,
    };

    protected override void Render()
    {
        Body.Children.Clear();
        // All editing lives in TransferFavoritesEditor; the page just rebuilds it on each Render.
        Body.Children.Add(new TransferFavoritesEditor(Shell));
    }
}
