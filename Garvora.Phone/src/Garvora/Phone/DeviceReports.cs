using System.Runtime.CompilerServices;
using Garvora.Phone.Diag;

namespace Garvora.Phone;

/// <summary>The device reports of a host: one <see cref="DeviceReporter"/> per host, and the support report over it.</summary>
public static class DeviceReports
{
    private static readonly ConditionalWeakTable<PhoneHost, DeviceReporter> All = new();

    /// <summary>The system for reports (<see cref="DeviceReporter.OsLabel"/>).</summary>
    public static string OsLabel => DeviceReporter.OsLabel;

    public static DeviceReporter For(PhoneHost host) => All.GetValue(host, h =>
        new DeviceReporter(h.Api, () => h.Connector.Account, h.Connector.DeviceId, Program.Version, h.Layout.Logs, h.Log));

    public static SupportReport Support(PhoneHost host) => new(host.Api, () => host.Connector.Account, For(host), Program.Version);
}
