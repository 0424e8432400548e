using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;

namespace Garvora.Phone.DeskPhones;

/// <summary>Where claiming a free desk phone is.</summary>
public enum FreePhoneClaimStage { Present, InProgress, Ok, ClaimedElsewhere, Unavailable, Failed }

/// <summary>
/// A call's free desk phone and its claim: the stage, the phone's name, and the PhoneStrings key of
/// the outcome sentence ("{label}" filled in).
/// </summary>
public sealed record FreePhoneClaimState(string CallId, string PhoneId, FreePhoneClaimStage Stage, string? Label = null)
{
    public bool ShowsButton => Stage is FreePhoneClaimStage.Present or FreePhoneClaimStage.InProgress or FreePhoneClaimStage.Failed;
    public bool CanPress => Stage is FreePhoneClaimStage.Present or FreePhoneClaimStage.Failed;

    public string? MessageKey => Stage switch
    {
        FreePhoneClaimStage.Ok => "DphClaimOk",
        FreePhoneClaimStage.ClaimedElsewhere => "DphClaimElsewhere",
        FreePhoneClaimStage.Unavailable => "DphClaimUnavailable",
        FreePhoneClaimStage.Failed => "DphClaimFailed",
        _ => null,
    };
}

/// <summary>A free desk phone was claimed: which one, for which place.</summary>
public sealed record FreePhoneClaimed(string OwnerId, string LocationId, string PhoneId, string? Label);

/// <summary>
/// Claiming the free ("hot-desk") phone a call rang on, so it rings for the user from now on.
/// The claim is asked of the cloud; its state per call is kept for the ring row and the menu.
/// </summary>
/// <param name="place">the connected place (owner, location); null while none</param>
/// <param name="freePhoneOf">the free desk phone (id, name) a call rings on; null when none</param>
public sealed class FreePhoneClaims(PhoneApi api, Func<(string OwnerId, string LocationId)?> place,
    Func<PhoneCallView, (string PhoneId, string? Label)?> freePhoneOf)
{
    private readonly Dictionary<string, FreePhoneClaimState> _states = new(StringComparer.Ordinal);

    /// <summary>A call's claim state changed (its id).</summary>
    public event Action<string>? Changed;
    public event Action<FreePhoneClaimed>? Claimed;

    /// <summary>The call's claim; null when it rings on no free desk phone.</summary>
    public FreePhoneClaimState? StateOf(PhoneCallView call)
    {
        if (_states.TryGetValue(call.Id, out var s)) return s;
        return freePhoneOf(call) is { } phone ? new FreePhoneClaimState(call.Id, phone.PhoneId, FreePhoneClaimStage.Present, phone.Label) : null;
    }

    /// <summary>Claims the call's phone (<c>POST …/my/desk-phones/{id}/claim</c>); the outcome, or null when nothing to claim.</summary>
    public async Task<FreePhoneClaimState?> ClaimAsync(PhoneCallView call)
    {
        if (StateOf(call) is not { CanPress: true } s || place() is not var (owner, location)) return StateOf(call);
        Set(s with { Stage = FreePhoneClaimStage.InProgress });
        FreePhoneClaimState done;
        try
        {
            var answer = await api.SendAsync(HttpMethod.Post,
                PhoneApi.PlacePath(owner, location, "/my/desk-phones/" + Uri.EscapeDataString(s.PhoneId) + "/claim"),
                new JsonObject { ["callId"] = call.PbxCallId ?? call.Id }, PhoneApi.NewRequestId(), CancellationToken.None);
            var label = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("label", out var l) ? l.GetString() : null;
            done = s with { Stage = FreePhoneClaimStage.Ok, Label = label ?? s.Label };
            Set(done);
            Claimed?.Invoke(new FreePhoneClaimed(owner, location, s.PhoneId, done.Label));
            return done;
        }
        catch (PhoneApiException e)
        {
            done = s with
            {
                Stage = e.Code == "claimed" || e.Status == 409 ? FreePhoneClaimStage.ClaimedElsewhere
                    : e.Status is 404 or 410 ? FreePhoneClaimStage.Unavailable
                    : FreePhoneClaimStage.Failed,
            };
        }
        Set(done);
        return done;
    }

    private void Set(FreePhoneClaimState s)
    {
        _states[s.CallId] = s;
        Changed?.Invoke(s.CallId);
    }
}
