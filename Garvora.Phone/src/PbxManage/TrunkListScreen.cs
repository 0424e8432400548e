using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// The trunk list's view: every value the list depends on rides in here,
/// every behaviour in <see cref="PmTrunkListActions"/>.
/// </summary>
internal sealed record PmTrunkListView(
    PbxHubLoad Load,
    PhoneSsContext Ctx,
    PbxOverview? Overview,
    IReadOnlyList<PbxTrunkRow> Rows,
    string? Selected);

/// <summary>
/// The trunk list's actions: add, select a row, explain why, and retry.
/// </summary>
internal sealed record PmTrunkListActions(
    Action Add,
    Action<string> Select,
    Action<string> Why,
    Action Retry);
