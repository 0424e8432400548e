/*
 * Builds a dialog for editing one phone connection's label and ring schedule. The constructor
 * fills a working list of schedule windows from the draft, else the saved schedule, else
 * always-on. Render then rebuilds the schedule panel from that list and the weekly flag. Small
 * edits replace entries in the list and call Revalidate, which maps ScheduleRules.Validate results
 * onto per-row captions and enables or disables Save. Switching mode, adding a window or removing
 * one reruns Render. Change reads the final state to work out what the caller sends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;

using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>My phone's schedule. The workplace's enforcement belongs to the manager.</summary>
public sealed class ConnectionEditDialog : GarvoraDialog
{
	/// <summary>
	/// Each entry is a half-hour step across one day: index i is minute i*30, so index 3 is minute
	/// 90.
	/// </summary>
	private static readonly string[] Times = Enumerable.Range(0, 48).Select(i => ScheduleRules.Hhmm(i * 30)).ToArray();
	private readonly PhoneMyConnection _conn;
	private readonly int _maxWindows;
	private readonly TimeZoneInfo? _zone;
	private readonly WpfTextBox _label = new() { MaxLength = 60, MinWidth = 300 };
	private readonly List<PhoneScheduleWindow> _windows;
	private readonly StackPanel _schedule = new();
	/// <summary>
	/// Holds one caption per rendered window row, at the same index as in _windows; Render clears
	/// it and refills it.
	/// </summary>
	private readonly List<TextBlock> _problems = new();
	private readonly TextBlock _overlap = Kit.Caption("");
	private readonly TextBlock _next = Kit.Text("");
	private bool _weekly;

	public ConnectionEditDialog(PhoneMyConnection conn, int maxWindows, string timezone, string? deviceName = null,
		PhoneConnectionChange? draft = null)
	{
		_conn = conn;
		// Clamped to at least 1, so a zero or negative limit still allows the single row that
		// _windows always starts with.
		_maxWindows = Math.Max(1, maxWindows);
		_zone = ScheduleRules.Zone(timezone);
		var sch = draft?.Schedule ?? conn.Schedule ?? PhoneSchedule.AlwaysOn;
		_weekly = !sch.Always;
		// An empty window list is replaced by the default weekday window, so the weekly view
		// always has a row even when the starting mode is always-on.
		_windows = sch.Windows.Count > 0 ? sch.Windows.ToList() : new List<PhoneScheduleWindow> { Default() };

		Title = deviceName ?? conn.Label ?? conn.SipUsername ?? PhoneStrings.AppMyConnections;
		PrimaryText = PhoneStrings.AppSave;
		SecondaryText = PhoneStrings.AppCancel;
		ShowSecondary = true;
		PrimaryTestId = "connection_save";
		this.TestId("connection_edit");

		var body = new StackPanel { Margin = new(0, 0, 16, 0) };
		if (conn.CanEditLabel)
		{
			body.Children.Add(Kit.Caption(PhoneStrings.AppConnectionName));
			// A draft label takes precedence over the saved label; with neither, the box starts
			// empty.
			_label.Text = draft?.Label ?? conn.Label ?? "";
			AutomationProperties.SetName(_label, PhoneStrings.AppConnectionName);
			body.Children.Add(_label.TestId("connection_label"));
		}
		body.Children.Add(Kit.Label(deviceName is null ? PhoneStrings.WhenPhoneRings : PhoneStrings.DevicesWhenRings));
		body.Children.Add(_schedule);

		var scroll = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = body };
		Content = scroll;
		Render();
	}

	/// <summary>The fields the caller still has to send, or none to close quietly.</summary>
	public PhoneConnectionChange? Change =>
		(_conn.CanEditSchedule ? (_weekly ? new PhoneSchedule("weekly", _windows.ToList()) : PhoneSchedule.AlwaysOn) : null) is var sch &&
		(_conn.CanEditLabel && _label.Text != (_conn.Label ?? "") ? (string?)_label.Text : null) is var label &&
		(sch is not null || label is not null)
			? new PhoneConnectionChange(_conn.Id, label, sch) : null;

	/// <summary>
	/// Days 1 to 5 with 09:00 to 18:00.
	/// </summary>
	private static PhoneScheduleWindow Default() => new(new[] { 1, 2, 3, 4, 5 }, "09:00", "18:00");

	private void Render()
	{
		// Every row is rebuilt, so the index each row's handlers captured matches its list
		// position again after an add or remove.
		_schedule.Children.Clear();
		_problems.Clear();
		if (!_conn.CanEditSchedule)
		{
			// In read-only mode Save stays enabled, so the dialog can still close, and Change then
			// carries at most a label.
			_schedule.Children.Add(Kit.Text(Summary(_conn.Schedule), "Garvora.Text.Body"));
			_schedule.Children.Add(Kit.Caption(PhoneStrings.ManagerCanChange));
			IsPrimaryEnabled = true;
			return;
		}
		// Rather than calling Render directly, the mode handler queues it on the dispatcher, so
		// the rebuild runs after this callback returns.
		_schedule.Children.Add(Kit.Segmented(new[] { false, true }, _weekly,
			w => w ? PhoneStrings.AppHoursWeekly : PhoneStrings.AppHoursAlways,
			w => { if (_weekly != w) { _weekly = w; WpfCompat.BeginInvoke(Dispatcher, Render); } },
			"hours_mode"));
		// Without a resolved zone no rows are shown, and Revalidate keeps Save disabled because it
		// requires _zone.
		if (_weekly && _zone is null)
		{
			var line = Kit.Caption(PhoneStrings.NoTimezone, 4);
			line.Foreground = Kit.Red;
			_schedule.Children.Add(line);
		}
		else if (_weekly)
		{
			_schedule.Children.Add(Kit.Caption(PhoneStrings.WorkplaceTime(ZoneLabel(_zone!)), 4).TestId("workplace_tz"));
			for (var i = 0; i < _windows.Count; i++)
				_schedule.Children.Add(WindowRow(i));
			if (_windows.Count < _maxWindows)
				_schedule.Children.Add(Kit.TextButton(PhoneStrings.AppAddHours, "hours_add", () =>
				{ _windows.Add(Default()); Render(); }));
			// These two captions are reused across renders and re-added after the rows.
			_schedule.Children.Add(_overlap);
			_schedule.Children.Add(_next.TestId("schedule_next"));
		}
		Revalidate();
	}

	private Control WindowRow(int i)
	{
		// w supplies only the initial values; the handlers re-read _windows[i] because each edit
		// replaces the record.
		var w = _windows[i];
		var box = new StackPanel { Margin = new(0, 8, 0, 0) };
		var days = new WrapPanel();
		foreach (var d in ScheduleRules.WeekOrder)
		{
			// d indexes the culture's day-name arrays, where index 0 is Sunday.
			var name = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[d];
			var toggle = new Avalonia.Controls.Primitives.ToggleButton
			{
				Content = name,
				IsChecked = w.Days.Contains(d),
				MinWidth = 40, MinHeight = 32, Margin = new(0, 0, 4, 4)
			};
			AutomationProperties.SetName(toggle, CultureInfo.CurrentCulture.DateTimeFormat.DayNames[d]);
			var day = d;
			toggle.Click += (_, _) =>
			{
				var current = _windows[i];
				// Checking a day appends it, removes duplicates and sorts, so {1,3} plus 2 becomes
				// {1,2,3}; unchecking filters that day out.
				_windows[i] = current with { Days = toggle.IsChecked == true
					? current.Days.Append(day).Distinct().Order().ToArray()
					: current.Days.Where(x => x != day).ToArray() };
				Revalidate();
			};
			days.Children.Add(toggle);
		}
		box.Children.Add(days);

		var times = new StackPanel { Orientation = Orientation.Horizontal };
		times.Children.Add(TimeBox(PhoneStrings.AppFromTime, w.From, $"window_{i}_from", v => _windows[i] = _windows[i] with { From = v }));
		times.Children.Add(TimeBox(PhoneStrings.AppToTime, w.To, $"window_{i}_to", v => _windows[i] = _windows[i] with { To = v }));
		// The remove button appears only when there are two or more windows, so the list cannot be
		// emptied from the dialog.
		if (_windows.Count > 1)
			times.Children.Add(Kit.TextButton(PhoneStrings.AppRemoveHours, $"window_{i}_remove",
				() => { _windows.RemoveAt(i); Render(); }));
		box.Children.Add(times);

		// Added in row order, so this caption's index in _problems equals i.
		var error = Kit.Caption("");
		_problems.Add(error);
		box.Children.Add(error);
		return box;
	}

	private Control TimeBox(string caption, string value, string testId, Action<string> set)
	{
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 12, 0) };
		row.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 6, 0) });
		var box = new ComboBox { IsEditable = true, ItemsSource = Times, Text = value, Width = 90, MinHeight = 32 };
		AutomationProperties.SetName(box, caption);
		// Typed text is trimmed and stored on every change, and validation reruns per keystroke.
		box.AddHandler(TextBox.TextChangedEvent, (_, _) => { set(box.Text.Trim()); Revalidate(); },
			Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
		box.SelectionChanged += (_, _) =>
		{
			if (box.SelectedItem is string s) { set(s); Revalidate(); }
		};
		row.Children.Add(box.TestId(testId));
		return row;
	}

	private void Revalidate()
	{
		if (!_conn.CanEditSchedule) return;
		// Always-on mode needs no window checks.
		if (!_weekly) { IsPrimaryEnabled = true; return; }
		var v = ScheduleRules.Validate(_windows);
		// Bounded by both counts so neither list is indexed past its end.
		for (var i = 0; i < _problems.Count && i < _windows.Count; i++)
		{
			var line = _problems[i];
			if (v.Errors.TryGetValue(i, out var problem))
			{
				// Any problem other than NoDays is shown with the same-time message.
				line.Text = problem == ScheduleRules.Problem.NoDays ? PhoneStrings.ScheduleNoDays : PhoneStrings.ScheduleSameTime;
				line.Foreground = Kit.Red;
			}
			else
			{
				line.ClearValue(TextBlock.ForegroundProperty);
				// A valid row loses its red colour and shows the overnight note when Validate
				// lists its index there.
				line.Text = v.Overnight.Contains(i) ? PhoneStrings.ScheduleOvernight(_windows[i].From, _windows[i].To) : "";
			}
		}
		_overlap.Text = v.Overlap ? PhoneStrings.ScheduleOverlap : "";
		// The next-change preview is computed only for a valid schedule.
		_next.Text = v.Ok ? HoursCard.NextChange(new PhoneSchedule("weekly", _windows.ToList()), _zone!) ?? "" : "";
		IsPrimaryEnabled = v.Ok && _zone is not null;
	}

	/// <summary>
	/// A null schedule reads as always-on; in an English culture, days 1 and 2 from 09:00 to 18:00
	/// print as "Mon,Tue 09:00-18:00".
	/// </summary>
	internal static string Summary(PhoneSchedule? schedule) =>
		schedule is null || schedule.Always
			? PhoneStrings.AppHoursAlways
			: PhoneStrings.AppHoursWeekly + ": " + string.Join("; ", schedule.Windows.Select(w =>
			{
				var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
				return $"{string.Join(",", w.Days.Select(d => names[d]))} {w.From}-{w.To}";
			}));

	private static string ZoneLabel(TimeZoneInfo zone)
	{
		// The offset is taken at the current instant, so it reflects daylight saving in effect
		// now.
		var off = zone.GetUtcOffset(DateTimeOffset.UtcNow);
		// The hh\:mm format of a TimeSpan shows no sign, so the sign is added separately: an
		// offset of minus 5.5 hours prints as GMT-05:30.
		return $"{zone.Id} (GMT{(off < TimeSpan.Zero ? "-" : "+")}{off:hh\\:mm})";
	}
}
