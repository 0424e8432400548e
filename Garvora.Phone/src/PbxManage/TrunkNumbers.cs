using System;
using System.Collections.Generic;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

// One trunk's numbers: its lines, where each number goes, and the lines found by discovery.
internal sealed record PmTrunkNumbersView(PhoneSsContext Ctx, Garvora.Phone.Manage.Pbx.PbxOverview Overview, PbxTrunk Trunk, IReadOnlyList<PbxLine> Lines, IReadOnlyDictionary<string, string> Goes, IReadOnlyList<PbxDiscovered> Discovered, bool Busy = false, string? Error = null);

// The closed numbers/rules action set.
internal sealed record PmTrunkNumbersActions(Action<PbxLine, string, bool, string> Update, Action<string, string> Add, Action<string, string> Found, Action<string> Why);
