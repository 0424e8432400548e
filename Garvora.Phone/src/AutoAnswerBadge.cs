using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Строка «Автоответ АКТИВЕН · изменить» — ведёт в настройки звука, где меняется
/// сам флаг автоответа.</summary>
public sealed class AutoAnswerBadge : ContentControl
{
    private readonly PhoneShell _shell;

    public AutoAnswerBadge(PhoneShell shell)
    {
        _shell = shell;
        Margin = new(0, 6, 0, 0);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // Handlers are attached only while loaded. Update runs on load to catch changes made while
        // unloaded.
        Loaded += (_, _) => { _shell.Host.Prefs.AutoAnswerChanged += OnChanged; _shell.Data.Changed += OnChanged; Update(); };
        Unloaded += (_, _) => { _shell.Host.Prefs.AutoAnswerChanged -= OnChanged; _shell.Data.Changed -= OnChanged; };
    }

    /// <summary>Флаг (Prefs) и статус (Presence) меняют бейдж независимо — по любому из двух
    /// событий бейдж перестраивается целиком.</summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Update);

    /// <summary>Бейдж не «включатель» — ссылка на то же состояние, что сам флаг автоответа:
    /// виден, только пока автоответ действует при текущем статусе.</summary>
    private void Update()
    {
        // Visibility depends on the flag and presence together, not on the flag alone.
        var p = Home.PresenceButtons.Effective(_shell.Host.Prefs.AutoAnswer, _shell.Data.Presence);
        // Hiding also drops the content, so no stale link stays behind.
        if (!p.Badge) { Content = null; this.Visibility = Visibility.Collapsed; return; }
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        var phone = new GarvoraIcon { Glyph = "\uE271", Margin = new(0, 0, 8, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        phone.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        row.Children.Add(phone);
        row.Children.Add(new TextBlock { Text = Garvora.Phone.Strings.PhoneStrings.AaOnBadge, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        // The label is replaced by the icon row below. The id lets UI tests find the badge.
        var link = Kit.TextButton(PhoneStrings.AaOnBadge, PhoneUiElements.Id(PhoneUiElement.CallAutoAnswerBadge), () => _shell.Pages.Push(new Settings.SoundPage(_shell)));
        link.Content = row;
        link.Margin = new(-14, 0, 0, 0);
        Content = link;
        this.Visibility = Visibility.Visible;
    }
}
