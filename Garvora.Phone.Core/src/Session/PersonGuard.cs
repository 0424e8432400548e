using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Phone.Cache;
using Garvora.Phone.Offline;
using Garvora.Phone.Settings;

namespace Garvora.Phone.Session;

/// <summary>What signing in did to the traces of the person before.</summary>
public abstract record PersonChange
{
    private PersonChange() { }

    /// <summary>The same person as before, or nothing was left behind: nothing was wiped.</summary>
    public sealed record Kept : PersonChange;

    /// <summary>Another person's traces were wiped; null when it is not known whose they were.</summary>
    public sealed record Wipe(string? PreviousSub) : PersonChange;
}

/// <summary>
/// Keeps one person's traces on this computer (queued writes, cached answers, personal settings)
/// from reaching the next person: remembers whose they are, and wipes them when someone else
/// signs in or the session is revoked.
/// </summary>
/// <param name="personal">files that hold only one person's state (the AI consent's snooze and unsent answer)</param>
public sealed class PersonGuard(string file, ActionQueue actions, PhoneCache cache, PhonePrefs prefs, ICoreLog log, params string[] personal)
{
    /// <summary>Someone signs in (<paramref name="restoring"/>: from a kept session). Another person's traces go first.</summary>
    public Task<PersonChange> EnterAsync(string sub, bool restoring)
    {
        var last = Read();
        PersonChange change = new PersonChange.Kept();
        if (last.Sub != sub && (last.Sub is not null || Traces()))
        {
            Wipe(last.Sub);
            change = new PersonChange.Wipe(last.Sub);
        }
        Write(new Stored(sub));
        log.Info("person", restoring ? "session restored" : "signed in");
        return Task.FromResult(change);
    }

    /// <summary>
    /// No session was found at start: it ended while the app was closed. The traces stay for the
    /// same person, but whose they are is forgotten, so anyone who signs in next starts clean.
    /// </summary>
    public Task EndedWhileAwayAsync()
    {
        if (Read().Sub is not null) Write(new Stored(null));
        return Task.CompletedTask;
    }

    /// <summary>Sends what the person queued while signed out or offline.</summary>
    public Task FlushPendingAsync(string sub) =>
        Read().Sub == sub ? actions.Queue.FlushAsync(force: true) : Task.CompletedTask;

    /// <summary>The session was revoked (<paramref name="who"/> names by whom): the person's traces go at once.</summary>
    public Task RevokedAsync(string who)
    {
        var last = Read();
        Wipe(last.Sub);
        Write(new Stored(null));
        log.Info("person", "session revoked by " + who);
        return Task.CompletedTask;
    }

    private bool Traces() => actions.Queue.Items.Count > 0 || cache.Any || personal.Any(File.Exists);

    private void Wipe(string? sub)
    {
        actions.Queue.Wipe(null);
        cache.Clear();
        foreach (var f in personal.Where(File.Exists)) File.Delete(f);
        if (sub is not null) prefs.ForgetPerson(sub);
    }

    private Stored Read()
    {
        try { return File.Exists(file) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(file)) ?? new(null) : new(null); }
        catch (Exception e) when (e is JsonException or IOException)
        {
            log.Warn("person", "person file unreadable: " + e.Message);
            return new(null);
        }
    }

    private void Write(Stored s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, JsonSerializer.Serialize(s));
    }

    /// <summary>Whose traces these are; null when unknown.</summary>
    private sealed record Stored(string? Sub);
}
