namespace Garvora.Phone.Api;

/// <summary>
/// A colleague in the place's directory: their number and name, whether it is the user
/// (<paramref name="Me"/>), presence (<c>available</c>, <c>talking</c>, <c>ringing</c>, <c>away</c>,
/// <c>offline</c>…) with its direction and start (ISO time), and the entry kind (<c>person</c>, <c>group</c>, <c>room</c>, <c>bot</c>).
/// </summary>
public sealed record PhoneDirectoryEntry(
    string Extension,
    string Name,
    bool Me = false,
    string? Presence = null,
    bool? InCall = null,
    string? Direction = null,
    string? Since = null,
    string? Kind = null);

/// <summary>The directory answer; <paramref name="Live"/> is false while the presence it reports is not current.</summary>
public sealed record PhoneDirectory(IReadOnlyList<PhoneDirectoryEntry> Items, bool Live = true);

/// <summary>A conference room of the place.</summary>
public sealed record PhoneConference(string Extension, string Title, bool Enabled = true, int MaxMembers = 0, string? Pin = null);

/// <summary>The signed-in staff member, as the place's staff API sees them.</summary>
public sealed record PhoneStaffMe(bool IsOwner);

/// <summary>"My translation language": the user's own choice (null: follow the place), the place's default, the one in effect, who set it, and whether the user may change it.</summary>
public sealed record MyTranslateLang(string? Lang, string Default, string Effective, string? By, bool Editable);
