using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.Ring;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.Ring;

/// <summary>
/// The ring board of a shell's place (<see cref="RingBoard"/>), kept fresh while someone looks at
/// it: a call is live here, a "ringing now" strip is on screen, a sheet, panel or chip listens, or
/// a screen waits for an outcome (<see cref="AwaitAnswer"/>). Also the colleagues list of the
/// shell's directory.
/// </summary>
public sealed class RingHub
{
    private static readonly ConditionalWeakTable<PhoneShell, RingHub> All = new();

    /// <summary>Poll pace while an outcome is awaited, and otherwise.</summary>
    private static readonly TimeSpan Fast = TimeSpan.FromSeconds(1), Slow = TimeSpan.FromSeconds(3);

    private readonly DispatcherTimer _poll = new();
    private readonly HashSet<Control> _hidden = [];
    private Action? _changed;
    private int _holds;
    private bool _loading;
    private bool _left;
    private PhoneDirectory? _lines;

    private RingHub(PhoneShell shell)
    {
        Shell = shell;
        Board.Changed += () => _changed?.Invoke();
        shell.Data.Changed += RaiseLinesIfNew;
        _poll.Tick += (_, _) => _ = LoadAsync();
        if (shell.Host.Engine is { } engine) engine.Changed += Plan;
    }

    /// <summary>The hub of the shell made last; null before any shell.</summary>
    public static RingHub? Current { get; private set; }

    /// <summary>The shell's hub; the first call makes it the current one.</summary>
    public static RingHub Of(PhoneShell shell) => All.GetValue(shell, s => Current = new RingHub(s));

    public PhoneShell Shell { get; }

    public RingBoard Board { get; } = new();

    public PhoneUiPrefs View => Shell.View;

    /// <summary>The board changed; raised on the UI thread. Listening keeps the board fresh.</summary>
    public event Action? Changed
    {
        add { _changed += value; Plan(); }
        remove { _changed -= value; Plan(); }
    }

    /// <summary>The colleagues list changed (a new directory was read).</summary>
    public event Action? LinesChanged;

    /// <summary>The shell's directory (null until read), and whether its statuses come from the stored copy.</summary>
    public (PhoneDirectory?, bool) DirectoryView() =>
        (Shell.Data.Directory, Shell.Data.DirectoryNote?.Kind == FreshnessKind.Cached);

    /// <summary>Opens the sheet of the ringing calls at <paramref name="focusKey"/> (null: all of them).</summary>
    public void OpenSheet(string? focusKey, bool mineOnly = false) => RingGridSheet.Show(this, focusKey, mineOnly);

    /// <summary>Whether the engine call still rings here.</summary>
    public bool IsRinging(string callId) => Shell.Host.Engine?.Calls.Any(c => c.Id == callId && c.IsRinging) == true;

    /// <summary>When the call started ringing here (Unix ms); null when it does not ring.</summary>
    public long? RingingSince(string callId) =>
        Shell.Host.Engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsRinging)?.StartedAt.ToUnixTimeMilliseconds();

    /// <summary>A "ringing now" strip shows or hides; a strip loaded but not on screen does not keep the board fresh.</summary>
    public void SetStripVisible(Control strip, bool visible)
    {
        if (visible || !Listens(strip)) _hidden.Remove(strip);
        else _hidden.Add(strip);
        Plan();
    }

    /// <summary>The shell left the window: the board no longer follows the calls and is not read again.</summary>
    public void Leave()
    {
        _left = true;
        if (Shell.Host.Engine is { } engine) engine.Changed -= Plan;
        Plan();
    }

    /// <summary>Reads the board every second until the returned hold is disposed (an ended call waits for its outcome).</summary>
    public IDisposable AwaitAnswer()
    {
        _holds++;
        Plan();
        return new Hold(this);
    }

    private sealed class Hold(RingHub hub) : IDisposable
    {
        private bool _done;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            hub._holds--;
            hub.Plan();
        }
    }

    private bool Listens(Control strip) => _changed?.GetInvocationList().Any(d => d.Target == strip) == true;

    private bool Wanted => !_left && (_holds > 0
        || Shell.Host.Engine?.Calls.Any(c => c.IsActive) == true
        || _changed?.GetInvocationList().Any(d => d.Target is not Control c || !_hidden.Contains(c)) == true);

    /// <summary>Starts, paces or stops the reading as interest comes and goes; a new interest reads at once.</summary>
    private void Plan()
    {
        if (!Wanted || Shell.Host.Connector.Account is null)
        {
            _poll.Stop();
            return;
        }
        var pace = _holds > 0 ? Fast : Slow;
        if (_poll.IsEnabled && _poll.Interval == pace) return;
        var first = !_poll.IsEnabled;
        _poll.Interval = pace;
        _poll.Start();
        if (first) _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading || Shell.Host.Connector.Account is not { } a) return;
        _loading = true;
        try { await Board.LoadAsync(Shell.Host.Api, a.OwnerId, a.LocationId, default); }
        catch (PhoneApiException e) { Shell.Host.Log.Info("ring", $"сетка звонков: {e.Status} {e.Code}"); }
        finally { _loading = false; }
    }

    private void RaiseLinesIfNew()
    {
        var lines = Shell.Data.Directory;
        if (ReferenceEquals(lines, _lines)) return;
        _lines = lines;
        LinesChanged?.Invoke();
    }
}
