/*
 * Gathers one resource reading on Linux from /proc, /sys and the cgroup filesystem through the
 * injected source and turns it into a platform-neutral snapshot plus the Linux-specific facts
 * behind it. Sample reads memory, cgroup membership and mounts first, then picks cgroup v2 or v1
 * limits through Cgroup. It clamps memory and core counts to whichever limits are known, and
 * classifies the cache directory's disk through a cache shared under a lock. A null value
 * throughout means "unknown", and MinKnown combines values so unknowns never win over known ones.
 */
using System.IO;
using Garvora.Core.Resources;

namespace Garvora.Platform.Linux.Resources;

/// <summary>Stitches the raw reads and the pure parsers into one <see cref="DeviceResourceSnapshot"/>.</summary>
public sealed class LinuxResourceProbe
{
    private readonly ILinuxResourceSource _src;
    private readonly string _cacheDirectory;
    private readonly Func<int> _affinityCores;
    /// <summary>
    /// Disk classifications keyed by device number, filesystem type and source; guarded by _lock
    /// because samples and ForgetDiskKinds may run on different threads.
    /// </summary>
    private readonly Dictionary<string, (DiskKind Kind, string Device)> _diskKinds = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public LinuxResourceProbe(ILinuxResourceSource source, string cacheDirectory, Func<int>? affinityCores = null)
    {
        _src = source;
        _cacheDirectory = cacheDirectory;
        // Without a supplied counter, the runtime's processor count stands in for the affinity
        // mask size.
        _affinityCores = affinityCores ?? (() => Environment.ProcessorCount);
    }

    public LinuxResourceSample Sample(long elapsedMs, LinuxRenderFacts render, LinuxLifecycle lifecycle, DateTimeOffset? now = null)
    {
        var (memTotal, memAvailable) = LinuxResourceParsers.ParseMeminfo(_src.ReadText("/proc/meminfo"));

        var membership = LinuxResourceParsers.ParseCgroupMembership(_src.ReadText("/proc/self/cgroup"));
        var mounts = LinuxResourceParsers.ParseMountInfo(_src.ReadText("/proc/self/mountinfo"));
        // Mounts are parsed once and shared by the cgroup lookup and the cache-directory mount
        // lookup below.
        var cg = Cgroup(membership, mounts);

        // The cgroup's own pressure file wins; if it has no path or does not parse, the
        // system-wide file is tried and psiSource records which one answered.
        var psi = cg.PsiPath is { } p ? LinuxResourceParsers.ParsePsi(_src.ReadText(p)) : null;
        string? psiSource = psi is not null ? "cgroup" : null;
        psi ??= LinuxResourceParsers.ParsePsi(_src.ReadText("/proc/pressure/memory"));
        if (psi is not null) psiSource ??= "system";

        // A cgroup limit is reported only when it is tighter than physical memory or physical
        // memory is unknown, so a limit of 16 GiB on an 8 GiB machine gives null.
        var limit = cg.MemoryLimit is { } l && (memTotal is null || l < memTotal.Value) ? (long?)l : null;
        long? available = memAvailable;
        // Headroom under the cgroup limit caps the kernel's available figure: limit 4 GiB, usage 3
        // GiB and MemAvailable 5 GiB give 1 GiB; usage above the limit gives 0, not a negative.
        if (cg.MemoryLimit is { } lim && cg.MemoryCurrent is { } cur)
        {
            var room = Math.Max(0, lim - cur);
            available = available is { } a ? Math.Min(a, room) : room;
        }

        var logical = LinuxResourceParsers.ParseCpuList(_src.ReadText("/sys/devices/system/cpu/online"));
        var affinity = SafeAffinity();
        // The smallest known of online CPUs, affinity and cgroup quota: 8 online, affinity 4,
        // quota 2 gives 2; all three unknown gives null.
        var effectiveCores = MinKnown(MinKnown(logical, affinity), cg.CpuCores);

        var space = _src.Space(_cacheDirectory);
        // The full path is needed so the mount lookup matches mount points, which are absolute.
        var cacheMount = LinuxResourceParsers.MountOf(mounts, Path.GetFullPath(_cacheDirectory));
        var (diskKind, cacheDevice) = cacheMount is not null ? DiskKindOf(cacheMount) : (DiskKind.Unknown, null);

        var snapshot = new DeviceResourceSnapshot
        {
            Platform = "ubuntu",
            ElapsedMs = elapsedMs,
            SampledAtUtc = now ?? DateTimeOffset.UtcNow,
            PhysicalBytes = memTotal,
            EffectiveLimitBytes = limit,
            AvailableBytes = available,
            Pressure = LinuxResourceParsers.PressureOf(psi),
            LogicalCores = logical ?? affinity,
            EffectiveCores = effectiveCores,
            DiskCapacityBytes = space?.Capacity,
            DiskFreeBytes = space?.Free,
            DiskKind = diskKind,
            Render = render.Acceleration,
            OnBattery = OnBattery(),
            Foreground = lifecycle.Foreground,
            Suspended = lifecycle.Suspended,
            ResumedAtElapsedMs = lifecycle.ResumedAtElapsedMs,
        };
        var facts = new LinuxResourceFacts
        {
            CgroupVersion = cg.Version,
            CgroupMemoryLimitBytes = cg.MemoryLimit,
            CgroupMemoryCurrentBytes = cg.MemoryCurrent,
            CgroupCpuCores = cg.CpuCores,
            Psi = psi,
            PsiSource = psiSource,
            CacheMountPoint = cacheMount?.MountPoint,
            CacheFsType = cacheMount?.FsType,
            CacheBlockDevice = cacheDevice,
            Render = render,
        };
        return new LinuxResourceSample(snapshot, facts);
    }

    /// <summary>Drops the cached disk classifications so a device swap is noticed on the next sample.</summary>
    public void ForgetDiskKinds()
    {
        lock (_lock) _diskKinds.Clear();
    }

    /// <summary>A zero or negative affinity count is "unknown", never "zero"; a failing count source
    /// is unknown too.</summary>
    private int? SafeAffinity()
    {
        try
        {
            var n = _affinityCores();
            return n > 0 ? n : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// Minimum that ignores unknowns: (8, 4) gives 4, (null, 4) gives 4, (null, null) gives null.
    /// </summary>
    private static int? MinKnown(int? a, int? b)
        => a is { } x ? (b is { } y ? Math.Min(x, y) : a) : b;

    private static long? MinKnown(long? a, long? b)
        => a is { } x ? (b is { } y ? Math.Min(x, y) : a) : b;

    /// <summary>
    /// Version is 1 or 2 for a found hierarchy and 0 for the default value returned when neither is
    /// usable.
    /// </summary>
    private readonly record struct CgroupFacts(
        int Version,
        long? MemoryLimit,
        long? MemoryCurrent,
        int? CpuCores,
        string? PsiPath);

    /// <summary>Prefer cgroup v2 when it reports memory or there is no v1 memory controller to ask;
    /// otherwise fall back to v1.</summary>
    private CgroupFacts Cgroup(LinuxCgroupMembership membership, IReadOnlyList<LinuxMount> mounts)
    {
        // v2 is taken when it yields memory data, or when v1 cannot be asked about memory anyway;
        // a hybrid host with an empty v2 and a v1 memory controller falls through to v1.
        var v2 = CgroupV2(membership, mounts);
        if (v2 is { } second && (second.MemoryCurrent is not null || second.MemoryLimit is not null
                                 || !membership.V1Paths.ContainsKey("memory")))
        {
            return second;
        }
        if (CgroupV1(membership, mounts) is { } third)
        {
            // Keep v2's PSI path — v1 has no equivalent.
            return third with { PsiPath = v2?.PsiPath };
        }
        // Neither hierarchy usable leaves a v2 result without memory data, or the all-null
        // default.
        return v2 ?? default;
    }

    private CgroupFacts? CgroupV2(LinuxCgroupMembership membership, IReadOnlyList<LinuxMount> mounts)
    {
        if (membership.V2Path is not { } v2
            || mounts.FirstOrDefault(m => m.FsType == "cgroup2") is not { } mount)
        {
            return null;
        }
        // Chain lists the cgroup's own directory first and the mount root last, so the loop sees
        // every level that could impose a limit.
        var chain = Chain(mount, v2);
        long? limit = null;
        int? cores = null;
        string current;
        foreach (var dir in chain)
        {
            // The effective limit is the tightest across all levels and across memory.max and
            // memory.high, since any ancestor or the soft high mark can bind first.
            limit = MinKnown(limit, LinuxResourceParsers.ParseLimitBytes(_src.ReadText($"{dir}/memory.max")));
            limit = MinKnown(limit, LinuxResourceParsers.ParseLimitBytes(_src.ReadText($"{dir}/memory.high")));
            cores = MinKnown(cores, LinuxResourceParsers.ParseCpuMax(_src.ReadText($"{dir}/cpu.max"))?.Cores);
        }
        // Chain always returns at least the mount directory, so chain[0] is the cgroup's own
        // directory, where current usage and pressure are read.
        current = chain.Count > 0 ? chain[0] : mount.MountPoint;
        var psiPath = $"{current}/memory.pressure";
        var usage = LinuxResourceParsers.ParseBytes(_src.ReadText($"{current}/memory.current"));
        return new CgroupFacts(2, limit, usage, cores, psiPath);
    }

    private CgroupFacts? CgroupV1(LinuxCgroupMembership membership, IReadOnlyList<LinuxMount> mounts)
    {
        // A controller can be mounted alone or co-mounted with others; either mount holds the knobs.
        long? limit = null;
        long? current = null;
        int? cores = null;
        var found = false;

        // Both membership and a mount are required; a controller listed in /proc/self/cgroup but
        // not mounted is skipped.
        if (membership.V1Paths.TryGetValue("memory", out var memPath)
            && V1Mount(mounts, "memory") is { } memMount)
        {
            found = true;
            var chain = Chain(memMount, memPath);
            foreach (var dir in chain)
            {
                limit = MinKnown(limit, LinuxResourceParsers.ParseLimitBytes(_src.ReadText($"{dir}/memory.limit_in_bytes")));
            }
            if (chain.Count > 0)
            {
                current = LinuxResourceParsers.ParseBytes(_src.ReadText($"{chain[0]}/memory.usage_in_bytes"));
            }
        }
        // CPU quota comes from the cpu controller's own mount, which can differ from the memory
        // mount.
        if (membership.V1Paths.TryGetValue("cpu", out var cpuPath)
            && V1Mount(mounts, "cpu") is { } cpuMount)
        {
            found = true;
            foreach (var dir in Chain(cpuMount, cpuPath))
            {
                cores = MinKnown(cores, LinuxResourceParsers.ParseCfs(
                    _src.ReadText($"{dir}/cpu.cfs_quota_us"),
                    _src.ReadText($"{dir}/cpu.cfs_period_us"))?.Cores);
            }
        }
        // found is set when either controller resolves, so a v1 result may carry memory data only,
        // CPU data only, or both.
        return found ? new CgroupFacts(1, limit, current, cores, null) : null;
    }

    /// <summary>
    /// Matches a v1 cgroup mount whose super options list the controller exactly, so "cpu" matches
    /// "cpu,cpuacct" but not "cpuset".
    /// </summary>
    private static LinuxMount? V1Mount(IReadOnlyList<LinuxMount> mounts, string controller)
        => mounts.FirstOrDefault(m => m.FsType == "cgroup"
                                      && m.SuperOptions.Split(',').Contains(controller));

    /// <summary>The cgroup's own directory plus every ancestor up to the mount root, as host paths.</summary>
    public static IReadOnlyList<string> Chain(LinuxMount mount, string cgroupPath)
    {
        // Strip the mount root to get the tail relative to the mount, then walk it back up.
        var tail = cgroupPath;
        // For a mount whose root is a sub-cgroup, the mount root prefix is cut off: root "/a" and
        // path "/a/b/c" leave "/b/c"; a path outside the root maps to the mount point alone.
        if (mount.Root != "/")
        {
            tail = LinuxResourceParsers.UnderOrSame(cgroupPath, mount.Root)
                ? cgroupPath[mount.Root.Length..]
                : "/";
        }
        // Dot segments are dropped and depth capped at 64 so a crafted or odd path cannot climb
        // above the mount or grow the list without bound.
        var parts = tail.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Where(static p => p is not "." and not "..")
            .Take(64)
            .ToList();

        var list = new List<string>(parts.Count + 1);
        var @base = mount.MountPoint.TrimEnd('/');
        // Counts down so the deepest directory comes first: mount point "/sys/fs/cgroup" and tail
        // "/x/y" give ".../x/y", ".../x", "/sys/fs/cgroup".
        for (var i = parts.Count; i >= 0; i--)
        {
            // A mount point of "/" trims to an empty base, so the root entry is written as "/" and
            // deeper entries as "/x".
            list.Add(i == 0 ? (@base.Length == 0 ? "/" : @base) : $"{@base}/{string.Join('/', parts.Take(i))}");
        }
        return list;
    }

    private (DiskKind Kind, string? Device) DiskKindOf(LinuxMount mount)
    {
        // major:minor lets two bind mounts of one disk share an entry.
        var key = $"{mount.MajorMinor}|{mount.FsType}|{mount.Source}";
        // The lock is held only for lookups and stores; resolution runs unlocked, so two callers
        // may resolve the same key and the later store replaces the earlier.
        lock (_lock)
        {
            if (_diskKinds.TryGetValue(key, out var hit)) return hit;
        }
        var resolved = ResolveDisk(mount);
        lock (_lock) _diskKinds[key] = resolved;
        return resolved;
    }

    private (DiskKind Kind, string? Device) ResolveDisk(LinuxMount mount)
    {
        // Network filesystems are classified by type alone, including every nfs variant, with no
        // block device reported.
        if (LinuxResourceParsers.NetworkFsTypes.Contains(mount.FsType) || mount.FsType.StartsWith("nfs", StringComparison.Ordinal))
        {
            return (DiskKind.Network, null);
        }
        // Virtual filesystems have no block device behind them to classify.
        if (LinuxResourceParsers.VirtualFsTypes.Contains(mount.FsType))
        {
            return (DiskKind.Unknown, null);
        }

        // The kernel's device-number link is tried first; a /dev source, possibly itself a symlink
        // such as a by-uuid name, is the fallback route to the block entry.
        var resolved = _src.ResolveLink($"/sys/dev/block/{mount.MajorMinor}");
        if (resolved is null && mount.Source.StartsWith("/dev/", StringComparison.Ordinal))
        {
            var node = _src.ResolveLink(mount.Source) ?? mount.Source;
            resolved = _src.ResolveLink($"/sys/class/block/{Path.GetFileName(node)}");
        }
        if (resolved is null)
        {
            return (DiskKind.Unknown, null);
        }

        // A partition's "rotational" is meaningless — walk up to the whole disk that owns it.
        var path = resolved.TrimEnd('/');
        // A partition directory sits inside its disk's directory, so its parent is the whole disk:
        // ".../sda/sda1" becomes ".../sda" and device "sda".
        if (_src.FileExists($"{path}/partition"))
        {
            path = Path.GetDirectoryName(path) ?? path;
        }
        var device = Path.GetFileName(path);
        return (LinuxResourceParsers.DiskKindOf(device, _src.ReadText($"{path}/queue/rotational")), device);
    }

    /// <summary>False when a mains supply is online or no supply is listed at all; true when a battery
    /// is discharging or mains supplies exist but none is online; null when batteries exist without
    /// any mains supply or discharging state, or when only offline mains supplies are listed.</summary>
    private bool? OnBattery()
    {
        var mains = 0;
        var acPresent = false;
        var batteries = 0;
        var batteryDischarging = false;

        foreach (var entry in _src.List("/sys/class/power_supply"))
        {
            var dir = $"/sys/class/power_supply/{entry}";
            // USB and USB-C supply types count as mains alongside Mains; an unreadable type
            // matches no case and the entry is ignored.
            switch (_src.ReadText($"{dir}/type")?.Trim())
            {
                case "Mains" or "USB_C" or "USB" or "USB_PD" or "USB_DCP" or "USB_CDP" or "USB_ACA":
                    mains++;
                    if (_src.ReadText($"{dir}/online")?.Trim() == "1")
                    {
                        acPresent = true;
                    }
                    break;
                // Batteries scoped to a device, such as a wireless mouse, are not the system
                // battery and are skipped.
                case "Battery" when _src.ReadText($"{dir}/scope")?.Trim() != "Device":
                    batteries++;
                    if (_src.ReadText($"{dir}/status")?.Trim() == "Discharging") batteryDischarging = true;
                    break;
            }
        }

        // Any online mains supply settles the answer regardless of batteries.
        if (acPresent) return false;
        if (batteries == 0)
        {
            return mains == 0 ? false : null;
        }
        // Batteries present but none discharging: with listed mains (all offline) the result is
        // true, with no mains at all it is null; a discharging battery is always true.
        if (!batteryDischarging) return mains > 0 ? true : null;
        return true;
    }
}
