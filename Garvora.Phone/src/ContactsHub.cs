using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Phone.Coach;
using Garvora.Phone.Contacts;
using Garvora.Phone.Platform;

namespace Garvora.Phone.Ui;

/// <summary>
/// A shell's people: the user's own contacts kept on this computer, the computer's address book,
/// the "remind me later" reminders (with their desktop toast), the AI consent and the call
/// coach that follows the active call.
/// </summary>
public sealed class ContactsHub
{
    private static readonly ConditionalWeakTable<PhoneShell, ContactsHub> All = new();

    private readonly PhoneShell _shell;
    private readonly string _mineFile;
    private readonly ReminderToast _toast;
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);
    private Dictionary<string, List<MyContact>> _mine = [];
    private bool _started;

    private ContactsHub(PhoneShell shell)
    {
        _shell = shell;
        var host = shell.Host;
        var root = host.Layout.Root;
        _mineFile = Path.Combine(root, "my-contacts.json");
        Book = new WindowsContactBook(Path.Combine(root, "contacts-consent"));
        Consent = new AiConsentStore(() => host.Api, () => host.Engine?.HasActiveCalls == true, host.AiConsentFile, host.Log);
        Assist = new CallAssistService(shell, Consent);
        Reminders = new ReminderBook(() => host.Connector.Account is { } a ? a.OwnerId + ":" + a.LocationId : null,
            (extension, name) => shell.Dial(extension, name));
        _toast = new ReminderToast(host.Log);
        Reminders.Due += r =>
        {
            _toasted.Add(r.Id);
            _toast.Show(r);
        };
        Reminders.Changed += DropGoneToasts;
        LoadMine();
    }

    public static ContactsHub Of(PhoneShell shell) => All.GetValue(shell, s => new ContactsHub(s));

    /// <summary>The computer's address book.</summary>
    public WindowsContactBook Book { get; }

    public AiConsentStore Consent { get; }

    /// <summary>The call coach of the active call.</summary>
    internal CallAssistService Assist { get; }

    public ReminderBook Reminders { get; }

    /// <summary>The client base of the place in view (its centre is the location): id and name.</summary>
    public (string CenterId, string CenterName)? Scope =>
        _shell.Host.Connector.Account is { } a ? (a.LocationId, a.LocationName) : null;

    /// <summary>The signed-in person's own contacts, by name.</summary>
    public IReadOnlyList<MyContact> Mine =>
        _shell.Host.Sub is { } sub && _mine.TryGetValue(sub, out var list) ? [.. list.OrderBy(c => c.Name, StringComparer.CurrentCulture)] : [];

    /// <summary>The own contacts changed.</summary>
    public event Action? MineChanged;

    /// <summary>Starts the coach and reads the AI consent; later calls do nothing.</summary>
    public void Start()
    {
        if (_started) return;
        _started = true;
        Assist.Start();
        _ = Consent.RefreshAsync();
    }

    /// <summary>The shell left the window: the coach stops following calls until the next Start.</summary>
    public void Stop()
    {
        _started = false;
        Assist.Leave();
    }

    /// <summary>Adds or replaces a contact (a new one, without id, gets one); null when nobody is signed in.</summary>
    public MyContact? SaveMine(MyContact contact)
    {
        if (_shell.Host.Sub is not { } sub) return null;
        var saved = contact.Id.Length > 0 ? contact : contact with { Id = Guid.NewGuid().ToString("N") };
        var list = _mine.TryGetValue(sub, out var l) ? l : _mine[sub] = [];
        list.RemoveAll(c => c.Id == saved.Id);
        list.Add(saved);
        StoreMine();
        return saved;
    }

    public void DeleteMine(string id)
    {
        if (_shell.Host.Sub is not { } sub || !_mine.TryGetValue(sub, out var list) || list.RemoveAll(c => c.Id == id) == 0) return;
        StoreMine();
    }

    private void LoadMine()
    {
        try
        {
            if (File.Exists(_mineFile))
                _mine = JsonSerializer.Deserialize<Dictionary<string, List<MyContact>>>(File.ReadAllText(_mineFile)) ?? [];
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _shell.Host.Log.Warn("contacts", "мои контакты не прочитаны", e);
        }
    }

    private void StoreMine()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_mineFile)!);
            File.WriteAllText(_mineFile, JsonSerializer.Serialize(_mine));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _shell.Host.Log.Warn("contacts", "мои контакты не сохранены", e);
        }
        MineChanged?.Invoke();
    }

    /// <summary>A reminder called or cancelled takes its toast with it.</summary>
    private void DropGoneToasts()
    {
        var here = Reminders.Here.Select(r => r.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var id in _toasted.Where(id => !here.Contains(id)).ToList())
        {
            _toasted.Remove(id);
            _toast.Remove(id);
        }
    }
}
