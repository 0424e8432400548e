using System;
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Host services bundled for the trunk pages; <c>Changed</c> re-reads the overview after a write.</summary>
internal sealed record PmTrunkHost(Action<PmDeskPage> Push, Action Back, Action<Control> ShowCard, Action<string> Why, Action<string> Toast, Action<string> OpenAdmin, Action<string> OpenUrl, Action<PbxOpen> Open, Func<Window> Window, Action Revoked, Action Changed);
