using Garvora.Core.Support;

namespace Garvora.Phone.Calls;

/// <summary>Why a second call was started beside a call: to ask first, to bring into a room, or to park.</summary>
public enum ConsultPurpose { Ask, AddToRoom, Park }

/// <summary>A conference room this phone hosts: who is in it, and whom adding failed.</summary>
public sealed record RoomInfo(IReadOnlyList<string> Members, IReadOnlyList<string> NotJoined);

/// <summary>A park in progress: what to say, the test id, and whether "done" can be pressed.</summary>
public sealed record ParkInfo(PhoneText Text, string TestId, bool CanComplete);

/// <summary>The call legs the features work with.</summary>
public interface ICallLegs
{
    IReadOnlyList<PhoneCallView> Calls { get; }
    event Action? Changed;
    string? Dial(string number, string? name, string? place);
    string? PlaceOf(string id);
    void Hold(string id, bool on);
    void Hangup(string id);
    bool TransferBlind(string id, string target);
    bool TransferAttended(string heldId, string consultId);
}

/// <summary>The engine as the features' call legs.</summary>
public sealed class EngineCallLegs(PhoneEngine engine) : ICallLegs
{
    public IReadOnlyList<PhoneCallView> Calls => engine.Calls;
    public event Action? Changed { add => engine.Changed += value; remove => engine.Changed -= value; }
    public string? Dial(string number, string? name, string? place) => engine.Dial(number, name, place: place);
    public string? PlaceOf(string id) => engine.PlaceOf(id);
    public void Hold(string id, bool on) => engine.Hold(id, on);
    public void Hangup(string id) => engine.Hangup(id);
    public bool TransferBlind(string id, string target) => engine.TransferBlind(id, target);
    public bool TransferAttended(string heldId, string consultId) => engine.TransferAttended(heldId, consultId);
}

/// <summary>
/// Conference and park on top of the call legs. A merge dials a PBX room (<c>room-&lt;id&gt;</c>)
/// and hands both calls into it, so this phone's call becomes the room's host leg; adding to a
/// room asks the new party first, then hands it in. Park dials the PBX's park service
/// (<see cref="ParkNumber"/>) beside the call, then joins the call to it.
/// </summary>
public sealed class CallFeatures
{
    /// <summary>The PBX's park service number.</summary>
    public const string ParkNumber = "park";

    private readonly ICallLegs _legs;
    private readonly ICoreLog? _log;
    private readonly Dictionary<string, (string Other, ConsultPurpose Purpose)> _consults = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Held, string Consult)> _merges = new(StringComparer.Ordinal);
    private readonly HashSet<string> _parking = new(StringComparer.Ordinal);

    private sealed class Room(string number)
    {
        public string Number { get; } = number;
        public List<string> Members { get; } = [];
        public List<string> NotJoined { get; } = [];
        public List<(string Id, string Name)> Joining { get; } = [];
    }

    public CallFeatures(ICallLegs legs, ICoreLog? log)
    {
        _legs = legs;
        _log = log;
        legs.Changed += OnLegs;
    }

    /// <summary>The room's name as the room leg shows it.</summary>
    public string RoomName { get; set; } = "Conference";

    public event Action? Changed;
    /// <summary>Something to tell the user.</summary>
    public event Action<PhoneText>? Notice;

    /// <summary>The second call started beside this one and not finished yet.</summary>
    public string? ConsultFor(string id) => _consults.TryGetValue(id, out var c) && Alive(c.Other) ? c.Other : null;

    /// <summary>Holds the call and dials <paramref name="target"/> beside it; the new call's id, or null when another call is in the way.</summary>
    public string? StartConsult(string id, string target, string? name, ConsultPurpose purpose)
    {
        if (ConsultFor(id) is not null || _legs.Calls.Any(c => c.Id != id && c.IsActive)) return null;
        _legs.Hold(id, true);
        var other = _legs.Dial(target, name, _legs.PlaceOf(id));
        if (other is null) { _legs.Hold(id, false); return null; }
        _consults[id] = (other, purpose);
        Changed?.Invoke();
        return other;
    }

    /// <summary>Starts parking the call: dials the park service beside it.</summary>
    public string? StartPark(string id) => StartConsult(id, ParkNumber, null, ConsultPurpose.Park);

    /// <summary>The park state when <paramref name="consult"/> is a park leg; null otherwise.</summary>
    public ParkInfo? Park(PhoneCallView consult) =>
        _consults.Values.Any(c => c.Other == consult.Id && c.Purpose == ConsultPurpose.Park)
            ? new ParkInfo(PhoneText.Of(consult.IsTalking ? "ParkReady" : "ParkCalling"), "call_park_state", consult.IsTalking)
            : null;

    public bool Parking(string id) => _parking.Contains(id);

    /// <summary>Joins the held call to the park leg: the PBX keeps it parked and this phone is free.</summary>
    public void CompletePark(string heldId, string consultId)
    {
        if (!_parking.Add(heldId)) return;
        Changed?.Invoke();
        if (!_legs.TransferAttended(heldId, consultId))
        {
            _parking.Remove(heldId);
            Notice?.Invoke(PhoneText.Of("ParkFailed"));
            Changed?.Invoke();
        }
    }

    public bool Merging(string id) => _merges.Values.Any(m => m.Held == id || m.Consult == id);

    /// <summary>Both calls can go into a room: conferences are allowed, the consult call talks, no merge runs.</summary>
    public bool CanMerge(string heldId, PhoneCallView consult, bool conferenceAllowed) =>
        conferenceAllowed && consult.IsTalking && !Merging(heldId) && !Merging(consult.Id)
        && _legs.Calls.Any(c => c.Id == heldId && c.IsTalking);

    /// <summary>
    /// Dials a new room; once this phone is in it, both calls are handed in and this call is the
    /// room's host leg. When the held call already hosts a room, only the consult call is handed in.
    /// </summary>
    public void Merge(string heldId, string consultId)
    {
        var consult = _legs.Calls.FirstOrDefault(c => c.Id == consultId);
        if (consult is null) return;
        if (_rooms.TryGetValue(heldId, out var room))
        {
            Join(room, consultId, consult.Name ?? consult.Number);
            _consults.Remove(heldId);
            _legs.Hold(heldId, false);
            Changed?.Invoke();
            return;
        }
        var number = "room-" + Guid.NewGuid().ToString("N")[..8];
        var roomId = _legs.Dial(number, RoomName, _legs.PlaceOf(heldId));
        if (roomId is null) { Notice?.Invoke(PhoneText.Of("ConferenceFailed")); return; }
        _rooms[roomId] = new Room(number);
        _merges[roomId] = (heldId, consultId);
        _consults.Remove(heldId);
        _log?.Info("call", $"конференция {number}: {heldId} + {consultId}");
        Changed?.Invoke();
    }

    /// <summary>The room this call hosts; null when it hosts none.</summary>
    public RoomInfo? HostRoom(string id) => _rooms.TryGetValue(id, out var r) && !_merges.ContainsKey(id)
        ? new RoomInfo([.. r.Members], [.. r.NotJoined]) : null;

    /// <summary>The call is a leg of a room (its number is a room).</summary>
    public bool IsRoomCall(PhoneCallView c) => c.Number.StartsWith("room-", StringComparison.Ordinal) || _rooms.ContainsKey(c.Id);

    /// <summary>Clears the "could not add" notes of a room.</summary>
    public void DismissNotes(string id)
    {
        if (!_rooms.TryGetValue(id, out var r) || r.NotJoined.Count == 0) return;
        r.NotJoined.Clear();
        Changed?.Invoke();
    }

    private bool Alive(string id) => _legs.Calls.Any(c => c.Id == id && c.IsActive);

    private void Join(Room room, string callId, string name)
    {
        room.Joining.Add((callId, name));
        if (!_legs.TransferBlind(callId, room.Number))
        {
            room.Joining.RemoveAll(j => j.Id == callId);
            room.NotJoined.Add(name);
        }
    }

    private void OnLegs()
    {
        var calls = _legs.Calls;
        foreach (var (roomId, m) in _merges.ToList())
        {
            var roomCall = calls.FirstOrDefault(c => c.Id == roomId);
            if (roomCall is null) // the room never answered: both calls stay as they were
            {
                _merges.Remove(roomId);
                _rooms.Remove(roomId);
                Notice?.Invoke(PhoneText.Of("ConferenceFailed"));
                continue;
            }
            if (!roomCall.IsTalking) continue;
            _merges.Remove(roomId);
            var room = _rooms[roomId];
            foreach (var id in new[] { m.Held, m.Consult })
                if (calls.FirstOrDefault(c => c.Id == id) is { } c) Join(room, id, c.Name ?? c.Number);
        }
        foreach (var room in _rooms.Values)
            foreach (var j in room.Joining.ToList().Where(j => calls.All(c => c.Id != j.Id)))
            {
                room.Joining.Remove(j);
                room.Members.Add(j.Name);
            }
        foreach (var id in _rooms.Keys.Where(id => calls.All(c => c.Id != id)).ToList()) _rooms.Remove(id);
        foreach (var id in _consults.Keys.Where(id => calls.All(c => c.Id != id)).ToList()) _consults.Remove(id);
        _parking.RemoveWhere(id => calls.All(c => c.Id != id));
        Changed?.Invoke();
    }
}
