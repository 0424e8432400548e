using Garvora.Phone.UiModel;
using Garvora.Voip;

namespace Garvora.Phone.Calls;

/// <summary>Voice quality of a call from its media figures.</summary>
public static class VoiceQuality
{
    /// <summary>Tiers of the mean opinion score.</summary>
    public enum Level { Bad, Poor, Fair, Good, Excellent }

    /// <summary>Tier of a MOS: 4.3+ excellent, 4.0 good, 3.6 fair, 3.1 poor, below bad.</summary>
    public static Level Of(double mos) => mos switch
    {
        >= 4.3 => Level.Excellent,
        >= 4.0 => Level.Good,
        >= 3.6 => Level.Fair,
        >= 3.1 => Level.Poor,
        _ => Level.Bad,
    };

    /// <summary>
    /// MOS (1..4.5) by the simplified E-model: delay is round trip / 2 plus twice the jitter plus
    /// 10 ms of codec time; loss takes off 2.5 R per percent. The runtime's own MOS wins.
    /// </summary>
    public static double Mos(MediaStats s)
    {
        if (s.Mos is { } own) return own;
        var delay = (s.RttMs ?? 0) / 2 + 2 * (s.JitterMs ?? 0) + 10;
        var r = 93.2 - (delay < 160 ? delay / 40 : (delay - 120) / 10) - 2.5 * LossPct(s);
        r = Math.Clamp(r, 0, 100);
        return Math.Clamp(1 + 0.035 * r + 7e-6 * r * (r - 60) * (100 - r), 1, 4.5);
    }

    /// <summary>Lost packets in percent of all expected.</summary>
    public static double LossPct(MediaStats s) =>
        (s.PacketsLost ?? 0) + (s.PacketsReceived ?? 0) is > 0 and var all ? 100.0 * (s.PacketsLost ?? 0) / all : 0;
}

/// <summary>One value of the quality sheet.</summary>
public abstract record LiveQualityValue
{
    public sealed record Number(double Value, int Decimals) : LiveQualityValue;
    public sealed record Text(string Value) : LiveQualityValue;
    /// <summary>A PhoneStrings key.</summary>
    public sealed record Key(string Value) : LiveQualityValue;
    public sealed record Encryption(bool Encrypted) : LiveQualityValue;
}

/// <summary>The figures of the quality sheet, measured on this phone.</summary>
public sealed record LiveQualityFigures(double Score, MediaStats Stats)
{
    /// <summary>The value of a sheet row; null when the runtime did not measure it.</summary>
    public LiveQualityValue? Value(PhoneLiveAssistQualityField field) => field switch
    {
        PhoneLiveAssistQualityField.Score => new LiveQualityValue.Number(Score, 1),
        PhoneLiveAssistQualityField.Latency when Stats.RttMs is { } rtt => new LiveQualityValue.Number(rtt, 0),
        PhoneLiveAssistQualityField.Jitter when Stats.JitterMs is { } j => new LiveQualityValue.Number(j, 1),
        PhoneLiveAssistQualityField.Loss when Stats.PacketsReceived is not null => new LiveQualityValue.Number(VoiceQuality.LossPct(Stats), 1),
        PhoneLiveAssistQualityField.Codec when Stats.Codec is { } c => new LiveQualityValue.Text(c),
        PhoneLiveAssistQualityField.Path when Stats.MediaPath is { } p => new LiveQualityValue.Key("MediaPath" + (p == MediaPath.Host ? "Direct" : "Turn" + p.ToString()[5..])),
        // WebRTC media is always SRTP.
        PhoneLiveAssistQualityField.Encryption => new LiveQualityValue.Encryption(true),
        _ => null,
    };
}

/// <summary>The quality of a talking call: the sheet's figures, the tier, and whether loss or jitter make it choppy.</summary>
public sealed record CallQuality(LiveQualityFigures Figures, VoiceQuality.Level Level, bool Unstable)
{
    public static CallQuality Of(MediaStats s)
    {
        var mos = VoiceQuality.Mos(s);
        return new CallQuality(new LiveQualityFigures(Math.Round(mos / 4.5 * 5, 1), s), VoiceQuality.Of(mos),
            VoiceQuality.LossPct(s) >= 3 || s.JitterMs >= 40);
    }
}
