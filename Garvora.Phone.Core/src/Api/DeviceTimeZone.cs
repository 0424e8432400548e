namespace Garvora.Phone.Api;

/// <summary>This device's time zone as the cloud names zones (IANA).</summary>
public static class DeviceTimeZone
{
    /// <summary>The IANA id of the local zone, e.g. <c>Europe/Berlin</c>; a Windows id is converted.</summary>
    public static string IanaId()
    {
        var local = TimeZoneInfo.Local;
        if (local.HasIanaId) return local.Id;
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : "Etc/UTC";
    }
}
