using System;
using System.Collections.Generic;
using Garvora.Phone.Api;

namespace Garvora.Phone.Ui;

/// <summary>
/// "Open the client card on answer": once per answered incoming call whose caller is a client of
/// the business, the client's card in the business web app.
/// </summary>
public sealed class OpenClientOnAnswer
{
    private readonly HashSet<string> _decided = new(StringComparer.Ordinal);

    /// <summary>The client to open for this call; null when the setting is off, the call was not answered here, is outgoing, has no client, or was decided before.</summary>
    public string? Decide(string callId, bool enabled, bool answered, bool outgoing, PhoneCallerCard? card)
    {
        if (!enabled || !answered || outgoing || card?.Counterparty is not { Id.Length: > 0 } client) return null;
        return _decided.Add(callId) ? client.Id : null;
    }

    /// <summary>The client's card in the business web app (<c>{base}/{lang}/clients/{id}</c>); null unless the base is https.</summary>
    public static string? Url(string adminWebBase, string lang, string counterpartyId)
    {
        var baseUrl = (adminWebBase ?? "").Trim().TrimEnd('/');
        if (!baseUrl.StartsWith("https://", StringComparison.Ordinal)) return null;
        return $"{baseUrl}/{(string.IsNullOrWhiteSpace(lang) ? "en" : lang)}/clients/{Uri.EscapeDataString(counterpartyId)}";
    }
}
