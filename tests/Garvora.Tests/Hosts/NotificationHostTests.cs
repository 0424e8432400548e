/*
 * Drives the Linux notification presenter against python3-dbusmock's notification daemon and
 * checks what reached the bus by reading back the method calls the mock recorded, as text. The
 * main test clears the mock's call log and shows the same toast twice under one tag. It then
 * flushes the presenter's queued work and takes the notification id from the second Notify. That
 * id is used to emit ActivationToken and ActionInvoked signals, which must come back as one
 * Activated event, and later to match CloseNotification. The theory points the bus where no
 * notification server answers and expects the failure to be kept in LastError rather than thrown
 * from Show.
 */
using System.Text.RegularExpressions;
using Garvora.Platform.Linux.Notifications;

namespace Garvora.Tests.Hosts;

/// <summary>Q3, Q4 against python3-dbusmock's notification_daemon on the session bus.</summary>
public class NotificationHostTests
{
    const string Toast = """
        <toast launch="garvora-phone://action/open?type=call" scenario="incomingCall">
          <visual><binding template="ToastGeneric"><text>Incoming call</text><text>+49 30 1</text></binding></visual>
          <actions><action content="Answer" arguments="garvora-phone://action/answer"/><action content="Decline" arguments="garvora-phone://action/decline"/></actions>
        </toast>
        """;

    /// <summary>
    /// Calls one method on the mock's object at the notification bus name and path and returns the
    /// mock's text reply, which the assertions below match as plain strings.
    /// </summary>
    static string Mock(string method, params string[] args) =>
        Host.Mock(Host.Session, FreedesktopNotifications.BusName, FreedesktopNotifications.ObjectPath, method, args);

    [Fact] // Q3, Q4
    public async Task Show_sends_the_call_with_its_buttons_and_a_button_click_routes_back()
    {
        var ct = TestContext.Current.CancellationToken;
        // Empties the calls recorded by earlier tests, so GetMethodCalls below sees only this
        // test's two Notify calls and its one CloseNotification.
        Mock("ClearCalls");
        using var bus = new FreedesktopNotifications(Host.Session);
        using var presenter = new LinuxNotificationPresenter("Garvora Phone", "garvora-phone", bus: bus);
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline on whatever
        // thread raises Activated.
        var activated = new TaskCompletionSource<LinuxNotificationActivation>(TaskCreationOptions.RunContinuationsAsynchronously);
        presenter.Activated += a => activated.TrySetResult(a);

        presenter.Show(Toast, "call-1", "calls", null);
        // The same tag replaces the shown notification in place: the second Notify names its id.
        presenter.Show(Toast, "call-1", "calls", null);
        // Show only queues the work; FlushAsync waits for it, so the recorded calls and LastError
        // are settled before they are read.
        await presenter.FlushAsync(ct);

        Assert.Null(presenter.LastError);
        var notify = Mock("GetMethodCalls", "Notify");
        // Captures the uint32 that follows the app name in each recorded Notify; the second one
        // must be the shown notification's id, so it is taken as the id for the signals below.
        var ids = Regex.Matches(notify, @"\[<'Garvora Phone'>, <uint32 (\d+)>").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, ids.Count);
        var id = ids[1];
        Assert.NotEqual("0", id);
        // Actions go out as key and label pairs: default first, then the toast's buttons keyed a0
        // and a1 in document order, so a0 is Answer.
        Assert.Contains("<'Incoming call'>, <'+49 30 1'>, <['default', 'Garvora Phone', 'a0', 'Answer', 'a1', 'Decline']>", notify);
        Assert.Contains("'urgency': <byte 0x02>, 'category': <'call.incoming'>, 'desktop-entry': <'garvora-phone'>", notify);
        Assert.EndsWith("'resident': <true>}>, <0>])],)\n", notify);

        // The token is emitted before the action, so the activation raised for a0 carries Answer's
        // arguments together with token-1.
        Mock("EmitSignal", FreedesktopNotifications.Interface, "ActivationToken", "us", $"[<uint32 {id}>, <'token-1'>]");
        Mock("EmitSignal", FreedesktopNotifications.Interface, "ActionInvoked", "us", $"[<uint32 {id}>, <'a0'>]");
        Assert.Equal(new("garvora-phone://action/answer", "token-1"), await activated.Task.WaitAsync(TimeSpan.FromSeconds(20), ct));

        presenter.Remove("call-1", "calls");
        await presenter.FlushAsync(ct);
        // The mock declares the id as int32.
        Assert.Contains($"[<{id}>]", Mock("GetMethodCalls", "CloseNotification"));
    }

    [Theory]
    [InlineData(true)] // a session bus where no notification server runs
    [InlineData(false)] // no bus at the address
    public async Task Without_a_notification_server_Show_keeps_the_error(bool busUp)
    {
        // true gives a bus that is up but has no notification server on it; false gives a socket
        // path with no bus behind it.
        using var bus = new FreedesktopNotifications(busUp ? Host.System : "unix:path=/nonexistent/garvora-bus");
        using var presenter = new LinuxNotificationPresenter("Garvora Phone", "garvora-phone", bus: bus);

        presenter.Show(Toast, "call-1", "calls", null);
        await presenter.FlushAsync(TestContext.Current.CancellationToken);

        // Both cases keep the error after the flush, while a direct capabilities query throws
        // NotificationsUnavailableException.
        Assert.NotNull(presenter.LastError);
        await Assert.ThrowsAsync<NotificationsUnavailableException>(() => bus.CapabilitiesAsync(TestContext.Current.CancellationToken));
    }
}
