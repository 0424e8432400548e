/*
 * Mirrors the phone's state in the Linux desktop tray and posts short desktop notifications
 * through the shell it was given. SetState works out the presence text, tooltip, tray status and
 * whether the end-calls item shows, using the line and the call count. Notify posts a silent note,
 * and Hint calls Notify at most once per instance. With no shell, every method returns without
 * effect.
 */
using System.Collections.Generic;
using System.Threading;

using Garvora.Phone.Calls;
using Garvora.Phone.Platform;
using Garvora.Phone.Strings;
using Garvora.Platform;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Linux.Desktop.Tray;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Ui;

/// <summary>Пункт трея «Завершить звонки»: подменю и контекст появляется только во время звонка.</summary>
internal sealed class PhoneTray : IDisposable
{
    /// <summary>
    /// The same id names the item built by EndCallsItem and the one SetState shows or hides, so the
    /// two must match.
    /// </summary>
    public const string EndItem = "tray-end";

    private readonly LinuxDesktopShell? _shell;

    private bool _hinted;

    public PhoneTray(LinuxDesktopShell? shell)
    {
        _shell = shell;
    }

    /// <summary>Пункт «завершить звонки», скрытый до начала звонка.</summary>
    public static TrayItem EndCallsItem(Action endCalls) =>
        new(EndItem, PhoneStrings.End, endCalls) { Visible = false };

    /// <summary>Обычный телефонный лоток: обе линии ведут себя одинаково.</summary>
    public void SetState(PhoneLineState line, int calls, bool autoAnswer = false)
    {
        LinuxTray? tray = _shell?.Tray;
        if (tray is null)
        {
            return;
        }

        // Calls take priority over line state: with calls = 1 and an unregistered line the text is
        // still the in-call one. With no calls, registered wins over reconnecting.
        var presence = calls > 0
            ? PhoneStrings.PresenceInCall
            : line.Registered
                ? PhoneStrings.ReadyForCalls
                : line.Reconnecting
                    ? PhoneStrings.Reconnecting
                    : PhoneStrings.PhoneNotConnected;
        // «Завершить звонки» видно только во время звонка.
        tray.SetItem(EndItem, visible: calls > 0);
        tray.SetToolTip($"{PhoneWindow.AppTitle} — {presence}{(autoAnswer ? $" · {PhoneStrings.AaOnBadge}" : "")}");
        // Status follows the same order, but reconnecting and not connected both map to Passive.
        tray.SetStatus(calls > 0
            ? TrayStatus.NeedsAttention
            : line.Registered
                ? TrayStatus.Active
                : TrayStatus.Passive);
    }

    public void Notify(string title, string text)
    {
        if (_shell is null)
        {
            return;
        }

        // The posting task is discarded, so its failures are not seen here. A new GUID in N format
        // gives each note its own eventId, and the note expires after 20 seconds.
        _ = _shell.Notifications.PostAsync(new AppNotification
        {
            Data = new Dictionary<string, string> { ["eventId"] = "tray-" + Guid.NewGuid().ToString("N"), ["type"] = "tray.note" },
            Title = title,
            Body = text,
            Silent = true,
            ExpiresIn = TimeSpan.FromSeconds(20)
        }, CancellationToken.None);
    }

    /// <summary>Один раз за запуск, при сворачивании/закрытии.</summary>
    public void Hint()
    {
        if (_hinted)
        {
            return;
        }

        // The flag is set before Notify, so the hint counts as used even when there is no shell to
        // post it.
        _hinted = true;
        Notify(PhoneWindow.AppTitle, PhoneStrings.WinTrayHint);
    }

    public void Dispose()
    {
    }
}
