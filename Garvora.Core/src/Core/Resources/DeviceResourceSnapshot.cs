namespace Garvora.Core.Resources;

/// <summary>Ускорение отрисовки окна.</summary>
public enum RenderAcceleration
{
    Unknown,
    Software,
    Hardware,
}

/// <summary>Давление на память.</summary>
public enum MemoryPressure
{
    Unknown,
    Normal,
    Moderate,
    Critical,
}

/// <summary>Носитель, на котором лежит кэш.</summary>
public enum DiskKind
{
    Unknown,
    Network,
    Removable,
    Hdd,
    Ssd,
}

/// <summary>Снимок ресурсов устройства, одинаковый для всех платформ; null — величина не известна.</summary>
public sealed record DeviceResourceSnapshot
{
    public string Platform { get; init; } = "";
    /// <summary>Монотонное время снятия, мс от старта процесса.</summary>
    public long ElapsedMs { get; init; }
    public DateTimeOffset SampledAtUtc { get; init; }
    public long? PhysicalBytes { get; init; }
    /// <summary>Предел памяти ниже физической (cgroup, job object).</summary>
    public long? EffectiveLimitBytes { get; init; }
    public long? AvailableBytes { get; init; }
    public MemoryPressure Pressure { get; init; }
    public int? LogicalCores { get; init; }
    public int? EffectiveCores { get; init; }
    public long? DiskCapacityBytes { get; init; }
    public long? DiskFreeBytes { get; init; }
    public DiskKind DiskKind { get; init; }
    public RenderAcceleration Render { get; init; }
    public bool? OnBattery { get; init; }
    public bool Foreground { get; init; }
    public bool Suspended { get; init; }
    /// <summary>Когда было последнее пробуждение, в шкале <see cref="ElapsedMs"/>.</summary>
    public long? ResumedAtElapsedMs { get; init; }
}
