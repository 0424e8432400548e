/*
 * Exercises the single-instance relay: two relays sharing one runtime directory settle which is
 * primary, the second forwards its launch arguments to the listening first, and the socket file
 * must be owner read-write only. Without a listener, forwarding fails, only the primary may
 * listen, and disposing it frees the slot.
 */
using Garvora.Platform.Linux.Activation;

namespace Garvora.Tests.Platform;

public class LinuxActivationRelayTests
{
    [Fact] // A2
    public async Task Second_instance_hands_its_arguments_to_the_first()
    {
        using var dir = new TempDir();
        var got = new TaskCompletionSource<string[]>();
        using var primary = new LinuxActivationRelay("phone", dir["run"]);
        // The primary must listen before anything is forwarded; the callback completes the task
        // the test awaits.
        primary.Listen(args => got.TrySetResult(args));
        using var second = new LinuxActivationRelay("phone", dir["run"]);

        Assert.True(primary.IsPrimary);
        Assert.False(second.IsPrimary);
        Assert.True(second.Forward(["tel:+123", "--autostart"]));
        // The wait is bounded at ten seconds and follows test cancellation, so a lost message
        // fails instead of hanging.
        Assert.Equal(["tel:+123", "--autostart"], await got.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(primary.SocketPath));
    }

    [Fact]
    public void Without_a_listening_primary_forward_fails_and_disposing_frees_the_slot()
    {
        using var dir = new TempDir();
        // Not a using declaration, so it can be disposed mid-test to show a new relay then becomes
        // primary.
        var primary = new LinuxActivationRelay("phone", dir.Path);
        using var second = new LinuxActivationRelay("phone", dir.Path);

        Assert.False(second.Forward(["x"], timeoutMs: 500));
        Assert.Throws<InvalidOperationException>(() => second.Listen(_ => { }));
        // An argument containing a NUL character is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => second.Forward(["a\0b"]));
        primary.Dispose();
        using var next = new LinuxActivationRelay("phone", dir.Path);
        Assert.True(next.IsPrimary);
    }
}
