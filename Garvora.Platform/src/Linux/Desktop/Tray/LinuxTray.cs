using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Garvora.Platform.Linux.Desktop.Tray;

/// <summary>Состояние значка: как у StatusNotifierItem.</summary>
public enum TrayStatus
{
    /// <summary>Ничего не происходит: значок приглушён.</summary>
    Passive,
    /// <summary>Обычный значок.</summary>
    Active,
    /// <summary>Нужно внимание (идёт звонок): на значке точка.</summary>
    NeedsAttention,
}

/// <summary>Свой пункт меню значка; <see cref="Visible"/> — показан ли он сейчас.</summary>
public sealed record TrayItem(string Id, string Label, Action Run)
{
    public bool Visible { get; init; } = true;
}

/// <summary>Подписи меню значка и заметки «приложение свернулось в значок».</summary>
public sealed record TrayTexts
{
    public required string Open { get; init; }
    public required string Exit { get; init; }
    public required string Autostart { get; init; }
    /// <summary>Заголовок заметки, которая один раз за запуск говорит, что окно ушло в значок.</summary>
    public required string ConcealedTitle { get; init; }
    public required string ConcealedBody { get; init; }
}

/// <summary>Значок приложения в области уведомлений: подсказка, состояние и видимость своих пунктов меню.</summary>
public sealed class LinuxTray : IDisposable
{
    private readonly TrayIcon _icon;
    private readonly Bitmap _image;
    private readonly IReadOnlyDictionary<string, NativeMenuItem> _items;
    private TrayStatus _status = TrayStatus.Active;

    internal LinuxTray(TrayIcon icon, Bitmap image, IReadOnlyDictionary<string, NativeMenuItem> items)
    {
        _icon = icon;
        _image = image;
        _items = items;
    }

    /// <summary>Показать или скрыть свой пункт меню по его id; незнакомый id ничего не меняет.</summary>
    public void SetItem(string id, bool visible)
    {
        if (_items.TryGetValue(id, out var item)) item.IsVisible = visible;
    }

    public void SetToolTip(string text) => _icon.ToolTipText = text;

    public void SetStatus(TrayStatus status)
    {
        if (status == _status) return;
        _status = status;
        _icon.Icon = Render(_image, status);
    }

    public void Dispose() => _icon.Dispose();

    /// <summary>Значок для состояния: обычный, приглушённый или с красной точкой в углу.</summary>
    internal static WindowIcon Render(Bitmap image, TrayStatus status)
    {
        if (status == TrayStatus.Active) return new WindowIcon(image);
        var bitmap = new RenderTargetBitmap(image.PixelSize, new Vector(96, 96));
        var size = bitmap.Size;
        using (var dc = bitmap.CreateDrawingContext())
        {
            using (dc.PushOpacity(status == TrayStatus.Passive ? 0.45 : 1))
                dc.DrawImage(image, new Rect(size));
            if (status == TrayStatus.NeedsAttention)
            {
                var r = size.Width / 5;
                dc.DrawEllipse(Brushes.Red, null, new Point(size.Width - r, r), r, r);
            }
        }
        return new WindowIcon(bitmap);
    }
}
