    using Garvora.Phone.Manage.Pbx;
    using Garvora.Phone.SelfServe;

    namespace Garvora.Phone.Ui.PbxManage;

    /// <summary>A picked translate line's view — a read-only summary.</summary>
    internal sealed record PmTranslateView(
        PhoneSsContext Ctx,
        PbxOverview Overview,
        PbxStaffOp Op,
        string PersonMode,
        bool OwnerPerson,
        PbxTranslateLine Line,
        bool Busy = false,
        string? Error = null);
