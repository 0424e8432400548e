using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;

namespace Garvora.Phone.Ui.PbxManage;

// The small hooks the sub pages share, so each page does not carry the whole
// screen.
internal sealed record PmRouteHost(
    Func<PmDeskPage> Top,
    Action<Control> ShowCard,
    Action<string> Why,
    Action<string> Toast,
    Action<string> OpenAdmin,
    Action<PbxOpen> Open,
    Action Revoked);
