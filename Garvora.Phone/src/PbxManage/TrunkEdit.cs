/*
 * Pairs an immutable editor-state record, whose Busy, Error, ErrorField and Erased default to
 * false or null, with a record of three callbacks.
 */
using System;
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UiPersonalization;
using static Garvora.Phone.Ui.PbxManage.PmKit;

namespace Garvora.Phone.Ui.PbxManage;

// The trunk editor's view state and actions.

sealed record PmTrunkEditView(PhoneSsContext Ctx, PbxOverview Overview, PbxTrunk Trunk, bool Busy = false,
                              string? Error = null, string? ErrorField = null, bool Erased = false);

/// <summary>
/// Save receives the form and a PbxSecret in one call; EditWeb takes nothing, Why takes one string.
/// </summary>
sealed record PmTrunkEditActions(Action<PbxTrunkForm, PbxSecret> Save, Action EditWeb, Action<string> Why);
