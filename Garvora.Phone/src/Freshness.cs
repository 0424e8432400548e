/*
 * Turns cache freshness notes and the queue of pending edits into small on-screen controls: a
 * muted caption under a screen title, a card of server-rejected edits with per-row actions plus a
 * count of edits long waiting for the network, a waiting-change row with undo, and a dialog about
 * a stale deferred availability change. Each control is built fresh from shell data read at call
 * time, and no state is kept between calls. Button handlers start tasks without awaiting them;
 * only the attention-row actions go through a wrapper that logs failures instead of letting them
 * escape.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.Compat;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Tasks;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Garvora.Phone.Ui
{
    /// <summary>
    /// Свежесть данных на поверхности: старые данные помечены.
    /// FreshnessNote — машинный факт кэша; здесь его показывают одной подписью.
    /// </summary>
    internal static class Freshness
    {
        /// <summary>Почему данные не обновились.</summary>
        private static string Reason(FreshnessNote n)
        {
            // An offline error wins over any code. Otherwise the failure label gets " · " and the
            // error code, or the numeric status when the code is empty, e.g. empty code with
            // status 503 gives the label plus " · 503". With no error the bare label is returned.
            if (n.Error is { Offline: true }) return PhoneStrings.NoInternet;
            return PhoneStrings.LoadFailed +
                (n.Error is { } e
                    ? " · " + (e.Code.Length > 0 ? e.Code : e.Status.ToString(CultureInfo.InvariantCulture))
                    : "");
        }

        /// <summary>
        /// Renders a Unix-millisecond timestamp relative to the current UTC time, in the user's
        /// culture.
        /// </summary>
        private static string Time(long ms)
            => FreshnessNote.ShortTime(ms, DateTimeOffset.UtcNow, CultureInfo.CurrentCulture);

        /// <summary>
        /// Мягкая подпись под заголовком экрана. Приглушена: страница ей не
        /// центр внимания; предупреждение — одна тревожная деталь, не баннер.
        /// </summary>
        public static TextBlock? Line(FreshnessNote? note, double top = 2)
        {
            // No note means no caption, so the caller adds nothing under the title.
            if (note is null) return null;
            // Для копии из кэша и для обычного случая время отметки задано.
            var text = note.Kind switch
            {
                FreshnessKind.Cached => PhoneStrings.WorkCachedCopy(Time((long)note.AtMs!)),
                FreshnessKind.Stale => Reason(note),
                _ => PhoneStrings.WorkUpdatedAt(Time((long)note.AtMs!)),
            };
            var t = Kit.Caption(text, top);
            // Only the warning flag turns the caption red; the text choice above does not depend
            // on it.
            if (note.Warning) t.Foreground = Kit.Red;
            // The automation name repeats the visible text, so screen readers announce exactly
            // what is shown.
            t.TestId("freshness"); AutomationProperties.SetName(t, text);
            return t;
        }

        /// <summary>
        /// Через сколько миллисекунд ожидающая отправки правка попадает в баннер.
        /// </summary>
        public const long WaitingVisibleAfterMs = 60_000;

        /// <summary>
        /// Очередь на экране: отклонённые сервером правки с действиями по каждой
        /// и число правок, которые давно ждут сети.
        /// </summary>
        public static Control? PendingBanner(PhoneShell shell)
        {
            var pending = shell.Data.Pending;
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Rejected edits are listed one by one. Unrejected edits only count once they are at
            // least 60,000 ms old: one created 59 s ago is skipped, one created 60 s ago is
            // counted.
            var conflicts = pending.Where(a => a.Rejected).ToList();
            var waiting = pending.Count(a => !a.Rejected && now - a.CreatedAt >= WaitingVisibleAfterMs);
            // Fresh edits that are still waiting never produce a banner on their own.
            if (conflicts.Count == 0 && waiting == 0) return null;

            var rows = new StackPanel();
            if (conflicts.Count > 0)
                rows.Children.Add(Kit.Text(PhoneStrings.AttnTitle, "Garvora.Text.Section").TestId("attention_title"));
            foreach (var a in conflicts)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                var act = Attention.ActionOf(shell, a);
                // ActionOf may give no action, and then the row offers only Dismiss.
                if (act is not null)
                    buttons.Children.Add(Kit.TextButton(act.Label, act.TestId,
                        () => _ = RunSafe(shell, act.Run)));
                // The edit id in the test id keeps each row's dismiss button distinct.
                buttons.Children.Add(Kit.TextButton(PhoneStrings.WorkDismiss, "pending_dismiss_" + a.Id,
                    () => _ = shell.Host.Actions.DismissAsync(a.Id)));
                // The buttons are docked right before the text is added, so the text, as the last
                // child, fills the remaining width and wraps beside them.
                DockPanel.SetDock(buttons, Dock.Right);
                row.Children.Add(buttons);
                var text = Kit.Caption(Attention.Text(a));
                text.TextWrapping = TextWrapping.Wrap;
                text.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(text.TestId("attention_row_" + a.Id));
                rows.Children.Add(row);
            }
            if (waiting > 0)
            {
                // The extra 8 px top margin separates the waiting row only when conflict rows sit
                // above it.
                var waitingRow = new DockPanel { Margin = new Thickness(0, conflicts.Count > 0 ? 8 : 0, 0, 0) };
                // force: true asks for the waiting edits to be sent now rather than on the usual
                // schedule.
                var sendNowButton = Kit.TextButton(PhoneStrings.AttnSendNow, "pending_send_now",
                    () => _ = shell.Data.FlushWaitingAsync(force: true));
                DockPanel.SetDock(sendNowButton, Dock.Right); waitingRow.Children.Add(sendNowButton);
                var waitingText = Kit.Text("🕓 " + PhoneStrings.WorkWaitingForNetwork(waiting),
                    "Garvora.Text.Body");
                waitingText.TextWrapping = TextWrapping.Wrap;
                waitingText.VerticalAlignment = VerticalAlignment.Center;
                waitingRow.Children.Add(waitingText);
                rows.Children.Add(waitingRow);
            }
            var open = Kit.TextButton(PhoneStrings.ObxOpen, "pending_open_outbox",
                () => shell.Pages.Push(new OutboxPage(shell)));
            open.HorizontalAlignment = HorizontalAlignment.Left; rows.Children.Add(open);
            var banner = Kit.Card(rows);
            banner.Padding = new Thickness(8);
            banner.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            // The group summary lists every conflict's text after the title, or, with no
            // conflicts, just the waiting count.
            var summary = conflicts.Count > 0
                ? PhoneStrings.AttnTitle + " · " + string.Join(" · ", conflicts.Select(Attention.Text))
                : PhoneStrings.WorkWaitingForNetwork(waiting);
            return TaskGroup.Of(banner, "pending_actions", summary);
        }

        private static async Task RunSafe(PhoneShell shell, Func<Task> run)
        {
            // Every exception except OutOfMemoryException is caught and only its type name is
            // logged, so the discarded task from the row button never faults.
            try { await run(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { shell.Host.Log.Warn("attention", "действие строки: " + ex.GetType().Name); }
        }

        /// <summary>Пометка смены, которая ждёт отправки; кнопка — отменяет.</summary>
        public static Control Waiting(string factText, Action cancel)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var undo = Kit.TextButton(PhoneStrings.Undo, "availability_waiting_undo", cancel);
            undo.MinHeight = 32;
            DockPanel.SetDock(undo, Dock.Right); row.Children.Add(undo);
            var text = PhoneStrings.ChangeWaiting(factText);
            var note = Kit.Text(text, "Garvora.Text.Body");
            note.Foreground = Kit.Red; note.TextWrapping = TextWrapping.Wrap;
            note.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(note);
            // The same text serves as the visible note and as the group's summary.
            return TaskGroup.Of(row, "availability_waiting", text);
        }

        /// <summary>Старая отложенная смена: пользователь выбирает, применить её или нет.</summary>
        public static async Task AskStaleAsync(PhoneShell shell, AvailabilityIntent stale)
        {
            // InOffice maps On to stepping away and off to coming back; any other kind is shown as
            // a do-not-disturb toggle.
            var call = stale.Kind == AvailabilityKind.InOffice
                ? (stale.On ? PhoneStrings.StepAway : PhoneStrings.ComeBack)
                : PhoneStrings.Dnd + ": " + (stale.On ? PhoneStrings.TurnOn : PhoneStrings.TurnOff);
            // CloseOnBackdrop is false, so a click outside the dialog does not close it and skip
            // the question.
            var dialog = new GarvoraDialog
            {
                Title = call,
                Content = Kit.Text(PhoneStrings.StaleChangeAsk(call, Time(stale.At)), "Garvora.Text.Body"),
                PrimaryText = PhoneStrings.Apply,
                SecondaryText = PhoneStrings.NotNeeded,
                PrimaryTestId = "stale_change_apply", SecondaryTestId = "stale_change_drop",
                CloseOnBackdrop = false,
            };
            dialog.TestId("stale_change");
            // The dialog's result is passed on as the apply decision for this stale intent.
            var apply = await GarvoraDialogs.ShowAsync(shell, dialog);
            await shell.Data.ConfirmWaitingAsync(stale, apply);
        }
    }
}
