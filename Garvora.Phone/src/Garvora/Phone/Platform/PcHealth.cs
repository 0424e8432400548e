/*
 * Builds a PhonePushHealth from two optional checks: whether the desktop presenter has no last
 * error, and whether any media input device exists. A check stays null when its host part is
 * absent.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Phone.Push;
using Garvora.Voip.Rtc;

namespace Garvora.Phone.Platform;

internal static class PcHealth
{
    public static async Task<PhonePushHealth> ReadAsync(PhoneHost host, CancellationToken ct = default)
    {
        var notifications = host.Desktop is { } d ? d.Presenter.LastError is null : (bool?)null;

        var mic = (bool?)null;
        if (host.Media is { } media)
        {
            try
            {
                // The device query is capped at 5 s. A timeout or InvalidOperationException leaves
                // mic null, meaning unknown rather than false.
                var devices = await media.DevicesAsync().WaitAsync(TimeSpan.FromSeconds(5), ct);
                mic = devices.Any(x => x.IsInput);
            }
            catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { }
        }
        return new PhonePushHealth(notifications, mic);
    }
}
