using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Api;
using Garvora.Phone.Contacts;
using Garvora.Phone.Device;
using Garvora.Phone.Offline;
using Garvora.Phone.Cache;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// The per-shell owner of everything the number card changes behind a page's back: the names that
/// replace raw numbers across the screens, and the detail copies that outlive the view that fetched
/// them. Attach wires the hub's two transitions (open / open-all-calls) into the one view that reads
/// them, at shell boot.
/// </summary>
sealed class NumberCardHub
{
    /// <summary>
    /// Weak keys tie each hub's lifetime to its shell: the table never keeps a closed shell alive,
    /// and GetValue yields one hub per shell.
    /// </summary>
    static readonly ConditionalWeakTable<PhoneShell, NumberCardHub> All = new();

    const int CopiesMax = 50;

    readonly PhoneShell _shell;
    NumberNameMemo? _projected;
    NumberNameMemo? _projectedFrom;
    readonly Dictionary<string, NumberNameMemo> _names = new(StringComparer.Ordinal);
    readonly Dictionary<string, NumberCardCopy> _copies = new(StringComparer.Ordinal);
    readonly Queue<string> _copyOrder = new();

    NumberCardHub(PhoneShell shell)
    {
        _shell = shell;
        var actions = shell.Host.Actions;
        actions.Queue.Changed += () => WpfCompat.BeginInvoke(shell.Dispatcher, OnQueueChanged);
        actions.CallerSaved += (action, result) => WpfCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            QueuedWrite? q = QueuedWrite.Of(action);
            // Actions without a non-empty phone are ignored.
            if (q?.Phone is not { Length: > 0 } phone) return;
            // The copy is stored only when both ids are present, but listeners are told of the
            // change either way.
            if (q.OwnerId is { Length: > 0 } && q.LocationId is { Length: > 0 })
            {
                SaveContactCopy.Remember(_shell.Host.Cache, q.OwnerId, q.LocationId, phone, result);
            }
            RaiseCallerChanged(phone);
        });
        actions.PhonebookSaved += (phone, loc, r) => WpfCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            // Saves for another location are ignored, so one location's result never lands in the
            // current account's names.
            if (_shell.Host.Connector.Account?.LocationId == loc) Saved(phone, r);
        });
        actions.Queue.Delivered += action => WpfCompat.BeginInvoke(shell.Dispatcher,
            () => QueueSettled?.Invoke(action));
        actions.Queue.RejectedRow += action => WpfCompat.BeginInvoke(shell.Dispatcher,
            () => QueueSettled?.Invoke(action));
        // Seeds the pending key at construction. It fires NamesChanged only if writes are already
        // pending for the account.
        OnQueueChanged();
    }

    /// <summary>
    /// A queued action's row has just stopped being queued — either the relay took it, or it came
    /// back rejected.
    /// </summary>
    public event Action<PendingAction>? QueueSettled;

    public static string? PhoneOf(PendingAction a) => QueuedWrite.Of(a)?.Phone;

    // The queue fires on every change; only an edge in the pending name set itself is re-read, and the
    // dispatcher hop lets the queue settle first.
    string _pendingKey = "";

    void OnQueueChanged()
    {
        string? loc = _shell.Host.Connector.Account?.LocationId;
        IReadOnlyList<PendingName> pending = loc is not null ? _shell.Host.Actions.PendingNames(loc) : [];
        string key = string.Join('|', pending.Select(p => $"{p.ActionId}:{p.Phone}:{p.Name}"));
        // An identical joined key means the pending names are unchanged, so no NamesChanged fires.
        // An empty pending list joins to an empty key, which matches the starting value.
        if (key == _pendingKey) return;
        _pendingKey = key;
        _projected = null;
        NamesChanged?.Invoke();
    }

    public static NumberCardHub Of(PhoneShell shell) => All.GetValue(shell, s => new(s));

    public static void Attach()
    {
        // The detail view opens the card stacked over itself, so Back returns to it.
        CallDetailView.OpenNumberCard = (s, n, nm, l) => s.OpenNumberCard(n, nm, l, stacked: true);
        CallDetailView.OpenAllCalls = CallsPages.AllCalls;
    }

    /// <summary>
    /// Fires exactly when the merged name set changes: a shell learns a name, the pending writes
    /// change, or a save lands. Each screen projects <see cref="Names"/> over its own rows on it.
    /// </summary>
    public event Action? NamesChanged;

    /// <summary>
    /// The number whose identity just changed, and that a card still on screen may now be showing
    /// verbatim. Subscribe while a card is open and repaint it when the number is one you show.
    /// </summary>
    public event Action<string>? CallerChanged;

    // Names and copies are scoped to the signed-in account's owner and location.
    string? ScopeKey
    {
        get
        {
            PhoneDeviceAccount? account = _shell.Host.Connector.Account;
            // Scope is "owner|location", so one owner with two locations keeps two separate name
            // sets.
            return account is null ? null : account.OwnerId + "|" + account.LocationId;
        }
    }
    NumberNameMemo Learnt => ScopeKey is { } s && _names.TryGetValue(s, out NumberNameMemo memo)
        ? memo : NumberNameMemo.Empty;

    /// <summary>The learnt names with this account's queued writes laid over them.</summary>
    // Until the relay has the row, the call-layer screens must show what the user just asked for,
    // not the old learnt name.
    public NumberNameMemo Names
    {
        get
        {
            NumberNameMemo learnt = Learnt;
            // The cached projection holds only while the learnt memo is the same instance it was
            // built from; any re-learn swaps the instance, and a pending-set edge clears it, so
            // both force a rebuild.
            if (_projected is not null && ReferenceEquals(_projectedFrom, learnt)) return _projected;
            string? loc = _shell.Host.Connector.Account?.LocationId;
            IReadOnlyList<PendingName> pending = loc is not null
                ? _shell.Host.Actions.PendingNames(loc) : [];
            _projectedFrom = learnt;
            return _projected = learnt.With(pending.Select(p => (p.Phone, p.Name)));
        }
    }
    // The precedence every call-layer screen obeys, in one place so the lists and the detail cannot
    // disagree about which of a stale feed name, a learnt name and a pending save wins.
    public string? CallName(string number, string? signalName) =>
        NumberTitle.CallName(number, signalName, Names);

    // An unchanged re-report and a re-learn of the same value return the same memo, so this stays
    // silent on both without comparing names.
    void SetNames(NumberNameMemo m)
    {
        // With no account there is no scope to store under, so nothing is kept and nothing fires.
        if (ScopeKey is not { } scope || ReferenceEquals(m, Learnt)) return;
        _names[scope] = m;
        NamesChanged?.Invoke();
    }

    public void Learned(string number, PhoneNumberCard card, long at)
    {
        SetNames(Learnt.Learn(number, card));
        // Keyed by (scope, number): the same digits under another account are another contact, and
        // account A's values — its book above all — must never show on account B's card.
        if (CopyKey(number) is not { } key) return;
        // Eviction is first-in, first-out by first sighting; re-learning a number already held
        // replaces its value but keeps its place. With 50 held, the 51st distinct key drops the
        // oldest.
        if (!_copies.ContainsKey(key)) _copyOrder.Enqueue(key);
        _copies[key] = new(card, at);
        while (_copyOrder.Count > CopiesMax)
        {
            _copies.Remove(_copyOrder.Dequeue());
        }
    }

    /// <summary>
    /// A save's own answer is what the relay just stored, so the remembered copy takes its book and
    /// shown name, and the learnt names take the result.
    /// </summary>
    public void Saved(string number, PhoneNumberSaveResult r)
    {
        if (CopyKey(number) is { } key && _copies.TryGetValue(key, out NumberCardCopy copy))
        {
            // Only book and shown name are replaced; the rest of the card is kept. With no copy
            // held, only the names learn the result.
            _copies[key] = copy with { Card = copy.Card with { Book = r.Book, ShownName = r.ShownName } };
        }
        SetNames(Learnt.Learn(number, r));
    }

    // The persisted raw card of a number for the signed-in account.
    public void LearnedRaw(string number, string raw)
    {
        if (DiskKey(number) is { } key) _shell.Host.Cache.Put(key, raw);
    }

    public void Forget(string number)
    {
        if (CopyKey(number) is { } key) _copies.Remove(key);
        if (DiskKey(number) is { } dk) _shell.Host.Cache.Forget(dk);
    }

    /// <summary>The remembered card for this number, or null if not seen this session. Falls back to the
    /// on-disk card when there is one record of it — that is what spares the detail view re-fetching a
    /// number it has already been given the card for.</summary>
    public NumberCardCopy? Copy(string number)
    {
        if (CopyKey(number) is { } key && _copies.TryGetValue(key, out NumberCardCopy c)) return c;
        if (DiskKey(number) is { } dk
            && _shell.Host.Cache.Peek(dk, PhoneJson.NumberCard) is { } disk)
        {
            // A disk hit is returned but not added to the in-memory copies, so it never takes an
            // eviction slot.
            return new(disk.Item1, disk.Item2);
        }
        return null;
    }

    // One record of this number's card for the signed-in account, or nothing when the number cannot
    // be normalised.
    string? DiskKey(string number)
    {
        if (_shell.Host.Connector.Account is not { } account) return null;
        if (NumberNameMemo.Key(number) is not { } k) return null;
        return PhoneCache.NumberCardKey(account.OwnerId, account.LocationId, k);
    }

    public void RaiseCallerChanged(string number) => CallerChanged?.Invoke(number);

    // Keyed by the normalised number, not the raw string, so the same contact behind any formatting
    // shares one memory.
    string? CopyKey(string number) => ScopeKey is { } scope
        && NumberNameMemo.Key(number) is { } n ? scope + "|" + n : null;

    /// <summary>
    /// Opens the number card for an external number; a name that merely looks like a number is not
    /// passed on as the header. Numbers that are not external open nothing.
    /// </summary>
    public static void Open(PhoneShell shell, string number, string? name = null, string? line = null)
    {
        if (SaveContactLogic.ExternalNumber(number) is not { } phone) return;
        shell.OpenNumberCard(phone,
            SaveContactLogic.LooksLikeNumber(name ?? "") ? null : name, line, stacked: false);
    }

    /// <summary>A single "open the number card" entry for a signal / caller row's right-click menu.</summary>
    public static MenuItem? MenuItem(PhoneShell shell, string number, string? name, string? line = null)
    {
        // Returns no entry when signed out or when the number is not external, so callers must
        // handle null.
        if (SaveContactLogic.ExternalNumber(number) is not { } phone || shell.Host.Connector.Account is null) return null;
        MenuItem item = new MenuItem { Header = PhoneStrings.BrdNumOpen }.TestId("row_action_number_card");
        item.Click += (_, _) => Open(shell, phone, name, line);
        return item;
    }
}
