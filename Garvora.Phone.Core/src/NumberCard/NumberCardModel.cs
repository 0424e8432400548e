using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Phone.Api;

namespace Garvora.Phone.NumberCard;

/// <summary>
/// The number card page's model: reads the card (showing a remembered copy first), pages its
/// history, keeps the phone-book draft and queues its save, and runs the CRM link and create
/// flows. Every change raises <see cref="Changed"/> with the new state.
/// </summary>
public sealed class NumberCardModel
{
    private readonly PhoneApi _api;
    private readonly string _owner, _location;
    private readonly Func<NumberCardCopy?> _copy;
    private readonly Func<long> _now;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ICoreLog? _log;
    private readonly NumberCardQueue _queue;
    private readonly CancellationTokenSource _cts = new();
    private CancellationTokenSource? _search;
    private bool _closed;

    /// <param name="copy">the remembered card of the number, shown while the fresh one loads</param>
    /// <param name="now">Unix ms clock; null: the system clock</param>
    /// <param name="delay">the CRM search's typing pause; null: Task.Delay</param>
    public NumberCardModel(PhoneApi api, string ownerId, string locationId, string number, string rowName,
        Func<NumberCardCopy?> copy, Func<long>? now, Func<TimeSpan, CancellationToken, Task>? delay, ICoreLog? log,
        NumberCardQueue queue)
    {
        _api = api;
        _owner = ownerId;
        _location = locationId;
        _copy = copy;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? Task.Delay;
        _log = log;
        _queue = queue;
        State = new NumberCardState { Number = number, RowName = rowName };
    }

    public event Action<NumberCardState>? Changed;
    /// <summary>A fresh card arrived, with when it was read.</summary>
    public event Action<PhoneNumberCard, long>? Loaded;
    /// <summary>The fresh card as the server sent it, for the disk cache.</summary>
    public event Action<string>? LoadedRaw;
    /// <summary>The user may not see this card; remembered copies must go.</summary>
    public event Action? Denied;
    /// <summary>The phone-book entry changed on the server.</summary>
    public event Action<PhoneNumberSaveResult>? Saved;
    /// <summary>The number's identity (book, caller card, CRM) changed.</summary>
    public event Action? CallerChanged;

    public NumberCardState State { get; private set; }
    public string Number => State.Number;

    private void Set(NumberCardState s)
    {
        if (_closed || s == State) return;
        State = s;
        Changed?.Invoke(s);
    }

    /// <summary>Reads the card; a remembered copy shows meanwhile. A 403 clears the card.</summary>
    public async Task LoadAsync()
    {
        if (State.Card is null && _copy() is { } copy)
            Set(WithCard(State, copy.Card) with { FromCache = true, FetchedAt = copy.At });
        Set(State with { Loading = true });
        var before = State.Card;
        try
        {
            var answer = await _api.NumberCardRawAsync(_owner, _location, Number, _cts.Token);
            var card = answer.Deserialize<PhoneNumberCard>(PhoneJson.Options)
                ?? throw new PhoneApiException(200, "bad_response", "empty number card");
            var at = _now();
            Set(WithCard(State, card) with
            {
                Loading = false, FromCache = false, Forbidden = false, Error = null, FetchedAt = at, MoreFailed = false,
            });
            if (_closed) return;
            Loaded?.Invoke(card, at);
            LoadedRaw?.Invoke(answer.GetRawText());
            if (before is not null && (before.Book != card.Book || before.ShownName != card.ShownName))
                Saved?.Invoke(new PhoneNumberSaveResult(card.Book, card.ShownName));
            if (before is not null && (before.Caller != card.Caller || before.Crm != card.Crm)) CallerChanged?.Invoke();
        }
        catch (PhoneApiException e) when (e.Status == 403)
        {
            Set(State with { Loading = false, Forbidden = true, Card = null, FromCache = false });
            if (!_closed) Denied?.Invoke();
        }
        catch (PhoneApiException e)
        {
            Set(State with { Loading = false, Error = e.Code.Length > 0 ? e.Code : e.Status.ToString(), FromCache = State.Card is not null });
            throw;
        }
    }

    /// <summary>A queued write of this number was delivered: the card is read again, the draft kept.</summary>
    public Task DeliveredAsync()
    {
        Set(State with { CrmQueued = false });
        return LoadAsync();
    }

    /// <summary>The next older page of the number's calls.</summary>
    public async Task MoreAsync()
    {
        if (State.NextBefore is not { } before || State.LoadingMore || State.Card is not { } card) return;
        Set(State with { LoadingMore = true, MoreFailed = false });
        try
        {
            var page = await _api.PbxLogAsync(_owner, _location, card.History.Scope, before, Number, _cts.Token);
            Set(State with { LoadingMore = false, Items = [.. State.Items, .. page.Items], NextBefore = page.NextBefore });
        }
        catch (PhoneApiException)
        {
            Set(State with { LoadingMore = false, MoreFailed = true });
            throw;
        }
    }

    public void EditName(string name) => Set(State with { Draft = State.Draft with { Name = name }, SaveNoteKey = null });
    public void EditDescription(string text) => Set(State with { Draft = State.Draft with { Description = text }, SaveNoteKey = null });

    public void Revert() => Set(State with
    {
        Draft = State.Draft with { Name = State.Draft.SavedName ?? "", Description = State.Draft.SavedDescription ?? "" },
        SaveNoteKey = null, SaveFailed = false,
    });

    /// <summary>Queues the phone-book entry; an emptied draft removes it.</summary>
    public async Task SaveAsync()
    {
        var draft = State.Draft;
        if (!draft.CanSave || State.Saving) return;
        var name = draft.Name.Trim();
        var description = draft.TrimmedDescription;
        Set(State with { Saving = true, SaveNoteKey = null, SaveFailed = false });
        var queued = await _queue.Phonebook(name, description);
        if (!queued)
        {
            Set(State with { Saving = false, SaveNoteKey = "BrdNumSaveFailed", SaveFailed = true });
            return;
        }
        var removed = draft.Removes;
        Set(State with
        {
            Saving = false,
            SaveNoteKey = removed ? "BrdNumRemoveQueued" : "BrdNumSaveQueued",
            Draft = new NumberCardDraft(name, description, removed ? null : name, removed ? null : description),
        });
        if (!_closed) CallerChanged?.Invoke();
    }

    /// <summary>Removes the entry: the draft is emptied and saved.</summary>
    public Task RemoveAsync()
    {
        Set(State with { Draft = State.Draft with { Name = "", Description = "" } });
        return SaveAsync();
    }

    public void OpenLink()
    {
        Set(State with { CrmLink = new CrmLinkSearch(Number, null, false, false, [], 0), CrmNote = null });
        _ = SearchAsync();
    }

    public void LinkQuery(string query)
    {
        if (State.CrmLink is not { } l || l.Query == query) return;
        Set(State with { CrmLink = l with { Query = query } });
        _ = SearchAsync(TimeSpan.FromMilliseconds(300));
    }

    public void LinkRole(string? role)
    {
        if (State.CrmLink is not { } l || l.Role == role) return;
        Set(State with { CrmLink = l with { Role = role } });
        _ = SearchAsync();
    }

    public void PickLink(PhoneCrmHit hit)
    {
        if (State.CrmLink is { } l) Set(State with { CrmLink = l with { Picked = hit } });
    }

    /// <summary>Queues the link of the number to the picked card.</summary>
    public async Task ConfirmLinkAsync()
    {
        if (State.CrmLink?.Picked is not { } hit) return;
        Set(State with { CrmBusy = true });
        var body = PhoneApi.CallerSaveBody(_location, "", Number, "link", hit.Name, null, hit.Id, PhoneApi.NewRequestId());
        var queued = await _queue.CallerSave(body, hit.Name);
        Set(State with
        {
            CrmBusy = false, CrmNote = queued ? CrmOutcome.Linked : CrmOutcome.LinkFailed, CrmNoteName = hit.Name,
            CrmQueued = queued, CrmLink = queued ? null : State.CrmLink,
        });
        if (queued && !_closed) CallerChanged?.Invoke();
    }

    public void CloseCrm()
    {
        _search?.Cancel();
        Set(State with { CrmLink = null, CrmCreate = null });
    }

    public void OpenCreate(string? prefill) => Set(State with
    {
        CrmCreate = new CrmCreateDraft(prefill ?? "", false, CrmRoleChoice.Customer, "", PhoneApi.NewRequestId()),
        CrmNote = null,
    });

    public void EditCreate(Func<CrmCreateDraft, CrmCreateDraft> edit)
    {
        if (State.CrmCreate is { } d) Set(State with { CrmCreate = edit(d) });
    }

    /// <summary>Queues the new CRM card; a failure keeps the draft so the form opens again.</summary>
    public async Task SaveCreateAsync()
    {
        if (State.CrmCreate is not { } d) return;
        var name = d.Name.Trim();
        if (name.Length == 0)
        {
            Set(State with { CrmNote = CrmOutcome.NameRequired });
            return;
        }
        Set(State with { CrmBusy = true });
        var body = PhoneApi.CallerSaveBody(_location, "", Number, "create", name, d.Note.Trim().Length > 0 ? d.Note.Trim() : null,
            null, d.RequestId);
        body["kind"] = d.Company ? "company" : "person";
        body["role"] = d.Role.ToString().ToLowerInvariant();
        var queued = await _queue.CallerSave(body, name);
        Set(State with
        {
            CrmBusy = false, CrmNote = queued ? CrmOutcome.Created : CrmOutcome.CreateFailed, CrmNoteName = name,
            CrmQueued = queued, CrmCreate = queued ? null : State.CrmCreate,
        });
        if (queued && !_closed) CallerChanged?.Invoke();
    }

    /// <summary>The page closed: requests stop and no more events are raised.</summary>
    public void Close()
    {
        _closed = true;
        _search?.Cancel();
        _cts.Cancel();
    }

    private async Task SearchAsync(TimeSpan? pause = null)
    {
        _search?.Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _search = cts;
        try
        {
            if (pause is { } p) await _delay(p, cts.Token);
            if (State.CrmLink is not { } l) return;
            Set(State with { CrmLink = l with { Loading = true, Failed = false } });
            var (items, total) = await _api.CrmSearchAsync(_owner, _location, l.Query.Trim(), l.Role, Number, cts.Token);
            if (cts.IsCancellationRequested || State.CrmLink is not { } now) return;
            Set(State with { CrmLink = now with { Loading = false, Items = items, Total = total } });
        }
        catch (OperationCanceledException) { }
        catch (PhoneApiException e)
        {
            _log?.Warn("calls", $"поиск CRM: {e.Status} {e.Code}");
            if (!cts.IsCancellationRequested && State.CrmLink is { } now)
                Set(State with { CrmLink = now with { Loading = false, Failed = true } });
        }
    }

    private static NumberCardState WithCard(NumberCardState s, PhoneNumberCard card) => s with
    {
        Card = card,
        Items = card.History.Items,
        NextBefore = card.History.NextBefore,
        // A draft being edited keeps its text; its saved side follows the book.
        Draft = s.Draft.Dirty
            ? s.Draft with { SavedName = card.Book?.Name, SavedDescription = card.Book is { } b ? b.Description ?? "" : null }
            : NumberCardDraft.Of(card.Book),
    };
}
