using System.Diagnostics;
using Garvora.Core.Resources;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Resources;

/// <summary>Sole owner of the resource profile on Linux: samples off-thread on every trigger.</summary>
public sealed class LinuxResourceSampler : IDisposable
{
    /// <summary>How often to sample when nothing else triggers.</summary>
    public static readonly TimeSpan DefaultPeriod = TimeSpan.FromSeconds(60);

    /// <summary>How long a kick waits so a burst of triggers becomes one sample.</summary>
    public const int CoalesceMs = 150;

    /// <summary>How far CLOCK_BOOTTIME may run ahead of CLOCK_MONOTONIC between samples before it counts as a resume.</summary>
    public const long ResumeGapMs = 5000;

    static readonly Stopwatch Clock = Stopwatch.StartNew();
    readonly ManualResetEventSlim _stop = new();
    readonly AutoResetEvent _wake = new(false);
    readonly object _lock = new(), _sampleGate = new();

    readonly LinuxResourceProbe _probe;
    readonly ICoreLog? _log;
    readonly Func<long> _monotonicMs;
    readonly Func<long?> _boottimeMs;
    readonly ResourceProfile _profile;
    readonly TimeSpan _period;

    int _kicked;

    Thread? _thread;
    bool _disposed;

    // Sampler state — behind _lock.
    LinuxRenderFacts _render = LinuxRenderFacts.Unknown;
    bool _foreground = true, _suspended;
    long? _resumedAt;

    // The previous sample's two clocks, for the suspend arithmetic — owned by SampleNow's exclusion.
    long _lastMono;
    long? _lastBoot;
    long _samples;
    LinuxResourceSample _last;

    /// <param name="monotonicMs">CLOCK_MONOTONIC in milliseconds; tests drive both clocks.</param>
    /// <param name="boottimeMs">CLOCK_BOOTTIME in milliseconds, or null for the monotonic path only.</param>
    public LinuxResourceSampler(LinuxResourceProbe probe, ICoreLog? log = null, TimeSpan? period = null,
        Func<long>? monotonicMs = null, Func<long?>? boottimeMs = null)
    {
        _probe = probe;
        _log = log;
        // A zero, negative or missing period falls back to DefaultPeriod, so the hold below is
        // never zero.
        _period = period is { } p && p > TimeSpan.Zero ? p : DefaultPeriod;
        _monotonicMs = monotonicMs ?? DefaultMonotonic;
        _boottimeMs = boottimeMs ?? (() => null);

        // The clock baseline is taken before the first sample, so the first loop sample measures
        // its gap from here. This is also why Samples starts at 1.
        _lastMono = _monotonicMs();
        _lastBoot = SafeBoot();
        _last = _probe.Sample(_lastMono, _render, Lifecycle(), now: null);
        _samples = 1;
        _profile = new ResourceProfile(_last.Snapshot);
    }

    static long DefaultMonotonic() => Clock.ElapsedMilliseconds;

    /// <summary>The proc clock for the real host; tests inject a controllable one instead.</summary>
    public static Func<long?> ProcUptime(ILinuxResourceSource source)
        => () => LinuxResourceParsers.ParseUptimeMs(source.ReadText("/proc/uptime"));

    public TimeSpan Period => _period;
    public IResourceProfile Profile => _profile;
    public ResourceProfile Holder => _profile;
    public LinuxResourceSample Last { get { lock (_lock) return _last; } }
    public long Samples => Interlocked.Read(ref _samples);

    /// <summary>A sample was taken. Driver tests and the diagnostic tool.</summary>
    public event EventHandler<LinuxResourceSample>? Sampled;

    /// <summary>Runs the loop. Idempotent; the first thing a host calls after constructing the sampler.</summary>
    public LinuxResourceSampler Start()
    {
        lock (_lock)
        {
            // Does nothing after Dispose. A second call returns the same instance without a second
            // thread.
            if (_disposed || _thread is not null) return this;
            _thread = new Thread(Run) { IsBackground = true, Name = "garvora-resources", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }
        return this;
    }

    /// <summary>A window's render facts changed — repaint, a new monitor, an occlusion toggle.</summary>
    public void SetRender(LinuxRenderFacts render)
    {
        lock (_lock) _render = render;
        Kick("render");
    }

    /// <summary>The first window reached the screen, or the last one's state flipped.</summary>
    public void SetForeground(bool foreground)
    {
        lock (_lock)
        {
            // An unchanged value does not trigger a sample.
            if (_foreground == foreground) return;
            _foreground = foreground;
        }
        Kick("foreground");
    }

    /// <summary>logind says the machine is going down (<c>true</c>) or waking up (<c>false</c>).</summary>
    public void NotifySleep(bool entering)
    {
        lock (_lock)
        {
            _suspended = entering;
            // Kept above the previous sample's clock so the resume counts as newer than it, even
            // if the monotonic clock has not moved.
            if (!entering) _resumedAt = Math.Max(_monotonicMs(), _lastMono + 1);
        }
        Kick(entering ? "sleep" : "resume");
    }

    /// <summary>A sample is wanted now — <paramref name="reason"/> says why; "hotplug" also forgets the cached disk kinds.</summary>
    public void Kick(string reason)
    {
        // Cleared before the flag is set, so the sample this kick causes reads the disk kinds
        // fresh.
        if (reason == "hotplug") _probe.ForgetDiskKinds();
        // The flag survives a kick that lands before the loop waits, so the signal is never lost.
        Volatile.Write(ref _kicked, 1);
        try { _wake.Set(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>Samples on the calling thread — the first sample and the test entry.</summary>
    public ResourceBudget SampleNow()
    {
        LinuxResourceSample sample;
        ResourceBudget published;

        lock (_sampleGate) // one sample at a time: the clock baseline has exactly one owner
        {
            long mono; LinuxRenderFacts render; LinuxLifecycle life;
            lock (_lock)
            {
                // After Dispose this returns the last published budget without sampling or
                // touching the clocks.
                if (_disposed) return _profile.Current;
                mono = _monotonicMs();
                var boot = SafeBoot();
                // Counts as a resume when boot time ran more than ResumeGapMs ahead of monotonic
                // time since the last sample. For example, monotonic went 10000 to 12000 and boot
                // went 10000 to 20000: boot is 8000 ahead, so it is a resume. This is skipped when
                // logind already marked a resume after the previous sample.
                if (boot is { } b && _lastBoot is { } lb && b - lb - (mono - _lastMono) > ResumeGapMs
                    && !(_resumedAt is { } rr && rr > _lastMono))
                    _resumedAt = Math.Max(mono, _lastMono + 1);
                _lastMono = mono;
                _lastBoot = boot;
                render = _render;
                life = Lifecycle();
            }

            sample = _probe.Sample(mono, render, life, now: null);
            // Written under _lock because Last reads it under _lock.
            lock (_lock) _last = sample;
            published = _profile.Publish(sample.Snapshot);
            Interlocked.Increment(ref _samples);
        }

        // Raised outside both locks, so a handler can read Last or call the setters without
        // blocking on the sampler's locks.
        Sampled?.Invoke(this, sample);
        return published;
    }

    LinuxLifecycle Lifecycle() => new(_foreground, _suspended, _resumedAt);

    long? SafeBoot()
    {
        // A throwing boot clock reads as null, which turns off gap detection against this sample
        // and the next one.
        try { return _boottimeMs(); }
        catch (Exception e) when (e is not OutOfMemoryException) { return null; }
    }

    void Run()
    {
        var periodMs = (long)_period.TotalMilliseconds;
        var holdMs = _monotonicMs() + periodMs;

        while (!_stop.IsSet)
        {
            try
            {
                // A pending kick skips the wait entirely.
                if (Volatile.Read(ref _kicked) == 0)
                {
                    var wait = holdMs - _monotonicMs();
                    // WaitOne rejects timeouts above int.MaxValue milliseconds, so a very long
                    // period is clamped.
                    if (wait > 0) _wake.WaitOne(TimeSpan.FromMilliseconds(Math.Min(wait, int.MaxValue)));
                }
                if (_stop.IsSet) break;

                if (Interlocked.Exchange(ref _kicked, 0) == 1)
                {
                    // A chance to coalesce the burst into one sample.
                    if (_stop.Wait(CoalesceMs)) break;
                    // Kicks that landed during the coalesce window are covered by the sample
                    // below.
                    Interlocked.Exchange(ref _kicked, 0);
                }
                else if (_monotonicMs() < holdMs)
                {
                    continue; // a stray wake inside the hold
                }

                // Reached after a kick, or once the hold has passed.
                SampleNow();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                // A failed sample is logged and the loop keeps its schedule.
                _log?.Warn("resource", "снимок ресурсов не снят: " + e.Message);
            }

            // Relative to the sample just taken, so a stalled host cannot replay ticks.
            holdMs = _monotonicMs() + periodMs;
        }
    }

    /// <summary>Stops the loop and releases the profile. Reads keep the last snapshots; nothing is emitted after.</summary>
    public void Dispose()
    {
        Thread? thread;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            thread = _thread;
        }

        // Stop is set before wake, so the loop sees it as soon as WaitOne returns.
        _stop.Set();
        _wake.Set();
        // The join is skipped when Dispose runs on the loop thread itself, which would otherwise
        // wait on itself. It is bounded to 2 s.
        if (thread is not null && thread != Thread.CurrentThread) thread.Join(TimeSpan.FromSeconds(2));
        _profile.Dispose();
        Sampled = null;
    }
}
