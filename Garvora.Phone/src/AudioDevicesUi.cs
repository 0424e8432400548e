/*
 * Builds microphone and speaker pickers from one device list, either into a given panel or wrapped
 * in a dialog. Each pick is stored in host preferences and passed at once to the media layer
 * together with the other stored choice, so both devices are reselected as a pair.
 */
using Avalonia.Controls;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Ui;

/// <summary>Выбор ввода/вывода звонка — общий и для настроек («Звук»), и для входящего/звонка:
/// сменить микрофон на Bluetooth-наушниках можно до ответа, по ходу связи, не уходя в настройки телефона.</summary>
internal static class AudioDevicesUi
{
    public static void AddPickers(Panel to, PhoneHost host, IReadOnlyList<AudioDevice> devices)
    {
        to.Children.Add(Kit.Caption(PhoneStrings.Mic));
        to.Children.Add(Picker("input", devices, host.Prefs.AudioInput, "settings-mic", id =>
        {
            host.Prefs.AudioInput = id;
            // The task is not awaited; with no media object only the preference changes.
            _ = host.Media?.SelectDevicesAsync(id, host.Prefs.AudioOutput);
        }));
        to.Children.Add(Kit.Caption(PhoneStrings.WinSpeaker));
        to.Children.Add(Picker("output", devices, host.Prefs.AudioOutput, "settings-speaker", id =>
        {
            host.Prefs.AudioOutput = id;
            _ = host.Media?.SelectDevicesAsync(host.Prefs.AudioInput, id);
        }));
        // With no input device in the list, an extra caption is shown below the pickers.
        if (!devices.Any(d => d.IsInput))
            to.Children.Add(Kit.Caption(PhoneStrings.WinMicPrivacy));
    }

    /// <summary>То же самое, оборачивающее в диалог — когда выбор нужен посреди входящего или
    /// звонка, без переключения экрана.</summary>
    public static GarvoraDialog Picker(PhoneHost host, IReadOnlyList<AudioDevice> devices)
    {
        var panel = new StackPanel();
        AddPickers(panel, host, devices);
        return new GarvoraDialog { Title = PhoneStrings.Audio, Content = panel, PrimaryText = PhoneStrings.Done, ShowSecondary = false };
    }

    private static ComboBox Picker(string kind, IReadOnlyList<AudioDevice> devices, string? selected, string testId, Action<string?> onPick)
    {
        var box = new ComboBox { MinWidth = 300, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch, Margin = new(0, 2, 0, 8) };
        box.TestId(testId);
        // The first item has a null tag, meaning no explicit device.
        box.Items.Add(new ComboBoxItem { Content = PhoneStrings.WinSystemDefault, Tag = null });
        foreach (var d in devices.Where(d => d.Kind == kind))
            box.Items.Add(new ComboBoxItem { Content = d.Label.Length > 0 ? d.Label : d.Id, Tag = d.Id });
        // A stored id no longer in the list gives FindIndex -1, clamped to 0, so the default item
        // is shown; a null preference matches the default item directly.
        box.SelectedIndex = Math.Max(0, box.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => (string?)i.Tag == selected));
        // Subscribed after the initial selection is set, so building the box does not call onPick.
        box.SelectionChanged += (_, _) => onPick(((box.SelectedItem as ComboBoxItem)?.Tag) as string);
        return box;
    }
}
