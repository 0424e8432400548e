/*
 * Plays a sound file by launching the first command-line player found on PATH and wraps the child
 * process. Start walks Candidates in order, skipping commands that are missing or fail to launch,
 * and the wrapper turns the process exit into Ended or Failed. Pause and Resume stop and continue
 * the process with signals; Stop sets a shared flag so the exit it causes raises neither event.
 */
namespace Garvora.Phone.Platform;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Calls;

/// <summary>Проигрывание звукового файла через <c>pw-play</c> (PipeWire) с
/// откатом на <c>paplay</c> (PulseAudio) и <c>aplay</c> (ALSA).</summary>
public sealed class LinuxAudioPlayback : IDisposable
{
    /// <summary><c>SIGSTOP</c>.</summary>
    private const int PauseSignal = 19;

    /// <summary><c>SIGCONT</c>.</summary>
    private const int ResumeSignal = 18;

    private readonly Process _process;

    private readonly ICoreLog? _log;

    /// <summary>
    /// 0 until the first Stop sets it to 1; read and written atomically because the Exited handler
    /// may run on another thread.
    /// </summary>
    private int _stopped;

    private LinuxAudioPlayback(Process p, ICoreLog? log)
    {
        this._process = p;
        this._log = log;
        // Without this the Exited event is not raised.
        p.EnableRaisingEvents = true;
        p.Exited += (_, _) =>
        {
            // Выход после Stop() — не конец дорожки.
            if (Interlocked.CompareExchange(ref this._stopped, 0, 0) == 1)
            {
                return;
            }

            // Exit code 0 means the file played to the end; any other code, or -1 when it cannot
            // be read, is reported as a failure naming the player.
            var code = SafeExitCode(p);
            if (code == 0)
            {
                this.Ended?.Invoke();
            }
            else
            {
                this.Failed?.Invoke($"{Path.GetFileName(p.StartInfo.FileName)}: код {code}");
            }
        };
    }

    public event Action? Ended;

    public event Action<string>? Failed;

    public string? Player => Path.GetFileName(this._process.StartInfo.FileName);

    /// <summary>Стартует первый имеющийся в системе плеер.</summary>
    public static LinuxAudioPlayback? Start(string path, double volume, ICoreLog? log = null, string role = "event")
    {
        // Volume is clamped to 0..1 once here, before each candidate turns it into its own
        // argument format.
        foreach (var (command, tail) in LinuxAudioPlayback.Candidates(path, Math.Clamp(volume, 0, 1), role))
        {
            var resolved = LinuxAudio.Which(command);
            if (resolved is not null)
            {
                try
                {
                    var info = new ProcessStartInfo(resolved) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
                    foreach (var arg in tail)
                    {
                        info.ArgumentList.Add(arg);
                    }

                    var proc = Process.Start(info);
                    if (proc is null)
                    {
                        continue;
                    }

                    // Вывод читаем и отбрасываем — иначе процесс заблокируется на
                    // записи в переполненный канал.
                    proc.ErrorDataReceived += (_, _) => { };
                    proc.BeginErrorReadLine();
                    proc.OutputDataReceived += (_, _) => { };
                    proc.BeginOutputReadLine();
                    return new LinuxAudioPlayback(proc, log);
                }
                catch (Win32Exception ex)
                {
                    // A player that exists but will not start is logged, and the loop moves on to
                    // the next candidate.
                    log?.Warn("audio", $"{command} не запустился: {ex.Message}");
                }
                catch (InvalidOperationException ex)
                {
                    log?.Warn("audio", $"{command} не запустился: {ex.Message}");
                }
            }
        }

        // Reached only when no candidate exists or every one failed to launch.
        log?.Warn("audio", "нет проигрывателя (pw-play / paplay / aplay) — звук не играет");
        return null;
    }

    /// <summary>Каждая команда имеет свой синтаксис громкости: <c>pw-play</c> —
    /// множитель, <c>paplay</c> — целое с шагом 65536=100%. <c>aplay</c>
    /// громкость не получает и берётся только для <c>.wav</c>.</summary>
    private static IEnumerable<(string Command, string[] Tail)> Candidates(string path, double volume, string role)
    {
        var vol = volume.ToString("0.###", CultureInfo.InvariantCulture);
        yield return ("pw-play", ["--volume", vol, "--media-role", role == "ring" ? "Notification" : "Music", path]);
        // paplay scales linearly, so 0.5 becomes 32768 and 1.0 becomes 65536; ring maps to the
        // event role and anything else to music, as pw-play maps it to Notification or Music.
        yield return ("paplay", ["--volume", ((int)(volume * 65536)).ToString(CultureInfo.InvariantCulture), $"--property=media.role={(role == "ring" ? "event" : "music")}", path]);
        // aplay is offered only for .wav, compared case-insensitively, so other formats with
        // neither pw-play nor paplay leave Start returning null.
        if (path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            yield return ("aplay", ["-q", path]);
        }
    }

    public bool Running => !this._process.HasExited;

    /// <summary>Пауза и продолжение — сигналами <c>SIGSTOP</c>/<c>SIGCONT</c>.</summary>
    public void Pause() => this.Signal(PauseSignal);

    public void Resume() => this.Signal(ResumeSignal);

    public void Stop()
    {
        // Only the first Stop goes on; later calls, including the one from Dispose, return at
        // once.
        if (Interlocked.Exchange(ref this._stopped, 1) == 1)
        {
            return;
        }

        try
        {
            if (!this._process.HasExited)
            {
                // Проигрыватель мог остаться на паузе — процесс со SIGSTOP
                // смертельный сигнал откладывает до SIGCONT.
                this.Signal(ResumeSignal);
                // Setting the flag before the kill is what keeps the resulting exit from being
                // reported as Ended or Failed.
                this._process.Kill();
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            this._log?.Debug("audio", $"остановка: {ex.Message}");
        }
    }

    private void Signal(int sig)
    {
        try
        {
            if (!this._process.HasExited)
            {
                // Errors reading the process state are ignored, so pausing or resuming a finished
                // player does nothing.
                LinuxAudio.kill(this._process.Id, sig);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static int SafeExitCode(Process p)
    {
        try
        {
            return p.ExitCode;
        }
        catch (InvalidOperationException)
        {
            return -1;
        }
    }

    public void Dispose()
    {
        this.Stop();
        this._process.Dispose();
    }
}
