using System.Text.Json;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.UI.Controls;

namespace Garvora.Phone.Coach;

/// <summary>
/// The user's AI consent for this shell: the server's decision and offer
/// (<see cref="AiConsent.AiConsentAsync"/>), the local "not now" snooze, and the consent dialog
/// while it is open. A decision is applied at once and sent in the background; one that could not
/// be sent is sent again on the next <see cref="RefreshAsync"/>. The snooze and an unsent decision
/// live in <c>stateFile</c> (JSON <c>{snoozedUntil, pending}</c>).
/// </summary>
public sealed class AiConsentStore
{
    private readonly Func<PhoneApi?> _api;
    private readonly Func<bool> _onCall;
    private readonly string? _stateFile;
    private readonly ICoreLog _log;
    private AiConsentInfo _info = AiConsentInfo.None;
    private DateTimeOffset? _snoozedUntil;
    private AiConsentState? _pending;
    private GarvoraDialog? _closedForCall;
    private bool _refreshing;

    /// <param name="api">the signed-in session's API, null while signed out</param>
    /// <param name="onCall">whether a call is active (no background question then)</param>
    /// <param name="stateFile">where the snooze and an unsent decision are kept; null keeps them in memory</param>
    public AiConsentStore(Func<PhoneApi?> api, Func<bool> onCall, string? stateFile, ICoreLog? log = null)
    {
        _api = api;
        _onCall = onCall;
        _stateFile = stateFile;
        _log = log ?? NullCoreLog.Instance;
        LoadLocal();
    }

    public event Action? Changed;

    /// <summary>The consent dialog while it is shown; set and cleared by the dialog's owner.</summary>
    public GarvoraDialog? Open { get; set; }

    /// <summary>A background question is queued or shown.</summary>
    public bool Prompting { get; set; }

    /// <summary>The dialog was opened from a call.</summary>
    public bool AskedInCall { get; set; }

    /// <summary>The decision; an unsent local decision wins over the server's.</summary>
    public AiConsentState State => _pending ?? _info.State;

    /// <summary>Audio is processed in Yandex Cloud (else AWS).</summary>
    public bool Yandex => _info.Yandex;

    public string PrivacyUrl => _info.PrivacyUrl ?? AiConsent.DefaultPrivacyUrl;

    /// <summary>The user's name as staff, for taking on a call's work.</summary>
    public string? StaffName => _info.StaffName;

    /// <summary>AI features may run: the user granted consent and some place offers them.</summary>
    public bool CoachAllowed => State == AiConsentState.Granted && _info.Offered;

    /// <summary>Time to ask in the background.</summary>
    public bool ShouldPrompt => Open is null &&
        AiConsent.ShouldPrompt(_info with { State = State }, _snoozedUntil, DateTimeOffset.UtcNow, _onCall());

    /// <summary>Reads the server's decision and offer, and sends an unsent decision first.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (_refreshing || _api() is not { } api) return;
        _refreshing = true;
        try
        {
            var before = (State, CoachAllowed, Yandex, StaffName);
            _info = _pending is { } p ? await api.SetAiConsentAsync(p, ct) : await api.AiConsentAsync(ct);
            if (_pending is not null) { _pending = null; SaveLocal(); }
            if (before != (State, CoachAllowed, Yandex, StaffName)) Changed?.Invoke();
        }
        catch (PhoneApiException x)
        {
            _log.Debug("coach", "ai consent: " + x.Code);
        }
        catch (OperationCanceledException) { }
        finally { _refreshing = false; }
    }

    /// <summary>The user decided: yes or no. Clears the snooze.</summary>
    public void Set(bool granted)
    {
        _pending = granted ? AiConsentState.Granted : AiConsentState.Declined;
        _snoozedUntil = null;
        if (granted && !_info.Offered)
        {
            // The dialog is only shown where AI is offered; the server confirms on the send.
            _info = _info with { Offered = true };
        }
        SaveLocal();
        Changed?.Invoke();
        _ = RefreshAsync();
    }

    /// <summary>"Not now": ask again after <see cref="AiConsent.SnoozeFor"/>.</summary>
    public void Snooze()
    {
        _snoozedUntil = DateTimeOffset.UtcNow + AiConsent.SnoozeFor;
        SaveLocal();
        Changed?.Invoke();
    }

    /// <summary>A call began while the dialog was open: the dialog closes without recording anything.</summary>
    public void CloseForCall()
    {
        if (Open is not { } d) return;
        _closedForCall = d;
        d.RequestClose(false);
    }

    /// <summary>Whether <paramref name="dialog"/> was closed by <see cref="CloseForCall"/> (asked once).</summary>
    public bool ClosedForCall(GarvoraDialog dialog)
    {
        if (!ReferenceEquals(_closedForCall, dialog)) return false;
        _closedForCall = null;
        return true;
    }

    private void LoadLocal()
    {
        if (_stateFile is null || !File.Exists(_stateFile)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(_stateFile));
            var e = doc.RootElement;
            if (e.TryGetProperty("snoozedUntil", out var s) && s.ValueKind == JsonValueKind.String && s.TryGetDateTimeOffset(out var until)) _snoozedUntil = until;
            if (e.TryGetProperty("pending", out var p) && p.ValueKind == JsonValueKind.String
                && AiConsent.StateOf(p.GetString()) is var st && st != AiConsentState.Unknown) _pending = st;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            _log.Warn("coach", "ai consent state unreadable, starting clean", e);
        }
    }

    private void SaveLocal()
    {
        if (_stateFile is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_stateFile))!);
            var json = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["snoozedUntil"] = _snoozedUntil?.ToString("O"),
                ["pending"] = _pending is { } p ? AiConsent.Word(p) : null,
            });
            var tmp = _stateFile + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _stateFile, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Warn("coach", "ai consent state not saved", e);
        }
    }
}
