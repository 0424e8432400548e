/*
 * Builds a transfer picker for a call. It offers a typed number, sent on Enter or by the button,
 * then the call line's lamps, each row transferring to its own target. Everything is wired once in
 * the constructor. The caller's transfer and close callbacks do the actual work, and the sheet
 * only hands them a target string.
 */
using System.Text.Json;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;

using Garvora.Phone.LocalSip;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Local;

namespace Garvora.Phone.Ui;

/// The call screen's transfer sheet: a dialled number plus the lamps of the call's line,
/// free ones first.
internal sealed class LampTransferSheet: Avalonia.Controls.UserControl
{
	public LampTransferSheet(PhoneHost host, string lineId, string caller,
		Action<string> transfer, Action close)
	{
		this.TestId("transfer_sheet");
		var body = new Avalonia.Controls.StackPanel();
		body.Children.Add(Kit.Text(PhoneStrings.TransferWho, "Garvora.Text.Title"));
		if (caller.Length > 0) body.Children.Add(Kit.Caption(PhoneStrings.TransferCaller(caller)));
		var line = host.Local.Store.Find(lineId);
		// An unknown line id only drops this caption. The lamps below are still filtered by the
		// same id.
		if (line != null) body.Children.Add(Kit.Caption(PhoneStrings.SaLampLine + ": " + line.Title, 4));
		// A typed target first: a number that is on no lamp can still take the call.
		body.Children.Add(Kit.Caption(PhoneStrings.TransferDialNumber, 8));
		var box = new Compat.WpfTextBox { FontSize = 16, MinHeight = 36 }.TestId("transfer_search");
		AutomationProperties.SetName(box, PhoneStrings.TransferDialNumber);
		body.Children.Add(box);
		void transferTyped()
		{
			var typed = box.Text.Trim();
			// Blank or whitespace input is ignored, so Enter on an empty box does nothing.
			if (typed.Length > 0) transfer(typed);
		}
		box.KeyDown += (_, e) =>
		{
			if (e.Key != Key.Enter) return;
			transferTyped();
			e.Handled = true;
		};
		body.Children.Add(Kit.Button(PhoneStrings.SaActTransferBlind, true, "transfer_now_typed", transferTyped)
			.With(b => b.Margin = new(0, 8, 0, 8)));
		// OrderBy is a stable sort, so free lamps come first and each group keeps the order Rows()
		// gave. For example, busy A, free B, free C becomes B, C, A.
		var lamps = host.Local.Rows().Where(r => r.LineId == lineId)
			.OrderBy(r => r.Free ? 0 : 1).ToList();
		if (lamps.Count > 0) body.Children.Add(Kit.Label(PhoneStrings.SaBlfTitle, 8));
		var rows = new List<Avalonia.Controls.Control>();
		foreach (var r in lamps)
			rows.Add(Kit.NavRow(r.Name, r.Target + " · " + PhoneStrings.Table.Get(LampBoard.LabelKey(r.State)),
				PhoneUiElements.Id(PhoneUiElement.BlfRow) + "-" + r.Target,
				() => transfer(r.Target)));
		if (rows.Count > 0) body.Children.Add(Kit.Group(null, rows));
		body.Children.Add(Kit.Caption(PhoneStrings.SaTransferOtherPbx, 8));
		body.Children.Add(Kit.Button(PhoneStrings.Cancel, false, "transfer_cancel", close)
			.With(b => b.Margin = new(0, 12, 0, 0)));
		Content = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Content = new Avalonia.Controls.Border
			{
				Padding = new(16, 12, 20, 16),
				Child = body,
			},
		};
		// Focus waits for Loaded, so the typed box gets the cursor once the sheet is on screen.
		Loaded += (_, _) => box.Focus();
	}
}
