using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Phone.Ui.Tasks;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui;
/// <summary>Очередь: что в пути, что ждёт, что отвергнуто.</summary>
/// <remarks>Не журнал: что сервер уже принял, здесь не лежит — там это проще найти
/// заново: в контакте, на линии, в расписании. Здесь только то, чего сервер ещё
/// не принял, или отказал принять.</remarks>
sealed class OutboxPage : StackPage
{
	/// <summary>Пункт меню этого экрана — настройки.</summary>
	public const string SettingsId = "settings_outbox";
	/// <summary>Раздел настроек, где стоит пункт.</summary>
	public const string SettingsSection = "settings_main";
	/// <summary>После чего стоит в меню.</summary>
	public const string SettingsAfter = "settings_my_groups";

	readonly PhoneShell _shell;

	readonly StackPanel _list = new();

	public OutboxPage(PhoneShell shell)
	{
		_shell = shell;
		Title = PhoneStrings.ObxTitle;
		this.TestId("outbox_screen");

		var scroll = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
		scroll.Content = new Border
		{
			MaxWidth = 720,
			HorizontalAlignment = HorizontalAlignment.Left,
			Padding = new Avalonia.Thickness(16, 12, 20, 24),
			Child = _list,
		};
		Content = scroll;

		// Kept in a variable so Unloaded removes the same delegate instance; a fresh lambda there
		// would leave this handler attached.
		Action<TaskList> tasksChanged = _ => ScheduleRender();
		Loaded += (_, _) =>
		{
			_shell.Host.Actions.Queue.Changed += ScheduleRender;
			Tasks.Service.Changed += tasksChanged;
			// Handlers are attached only while the page is loaded, so this render picks up
			// whatever changed while it was off screen.
			Render();
		};
		Unloaded += (_, _) =>
		{
			_shell.Host.Actions.Queue.Changed -= ScheduleRender;
			Tasks.Service.Changed -= tasksChanged;
		};
	}

	/// <summary>Задачи — рядом, потому что это тоже отложенное действие.</summary>
	TaskHub Tasks => TaskHub.Of(_shell);

	/// <summary>Подсказка пункта меню настроек: всё, что в очереди, вместе с задачами.</summary>
	public static int Count(PhoneShell shell) =>
		shell.Data.Pending.Count + (TaskHub.Of(shell).Me is { } meId ? TaskHub.Of(shell).Service.Outbox.Of(meId).Count : 0);

	void Render()
	{
		// Every change rebuilds the whole list from the current queues; rows keep no state between
		// renders.
		_list.Children.Clear();
		var pending = _shell.Data.Pending;
		var taskWaiting = Tasks.Me is { } meId ? Tasks.Service.Outbox.Of(meId) : Array.Empty<TaskOutboxEntry>();
		// The empty text appears only when both the action queue and the task outbox for the
		// current user are empty.
		if (pending.Count == 0 && taskWaiting.Count == 0)
		{
			_list.Children.Add(Kit.Text(PhoneStrings.ObxEmpty, "Garvora.Text.Body").TestId("outbox.empty"));
			return;
		}
		// Rejected actions come before rejected tasks, each kept in source order.
		var rejected = pending.Where(a => a.Rejected).ToList();
		var taskRejected = taskWaiting.Where(e => e.Rejected).ToList();
		if (rejected.Count + taskRejected.Count > 0)
		{
			// Отвергнутые выше подождавших и под своим именем: они ждут не сервера, а человека.
			_list.Children.Add(Kit.Colored(Kit.Text(PhoneStrings.ObxNeedsAttention, "Garvora.Text.Section"), "Garvora.Brand.Danger.Brush"));
			foreach (var a in rejected)
				_list.Children.Add(RejectedRow(a));
			foreach (var e in taskRejected)
				_list.Children.Add(RejectedTaskRow(e));
		}
		var waiting = pending.Where(a => !a.Rejected).ToList();
		var taskInFlight = taskWaiting.Where(e => !e.Rejected).ToList();
		if (waiting.Count + taskInFlight.Count > 0)
		{
			var header = Kit.Text(PhoneStrings.ObxWaitingSection, "Garvora.Text.Section");
			// The gap of 16 appears only when a rejected section sits above; otherwise the header
			// starts at the top.
			header.Margin = new(0, _list.Children.Count > 0 ? 16 : 0, 0, 0);
			_list.Children.Add(header);
			// A single button flushes all waiting actions and refreshes tasks, so it sits under
			// the header and not on each row.
			var sendNow = Kit.Button(PhoneStrings.ObxSendNow, false, "outbox.sendNow", () => SendNowAsync());
			sendNow.HorizontalAlignment = HorizontalAlignment.Left;
			sendNow.Margin = new(0, 6, 0, 4);
			_list.Children.Add(sendNow);
			foreach (var a in waiting)
				_list.Children.Add(WaitingRow(a));
			foreach (var e in taskInFlight)
				_list.Children.Add(WaitingTaskRow(e));
		}
	}

	/// <summary>Подпись строки — то, что это за действие, на языке человека.</summary>
	public static string Label(OutboxItem i) => i.What switch
	{
		OutboxWhat.Callback => PhoneStrings.ObxKindCallback,
		OutboxWhat.Task => PhoneStrings.ObxKindTask,
		OutboxWhat.Connection => PhoneStrings.ObxKindConnection,
		OutboxWhat.Hours => PhoneStrings.ObxKindHours,
		OutboxWhat.Plan => PhoneStrings.ObxKindPlan,
		OutboxWhat.Contact => PhoneStrings.ObxKindContact(i.Name),
		OutboxWhat.Note => PhoneStrings.ObxKindNote(i.Name),
		OutboxWhat.CrmLink => PhoneStrings.ObxKindCrmLink(i.Name),
		OutboxWhat.BookName => PhoneStrings.ObxKindBookName(i.Name),
		_ => PhoneStrings.ObxChange,
	};

	Control RejectedRow(PendingAction a)
	{
		var panel = new StackPanel();
		panel.Children.Add(Kit.Text(Label(OutboxItems.Of(a)), "Garvora.Text.Section"));
		var caption = Kit.Caption(Attention.Text(a), 2);
		caption.TextWrapping = TextWrapping.Wrap;
		panel.Children.Add(caption);
		var row = new WrapPanel { Margin = new(0, 6, 0, 0) };
		var act = Attention.ActionOf(_shell, a);
		if (act != null)
			row.Children.Add(Kit.Button(act.Label, true, "outbox.resolve." + act.TestId, () => Run(act.Run)));
		// Test ids carry the action id, so each row's buttons stay distinct.
		row.Children.Add(Kit.TextButton(PhoneStrings.ObxRetry, "outbox.resolve.retry." + a.Id, () => Run(() => _shell.Host.Actions.RetryNowAsync(a.Id))));
		row.Children.Add(Kit.TextButton(PhoneStrings.ObxDiscard, "outbox.resolve.discard." + a.Id, () => DiscardAsync(a)));
		panel.Children.Add(row);
		var card = Kit.Card(panel);
		card.Margin = new(0, 8, 0, 0);
		return TaskGroup.Of(card, "outbox.row." + a.Id, Label(OutboxItems.Of(a)));
	}

	/// <summary>Ждёт сервера: делать здесь нечего, кроме как убрать. Строка читается так:
	/// что это и когда завело, дальше «отменить» — и ни одной кнопки, которая врала бы.</summary>
	Control WaitingRow(PendingAction a)
	{
		var panel = new StackPanel();
		panel.Children.Add(Kit.Text("🕓 " + Label(OutboxItems.Of(a)), "Garvora.Text.Section"));
		panel.Children.Add(Kit.Caption(PhoneStrings.ObxSince(Time(a.CreatedAt)), 2));
		// The next-try line appears only while that moment is still ahead; a past time means the
		// retry is already due.
		if (a.NextAttemptAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
			panel.Children.Add(Kit.Caption(PhoneStrings.ObxNextTry(Time(a.NextAttemptAt)), 2));
		var discard = Kit.TextButton(PhoneStrings.ObxDiscard, "outbox.resolve.discard." + a.Id, () => DiscardAsync(a));
		discard.HorizontalAlignment = HorizontalAlignment.Left;
		panel.Children.Add(discard);
		var card = Kit.Card(panel);
		card.Margin = new(0, 8, 0, 0);
		return TaskGroup.Of(card, "outbox.row." + a.Id, Label(OutboxItems.Of(a)));
	}

	/// <summary>Задача, которую сервер не принял.</summary>
	Control RejectedTaskRow(TaskOutboxEntry e)
	{
		var panel = new StackPanel();
		panel.Children.Add(Kit.Text(PhoneStrings.ObxKindTask, "Garvora.Text.Section"));
		panel.Children.Add(Kit.Caption(PhoneStrings.ObxRejected(e.Code ?? ""), 2));
		var dismiss = Kit.TextButton(PhoneStrings.WorkDismiss, "outbox.resolve.discard.task." + e.Key, () =>
		{
			if (Tasks.Me is { } meId)
				Tasks.Service.Outbox.Dismiss(e.Key, meId);
			Render();
		});
		dismiss.HorizontalAlignment = HorizontalAlignment.Left;
		panel.Children.Add(dismiss);
		var card = Kit.Card(panel);
		card.Margin = new(0, 8, 0, 0);
		return TaskGroup.Of(card, "outbox.row.task." + e.Key, PhoneStrings.ObxKindTask);
	}

	/// <summary>Задача в пути: сервер её ещё не принял.</summary>
	Control WaitingTaskRow(TaskOutboxEntry e)
	{
		var panel = new StackPanel();
		panel.Children.Add(Kit.Text("🕓 " + PhoneStrings.ObxKindTask, "Garvora.Text.Section"));
		panel.Children.Add(Kit.Caption(PhoneStrings.ObxSince(Time(e.AtMs)), 2));
		var discard = Kit.TextButton(PhoneStrings.ObxDiscard, "outbox.resolve.discard.task." + e.Key, () =>
		{
			// Without a current user nothing is dismissed and no undo toast appears. The
			// rejected-task row re-renders even in that case.
			if (Tasks.Me is not { } meId) return;
			Tasks.Service.Outbox.Dismiss(e.Key, meId);
			Render();
			GarvoraToasts.Show(this, PhoneStrings.ObxDiscarded, PhoneStrings.ObxUndo, () =>
			{
				// Undo submits the entry again from its stored Case JSON. If that JSON is not an
				// object, nothing is submitted and the list is just redrawn.
				if (System.Text.Json.Nodes.JsonNode.Parse(e.Case) is JsonObject c)
					Tasks.Service.Outbox.Submit(e.Key, e.Sub, e.OwnerId, e.ItemId, c);
				Render();
			});
		});
		discard.HorizontalAlignment = HorizontalAlignment.Left;
		panel.Children.Add(discard);
		var card = Kit.Card(panel);
		card.Margin = new(0, 8, 0, 0);
		return TaskGroup.Of(card, "outbox.row.task." + e.Key, PhoneStrings.ObxKindTask);
	}

	// Убрать действие из очереди — своей кнопкой, не «разузнать заново». Возврат повторяет
	// ровно то, что было введено, — мягче, чем просить человека набирать всё по новой.
	async Task DiscardAsync(PendingAction a)
	{
		// The undo toast appears only after the dismiss has finished, and undo restores the same
		// action with everything it held.
		await _shell.Host.Actions.DismissAsync(a.Id);
		GarvoraToasts.Show(this, PhoneStrings.ObxDiscarded, PhoneStrings.ObxUndo, () => _shell.Host.Actions.RestoreAsync(a));
	}

	async Task SendNowAsync()
	{
		await Run(() => _shell.Data.FlushWaitingAsync(force: true));
		await Run(() => Tasks.RefreshAsync(force: true));
	}

	// Строка — орган управления: исключения её действий не уходят наружу, только в журнал.
	async Task Run(Func<Task> run)
	{
		// Both a failing flush and a failing task refresh are caught here, so the refresh in
		// SendNowAsync still runs after the flush fails. OutOfMemoryException is let through; only
		// the exception type name is logged.
		try { await run(); }
		catch (Exception ex) when (ex is not OutOfMemoryException) { _shell.Host.Log.Warn("outbox", "действие строки: " + ex.GetType().Name); }
	}

	/// <summary>
	/// Shown as the short date and time of the current culture in local time. For example, 0 ms is
	/// midnight of 1 Jan 1970 UTC, moved to the local zone.
	/// </summary>
	static string Time(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

	// Модель поднимает события от воркера, не в диспетчере.
	void ScheduleRender() => WpfCompat.BeginInvoke(Dispatcher, Render);
}
