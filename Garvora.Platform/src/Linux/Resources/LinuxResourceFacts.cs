using Garvora.Core.Resources;

namespace Garvora.Platform.Linux.Resources;

/// <summary>
/// Linux-specific evidence recorded beside a normalized <see cref="DeviceResourceSample"/>.
/// <para>
/// The normalized sample stays portable; everything that only Linux can explain — whether the
/// GPU actually renders hardware-backed, which <c>/proc</c> route fed the card, whether a cgroup
/// quota overrides the host hardware total, the pressure route used — lives here so it travels
/// with the sample for diagnostics and replay without widening the shared contract.
/// </para>
/// </summary>
public sealed record LinuxResourceFacts
{
    /// <summary>Which cgroup surface supplied the cap (<c>1</c>, <c>2</c>, or <c>0</c> for none).</summary>
    public int CgroupVersion { get; init; }
    /// <summary>Raw cgroup v2 <c>memory.max</c> (or v1 <c>memory.limit_in_bytes</c>), when capped.</summary>
    public long? CgroupMemoryLimitBytes { get; init; }
    /// <summary>Raw cgroup current usage (<c>memory.current</c> / <c>memory.usage_in_bytes</c>).</summary>
    public long? CgroupMemoryCurrentBytes { get; init; }
    /// <summary>Cgroup CPU cores granted, when <c>cpu.max</c>/<c>cpu.cfs_quota_us</c> names a quota.</summary>
    public int? CgroupCpuCores { get; init; }

    /// <summary>Decoded <c>/proc/pressure</c> state, or <see langword="null"/> when the surface is absent/unreadable.</summary>
    public LinuxPsi? Psi { get; init; }
    /// <summary>The kernel pressure file that fed <see cref="Psi"/>, for traceability.</summary>
    public string? PsiSource { get; init; }

    /// <summary>The device whose media the cache budget guards — the mount point (e.g. <c>/home</c>).</summary>
    public string? CacheMountPoint { get; init; }
    /// <summary>Filesystem type behind the cache mount (<c>ext4</c>, <c>btrfs</c>, <c>xfs</c>, ...).</summary>
    public string? CacheFsType { get; init; }
    /// <summary>Backing block device, when resolvable from <c>/proc/self/mountinfo</c>.</summary>
    public string? CacheBlockDevice { get; init; }

    /// <summary>The renderer's honest capability evidence; <see cref="LinuxRenderFacts.Unknown"/> when unprobed.</summary>
    public LinuxRenderFacts Render { get; init; } = LinuxRenderFacts.Unknown;
}

/// <summary>Composition-time Linux render capability, whether an RDP/headless/forced-soft path, and monitor count.</summary>
public sealed record LinuxRenderFacts(
    RenderAcceleration Acceleration,
    string Backend,
    double? Scale = null,
    int? MonitorCount = null,
    long? ViewportPixels = null)
{
    /// <summary>No render evidence — the honest default when the renderer was not composed.</summary>
    public static readonly LinuxRenderFacts Unknown =
        new(RenderAcceleration.Unknown, "unknown");
}

/// <summary>The portable lifecycle truth, already known on Linux (window foreground / suspended).</summary>
public readonly record struct LinuxLifecycle(
    bool Foreground,
    bool Suspended,
    long? ResumedAtElapsedMs)
{
    /// <summary>Foreground and not suspended — the steady running state.</summary>
    public static readonly LinuxLifecycle Active = new(true, false, null);
}

/// <summary>
/// A normalized resource sample paired with its Linux-specific evidence.
/// <para>
/// This is what the Linux reader hands the policy consumer; the base-contract-only consumers
/// (<see cref="IDeviceResourceSource"/>, <see cref="IDeviceResourceMonitor"/>) project
/// just <see cref="Snapshot"/>, so software that asks only for the shared contract keeps
/// compiling untouched.
/// </para>
/// </summary>
public sealed record LinuxResourceSample(DeviceResourceSnapshot Snapshot, LinuxResourceFacts Facts);
