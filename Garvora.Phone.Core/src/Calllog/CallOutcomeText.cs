using System.Text.Json;
using Garvora.Phone.Api;

namespace Garvora.Phone.Calllog;

/// <summary>How a logged call ended, in one short line.</summary>
public static class CallOutcomeText
{
    /// <summary>
    /// "Missed", "No answer", "Answered by Anna", "Transferred to 102", "The guest hung up", a special
    /// outcome, or "" for an ordinary answered call. <paramref name="answeredByDisplay"/> names an extension.
    /// </summary>
    public static string Of(PhonePbxLogEntry e, IReadOnlySet<string> myExtensions, string guest, PbxWords words,
        Func<string, string?>? answeredByDisplay)
    {
        var t = words.Texts;
        if (e.Special is { } special) return t.SpecialLabel(special);
        if (PbxTraceText.ColleagueAnswered(e, t) is { } colleague) return colleague;
        if (e.AnsweredBy is { } by && by.Extension is { } ext && !myExtensions.Contains(ext) && e.Direction != "outbound")
            return t.Text("LogAnsweredBy", "Answered by {name}",
                ("name", answeredByDisplay?.Invoke(ext) ?? PbxTraceText.Party(by, words)));
        if (e.TransferredTo is { } to) return t.Text("LogTransferredTo", "Transferred to {name}", ("name", PbxTraceText.Party(to, words)));
        return e.TalkSec > 0 ? "" : PbxTraceText.Status(e, words, guest);
    }
}

/// <summary>Parties and outcomes of the PBX call trace.</summary>
public static class PbxTraceText
{
    /// <summary>A party by name, else "ext. 101", else its number.</summary>
    public static string Party(PhonePbxParty p, PbxWords words) =>
        !string.IsNullOrWhiteSpace(p.Name) ? p.Name!
        : p.Extension is { Length: > 0 } ext ? words.Extension(ext)
        : p.Number ?? "—";

    /// <summary>A party with its number: "Anna (101)", "+49 30 1234".</summary>
    public static string PartyTitle(PhonePbxParty p, PbxWords words)
    {
        var number = p.Extension ?? p.Number;
        return !string.IsNullOrWhiteSpace(p.Name) && number is not null && number != p.Name ? $"{p.Name} ({number})" : Party(p, words);
    }

    /// <summary>"Answered by Anna" when a colleague took the call in the user's place; else null.</summary>
    public static string? ColleagueAnswered(PhonePbxLogEntry e, PhoneTexts texts) =>
        e.AnsweredByColleague is { Length: > 0 } name ? texts.Text("LogAnsweredBy", "Answered by {name}", ("name", name)) : null;

    /// <summary>
    /// A step of the route: "Ringing Anna (101)", "Anna answered", "Transferred by Anna", "Queue Sales",
    /// "Voicemail", "The caller hung up", "Menu"; a result other than success ("no_answer", "busy"…) is
    /// added and marks the line.
    /// </summary>
    public static PbxTraceLine Step(PhonePbxStep step, PbxWords words, string guest)
    {
        var t = words.Texts;
        var who = step.Party is { } p ? PartyTitle(p, words) : "";
        var text = step.Kind switch
        {
            "ring" => t.Text("TraceRing", "Ringing {who}", ("who", who)),
            "answer" => t.Text("TraceAnswer", "{who} answered", ("who", who)),
            "transfer" => t.Text("TraceTransfer", "Transferred by {who}", ("who", who)),
            "queue" => t.Text("TraceQueue", "Queue {who}", ("who", who)),
            "voicemail" => t.Text("TraceVoicemail", "Voicemail"),
            "hangup" => step.Party is null ? t.Text("LogGuestHungUp", "The {guest} hung up", ("guest", guest))
                : t.Text("TraceHangup", "{who} hung up", ("who", who)),
            "ivr" => t.Text("TraceIvr", "Voice menu"),
            var other => other,
        };
        var warn = step.Result is { Length: > 0 } r && r is not ("ok" or "answered" or "done");
        if (warn) text += " · " + t.Text("TraceResult" + PhoneTexts.Pascal(step.Result!), step.Result!.Replace('_', ' '));
        return new PbxTraceLine(text.Trim(), warn, [.. (step.Targets ?? []).Select(x => PartyTitle(x, words))]);
    }

    /// <summary>The call's status: answered, missed, no answer, or the guest hung up while it rang.</summary>
    public static string Status(PhonePbxLogEntry e, PbxWords words, string guest)
    {
        var t = words.Texts;
        if (e.TalkSec > 0) return t.Text("LogAnswered", "Answered");
        if (e.Direction == "outbound") return t.Text("LogNoAnswer", "No answer");
        if (e.HangupBy == "caller") return t.Text("LogGuestHungUp", "The {guest} hung up", ("guest", guest));
        return e.IsMissed ? t.Text("LogMissed", "Missed") : t.Text("LogNoAnswer", "No answer");
    }
}

/// <summary>One line of the call's route: its text, whether it went wrong, and the parties it reached.</summary>
public sealed record PbxTraceLine(string Text, bool Warn, IReadOnlyList<string> TargetList);

/// <summary>What a place calls its callers: guest, patient, customer — by the place's business.</summary>
public static class VerticalTerms
{
    /// <summary>The terms key of a place profile (<c>profile.location.json</c>): "TermGuest" + its vertical.</summary>
    public static string? KeyOfProfile(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && (doc.RootElement.TryGetProperty("vertical", out var v) || doc.RootElement.TryGetProperty("business", out v))
                && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s
                ? "TermGuest" + PhoneTexts.Pascal(s) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The word for the caller, "caller" when the place has no known business.</summary>
    public static string Guest(string? key, PhoneTexts texts) =>
        (key is null ? null : texts.Get(key)) ?? texts.Text("TermGuest", "caller");
}
