/*
 * Plays the incoming-call ring tone and shows, above the incoming window's buttons, the ring's
 * group and target line, its place in the queue and a compact grid. IncomingRingTone is a static
 * front over RingTonePlayer.Shared, where melodies are keyed by call id. IncomingRingPanel listens
 * to RingHub.Changed while it is loaded. Render rebuilds the children only when a signature string
 * of the shown values changes. Attach ties the panel to a window: it sizes the grid from the
 * screen work area and pins the window to the bottom of the screen. When an unanswered call's
 * window tries to close, Attach cancels the close and shows the outcome on a 250 ms timer until
 * RingOutcomeHold reports it is done.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garvora.Core.Support;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Utilities;
using Avalonia;
using WpfVisibility = Garvora.Phone.Compat.Visibility;

namespace Garvora.Phone.Ui.Ring
{
    /// <summary>
    /// Звук входящего: одна мелодия у <see cref="RingTonePlayer.Shared"/> на звонок.
    /// </summary>
    internal static class IncomingRingTone
    {
        /// <summary>Заиграть рингтон входящего по составу X-Garvora-Ring; выбор и состав пишутся в журнал.
        /// Громкость 0 — мелодия не стартует.</summary>
        public static bool Start(PhoneHost host, PhoneCallView call)
        {
            // The system ring serves as the fallback for Select and as the player's backup path.
            // When the chosen tone is itself of kind "system", null is passed instead, so the
            // player gets no backup.
            var fallback = RingTonePlayer.SystemRing();
            var chosen = host.Rings.Select(call.Ring, fallback);
            // RingVolume is a percentage: 75 becomes 0.75. Zero or below logs the choice and
            // returns false without starting anything.
            var volume = host.Prefs.RingVolume / 100.0;
            // Describes the header for the log only. A missing field prints as "-", and a call
            // with no Ring gets the "no header" phrase.
            var wire = call.Ring is { } r ? $"kind={r.Kind ?? "-"} sig={r.Signal ?? "-"} grp={r.Group ?? "-"}" : "без X-Garvora-Ring";
            if (volume <= 0) { host.Log.Info("ring", $"входящий ({wire}): громкость звонка 0 — молча; {chosen.Describe()}"); return false; }
            // Keyed by call.Id, so Stop, Retain and StopAll can later address this melody. A false
            // result is logged as not played and returned.
            var played = RingTonePlayer.Shared.Start(call.Id, chosen.Path, chosen.Kind == "system" ? null : fallback, volume, host.Log);
            host.Log.Info("ring", $"входящий ({wire}): {chosen.Describe()}{(played ? $" · громкость {host.Prefs.RingVolume}%" : " · не заиграл")}");
            return played;
        }

        /// <summary>Громкость звонка 0 — звонок без мелодии.</summary>
        public static bool Muted(PhoneHost host) => host.Prefs.RingVolume <= 0;

        /// <summary>Звонок отвечен, отклонён или ушёл — его мелодии больше не место.</summary>
        public static void Sync(IEnumerable<PhoneCallView> calls)
            => RingTonePlayer.Shared.Retain(new HashSet<string>(calls.Where(c => c.IsRinging).Select(c => c.Id), StringComparer.Ordinal));

        /// <summary>
        /// Stops only the melody Start registered under this call id.
        /// </summary>
        public static void Stop(string callId) => RingTonePlayer.Shared.Stop(callId);

        public static void StopAll() => RingTonePlayer.Shared.StopAll();

        /// <summary>Вид звонка словом; null — вида нет.</summary>
        public static string? KindName(string? kind) => kind switch
        {
            "distributed" => PhoneStrings.RsKindDistributed,
            "direct" => PhoneStrings.RsKindDirect,
            "internal" => PhoneStrings.RsKindInternal,
            "transfer" => PhoneStrings.RsKindTransfer,
            _ => null,
        };

        /// <summary>Справка вида; пустая строка — вида нет.</summary>
        public static string KindHint(string? kind) => kind switch
        {
            "distributed" => PhoneStrings.RsHintDistributed,
            "direct" => PhoneStrings.RsHintDirect,
            "internal" => PhoneStrings.RsHintInternal,
            "transfer" => PhoneStrings.RsHintTransfer,
            _ => string.Empty,
        };

        /// <summary>Подпись встречающего по составу X-Garvora-Ring; вид словом — через <see cref="KindName"/>.</summary>
        public static string? Label(PhoneHost host, PhoneCallView call) => host.Rings.Label(call.Ring, KindName);
    }

    /// <summary>
    /// Состав входящего над кнопками окошка: группа и линия, позиция в очереди и сетка.
    /// </summary>
    internal sealed class IncomingRingPanel : StackPanel
    {
        /// <summary>
        /// The call this panel describes. Its Id and RingKey locate it on the hub's board for the
        /// grid, the queue stack and the sheet key.
        /// </summary>
        private readonly PhoneCallView _call;
        /// <summary>
        /// Null means the panel stays collapsed, never subscribes, and Render and Open do nothing.
        /// </summary>
        private readonly RingHub? _hub;

        // Строка состава — кнопка, открывает сетку.
        private readonly Button _line;
        /// <summary>
        /// Rebuilt on each Render that passes the signature check. It holds at most the group
        /// caption and the target-line text.
        /// </summary>
        private readonly StackPanel _lineBody;

        // Сетка — тоже кнопка, открывает ту же сетку.
        private readonly Button _grid;
        /// <summary>
        /// Queue position text, collapsed whenever the stack gives no position above zero.
        /// </summary>
        private readonly TextBlock _stack;

        /// <summary>
        /// Signature of the last drawn state. A computed signature joins seven parts with "|", so
        /// it is never empty, and an empty value always forces the next Render to redraw.
        /// </summary>
        private string _sig;

        // Высоты строки сетки и фразы «ещё N»; до первого измерения — стартовые значения.
        private double _rowPx;
        /// <summary>
        /// Start at 28 and 20 px. MeasureRows raises them from real layout, with floors of 28 and
        /// 14 px.
        /// </summary>
        private double _morePx;

        // Пока идёт показ исхода, панель больше не перерисовывается.
        private DispatcherTimer? _outcomeTimer;

        /// <summary>
        /// Taken from AwaitAnswer when the outcome display starts, and released in Dispose.
        /// </summary>
        private IDisposable? _answerWait;

        // Окошко закрывается само — выдержав исход (см. Finish).
        private bool _closeNow;

        /// <summary>
        /// With no hub given, the panel uses RingHub.Current; Attach relies on that.
        /// </summary>
        public IncomingRingPanel(PhoneCallView call, RingHub? hub = null)
        {
            _line = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0, 4, 0, 4),
                Cursor = Cursors.Hand,
            };

            _lineBody = new StackPanel();

            _grid = new Button
            {
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Cursor = Cursors.Hand,
            };

            _stack = Kit.Caption("", 0);

            _call = call;
            // If RingHub.Current is also null, the constructor collapses the panel and returns
            // before wiring Loaded.
            _hub = hub ?? RingHub.Current;
            _sig = "";
            _rowPx = 28;
            _morePx = 20;

            Margin = new Thickness(0, 0, 0, 8);

            _line.Content = _lineBody;
            _line.TestId(PhoneUiElements.Id(PhoneUiElement.RingWhoLine));
            // Both the composition line and the grid open the same sheet through Open.
            _line.Click += (_, _) => Open();

            _grid.TestId(PhoneUiElements.Id(PhoneUiElement.RingGridClosed));
            _grid.Click += (_, _) => Open();

            AutomationProperties.SetHelpText(_line, PhoneStrings.GridOpen);
            AutomationProperties.SetHelpText(_grid, PhoneStrings.GridOpen);

            // Added first, so the position text sits above the line and the grid.
            _stack.TestId("ring_grid_position");
            Children.Add(_stack);

            Children.Add(_line);
            Children.Add(_grid);
            
            if (_hub == null)
            {
                WpfCompat.set_Visibility(this, WpfVisibility.Collapsed);
                return;
            }

            Loaded += (_, _) =>
            {
                _hub.Changed -= Render;       // повторная загрузка не подписывает дважды
                _hub.Changed += Render;
                // Draws immediately on load rather than waiting for the next Changed event.
                Render();
            };
            Unloaded += (_, _) =>
            {
                // Unsubscribes only if the control is really no longer loaded, matching the
                // remove-then-add done on load.
                if (!IsLoaded) _hub.Changed -= Render;
            };
        }

        /// <summary>Высота, доступная сетке; null — без ограничения.</summary>
        public Func<double?>? AvailableHeight { get; set; }

        /// <summary>Кнопка сетки.</summary>
        internal Control GridHost => _grid;

        /// <summary>Перестроить панель заново, даже если состав не менялся.</summary>
        public void Relayout()
        {
            // Clearing the signature makes the following Render redraw even if nothing it compares
            // has changed.
            _sig = "";
            Render();
        }

        /// <summary>
        /// Панель для окошка входящего: доступная высота — от рабочей области экрана,
        /// окно прижимается к низу экрана при смене высоты.
        /// </summary>
        public static IncomingRingPanel Attach(Avalonia.Controls.Window window, PhoneCallView call)
        {
            // No hub is passed, so the panel works only when RingHub.Current is set.
            var panel = new IncomingRingPanel(call);

            panel.AvailableHeight = () =>
            {
                // Work area minus a 16 px margin at the top and at the bottom.
                var full = SystemParameters.WorkArea.Height - 16 * 2;
                if (!window.IsLoaded || WpfCompat.get_ActualHeight(window) <= 0)
                {
                    // Before the window is loaded or has a height, the grid is offered half the
                    // usable height.
                    return full / 2;
                }

                var gridHeight = panel._grid.Visibility == WpfVisibility.Visible ? WpfCompat.get_ActualHeight(panel._grid) : 0;
                // Everything in the window except the grid is taken from the usable height.
                // Example: work area 1040 gives full 1008; a 400 px window holding a 150 px grid
                // uses 250 elsewhere, leaving 758.
                return full - (WpfCompat.get_ActualHeight(window) - gridHeight);
            };

            // Closing may be cancelled to show the outcome. Closed then stops the timer and
            // releases the answer wait.
            window.Closing += panel.OnWindowClosing;
            window.Closed += (_, _) => panel.Dispose();
            window.SizeChanged += (_, e) =>
            {
                // Keeps the window bottom 16 px above the work area bottom whenever its height
                // changes after loading.
                if (e.HeightChanged && window.IsLoaded)
                    window.Top = SystemParameters.WorkArea.Bottom - WpfCompat.get_ActualHeight(window) - 16;
            };
            return panel;
        }

        /// <summary>
        /// The sheet key comes from the board for this call's id and ring key.
        /// </summary>
        private void Open() => _hub?.OpenSheet(_hub.Board.KeyOf(_call.Id, _call.RingKey));

        private void Render()
        {
            if (_hub == null) return;

            // Во время показа исхода состав не перерисовывается.
            if (_outcomeTimer != null) return;

            var board = _hub.Board;

            // The group and target line are looked up only when the view allows RingWhoLine.
            // Otherwise both stay null.
            var line = _hub.View.Visible(PhoneUiElement.RingWhoLine, true, true)
                ? board.Incoming(_call.Id, _call.RingKey)
                : null;

            var group = line == null ? null : RingText.Group(line);
            var toLine = line == null ? null : RingText.Line(line);

            // Asks for this call's grid, passing the ring kind, whether the header named a group,
            // and when the hub says ringing began.
            var grid = board.IncomingGridOf(_call.Id, _call.RingKey, _call.Ring?.Kind, _call.Ring?.Group is not null, _hub.RingingSince(_call.Id));
            var mine = grid?.Mine;

            // The number of rows kept depends on the height AvailableHeight reports now.
            var compactGrid = mine is null ? null : RingGrid.Compact(mine, CompactLimit(mine));
            
            // Every ringing call of the engine, paired with its board key. With no engine the list
            // is empty.
            var rsResponders = _hub.Shell.Host.Engine?.Calls
                .Where(c => c.IsRinging)
                .Select(c => (c.Id, board.KeyOf(c.Id, c.RingKey)))
                .ToList()
                ?? new();
            
            var rsStack = RingGrid.IncomingStackOf(_call.Id, rsResponders, board.Ringing, board.NowServer);

            // Shown only for a position above zero. The N-of-M phrase is joined with the waiting
            // time of the first shown line when that line has WaitMs; null parts are dropped.
            var position = rsStack is { Position: > 0 } s
                ? string.Join(" · ",
                    new[] { PhoneStrings.GridCallNofM(s.Position, s.Total), s.Lines.First(l => l.Shown).WaitMs is { } w ? PhoneStrings.GridWaits(RingWho.Clock(w)) : null }
                        .Where(y => y != null))
                : null;

            // Measures the grid content already on screen, so new row heights reach CompactLimit
            // on the next Render.
            MeasureRows();

            // Сигнатура показанного: не изменилась — перерисовывать нечего.
            var sig = string.Join("|",
                group,
                toLine,
                position,
                grid?.Pending,
                compactGrid is null ? null : string.Join(";", compactGrid.Rows.Select(r => r.Extension + RingText.Status(r) + string.Join("", r.CellList.Select(c => (int)c)))),
                compactGrid?.More,
                (int?)(grid?.Mine?.CursorSec * 2) ?? -1);

            // The cursor enters the signature in half-second steps: CursorSec 3.7 gives 7. With no
            // cursor it enters as -1.
            if (sig == _sig) return;
            _sig = sig;

            _stack.Text = position ?? "";
            _stack.Visibility = position == null ? WpfVisibility.Collapsed : WpfVisibility.Visible;

            // Cleared each time, so a vanished group or line leaves no old text behind.
            _lineBody.Children.Clear();
            if (group != null)
                _lineBody.Children.Add(Kit.Caption(group).TestId("ring_who_group"));
            if (toLine != null)
                _lineBody.Children.Add(Kit.Text(toLine, "Garvora.Text.Body").TestId("ring_who_line"));
            // The line button is hidden when neither the group nor the target line is known.
            _line.Visibility = _lineBody.Children.Count > 0 ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            AutomationProperties.SetName(_line, string.Join(". ", new[] { group, toLine }.Where(s => s != null)));

            // A pending grid shows the placeholder. Otherwise the compact visuals appear only when
            // both mine and compactGrid exist.
            var mini = grid?.Pending == true
                ? RingGridVisuals.Pending()
                : mine is not null && compactGrid is not null
                    ? RingGridVisuals.Compact(mine, compactGrid)
                    : null;

            _grid.Content = mini;
            // Clickable only when this call has its own grid, so the pending placeholder can show
            // while disabled.
            _grid.IsEnabled = mine != null;
            _grid.Visibility = mini != null ? WpfVisibility.Visible : WpfVisibility.Collapsed;

            if (mini != null)
            {
                // compactGrid is non-null here, since mini exists and the grid is not pending.
                AutomationProperties.SetName(_grid, grid?.Pending == true
                    ? PhoneStrings.GridSheetTitle + "…"
                    : string.Join(". ", compactGrid!.Rows.Select(RingText.A11y)));
            }

            // Показывать нечего — панель не занимает места.
            WpfCompat.set_Visibility(this,
                _line.Visibility == WpfVisibility.Visible ||
                _grid.Visibility == WpfVisibility.Visible ||
                position != null
                    ? WpfVisibility.Visible
                    : WpfVisibility.Collapsed);
        }

        /// <summary>Сколько строк сетки помещается в доступную высоту; при запасной строке
        /// под «ещё N» оставляется место.</summary>
        private int CompactLimit(RingGridView mine)
        {
            var people = RingGrid.CompactPeople(mine);
            // Null means the grid height is not limited.
            var available = AvailableHeight?.Invoke();

            // With a fallback row, space for the "more N" phrase is reserved first.
            if (available is { } a && mine.Fallback is not null)
                available = a - _morePx;

            // Another 6 px are held back. Example: 300 available with a fallback gives 280, then
            // 274 is passed on.
            return RingGrid.CompactFit(people, available is { } b ? b - 6 : null, _rowPx, _morePx);
        }

        private void MeasureRows()
        {
            // Only a Panel content has rows to measure. The pending placeholder or empty content
            // keeps the old values.
            if (_grid.Content is not Avalonia.Controls.Panel panel) return;

            // Без раскладки высота ряда 0 — тогда остаются прежние значения.
            foreach (var child in panel.Children.OfType<Control>())
            {
                if (WpfCompat.get_ActualHeight(child) <= 0) continue;

                // Grid children are rows and a TextBlock is the "more N" phrase, each with its
                // floor.
                if (child is Grid) _rowPx = Math.Max(28, WpfCompat.get_ActualHeight(child));
                else if (child is TextBlock) _morePx = Math.Max(14, WpfCompat.get_ActualHeight(child));
            }
        }

        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // _closeNow is set by Finish, so the close that Finish itself starts goes through.
            if (_closeNow || _hub == null || sender is not Avalonia.Controls.Window w || Avalonia.Application.Current == null) return;
            // An outcome is already showing; the close is not cancelled again.
            if (_outcomeTimer != null) return;
            // While the dossier is shown the window closes normally.
            if ((sender as IncomingWindow)?.DossierShown == true) return;

            // Звонок ещё жив — исход показывать рано.
            var engine = _hub.Shell.Host.Engine;
            // A call still in the engine's list is live, so it closes normally with no outcome.
            if (engine == null || engine.Calls.Any(c => c.Id == _call.Id)) return;

            var ended = engine.Recent.FirstOrDefault(c => c.Id == _call.Id);
            var reason = ended?.EndReason;

            // Only the two CANCEL reasons count as unanswered; any other end closes normally.
            bool unanswered = reason == "CANCEL" || reason == "CANCEL answered elsewhere";

            if (!unanswered) return;

            // A null watch means the board has no outcome to show, so the close proceeds.
            var watch = _hub.Board.BeginOutcome(_call.Id, _call.RingKey, false, ended!.AnsweredElsewhere);
            if (watch == null) return;

            // Keeps the window open; Finish closes it later.
            e.Cancel = true;
            BeginOutcome(w, watch);
        }

        /// <summary>Держать окошко открытым, пока показывается исход звонка, затем закрыть.</summary>
        private void BeginOutcome(Avalonia.Controls.Window window, RingOutcomeWatch watch)
        {
            _answerWait = _hub!.AwaitAnswer();

            // The hold is started from the end time, so its timing counts from when the call
            // ended, not from now.
            var hold = new RingOutcomeHold(watch.EndedAt);

            var host = new Avalonia.Controls.ContentControl();
            var body = Kit.Text(_call.Name ?? _call.Number, "Garvora.Text.Title");
            body.Margin = new global::Avalonia.Thickness(16, 24, 16, 24);
            body.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
            host.Content = body;

            // The whole window content is replaced by the caller's name, or the number when there
            // is no name.
            window.Content = host;
            window.Title = PhoneStrings.GridSheetTitle;
            
            string? shown = null;

            _outcomeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _outcomeTimer.Tick += (_, _) => Tick();
            _outcomeTimer.Start();
            // Ticks once right away, so the first state appears without waiting 250 ms.
            Tick();

            void Tick()
            {
                var state = watch.Evaluate();

                // Once the hold reports done, the window is closed and no further drawing happens.
                if (hold.Step(state, _hub.Board.Now))
                {
                    Finish(window);
                    return;
                }

                var outcome = hold.Showing;
                if (outcome != null)
                {
                    var text = RingText.Outcome(outcome);
                    // Visuals are rebuilt only when the outcome text changes, not on every tick.
                    if (text != shown)
                    {
                        shown = text;
                        host.Content = RingGridVisuals.Outcome(outcome, state.View);
                    }
                }
            }
        }

        /// <summary>Исход выдержан — закрыть окошко.</summary>
        private void Finish(Avalonia.Controls.Window window)
        {
            // Set before Close, so OnWindowClosing returns at once instead of cancelling again.
            _closeNow = true;
            Dispose();
            window.Close();
        }

        private void Dispose()
        {
            // Can run twice, from Finish and again from Closed. Because _answerWait is nulled, the
            // wait is released once.
            _outcomeTimer?.Stop();
            _answerWait?.Dispose();
            _answerWait = null;
        }
    }
}
