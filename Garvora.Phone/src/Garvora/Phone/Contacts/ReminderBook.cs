using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Strings;

namespace Garvora.Phone.Contacts;

/// <summary>
/// "Remind me later" about colleagues: one reminder per colleague and place, due
/// <see cref="Later"/> after it was set. <see cref="Due"/> is raised once on the UI thread when a
/// reminder falls due, so its notice can be shown.
/// </summary>
public sealed class ReminderBook
{
    /// <summary>How long "later" is.</summary>
    public static readonly TimeSpan Later = TimeSpan.FromMinutes(30);

    private readonly Func<string?> _scope;
    private readonly Action<string, string> _dial;
    private readonly Func<DateTimeOffset> _now;
    private readonly List<ColleagueReminder> _all = [];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };

    /// <param name="scope">The current place ("owner:location"); null while none is connected.</param>
    /// <param name="dial">Dials an extension with a name.</param>
    public ReminderBook(Func<string?> scope, Action<string, string> dial, Func<DateTimeOffset>? now = null)
    {
        _scope = scope;
        _dial = dial;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _timer.Tick += (_, _) => Tick();
    }

    public event Action? Changed;
    public event Action<ColleagueReminder>? Due;

    /// <summary>The reminders of the current place, soonest first.</summary>
    public IReadOnlyList<ColleagueReminder> Here =>
        _scope() is { } s ? [.. _all.Where(r => r.Scope == s).OrderBy(r => r.DueAt)] : [];

    /// <summary>Offered for colleagues only, never for oneself.</summary>
    public static bool Offer(PhoneDirectoryEntry e) => !e.Me && e.Kind is null or "person" or "user";

    /// <summary>
    /// Sets the reminder; null when a new one was set. A colleague already reminded of is moved to
    /// the new time and the answer says when; without a place nothing is set and the answer says why.
    /// </summary>
    public string? Remind(string extension, string name, ReminderWhy why)
    {
        if (_scope() is not { } scope) return PhoneStrings.AppNotSignedIn;
        var due = (_now() + Later).ToUnixTimeMilliseconds();
        var r = new ColleagueReminder(scope, extension, name, due, why, false);
        var at = _all.FindIndex(x => x.Id == r.Id);
        if (at >= 0) _all[at] = r;
        else _all.Add(r);
        _timer.Start();
        Changed?.Invoke();
        return at >= 0 ? PhoneStrings.RemindPending(name, PhoneReminders.ClockTime(due)) : null;
    }

    public void Cancel(string id)
    {
        if (_all.RemoveAll(r => r.Id == id) == 0) return;
        if (_all.Count == 0) _timer.Stop();
        Changed?.Invoke();
    }

    /// <summary>Calls the colleague; the reminder is done.</summary>
    public void Call(ColleagueReminder r)
    {
        Cancel(r.Id);
        _dial(r.Extension, r.Name);
    }

    /// <summary>Raises <see cref="Due"/> for reminders whose time came.</summary>
    public void Tick()
    {
        var now = _now().ToUnixTimeMilliseconds();
        var due = _all.Where(r => !r.Fired && r.DueAt <= now).ToList();
        foreach (var r in due)
        {
            _all[_all.IndexOf(r)] = r with { Fired = true };
            Due?.Invoke(r);
        }
        if (due.Count > 0) Changed?.Invoke();
    }
}
