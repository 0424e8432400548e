using Garvora.Phone.Board;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>A PBX location of an owner.</summary>
internal sealed record PbxPlace(string OwnerId, string LocationId, string Name);
