/*
 * Builds a scrollable list of checkable colleague rows. Ticking a row goes through a callback
 * supplied by the caller, and the caller's checked set is kept in line with what that callback
 * returns. When a reorder callback exists and no search query is set, each row can be moved with
 * arrow buttons, a context menu, Alt+Up/Down or a drag handle. Every move goes through Commit,
 * which stores the new base order, reports it to the reorder callback and rebuilds all rows
 * through Render. Render shows people in the order that Rows gets from ColleagueOrder.Arrange,
 * filtered by the query.
 */
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garvora.Phone.Ui;

internal sealed class ColleagueCheckList : StackPanel
{
	private readonly IReadOnlyList<PhoneDirectoryEntry> _people;
	/// <summary>
	/// This set belongs to the caller. Apply adds or removes extensions in it, so the caller sees
	/// the outcome of each toggle.
	/// </summary>
	private readonly HashSet<string> _checked;
	/// <summary>
	/// Called with an extension. Its return value is taken as that extension's new checked state.
	/// </summary>
	private readonly Func<string, bool> _toggle;
	private readonly Action<IReadOnlyList<string>>? _reorder;
	private readonly StackPanel _rows = new();
	private readonly ScrollViewer _scroll;
	/// <summary>
	/// Base order handed to ColleagueOrder.Arrange. Reset empties it, and each reorder replaces it.
	/// </summary>
	private IReadOnlyList<string> _base;
	private string _query = "";

	public ColleagueCheckList(
		IReadOnlyList<PhoneDirectoryEntry> people,
		IReadOnlyList<string> order,
		HashSet<string> isChecked,
		Func<string, bool> toggle,
		Action<IReadOnlyList<string>>? reorder)
	{
		_people = people;
		_base = order;
		_checked = isChecked;
		_toggle = toggle;
		_reorder = reorder;

		_scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 460 };
		_scroll.Content = _rows;
		_scroll.TestId("colleague_check_list");

		// The order hint is only shown when reordering is possible at all: a reorder callback
		// exists and there are at least two people.
		if (reorder != null && people.Count > 1)
		{
			Children.Add(Kit.Caption(PhoneStrings.BrdOrderHint));
		}
		Children.Add(_scroll);
		Render();
	}

	/// <summary>
	/// Recomputed on every read, so each move action works from the order at the moment it runs,
	/// not the order when its row was built.
	/// </summary>
	public IReadOnlyList<string> Rows => ColleagueOrder.Arrange(_base, _people.Select(p => p.Extension).ToList());

	public string Query
	{
		get => _query;
		// A null value is stored as an empty query, and every assignment rebuilds the rows.
		set { _query = value ?? ""; Render(); }
	}

	/// <summary>
	/// Any non-blank query turns reordering off, so rows are built without move controls while
	/// filtering. The index each row receives counts only the visible rows.
	/// </summary>
	private bool Reorderable => _reorder != null && _query.Trim().Length == 0;

	public void Reset()
	{
		_base = [];
		Render();
	}

	/// <summary>
	/// The focus argument names the extension whose checkbox takes keyboard focus once the rebuilt
	/// row loads, so a moved row keeps focus.
	/// </summary>
	private void Commit(IReadOnlyList<string> next, string? focus = null)
	{
		_base = next;
		_reorder?.Invoke(next);
		Render(focus);
	}

	private void Render(string? focus = null)
	{
		_rows.Children.Clear();
		// Indexes people by extension and keeps the first entry when extensions repeat, so
		// duplicates do not make ToDictionary throw.
		var byExt = _people.GroupBy(p => p.Extension, StringComparer.Ordinal)
			.ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
		var q = _query.Trim();
		// Name matches ignore case in the current culture, while extension matches are ordinal
		// substrings, so "12" matches extension "3120".
		var order = Rows.Select(e => byExt[e])
			.Where(e => q.Length == 0 || e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
				|| e.Extension.Contains(q, StringComparison.Ordinal))
			.ToList();
		// An empty result shows the no-colleagues text instead of rows, whether there are no
		// people or nothing matches.
		if (order.Count == 0)
		{
			_rows.Children.Add(Kit.Text(PhoneStrings.NoColleagues, "Garvora.Text.Body", 12));
			return;
		}
		for (var i = 0; i < order.Count; i++)
		{
			var (row, box) = Row(order[i], i, order.Count);
			_rows.Children.Add(row);
			if (focus == order[i].Extension)
			{
				// Focus waits for Loaded because the new checkbox is not yet in the visual tree
				// when it is added.
				box.Loaded += (_, _) => box.Focus();
			}
		}
	}

	/// <summary>
	/// An in-process format, so the dragged extension can only be read by drops within this
	/// application.
	/// </summary>
	private static readonly DataFormat<string> DragFormat = DataFormat.CreateInProcessFormat<string>("garvora-phone/colleague");

	private (Grid Row, WpfCheckBox Check) Row(PhoneDirectoryEntry e, int index, int count)
	{
		var ext = e.Extension;
		var grid = new Grid { MinHeight = 48, Margin = new Thickness(0, 1, 0, 1), Background = Brushes.Transparent, Tag = ext };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		content.Children.Add(Kit.Text(e.Name, "Garvora.Text.Section"));
		content.Children.Add(Kit.Caption(PhoneStrings.InternalNumber(ext)));
		var check = new WpfCheckBox
		{
			IsChecked = _checked.Contains(ext),
			Content = content,
			VerticalContentAlignment = VerticalAlignment.Center,
			MinHeight = 44,
		};
		check.TestId("pick_" + ext);
		AutomationProperties.SetName(check, e.Name + ", " + PhoneStrings.InternalNumber(ext));
		// Застосовує перевірку з зони: її відмова повертає чекбокс назад без зворотного виклику.
		var syncing = false;
		// For example, if the user ticks the box and toggle returns false, the extension is
		// removed from the shared set and IsChecked is set to false. The Unchecked event this
		// raises returns early because syncing is true.
		void Apply(bool want)
		{
			if (syncing)
			{
				return;
			}
			var applied = _toggle(ext);
			if (applied) { _checked.Add(ext); } else { _checked.Remove(ext); }
			if (applied == want)
			{
				return;
			}
			syncing = true;
			check.IsChecked = applied;
			syncing = false;
		}
		check.Checked += (_, _) => Apply(true);
		check.Unchecked += (_, _) => Apply(false);
		grid.Children.Add(check);
		// Rows built while reordering is off end here, with only the checkbox.
		if (!Reorderable)
		{
			return (grid, check);
		}
		// Tunnel routing lets the row see Alt+Up/Down before the checkbox handles those keys. Alt
		// must be the only modifier held.
		check.AddHandler(InputElement.KeyDownEvent, (_, k) =>
		{
			if (Keyboard.Modifiers != KeyModifiers.Alt)
			{
				return;
			}
			var key = k.Key;
			if (key is not (Key.Up or Key.Down))
			{
				return;
			}
			k.Handled = true;
			Commit(ColleagueOrder.MoveBy(Rows, ext, key == Key.Up ? -1 : 1), ext);
		}, RoutingStrategies.Tunnel);

		var menu = new WpfContextMenu();
		// The enabled flags use the row's index: the first row cannot move up and the last cannot
		// move down. "To top" is disabled for the first two rows.
		AddMenu(menu, PhoneStrings.MoveUp, index > 0, () => Commit(ColleagueOrder.MoveBy(Rows, ext, -1), ext));
		AddMenu(menu, PhoneStrings.MoveDown, index < count - 1, () => Commit(ColleagueOrder.MoveBy(Rows, ext, 1), ext));
		AddMenu(menu, PhoneStrings.BrdOrderToTop, index > 1, () => Commit(ColleagueOrder.ToTop(Rows, ext), ext));
		grid.ContextMenu = menu;

		var side = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		side.Children.Add(Arrow("▲", PhoneStrings.MoveUp, "pick_" + ext + "_up", index > 0, () => Commit(ColleagueOrder.MoveBy(Rows, ext, -1), ext)));
		side.Children.Add(Arrow("▼", PhoneStrings.MoveDown, "pick_" + ext + "_down", index < count - 1, () => Commit(ColleagueOrder.MoveBy(Rows, ext, 1), ext)));
		var handle = new TextBlock { Text = "≡", FontSize = 22, Width = 40, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.SizeNS };
		WpfCompat.set_ToolTip(handle, PhoneStrings.BrdOrderHandle);
		handle.TestId("pick_" + ext + "_handle");
		WpfCompat.SetResourceReference(handle, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
		AutomationProperties.SetName(handle, PhoneStrings.BrdOrderHandle);
		// Only a left-button press starts a drag. It carries this row's extension under DragFormat
		// with the Move effect.
		handle.PointerPressed += async (_, m) =>
		{
			if (!m.GetCurrentPoint(handle).Properties.IsLeftButtonPressed)
			{
				return;
			}
			m.Handled = true;
			var data = new DataTransfer();
			data.Add(DataTransferItem.Create(DragFormat, ext));
			await DragDrop.DoDragDropAsync(m, data, DragDropEffects.Move);
		};
		side.Children.Add(handle);
		Grid.SetColumn(side, 1);
		grid.Children.Add(side);

		DragDrop.SetAllowDrop(grid, true);
		// Only data in DragFormat is accepted, so other drags show no drop effect.
		DragDrop.AddDragOverHandler(grid, (_, d) =>
		{
			d.DragEffects = d.DataTransfer.Contains(DragFormat) ? DragDropEffects.Move : DragDropEffects.None;
			d.Handled = true;
		});
		// The highlight set on enter is cleared on leave and again on drop.
		DragDrop.AddDragEnterHandler(grid, (_, _) => WpfCompat.SetResourceReference(grid, Panel.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush"));
		DragDrop.AddDragLeaveHandler(grid, (_, _) => grid.Background = Brushes.Transparent);
		DragDrop.AddDropHandler(grid, (_, d) =>
		{
			grid.Background = Brushes.Transparent;
			var moved = d.DataTransfer.TryGetValue(DragFormat);
			// Dropping a row on itself, or data without an extension, does nothing.
			if (moved == null || moved == ext)
			{
				return;
			}
			// Positions come from the current full order. For example, with order A, B, C,
			// dropping C on A gives Move(from, 2, 0), and C keeps focus.
			var from = Rows.ToList();
			Commit(ColleagueOrder.Move(from, from.IndexOf(moved), from.IndexOf(ext)), moved);
		});
		return (grid, check);
	}

	private static Button Arrow(string glyph, string name, string testId, bool enabled, Action move)
	{
		var b = Kit.TextButton(glyph, testId, move);
		b.MinWidth = 36;
		b.Padding = new Thickness(6, 2);
		b.IsEnabled = enabled;
		WpfCompat.set_ToolTip(b, name);
		AutomationProperties.SetName(b, name);
		return b;
	}

	private static void AddMenu(WpfContextMenu menu, string header, bool enabled, Action run)
	{
		var item = new MenuItem { Header = header, IsEnabled = enabled };
		item.Click += (_, _) => run();
		menu.Items.Add(item);
	}
}
