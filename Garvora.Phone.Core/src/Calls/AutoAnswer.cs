namespace Garvora.Phone.Calls;

/// <summary>Auto-answer of every call: off, or on for all calls.</summary>
public enum AutoAnswerMode { Off, All }

/// <summary>
/// The user's auto-answer choice: for every call (after <see cref="DelaySec"/>), and separately
/// for intercom/page calls the PBX asks this phone to pick up.
/// </summary>
public sealed record AutoAnswerSettings(AutoAnswerMode Mode = AutoAnswerMode.Off, int DelaySec = 0, bool Intercom = true)
{
    /// <summary>Auto-answer of every call is in effect, so the app shows its badge.</summary>
    public bool Badge => Mode == AutoAnswerMode.All;
}

/// <summary>Pick the call up after <see cref="DelaySec"/>; <see cref="Mute"/> starts it muted; <see cref="Kind"/> says why.</summary>
public sealed record AutoAnswerDecision(int DelaySec, bool Mute, string Kind);
