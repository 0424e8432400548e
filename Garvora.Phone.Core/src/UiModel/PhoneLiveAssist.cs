namespace Garvora.Phone.UiModel;

/// <summary>The two live-assist chips of a call.</summary>
public enum PhoneLiveAssistToggle { Transcript, Coach }

/// <summary>A chip is hidden, waits for AI consent, or works.</summary>
public enum PhoneLiveAssistChipState { Hidden, NeedsConsent, Enabled }

/// <summary>A wish sent to the call's assist session.</summary>
public enum PhoneLiveAssistChange { TranscriptOn, TranscriptOff, CoachOn, CoachOff }

/// <summary>Who said a transcript line.</summary>
public enum PhoneLiveAssistSpeaker { Me, Guest }

/// <summary>State of the call's audio capture for the assistant.</summary>
public enum PhoneLiveAssistCapture { Off, Starting, Live, Failed }

/// <summary>Rows of the call-quality sheet.</summary>
public enum PhoneLiveAssistQualityField { Score, Latency, Jitter, Loss, Bitrate, Codec, Path, Encryption }

/// <summary>Voice-quality tiers of the 0–5 score.</summary>
public enum PhoneLiveAssistQualityLevel { Bad, Poor, Fair, Good, Excellent }

/// <summary>Chip names and anchors.</summary>
public static class PhoneLiveAssistToggles
{
    public static string LabelKey(PhoneLiveAssistToggle t) => "LaChip" + t;
    public static string Anchor(PhoneLiveAssistToggle t) => "call-assist-" + t.ToString().ToLowerInvariant();
}

/// <summary>Speaker ids as the feed sends them ("me", "guest"), names and tones.</summary>
public static class PhoneLiveAssistSpeakers
{
    public static string Id(PhoneLiveAssistSpeaker s) => s.ToString().ToLowerInvariant();
    public static PhoneLiveAssistSpeaker? Of(string? id) => id?.ToLowerInvariant() switch
    {
        "me" or "agent" or "staff" => PhoneLiveAssistSpeaker.Me,
        "guest" or "caller" or "client" => PhoneLiveAssistSpeaker.Guest,
        _ => null,
    };
    public static string LabelKey(PhoneLiveAssistSpeaker s) => "LaSpeaker" + s;
    /// <summary>"accent" for the guest, whose words matter; "plain" for me.</summary>
    public static string Tone(PhoneLiveAssistSpeaker s) => s == PhoneLiveAssistSpeaker.Guest ? "accent" : "plain";
}

/// <summary>Quality-sheet row names, anchors and units.</summary>
public static class PhoneLiveAssistQualityFields
{
    public static string LabelKey(PhoneLiveAssistQualityField f) => "LaQuality" + f;
    public static string Anchor(PhoneLiveAssistQualityField f) => "call-quality-" + f.ToString().ToLowerInvariant();
    /// <summary>"score", "ms", "pct", "kbps", or "" for text rows.</summary>
    public static string Unit(PhoneLiveAssistQualityField f) => f switch
    {
        PhoneLiveAssistQualityField.Score => "score",
        PhoneLiveAssistQualityField.Latency or PhoneLiveAssistQualityField.Jitter => "ms",
        PhoneLiveAssistQualityField.Loss => "pct",
        PhoneLiveAssistQualityField.Bitrate => "kbps",
        _ => "",
    };
}

/// <summary>Names of the quality tiers.</summary>
public static class PhoneLiveAssistQualityLevels
{
    public static string LabelKey(PhoneLiveAssistQualityLevel l) => "LaLevel" + l;
}

/// <summary>Anchors and keys of the live-assist panel.</summary>
public static class PhoneLiveAssistModel
{
    public static string AnchorTranscriptLine(string speakerId) => "transcript-line-" + speakerId;
    public static string AnchorChecklistItem(string itemId) => "checklist-item-" + itemId;

    /// <summary>PhoneStrings key of why the feed paused; unknown reasons read as a general pause.</summary>
    public static string PausedKey(string? reason) => reason switch
    {
        "hold" => "LaPausedHold",
        "mute" => "LaPausedMute",
        "offline" => "LaPausedOffline",
        _ => "LaPaused",
    };

    /// <summary>Tier of a 0–5 score (MOS): 4.3+ excellent, 4.0 good, 3.6 fair, 3.1 poor, below bad.</summary>
    public static PhoneLiveAssistQualityLevel Level(double score) => score switch
    {
        >= 4.3 => PhoneLiveAssistQualityLevel.Excellent,
        >= 4.0 => PhoneLiveAssistQualityLevel.Good,
        >= 3.6 => PhoneLiveAssistQualityLevel.Fair,
        >= 3.1 => PhoneLiveAssistQualityLevel.Poor,
        _ => PhoneLiveAssistQualityLevel.Bad,
    };
}
