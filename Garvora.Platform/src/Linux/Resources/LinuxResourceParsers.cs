/*
 * Parses Linux /proc and cgroup text (meminfo, the process's cgroup file, mountinfo, memory and
 * CPU limits, CPU lists, PSI, uptime) into nullable typed values, and classifies block devices by
 * name. Malformed lines are skipped and unusable values come back as null, an empty list or
 * LinuxCgroupMembership.None, so no exception is raised for bad input. ParseMountInfo's records
 * feed MountOf, which uses UnderOrSame to find the longest mount point containing a path.
 * ParseCpuMax and ParseCfs both produce LinuxCpuQuota, whose Cores rounds up. ParsePsi's readings
 * feed PressureOf.
 */
using System.Globalization;
using System.Text;
using Garvora.Core.Resources;

namespace Garvora.Platform.Linux.Resources;

/// <summary> /proc/self/mountinfo 中一行挂载记录。 </summary>
public sealed record LinuxMount(int Id, int ParentId, string MajorMinor, string Root,
    string MountPoint, string FsType, string Source, string SuperOptions);

/// <summary> 本进程的 cgroup 成员关系：统一 v2（无控制器）路径 + v1 各控制器路径。 </summary>
public sealed record LinuxCgroupMembership(string? V2Path,
    IReadOnlyDictionary<string, string> V1Paths)
{
    /// <summary>
    /// Shared result for blank input: no v2 path and an empty v1 map.
    /// </summary>
    public static readonly LinuxCgroupMembership None = new(null, new Dictionary<string, string>());
}

/// <summary> cgroup CPU 配额，Quota/Period 单位即内核接口报告的微秒。 </summary>
public readonly record struct LinuxCpuQuota(long? Quota, long Period)
{
    /// <summary> 容器 CPU 限额折算的整点上限，有限配额向上取整（429% => 5）；无限配额 => null。 </summary>
    public int? Cores => Quota is > 0 and var quota && Period > 0
        ? (int)Math.Max(1, (quota + Period - 1) / Period) : null;
}

/// <summary> PSI 压力读数。 </summary>
public readonly record struct LinuxPsi(double SomeAvg10, double? FullAvg10);

/// <summary>
/// Every member is static and works only on the strings passed in; nothing here reads files or
/// keeps state between calls.
/// </summary>
public static class LinuxResourceParsers
{
    /// <summary> cgroup v1 不设限时内核报告的近 Int64.Max 值且该值跨架构变化，达到此阈值即视为不设限。 </summary>
    public const long UnlimitedThreshold = 1L << 60;

    // PSI avg10 压力分级阈值。
    public const double PsiSomeWarning = 10.0;
    public const double PsiSomeCritical = 40.0;
    /// <summary>
    /// Full uses the same value as the some warning level, but PressureOf maps it straight to
    /// Critical because a full stall means every non-idle task was waiting.
    /// </summary>
    public const double PsiFullCritical = 10.0;

    /// <summary> 解析 /proc/meminfo 文本，MemTotal 与 MemAvailable 以字节返回（null=找不到）。 </summary>
    public static (long? MemTotal, long? MemAvailable) ParseMeminfo(string? text)
    {
        long? total = null, available = null;
        if (text is null)
        {
            return (null, null);
        }
        foreach (var raw in text.Split('\n'))
        {
            // Trimming strips a trailing '\r' and leading blanks so the prefix tests still match.
            var line = raw.AsSpan().Trim();
            // A repeated key overwrites the earlier value, so the last occurrence wins.
            if (line.StartsWith("MemTotal:"))
            {
                // "MemTotal:       16384 kB" passes "       16384 kB" to KiB, giving 16384 * 1024
                // = 16777216 bytes.
                total = KiB(line["MemTotal:".Length..]);
            }
            else if (line.StartsWith("MemAvailable:"))
            {
                available = KiB(line["MemAvailable:".Length..]);
            }
        }
        return (total, available);
    }

    /// <summary>
    /// Reads the digits before the first space and ignores the unit text, assuming the value is in
    /// KiB.
    /// </summary>
    private static long? KiB(ReadOnlySpan<char> rest)
    {
        rest = rest.Trim();
        var space = rest.IndexOf(' ');
        // NumberStyles.None accepts digits only, with no sign. The bound keeps kib below 2^53, so
        // kib * 1024 stays below 2^63 and the multiply cannot overflow.
        if (!long.TryParse(space < 0 ? rest : rest[..space],
                NumberStyles.None, CultureInfo.InvariantCulture, out var kib)
            || kib < 0 || kib >= (1L << 53) - 1)
        {
            return null; // 畸形值丢弃，不让溢出异常拖垮观测小节点
        }
        return kib * 1024;
    }

    /// <summary> 解析本进程 /proc/self/cgroup，返回 v2 单路径与 v1 的 控制器 => 路径 映射。 </summary>
    public static LinuxCgroupMembership ParseCgroupMembership(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return LinuxCgroupMembership.None;
        }
        string? v2 = null;
        var v1 = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }
            // Each line has the form id:controllers:path. Only the first two colons split it, so a
            // path that contains colons stays whole.
            var first = line.IndexOf(':');
            var second = first < 0 ? -1 : line.IndexOf(':', first + 1);
            if (second < 0)
            {
                continue;
            }
            var controllers = line[(first + 1)..second];
            var path = line[(second + 1)..];
            // A line without a leading '/' path is dropped entirely, including a v2 line.
            if (path.Length == 0 || path[0] != '/')
            {
                continue; // 只接受绝对路径
            }
            // Hierarchy 0 with an empty controller list is the unified v2 entry: "0::/user.slice"
            // sets V2Path to "/user.slice". A later such line replaces the earlier one.
            if (line[..first] == "0" && controllers.Length == 0)
            {
                v2 = path;
                continue;
            }
            // "4:cpu,cpuacct:/docker/abc" maps both cpu and cpuacct to /docker/abc. A nonzero id
            // with an empty controller list adds nothing.
            foreach (var controller in controllers.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // TryAdd keeps the first path seen for a controller that appears twice.
                v1.TryAdd(controller, path);
            }
        }
        return new LinuxCgroupMembership(v2, v1);
    }

    /// <summary> 解析 /proc/self/mountinfo：挂载根/挂载点/来源均经过转义解码。 </summary>
    public static IReadOnlyList<LinuxMount> ParseMountInfo(string? text)
    {
        var mounts = new List<LinuxMount>();
        if (text is null)
        {
            return mounts;
        }
        foreach (var raw in text.Split('\n'))
        {
            // Splitting on spaces is sound because mountinfo escapes spaces inside fields as \040;
            // Unescape restores them later.
            var fields = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Ten is the smallest valid count: six fixed fields, the "-" separator, fstype, source
            // and super options, with no optional fields.
            if (fields.Length < 10)
            {
                continue;
            }
            // For "25 1 8:1 / / rw shared:1 - ext4 /dev/sda1 rw" the separator is at index 7,
            // giving FsType ext4, Source /dev/sda1 and SuperOptions rw.
            var separator = Array.IndexOf(fields, "-", 6); // 0..5 固定六字段，可选字段数不定
            // Fstype and source must follow the separator. Missing super options become "" rather
            // than rejecting the line.
            if (separator < 0 || separator + 2 >= fields.Length
                || !int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                || !int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var parent))
            {
                continue;
            }
            mounts.Add(new LinuxMount(id, parent, fields[2], Unescape(fields[3]), Unescape(fields[4]),
                fields[separator + 1], Unescape(fields[separator + 2]),
                separator + 3 < fields.Length ? fields[separator + 3] : ""));
        }
        return mounts;
    }

    /// <summary> mountinfo 对空格、换行、反斜线等字符做三位八进制转义（如 \040），此处还原。 </summary>
    public static string Unescape(string s)
    {
        static bool IsOct(char c) => c is >= '0' and <= '7';
        // Without a backslash the input string is returned unchanged and nothing is allocated.
        if (!s.Contains('\\'))
        {
            return s;
        }
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // Only a backslash followed by exactly three octal digits is decoded: "\040" gives
            // 0*64 + 4*8 + 0 = 32, a space. Any other backslash is copied as-is.
            if (s[i] == '\\' && i + 3 < s.Length && IsOct(s[i + 1]) && IsOct(s[i + 2]) && IsOct(s[i + 3]))
            {
                sb.Append((char)((s[i + 1] - '0') * 64 + (s[i + 2] - '0') * 8 + (s[i + 3] - '0')));
                // Skips the three digits; the loop's i++ then moves past the last one.
                i += 3;
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary> 最包含该绝对路径的挂载，同长度取后出现者覆盖。 </summary>
    public static LinuxMount? MountOf(IReadOnlyList<LinuxMount> mounts, string absolutePath)
    {
        LinuxMount? best = null;
        foreach (var mount in mounts)
        {
            // With mounts "/" and "/data", the path "/data/x" matches both, and the longer "/data"
            // is kept. A path that no mount contains, such as a relative one, yields null.
            if (!UnderOrSame(absolutePath, mount.MountPoint))
            {
                continue;
            }
            // With >=, a later entry for the same mount point replaces an earlier one, since their
            // lengths are equal.
            if (best is null || mount.MountPoint.Length >= best.MountPoint.Length)
            {
                best = mount;
            }
        }
        return best;
    }

    /// <summary> 路径是目录自身或下级目录（按目录边界匹配，不误判前缀相同的兄弟目录）。 </summary>
    public static bool UnderOrSame(string path, string dir)
    {
        // Root needs its own case because the boundary check below would expect "//".
        if (dir == "/")
        {
            return path.StartsWith('/');
        }
        if (!path.StartsWith(dir, StringComparison.Ordinal))
        {
            return false;
        }
        // "/database" is not under "/data" because path[5] is 'b', not '/'. "/data" itself and
        // "/data/x" both pass.
        return path.Length == dir.Length || path[dir.Length] == '/';
    }

    /// <summary> 解析 cgroup v2 的 memory.max（字节数或 max），阈值 UnlimitedThreshold 之上与 max 同视全权为 null。 </summary>
    public static long? ParseLimitBytes(string? text)
    {
        var token = text?.Trim();
        if (string.IsNullOrEmpty(token) || token == "max")
        {
            return null;
        }
        // Zero and values at or above 2^60 also return null, so a v1 near-Int64.Max limit reads as
        // unlimited, the same as "max".
        return long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var bytes)
               && bytes is > 0 and < UnlimitedThreshold
            ? bytes : null;
    }

    /// <summary> 解析 cgroup v1 单值记录（memory.usage_in_bytes / memory.memsw.usage_in_bytes），负数/畸形为 null。 </summary>
    public static long? ParseBytes(string? text)
        => long.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) && bytes >= 0
            ? bytes : null;

    /// <summary> 解析 cgroup v2 的 cpu.max("quota period" 或 "max period")，quota 为 null 表全权。 </summary>
    public static LinuxCpuQuota? ParseCpuMax(string? text)
    {
        var fields = text?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields is not { Length: > 0 })
        {
            return null;
        }
        // A missing, non-numeric or non-positive period falls back to 100000.
        var period = fields.Length > 1
                     && long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var p)
                     && p > 0
            ? p
            : 100000L; // 内核默认 period 100ms
        // "max 100000" gives Quota null, so Cores is null (no limit).
        if (fields[0] == "max")
        {
            return new LinuxCpuQuota(null, period);
        }
        // "150000 100000" gives Cores (150000 + 99999) / 100000 = 2. A zero, signed or non-numeric
        // quota returns null rather than an unlimited quota.
        return long.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var quota) && quota > 0
            ? new LinuxCpuQuota(quota, period) : null;
    }

    /// <summary> 解析 cgroup v1 cpu.cfs_quota_us(允许 -1 即全权)/cpu.cfs_period_us。 </summary>
    public static LinuxCpuQuota? ParseCfs(string? quota, string? period)
    {
        // AllowLeadingSign is needed so that "-1" parses.
        if (!long.TryParse(quota?.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var q))
        {
            return null;
        }
        var p = long.TryParse(period?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pp) && pp > 0
            ? pp
            : 100000L;
        // Zero and negative quotas both become unlimited: "-1" with "100000" gives
        // LinuxCpuQuota(null, 100000).
        return new LinuxCpuQuota(q > 0 ? q : null, p);
    }

    /// <summary> 解析 "0-3,7" 形态的 CPU 集合文本，返回 CPU 核数（畸形为 null）。 </summary>
    public static int? ParseCpuList(string? text)
    {
        var list = text?.Trim();
        if (string.IsNullOrEmpty(list))
        {
            return null;
        }
        var count = 0;
        // For "0-3,7", "0-3" adds 3 - 0 + 1 = 4 and "7" adds 1, giving 5. Any bad token makes the
        // whole result null.
        foreach (var token in list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = token.IndexOf('-');
            if (dash < 0)
            {
                if (!int.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out _))
                {
                    return null;
                }
                count++;
            }
            else if (int.TryParse(token[..dash], NumberStyles.None, CultureInfo.InvariantCulture, out var lo)
                     && int.TryParse(token[(dash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var hi)
                     && hi >= lo)
            {
                count += hi - lo + 1;
            }
            else
            {
                return null;
            }
        }
        // Input made only of commas yields no tokens, so count stays 0 and null is returned.
        return count > 0 ? count : null;
    }

    /// <summary> 解析 /proc/pressure/cpu 与 cgroup v2 cpu.pressure，取 some 与 full 的 avg10（0-100），供压力分级合并。 </summary>
    public static LinuxPsi? ParsePsi(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }
        double? some = null, full = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Lines look like "some avg10=12.50 avg60=... total=...". Scope 1 means some, 2 means
            // full, and any other line is ignored.
            var scope = line.StartsWith("some ", StringComparison.Ordinal) ? 1
                        : line.StartsWith("full ", StringComparison.Ordinal) ? 2
                        : 0;
            if (scope is 0)
            {
                continue;
            }
            foreach (var token in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token.StartsWith("avg10=", StringComparison.Ordinal))
                {
                    // AsSpan(6) skips "avg10=". A NaN or negative value stops scanning that line
                    // and keeps any earlier value.
                    if (!double.TryParse(token.AsSpan(6), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                        || v < 0 || double.IsNaN(v))
                    {
                        break;
                    }
                    if (scope == 1)
                    {
                        some = v;
                    }
                    else
                    {
                        full = v;
                    }
                }
            }
        }
        // A reading is returned only if a some line was found; full stays optional. "some
        // avg10=12.50" with "full avg10=0.00" gives LinuxPsi(12.5, 0), which PressureOf rates
        // Moderate.
        return some is { } s ? new LinuxPsi(s, full) : null;
    }

    /// <summary> 由 PSI 推导压力级别：无读数 => 未知；作业完全停滞(full avg10 >= 10) => 严重；大量时间在等待(some avg10 >= 40) => 严重；some avg10 >= 10 => 中等；其余为正常。 </summary>
    public static MemoryPressure PressureOf(LinuxPsi? psi)
    {
        if (psi is not { } p)
        {
            return MemoryPressure.Unknown;
        }
        // A null FullAvg10 compares as false, so then only SomeAvg10 decides. Some at 45 or full
        // at 10 gives Critical.
        if (p.FullAvg10 >= PsiFullCritical || p.SomeAvg10 >= PsiSomeCritical)
        {
            return MemoryPressure.Critical;
        }
        return p.SomeAvg10 >= PsiSomeWarning ? MemoryPressure.Moderate : MemoryPressure.Normal;
    }

    /// <summary> 解析 /proc/uptime 首字段（空白分隔秒数，小数）为毫秒；首字段非可解析有限非负数返回 null。 </summary>
    public static long? ParseUptimeMs(string? text)
    {
        var token = text?.Trim();
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        // Only the first field is used, which is the uptime in seconds.
        var space = token.IndexOf(' ');
        var first = space < 0 ? token : token[..space];
        // "350.5 1200.0" gives 350500 ms. The cast truncates any fraction of a millisecond. NaN
        // fails the range test because every comparison with NaN is false.
        return double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
               && seconds is >= 0 and < 1e12 // 排除 Infinity 与 NaN，避免转换 long 时溢出
            ? (long?)(seconds * 1000) : null;
    }

    /// <summary> 按内核块设备名与其 rotational 取磁盘类别；内存盘/回环/zram 优先于 rotational 判定。 </summary>
    public static DiskKind DiskKindOf(string? blockName, string? rotational)
    {
        if (string.IsNullOrEmpty(blockName))
        {
            return DiskKind.Unknown;
        }
        // mmcblk devices are reported as Removable before rotational is consulted.
        if (blockName.StartsWith("mmcblk", StringComparison.Ordinal))
        {
            return DiskKind.Removable;
        }
        // These prefixes name memory-backed, loop or network block devices, whose rotational flag
        // does not describe a physical medium.
        if (blockName.StartsWith("loop", StringComparison.Ordinal)
            || blockName.StartsWith("zram", StringComparison.Ordinal)
            || blockName.StartsWith("ram", StringComparison.Ordinal)
            || blockName.StartsWith("nbd", StringComparison.Ordinal))
        {
            return DiskKind.Unknown;
        }
        // Trimming lets a sysfs value such as "1\n" match. A missing or unexpected value gives
        // Unknown.
        return rotational?.Trim() switch
        {
            "1" => DiskKind.Hdd,
            "0" => DiskKind.Ssd,
            _ => DiskKind.Unknown,
        };
    }

    /// <summary> 联网文件系统：NFS/SMB/9p/virtiofs 与各分布式/对象存储 FUSE。 </summary>
    public static readonly IReadOnlySet<string> NetworkFsTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "nfs", "nfs4", "cifs", "smb3", "smbfs", "9p", "virtiofs",
        "ceph", "glusterfs", "fuse.glusterfs", "fuse.sshfs", "fuse.rclone", "davfs", "fuse.davfs2", "afs",
        "lustre", "fuse.s3fs", "fuse.gcsfuse", "beegfs", "ocfs2", "gfs2",
    };

    /// <summary> 运行时/伪文件系统类型（非块设备、不反映介质）。 </summary>
    public static readonly IReadOnlySet<string> VirtualFsTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "tmpfs", "ramfs", "overlay", "aufs", "squashfs",
        "proc", "sysfs", "devtmpfs", "fuse", "fuseblk", "zfs",
    };
}
