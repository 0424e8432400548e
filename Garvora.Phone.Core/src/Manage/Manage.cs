using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Manage;

/// <summary>What a web manage screen is opened for.</summary>
public enum ManagePurpose { Wizard, Settings, PbxSetup }

/// <summary>A web manage screen to open: purpose, place and section.</summary>
public sealed record ManageRequest(ManagePurpose Purpose, string LocationId, string? Section);

/// <summary>What the web manage screen accepts.</summary>
public static class ManageWebPolicy
{
    /// <summary>The sections a settings link may name; any other is dropped.</summary>
    public static IReadOnlySet<string> ManageSections { get; } = new HashSet<string>(StringComparer.Ordinal) { "team", "billing" };
}

/// <summary>The web manage destinations that the native window now shows instead.</summary>
public static class ManageWebRetire
{
    /// <summary>The native page a web destination became.</summary>
    public enum Native { Setup, Team, Hub }

    /// <summary>The native page for a purpose and section, or null when it stays on the web.</summary>
    public static Native? Route(PhoneSsContext? ctx, ManagePurpose purpose, string? section) =>
        !PbxHubModel.Native(ctx) ? null : purpose switch
        {
            ManagePurpose.PbxSetup or ManagePurpose.Wizard => Native.Setup,
            _ => section switch { "team" => Native.Team, null => Native.Hub, _ => null },
        };

    /// <summary>Where the native window navigates for it; null keeps the hub.</summary>
    public static PbxOpen? Open(Native native) => native switch
    {
        Native.Setup => new PbxOpen(PbxTarget.QuickSetup),
        Native.Team => new PbxOpen(PbxTarget.Operators),
        _ => null,
    };
}

/// <summary>The web manage sessions ("ports") the cloud issued for this phone.</summary>
public sealed class PhoneManagePorts(Func<PhoneApi> api, Func<PhoneSsClient> client, Func<bool> webViewRuntimePresent,
    ICoreLog? log)
{
    /// <summary>
    /// Before sign-out, while the session can still authorise it: <c>POST /v1/phone/manage/ports/revoke</c>
    /// ends the open manage sessions and retracts the pending ones. Gives (0, 0) when the cloud does not
    /// answer in time; sign-out goes on.
    /// </summary>
    public async Task<(int revoked, int retracted)> RevokeActiveBeforeSignOutAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        var c = client();
        try
        {
            var answer = await api().CallAsync(HttpMethod.Post, "/v1/phone/manage/ports/revoke", new JsonObject
            {
                ["client"] = new JsonObject { ["kind"] = c.Kind, ["version"] = c.Version, ["language"] = c.Language },
                ["webView"] = webViewRuntimePresent(),
            }, cts.Token);
            int N(string name) => answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty(name, out var v)
                && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
            return (N("revoked"), N("retracted"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            log?.Warn("manage", "порты управления не отозваны: " + e.Message);
            return (0, 0);
        }
    }
}

/// <summary>What the place row's PBX button does.</summary>
public enum PlaceManageKind { Loading, Setup, Manage }

/// <summary>The PBX entry of a place in the places list: its kind, label and the reason under it.</summary>
public sealed record PlaceManageEntry(PlaceManageKind Kind, string LabelKey, string? WhyKey)
{
    public static PlaceManageEntry Of(PhoneContextResult? result) => result switch
    {
        null => new(PlaceManageKind.Loading, "ssSetupCta", null),
        PhoneContextResult.Denied => new(PlaceManageKind.Manage, "ssManageTitle", "ssManageRevoked"),
        PhoneContextResult.Ok { Context: var c } when c.Pbx == PhoneSsPbxState.Active && PbxHubModel.Native(c)
            => new(PlaceManageKind.Manage, "ssManageTitle", null),
        PhoneContextResult.Ok { Context: var c } when PhoneSsEntry.PbxSetup.Visible(c) || c.Has(PhoneSsCapability.PbxConfig)
            => new(PlaceManageKind.Setup, "ssSetupCta", c.Pbx is { } p && p != PhoneSsPbxState.Active ? p.HintKey : null),
        PhoneContextResult.Ok { Context: var c } => new(PlaceManageKind.Manage, "ssManageTitle", c.Pbx?.HintKey),
        _ => new(PlaceManageKind.Setup, "ssSetupCta", null),
    };

    /// <summary>A setup entry opens the wizard unless its progress is known to be finished.</summary>
    public static bool OpensWizard(PlaceManageKind kind, bool? unfinished) => kind == PlaceManageKind.Setup && unfinished != false;
}
