/*
 * Push channel members for Linux that do nothing: Current is always null, TokenAsync always
 * completes with null, ChannelChanged drops its handlers and never fires, and Attach, Detach and
 * Dispose are empty.
 */
namespace Garvora.Phone.Platform;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>На Linux push-канала нет — устройство регистрируется без <c>pushChannel</c>.</summary>
internal sealed class EntraPushChannel : IDisposable
{
    static public EntraPushChannel? Current => null;

    public string Provider => "wns";

    public string LastError => "linux: push-канала нет (D-07)";

    public event Action<string>? ChannelChanged
    {
        add { }
        remove { }
    }

    public void Attach(Action<string> onRaw)
    {
    }

    public void Detach()
    {
    }

    public Task<string?> TokenAsync(CancellationToken ct = default) => Task.FromResult<string?>(null);

    public void Dispose()
    {
    }
}
