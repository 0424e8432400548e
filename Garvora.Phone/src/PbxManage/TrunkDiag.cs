using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// Trunk diagnostics snapshot plus optional History footer.
/// </summary>
internal sealed record PmTrunkDiagView(
    Garvora.Phone.SelfServe.PhoneSsContext Ctx,
    Garvora.Phone.Manage.Pbx.PbxOverview Overview,
    string TrunkName,
    Garvora.Phone.Manage.Pbx.PbxTrunkDiag Doc,
    bool Read,
    bool Running,
    string? Error,
    IReadOnlyList<Garvora.Phone.Manage.Pbx.PbxTrunkRegEvent> History);

/// <summary>
/// Callbacks for diagnostics sheet (refresh, share, why taps).
/// </summary>
internal sealed record PmTrunkDiagActions(Action Run, Action<string> Share, Action<string> Why);
