using System;
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Host services bundled for the trunk pages.</summary>
internal sealed record PmTrunkHost(Action<PmDeskPage> Push, Action Back, Action<Control> ShowCard, Action<string> Why, Action<string> Toast, Action<string> OpenAdmin, Action<string> OpenUrl, Action<PbxOpen> Open, Func<Window> Window, Action Revoked);
