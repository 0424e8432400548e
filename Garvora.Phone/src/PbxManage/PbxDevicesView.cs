/*
 * Immutable records for one PBX device screen: the device with its report, stability, registration
 * history and push channel, plus loading, busy, message and error flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Support;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

internal sealed record PmDeviceView(
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxStaffOp Op,
    PbxDeviceRef Device,
    PbxDeviceReport? Report,
    bool ReportFailed,
    PbxStability Stability,
    IReadOnlyList<PbxDeviceRegEvent> History,
    PbxPushChannel Push,
    TimeZoneInfo Zone,
    bool Loading = false,
    PbxDiagPhase Phase = default,
    bool Busy = false,
    string? Message = null,
    string? Error = null,
    PmOneTime? OneTime = null);

/// <summary>
/// Each action takes no argument except Why and Copy, which receive a string.
/// </summary>
internal sealed record PmDeviceActions(
    Action Diag,
    Action ResetPassword,
    Action Revoke,
    Action Retry,
    Action<string> Why,
    Action<string> Copy);
