using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Passive view of the trunk delete screen.</summary>
internal sealed record PmTrunkDeleteView(
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxTrunk Trunk,
    PbxTrunkDeleteEffects Effects,
    PbxTrunkDeleteFlow Flow,
    bool Busy = false,
    string? Error = null);
