using System.Globalization;
using System.Runtime.CompilerServices;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calllog;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui;
using Garvora.UI.Localization;

namespace Garvora.Phone.Calls;

/// <summary>
/// The caller cards of one shell: loads a number's card once (<see cref="CardFor"/>), keeps it
/// for <see cref="Peek"/>, tells when one arrives, and builds the caller's lines from it.
/// </summary>
public sealed class IncomingCallerHub
{
    private static readonly ConditionalWeakTable<PhoneShell, IncomingCallerHub> ByShell = [];

    private readonly PhoneShell _shell;
    private readonly Dictionary<string, PhoneCallerCard?> _cards = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<PhoneCallerCard?>> _loading = new(StringComparer.Ordinal);

    private IncomingCallerHub(PhoneShell shell) => _shell = shell;

    public static IncomingCallerHub Of(PhoneShell shell) => ByShell.GetValue(shell, s => new IncomingCallerHub(s));

    /// <summary>A number's card came (or turned out to be none).</summary>
    public event Action<string>? CardArrived;

    /// <summary>The culture cards format money and dates in: the UI language's.</summary>
    public static CultureInfo UiCulture() => IncomingCaller.Culture(GarvoraLanguage.Current);

    /// <summary>The card already loaded for a number; null when none (yet).</summary>
    public PhoneCallerCard? Peek(string number) => _cards.GetValueOrDefault(number);

    /// <summary>The number's caller card, loaded once per number; null for internal numbers, no account, or no card.</summary>
    public Task<PhoneCallerCard?> CardFor(string number, string? callId = null)
    {
        if (_cards.TryGetValue(number, out var known)) return Task.FromResult(known);
        if (_loading.TryGetValue(number, out var running)) return running;
        if (!IncomingCaller.External(number) || _shell.Host.Connector.Account is null) return Task.FromResult<PhoneCallerCard?>(null);
        return _loading[number] = LoadAsync(number);
    }

    /// <summary>The call with the best name known for its caller.</summary>
    public PhoneCallView Apply(PhoneCallView call) =>
        Pick(call.Number, call.NameResolved ? null : call.Name) is { Name: { } name } && name != call.Name
            ? call with { Name = name, NameResolved = true } : call;

    /// <summary>The caller's name from the card, the user's contacts, the directory, then what the call signalled.</summary>
    public CallerNamePick Pick(string number, string? signaling) => IncomingCaller.PickName(
        Peek(number)?.Counterparty?.Name, null, _shell.Data.NameOf(number) is { } n && n != number ? n : null, signaling, number);

    /// <summary>The words the caller lines are made of, and the place's word for a guest.</summary>
    public (PhoneTexts Texts, string? Guest) Words() => (CallsHub.Texts, CallsHub.Of(_shell).Guest);

    /// <summary>The lines of the caller card: title, where the name came from, the line it came on, the chips.</summary>
    public CallerLines Lines(PhoneCallView call, string? signaling)
    {
        var (t, _) = Words();
        var card = Peek(call.Number);
        var pick = Pick(call.Number, signaling);
        return new CallerLines(new CallerTitle(pick.Name ?? call.Number), IncomingCaller.SourceText(pick.Source, t),
            card?.Counterparty is not null ? t.Text("IncKindClient", "Client") : null,
            CallerExtras.NumberOrigin(call.Number, call.LineNumber, pick.Source, card is not null, t,
                iso => CallerExtras.CountryName(iso, t.Language))?.Text,
            null, CallLine.Full(call.Line, call.LineNumber), IncomingCaller.ChipLabels(card, t));
    }

    /// <summary>"The caller heard: …" when the call says which greeting was played.</summary>
    public string? GreetingHint(PhoneCallView call) =>
        string.IsNullOrWhiteSpace(call.Greeting) ? null : PhoneStrings.IncGreetingHint(call.Greeting.Trim());

    private async Task<PhoneCallerCard?> LoadAsync(string number)
    {
        PhoneCallerCard? card = null;
        try { card = await _shell.Data.CallerCardAsync(number); }
        catch (PhoneApiException e) { _shell.Host.Log.Warn("card", $"карточка звонящего: {e.Status} {e.Code}"); }
        finally { _loading.Remove(number); }
        if (card is not null || !_cards.ContainsKey(number)) _cards[number] = card is { IsEmpty: false } ? card : null;
        CardArrived?.Invoke(number);
        return _cards[number];
    }
}

/// <summary>The phone's text of a <see cref="PhoneText"/>.</summary>
public static class PhoneTextStrings
{
    extension(PhoneText text)
    {
        public string T() => PhoneStrings.Table.Format(text.Key, [.. text.Args.Select(a => (a.Key, (object?)a.Value))]);
    }
}
