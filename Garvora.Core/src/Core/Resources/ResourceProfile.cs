namespace Garvora.Core.Resources;

/// <summary>
/// Бюджет ресурсов по снимку: облегчённый режим (давление на память, батарея, программная отрисовка) и
/// предел дискового кэша — десятая часть свободного места, не больше <see cref="MaxCacheBytes"/>.
/// </summary>
public sealed record ResourceBudget(DeviceResourceSnapshot Snapshot, bool Lite, long CacheBytes)
{
    public const long MaxCacheBytes = 512L * 1024 * 1024;

    public static ResourceBudget Of(DeviceResourceSnapshot s) => new(
        s,
        s.Pressure is MemoryPressure.Moderate or MemoryPressure.Critical || s.OnBattery == true
            || s.Render == RenderAcceleration.Software,
        Math.Min(MaxCacheBytes, s.DiskFreeBytes / 10 ?? MaxCacheBytes));
}

/// <summary>Текущий бюджет ресурсов только для чтения.</summary>
public interface IResourceProfile
{
    ResourceBudget Current { get; }

    /// <summary>Опубликован новый бюджет.</summary>
    event Action<ResourceBudget>? Published;
}

/// <summary>Держатель бюджета: владелец снимков публикует, остальные читают через <see cref="IResourceProfile"/>.</summary>
public sealed class ResourceProfile : IResourceProfile, IDisposable
{
    private readonly object _lock = new();
    private ResourceBudget _current;
    private bool _disposed;

    public ResourceProfile(DeviceResourceSnapshot initial) => _current = ResourceBudget.Of(initial);

    public ResourceBudget Current { get { lock (_lock) return _current; } }

    public event Action<ResourceBudget>? Published;

    /// <summary>Новый бюджет из снимка; после <see cref="Dispose"/> остаётся последний, событий нет.</summary>
    public ResourceBudget Publish(DeviceResourceSnapshot snapshot)
    {
        ResourceBudget next;
        lock (_lock)
        {
            if (_disposed) return _current;
            next = _current = ResourceBudget.Of(snapshot);
        }
        Published?.Invoke(next);
        return next;
    }

    public void Dispose()
    {
        lock (_lock) _disposed = true;
        Published = null;
    }
}
