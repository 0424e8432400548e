using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Strings;
using Garvora.Voip;

namespace Garvora.Phone;

/// <summary>How the shell's autonomy banner is coloured.</summary>
public enum PaBannerTone { Info, Warning, Danger }

/// <summary>
/// What the phone can do without the cloud, read from the line, the last audio path, the relay
/// (TURN) access, the cloud circuit and the PBX's autonomy grant.
/// </summary>
public sealed record PaAxes(bool Registered, bool CloudDown, bool AudioSeen, long? GrantLeftMs, long? TurnLeftMs);

/// <summary>The banner for <see cref="PaAxes"/>: one primary line (id, text, tone) and its chips.</summary>
public sealed record PaBanner(string? PrimaryId, string? PrimaryText, PaBannerTone Tone, IReadOnlyList<(string Name, string Value)> Chips);

/// <summary>The shell's "autonomy" banner: the cloud is down but the phone works, or it does not.</summary>
public static class PaStartView
{
    /// <summary>Relay access that ends within this time gets its chip.</summary>
    public static readonly TimeSpan TurnWarnBefore = TimeSpan.FromHours(1);

    public static PaAxes Axes(PhoneLineState line, (MediaPath Media, long At)? lastMedia, DateTimeOffset? turnExpiresAt,
        CloudCircuitState circuit, PaGrant? grant, long nowMs) =>
        new(line.Registered, circuit == CloudCircuitState.Down, lastMedia is not null,
            grant is { } g && g.UntilMs > nowMs ? g.UntilMs - nowMs : null,
            turnExpiresAt is { } t ? t.ToUnixTimeMilliseconds() - nowMs : null);

    public static PaBanner Banner(PaAxes axes, PaGrant? grant, long nowMs, string lang)
    {
        var chips = new List<(string, string)>();
        if (axes.GrantLeftMs is not null && grant is not null)
            chips.Add(("grant", Text(nameof(PhoneStrings.PaChipGrant), lang, grant.UntilMs)));
        if (axes.TurnLeftMs is { } turn && turn <= TurnWarnBefore.TotalMilliseconds)
            chips.Add(("turn", turn <= 0
                ? PhoneStrings.Table.Get(nameof(PhoneStrings.PaChipTurnExpired), lang)
                : Text(nameof(PhoneStrings.PaChipTurn), lang, nowMs + turn)));
        // With the cloud up there is no autonomy to tell about; the chips still warn.
        if (!axes.CloudDown) return new(null, null, PaBannerTone.Info, chips);
        var (id, tone) = (axes.Registered, axes.AudioSeen) switch
        {
            (true, true) => ("cloudDownPhoneWorks", PaBannerTone.Warning),
            (true, false) => ("checkingAudio", PaBannerTone.Info),
            _ => ("cloudDownNoLine", PaBannerTone.Danger),
        };
        var key = id switch
        {
            "cloudDownPhoneWorks" => nameof(PhoneStrings.PaCloudDownPhoneWorks),
            "checkingAudio" => nameof(PhoneStrings.PaCheckingAudio),
            _ => nameof(PhoneStrings.PaCloudDownNoLine),
        };
        return new(id, PhoneStrings.Table.Get(key, lang), tone, chips);
    }

    private static string Text(string key, string lang, long atMs) =>
        PhoneStrings.Table.Get(key, lang).Replace("{time}",
            DateTimeOffset.FromUnixTimeMilliseconds(atMs).ToLocalTime().ToString("HH:mm"));
}

/// <summary>Reads of the PBX that screens try before the cloud.</summary>
public static class PaPbxReads
{
    /// <summary>The PBX's conference rooms; when the PBX does not answer, the rooms cached for
    /// this account (null: none, the caller asks the cloud).</summary>
    public static async Task<IReadOnlyList<PhoneConference>?> RoomsAsync(PhoneHost.PaReads reads,
        IReadOnlyList<PhoneConference>? cached) =>
        await reads.RoomsAsync() ?? cached;
}
