/*
 * Checks LinuxResourceProbe, which turns /proc and /sys readings into a resource snapshot plus
 * facts about where they came from. One test samples the real host with loose range checks; the
 * others use FakeHost, an ILinuxResourceSource serving fixed file text, so cgroup caps, CPU quota,
 * pressure, battery and disk kind can be checked exactly. LinuxResourceSampler counts samples and
 * marks a resume from two clocks, and PressureOf maps PSI averages to levels.
 */
using Garvora.Core.Resources;
using Garvora.Platform.Linux.Resources;

namespace Garvora.Tests.Platform;

public class LinuxResourceTests
{
    /// <summary>Files of a cgroup-v2 laptop: 8 GiB, a 2 GiB cap nearly used, 1.5 CPUs, on battery, an SSD.</summary>
    sealed class FakeHost : ILinuxResourceSource
    {
        /// <summary>
        /// Matches the path in /proc/self/cgroup, so the probe's cgroup limit files are read from
        /// this folder.
        /// </summary>
        const string Cg = "/sys/fs/cgroup/app.slice/x";
        /// <summary>
        /// Traced values: a leaf cap of 2147483648 under a parent of "max"; a quota of 150000 per
        /// 100000, i.e. 1.5 CPUs; a some avg10 of 12.00; CPUs 0-7; mains offline and a discharging
        /// battery; a non-rotational disk.
        /// </summary>
        readonly Dictionary<string, string> _files = new()
        {
            ["/proc/meminfo"] = "MemTotal: 8388608 kB\nMemAvailable: 4194304 kB\n",
            ["/proc/self/cgroup"] = "0::/app.slice/x\n",
            ["/proc/self/mountinfo"] = "30 1 0:26 / /sys/fs/cgroup rw - cgroup2 cgroup2 rw\n40 1 8:1 / / rw - ext4 /dev/sda1 rw\n",
            [Cg + "/memory.max"] = "2147483648\n",
            ["/sys/fs/cgroup/app.slice/memory.max"] = "max\n",
            [Cg + "/memory.current"] = "2040109465\n",
            [Cg + "/cpu.max"] = "150000 100000\n",
            [Cg + "/memory.pressure"] = "some avg10=12.00 avg60=0.00 avg300=0.00 total=1\nfull avg10=0.00 avg60=0.00 avg300=0.00 total=0\n",
            ["/sys/devices/system/cpu/online"] = "0-7\n",
            ["/sys/class/power_supply/AC/type"] = "Mains\n",
            ["/sys/class/power_supply/AC/online"] = "0\n",
            ["/sys/class/power_supply/BAT0/type"] = "Battery\n",
            ["/sys/class/power_supply/BAT0/status"] = "Discharging\n",
            ["/sys/devices/pci0/block/sda/queue/rotational"] = "0\n",
        };

        public string? ReadText(string path) => _files.GetValueOrDefault(path);
        /// <summary>
        /// Every path reports the same capacity and free space, so the probe's disk sizes are the
        /// same whichever mount it asks about.
        /// </summary>
        public LinuxVolumeSpace? Space(string path) => new(100_000, 40_000);
        /// <summary>
        /// Device 8:1 of the root mount resolves to sda1, and FileExists marks it a partition; the
        /// test expects sda as the cache device.
        /// </summary>
        public string? ResolveLink(string path) => path == "/sys/dev/block/8:1" ? "/sys/devices/pci0/block/sda/sda1" : null;
        public bool FileExists(string path) => path == "/sys/devices/pci0/block/sda/sda1/partition";
        public IReadOnlyList<string> List(string directory) => directory == "/sys/class/power_supply" ? ["AC", "BAT0"] : [];
    }

    [Fact] // Q14
    public void Probe_samples_this_machine()
    {
        using var dir = new TempDir();
        // A fixed time lets SampledAtUtc be compared exactly.
        var at = DateTimeOffset.UnixEpoch.AddDays(1);
        // Reads the real host, so only ranges and relations are asserted, never exact amounts.
        var s = new LinuxResourceProbe(LinuxProcSource.Instance, dir.Path)
            .Sample(42, LinuxRenderFacts.Unknown, LinuxLifecycle.Active, at);

        Assert.Equal((42L, at), (s.Snapshot.ElapsedMs, s.Snapshot.SampledAtUtc));
        Assert.True(s.Snapshot.PhysicalBytes > 0 && s.Snapshot.AvailableBytes > 0);
        Assert.InRange(s.Snapshot.LogicalCores ?? 0, 1, 4096);
        Assert.True(s.Snapshot.DiskCapacityBytes >= s.Snapshot.DiskFreeBytes);
        Assert.NotNull(s.Facts.CacheMountPoint);
    }

    [Fact]
    public void Cgroup_caps_cpu_quota_pressure_battery_and_disk_kind_reach_the_snapshot()
    {
        var s = new LinuxResourceProbe(new FakeHost(), "/home/u/cache", () => 4)
            .Sample(1, LinuxRenderFacts.Unknown, LinuxLifecycle.Active);

        Assert.Equal(2147483648L, s.Snapshot.EffectiveLimitBytes);
        // The cap wins over the host's 4 GiB available: 2147483648 − 2040109465 = 107374183 bytes
        // left.
        Assert.Equal(2147483648L - 2040109465L, s.Snapshot.AvailableBytes);
        // Eight CPUs come from "0-7", and the 1.5 CPU quota is expected to show as 2 effective
        // cores.
        Assert.Equal((8, 2), (s.Snapshot.LogicalCores, s.Snapshot.EffectiveCores));
        Assert.Equal(MemoryPressure.Moderate, s.Snapshot.Pressure);
        Assert.True(s.Snapshot.OnBattery);
        Assert.Equal(DiskKind.Ssd, s.Snapshot.DiskKind);
        Assert.Equal((2, "cgroup", "sda"), (s.Facts.CgroupVersion, s.Facts.PsiSource, s.Facts.CacheBlockDevice));
    }

    [Fact]
    public void Sampler_marks_a_resume_when_boottime_outruns_monotonic()
    {
        // Both clocks start equal; the sampler reads them through the delegates, so reassigning
        // the locals moves time.
        long mono = 10_000, boot = 10_000;
        using var sampler = new LinuxResourceSampler(new LinuxResourceProbe(new FakeHost(), "/home/u/cache"),
            monotonicMs: () => mono, boottimeMs: () => boot);

        (mono, boot) = (12_000, 13_000);
        // Boot time gains 1000 ms more than monotonic time here, and no resume is marked.
        Assert.Null(sampler.SampleNow().Snapshot.ResumedAtElapsedMs);
        (mono, boot) = (14_000, 25_000);
        // Boot time now gains 11000 ms against monotonic's 2000, and the resume is stamped at
        // monotonic 14000.
        Assert.Equal(14_000, sampler.SampleNow().Snapshot.ResumedAtElapsedMs);
        // Three samples after two SampleNow calls, so one is taken when the sampler is built.
        Assert.Equal(3, sampler.Samples);
        Assert.Same(sampler.Last.Snapshot, sampler.Profile.Current.Snapshot);
    }

    /// <summary>
    /// Expected levels: no PSI is Unknown, some below 10 is Normal, 10 is Moderate, some at 40 or
    /// full at 10 is Critical.
    /// </summary>
    [Theory]
    [InlineData(null, null, MemoryPressure.Unknown)]
    [InlineData(9.99, null, MemoryPressure.Normal)]
    [InlineData(10.0, 0.0, MemoryPressure.Moderate)]
    [InlineData(40.0, 0.0, MemoryPressure.Critical)]
    [InlineData(0.0, 10.0, MemoryPressure.Critical)]
    public void Pressure_levels_follow_psi(double? some, double? full, MemoryPressure expected)
        => Assert.Equal(expected, LinuxResourceParsers.PressureOf(some is { } s ? new LinuxPsi(s, full) : null));
}
