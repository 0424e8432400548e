using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Core.Support;
using Garvora.Phone.Calls;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.Platform;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Ui;

/// <summary>
/// The desktop notification of a ringing call, with Answer, Decline and the caller's details.
/// Its text follows the caller card and the ring board (<see cref="RingToastFeed"/>) while the
/// call rings.
/// </summary>
internal sealed class IncomingToast
{
    public const string Surface = "phone";
    public const string Group = "incoming";
    public const string Type = "incoming";

    private readonly WindowsToastPresenter? _presenter;
    private readonly ICoreLog _log;

    /// <summary>The shown toasts by call id: the call and its text lines.</summary>
    private readonly Dictionary<string, Shown> _shown = new(StringComparer.Ordinal);

    private sealed record Shown(PhoneCallView Call, bool Silent, string? Channel, string? Translate, string? Reason, string? Ring);

    public IncomingToast(ICoreLog log)
    {
        _log = log;
        // Without a presenter Show returns false and the incoming window is used instead.
        try { _presenter = new WindowsToastPresenter("Garvora.Phone", PhoneWindow.AppTitle, package: WindowsAppPaths.Package(), log: log); }
        catch (Exception e) when (e is not OutOfMemoryException) { log.Warn("notify", "toast входящего недоступен", e); }
    }

    /// <summary>Shows the toast; false when notifications are unavailable. <paramref name="silent"/>: the ringtone plays on its own (or is muted).</summary>
    public bool Show(PhoneCallView call, bool silent, string? channel, string? translate)
    {
        if (_presenter is null || _presenter.Disabled) return false;
        if (!Post(new Shown(call, silent, channel, translate, null, null))) return false;
        RingToastFeed.Watch(call, ring =>
        {
            if (_shown.TryGetValue(call.Id, out var s)) Post(s with { Ring = ring, Silent = true });
        });
        return true;
    }

    /// <summary>The caller card arrived: the name line and why it is shown.</summary>
    public void UpdateCaller(PhoneCallView call, string? reason)
    {
        if (_shown.TryGetValue(call.Id, out var s)) Post(s with { Call = call, Reason = reason, Silent = true });
    }

    public void Remove(string callId)
    {
        RingToastFeed.Stop(callId);
        // Forgotten before the presenter call, so a failed removal is not retried.
        if (!_shown.Remove(callId)) return;
        try { _presenter?.Remove(Tag(callId), Group); }
        catch (Exception e) when (e is not OutOfMemoryException) { _log.Warn("notify", "toast входящего не снят", e); }
    }

    /// <summary>A click on an incoming toast: the call id and the button (null: the toast itself).</summary>
    public static (string, string?)? Parse(IEnumerable<string> args)
    {
        var a = NotificationLaunch.FromArgs(args, Surface);
        return a is not null && a.Type == Type && a.Data.TryGetValue("call", out var id) && id.Length > 0
            ? (id, a.Action == NotificationLaunch.OpenAction ? null : a.Action)
            : null;
    }

    public static string Tag(string callId) => NotificationTag.For("incoming:" + callId);

    private bool Post(Shown s)
    {
        var n = new AppNotification
        {
            Data = new Dictionary<string, string> { ["type"] = Type, ["call"] = s.Call.Id },
            Title = CallLineRow.IncomingTitle(s.Call),
            Body = string.Join("\n", new[] { s.Call.OneLineName, s.Reason, s.Ring, s.Channel, s.Translate }.Where(l => !string.IsNullOrWhiteSpace(l))),
            High = true,
            Silent = s.Silent,
            Buttons = [new("answer", PhoneStrings.Answer), new("decline", PhoneStrings.Decline), new("details", PhoneStrings.IncDosTitle)],
        };
        try
        {
            _presenter!.Show(ToastXml.Build(Surface, n), Tag(s.Call.Id), Group);
            _shown[s.Call.Id] = s;
            return true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log.Warn("notify", "toast входящего не показан", e);
            return false;
        }
    }
}
