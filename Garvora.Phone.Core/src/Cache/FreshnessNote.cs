using System.Globalization;
using Garvora.Phone.Api;

namespace Garvora.Phone.Cache;

/// <summary>How fresh shown data is: just read, a stored copy, kept over a failed refresh, being retried, or given up on.</summary>
public enum FreshnessKind { Fresh, Cached, Stale, Retrying, RetryFailed }

/// <summary>
/// A fact about shown data: how fresh it is, when it was read (Unix ms), the error of the last
/// refresh, and whether it deserves a warning.
/// </summary>
public sealed record FreshnessNote(FreshnessKind Kind, long? AtMs, PhoneApiException? Error = null, bool Warning = false)
{
    /// <summary>A moment as short as it can be said: the time for today, else the date and time.</summary>
    public static string ShortTime(long ms, DateTimeOffset now, CultureInfo culture)
    {
        var at = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return at.Date == now.ToLocalTime().Date ? at.ToString("t", culture) : at.ToString("g", culture);
    }
}
