using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Core.Support;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Ring;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Ring;

/// <summary>
/// Виджет «Звонят сейчас»: до трёх строк о звонках, которые ещё звонят, или одна сводная; нажатие открывает сетку звонка.
/// </summary>
internal sealed class RingingNowStrip : StackPanel
{
    /// <summary>Не больше этого числа строк.</summary>
    private const int MaxStrips = 3;

    /// <summary>
    /// Used as the summary card's Tag. Render maps it to a null key for OpenSheet, so a call key
    /// equal to this string would open the summary sheet.
    /// </summary>
    private const string SummaryKey = "\0summary";

    private readonly RingHub _hub;
    private string _shown = "";

    public RingingNowStrip(PhoneShell shell)
    {
        _hub = RingHub.Of(shell);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.RingingNowStrip));
        Loaded += (_, _) =>
        {
            // Subscribing only while loaded means the hub's event holds no reference to a detached
            // strip.
            _hub.Changed += Render;
            _hub.SetStripVisible(this, IsVisible);
            Render();
        };
        Unloaded += (_, _) =>
        {
            _hub.Changed -= Render;
            _hub.SetStripVisible(this, false);
        };
        // Тот же набор звонков, но таб, которого нет в раскладке, простаивает, пока его не покажут.
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty)
            {
                // Before Loaded, a visibility change must not register the strip; the Loaded
                // handler does that.
                _hub.SetStripVisible(this, IsVisible && IsLoaded);
            }
        };
    }

    private void Render()
    {
        var prefs = _hub.View;
        if (!prefs.Visible(PhoneUiElement.RingingNowStrip, defaultValue: true))
        {
            Clear();
            return;
        }
        var mineOnly = prefs.Setting(PhoneUiElement.RingingNowStrip).Mode == PhoneUiMode.Mine;
        var strips = _hub.Board.Strips(mineOnly);
        if (strips.Count == 0)
        {
            Clear();
            return;
        }
        // A non-null summary replaces every row with one line. It is built from all calls, not
        // only the listed strips.
        var summary = RingGrid.SummaryOf(_hub.Board.Calls(mineOnly));
        var items = summary is null
            ? strips.Take(MaxStrips).Select(r => (r.Key, RingText.StripLine(r), "ringing_now_" + r.Key)).ToList()
            : [(SummaryKey, RingText.Summary(summary), "ringing_now_summary")];
        // This text is the change check. Only the text is compared, not the keys.
        var shownText = string.Join("\n", items.Select(i => i.Item2));
        // Перечитал без изменений — не перестраивать.
        if (shownText == _shown)
        {
            return;
        }
        // Кнопка с фокусом пересоздаётся, и фокус Avalonia не выживает: запоминается её ключ, чтобы вернуть фокус новой.
        var refocus = Children.OfType<Button>().FirstOrDefault(b => b.IsKeyboardFocusWithin)?.Tag as string;
        _shown = shownText;
        Children.Clear();
        foreach (var item in items)
        {
            // A null key opens the sheet for all calls, with the filter in force when the card was
            // built.
            var button = Card(item.Item2, item.Item3, () => _hub.OpenSheet(item.Item1 == SummaryKey ? null : item.Item1, mineOnly));
            button.Tag = item.Item1;
            // An 8-pixel gap goes above every card except the first.
            button.Margin = new Thickness(0, Children.Count == 0 ? 0 : 8, 0, 0);
            Children.Add(button);
            if (item.Item1 == refocus)
            {
                button.Focus();
            }
        }
        this.Visibility = Visibility.Visible;
    }

    private void Clear()
    {
        // Reset so the next non-empty render always rebuilds, even if its text matches the last
        // one shown.
        _shown = "";
        Children.Clear();
        this.Visibility = Visibility.Collapsed;
    }

    static Button Card(string text, string testId, Action open)
    {
        var content = new DockPanel { LastChildFill = true };
        var icon = Kit.Text("🔔", "Garvora.Text.Body", 0);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(icon, Dock.Left);
        content.Children.Add(icon);
        var label = Kit.Text(text, "Garvora.Text.Body", 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        content.Children.Add(label);
        var button = new Button
        {
            Content = content,
            MinHeight = 48,
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        button.ToolTip = PhoneStrings.GridOpen;
        button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        button.TestId(testId);
        AutomationProperties.SetName(button, text);
        AutomationProperties.SetHelpText(button, PhoneStrings.GridOpen);
        button.Click += (_, _) => open();
        return button;
    }
}

internal static class RingPreview
{
    /// <summary>Ключ демонстрации в общем плеере: по нему её и останавливают, не трогая настоящий звонок.</summary>
    public const string CallId = "settings-ring-preview";

    /// <summary>Таймер текущей пробы; новая проба отменяет прежний.</summary>
    private static CancellationTokenSource? _cts;

    /// <summary>
    /// Проигрывает демонстрацию на общем плеере звонков. Прежнюю пробу останавливает, а новую не начинает при громкости ноль, при живом звонке и когда плеер занят другим вызовом.
    /// </summary>
    public static void Play(PhoneHost host, int volumePercent)
    {
        // Stop comes first so the previous timer cannot cut the new preview short. It also ends an
        // old preview even when the new one is refused below.
        Stop();
        if (volumePercent <= 0)
        {
            return;
        }
        if (host.Engine?.HasActiveCalls == true)
        {
            return;
        }
        var busy = RingTonePlayer.Shared.PlayingCall;
        // Only another call blocks the preview. Our own key was already stopped above.
        if (busy is not null && busy != CallId)
        {
            return;
        }
        var system = RingTonePlayer.SystemRing();
        var selection = host.Rings.Select(null, system);
        // The system ring is passed as the fallback only when the selection is not already the
        // system ring. If Start fails, no timer is set. The volume is scaled, e.g. 35 becomes
        // 0.35.
        if (!RingTonePlayer.Shared.Start(CallId, selection.Path, selection.Kind == "system" ? null : system, volumePercent / 100.0, host.Log))
        {
            return;
        }
        host.Log.Info("ring", $"демонстрация звонка: громкость {volumePercent}% · {selection.Describe()}");
        // The source is stored before the delay starts, so a Stop that comes in during the 3500 ms
        // cancels this timer.
        var cts = _cts = new CancellationTokenSource();
        // Runs on a thread-pool thread, not the UI thread. A cancelled delay means Stop or a newer
        // Play has taken over, so the sound must not be stopped.
        Task.Delay(DurationMs, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled)
            {
                RingTonePlayer.Shared.Stop(CallId);
            }
        }, TaskScheduler.Default);
    }

    public static void Stop()
    {
        _cts?.Cancel();
        _cts = null;
        RingTonePlayer.Shared.Stop(CallId);
    }

    /// <summary>Сколько проигрывается мелодия проверки.</summary>
    public const int DurationMs = 3500;
}

/// <summary>
/// Тексты о звонящих звонках для виджета, сетки и всплывающего окна.
/// </summary>
internal static class RingText
{
    /// <summary>
    /// Строка под «Звонит» во входящем звонке: кто поднял, что ответил коллега, у кого ещё звонит или что звонит только тебе; пусто, когда больше никому не звонит.
    /// </summary>
    public static string? Line(IncomingRingView v)
    {
        // A named answerer wins over the bare Answered flag, which wins over the list of who is
        // still ringing.
        if (v.AnsweredBy is { } answeredBy)
        {
            return PhoneStrings.RingAnsweredBy(answeredBy);
        }
        if (v.Answered)
        {
            return PhoneStrings.GridOutcomeColleague;
        }
        if (!v.OnlyMe)
        {
            // Not ringing only for you, but with no one else listed, gives no line.
            return v.OthersList.Count > 0
                ? PhoneStrings.RingAlsoRinging(RingWho.ShortList(v.OthersList))
                : null;
        }
        return PhoneStrings.RingOnlyYou;
    }

    /// <summary>Подпись группы, если звонок пришёл в группу; без группы — пусто.</summary>
    public static string? Group(IncomingRingView v)
    {
        return v.GroupName is { } group ? PhoneStrings.RingGroupCall(group) : null;
    }

    /// <summary>Заголовок строки виджета «Звонят сейчас»: по имени группы или общий.</summary>
    public static string StripTitle(RingStrip r)
    {
        return r.GroupName is { } group
            ? PhoneStrings.RingStripGroup(group)
            : PhoneStrings.RingStripTitle;
    }

    /// <summary>Подробность строки виджета: кто поднял, иначе у кого звонит, иначе «В очереди»; пусто, если ничего из этого.</summary>
    public static string? StripDetail(RingStrip r)
    {
        if (r.AnsweredBy is { } answeredBy)
        {
            return PhoneStrings.RingAnsweredBy(answeredBy);
        }
        if (r.Answered)
        {
            return PhoneStrings.GridOutcomeColleague;
        }
        // "You" always comes before the other names.
        var named = (r.IncludesMe ? new[] { PhoneStrings.RingYou } : [])
            .Concat(r.Names)
            .ToList();
        if (named.Count > 0)
        {
            return PhoneStrings.RingStripRingingAt(RingWho.ShortList(named));
        }
        return r.Queue ? PhoneStrings.RingStripInQueue : null;
    }

    /// <summary>
    /// Строка виджета: заголовок, подробность и сколько звонок уже звонит, через « · ».
    /// </summary>
    public static string StripLine(RingStrip r)
    {
        // Missing parts are dropped, so no doubled or trailing separator appears.
        return string.Join(" · ", new[] { StripTitle(r), StripDetail(r), r.ElapsedMs is { } ms ? RingWho.Clock(ms) : null }.Where(s => s is not null));
    }

    /// <summary>
    /// Сводная строка: сколько звонков (по имени группы, если она есть) и сколько ждёт самый долгий.
    /// </summary>
    public static string Summary(RingGrid.Summary m)
    {
        string?[] items =
        [
            m.GroupName is { } group
                ? PhoneStrings.GridStripGroupCount(group, m.Count)
                : PhoneStrings.GridStripCount(m.Count),
            m.LongestWaitMs is { } longestWaitMs
                ? PhoneStrings.GridLongestWait(RingWho.Clock(longestWaitMs))
                : null,
        ];
        return string.Join(" · ", items.Where(s => s is not null));
    }

    /// <summary>
    /// Причина, по которой телефону сейчас не звонят, одним словом.
    /// </summary>
    public static string Reason(GridReason r) => r switch
    {
        GridReason.Busy => PhoneStrings.GridBusy,
        GridReason.Dnd => PhoneStrings.GridDnd,
        GridReason.Paused => PhoneStrings.GridPaused,
        GridReason.Offline => PhoneStrings.GridOffline,
        GridReason.Offtime => PhoneStrings.GridOfftime,
        GridReason.OtherCall => PhoneStrings.IncGridOtherCall,
        _ => PhoneStrings.GridSkipped,
    };

    /// <summary>
    /// Null, zero or negative seconds all read as now. The cast to long comes before multiplying,
    /// e.g. 90 s becomes 90000 ms.
    /// </summary>
    static string Soon(GridRow row) => row.SoonInSec is null or <= 0
        ? PhoneStrings.GridSoonNow
        : PhoneStrings.GridSoon(RingWho.Clock((long)row.SoonInSec * 1000));

    /// <summary>
    /// Что сейчас с телефоном в сетке: звонит, ждёт (с причиной и сроком), пропущен, закончил, поднял или свободен.
    /// </summary>
    public static string Status(GridRow row) => row.Status switch
    {
        GridRowStatus.Ringing => PhoneStrings.GridRinging,
        GridRowStatus.Judging => row.Reason is { } reason ? Reason(reason) + " · " + Soon(row) : Soon(row),
        GridRowStatus.Declined => row.Reason is { } reason ? Reason(reason) : PhoneStrings.GridSkipped,
        GridRowStatus.Done => PhoneStrings.GridDone,
        GridRowStatus.Answered => PhoneStrings.GridAnswered,
        _ => PhoneStrings.GridFree,
    };

    /// <summary>Имя в сетке: свой телефон — «Ты»; иначе имя из каталога.</summary>
    public static string Name(GridRow row) => row.Me ? PhoneStrings.RingYou : row.Name;

    /// <summary>
    /// Строка ряда для экранного диктора: имя и состояние; у ждущего с причиной — причина и что позвонят позже.
    /// </summary>
    public static string A11y(GridRow row)
    {
        var name = Name(row);
        // A waiting row with a reason says it will be called later instead of giving the remaining
        // time.
        var status = row.Status == GridRowStatus.Judging && row.Reason is { } reason
            ? Reason(reason) + ", " + PhoneStrings.GridCallAfter
            : Status(row);
        return PhoneStrings.GridRowA11y(name, status);
    }

    /// <summary>Последний ход строя: в голосовую почту или помощнику, и когда.</summary>
    public static string Fallback(GridFallback f) => f.Kind == "voicemail"
        ? PhoneStrings.GridFallbackVoicemail(RingWho.Clock(f.AtSec * 1000L))
        : PhoneStrings.GridFallbackAi(RingWho.Clock(f.AtSec * 1000L));

    /// <summary>
    /// Заголовок звонка в сетке: номер, группа, сколько ждёт и место в очереди — что из этого есть.
    /// </summary>
    public static string Header(RingGridView v, bool numbered)
        => string.Join(" · ", new[]
        {
            numbered ? PhoneStrings.GridCallN(v.Index) : null,
            v.GroupName,
            v.WaitMs is { } waitMs ? PhoneStrings.GridWaits(RingWho.Clock(waitMs)) : null,
            v.QueuePosition is { } queuePosition ? PhoneStrings.GridQueuePlace(queuePosition) : null,
        }.Where(s => s is not null));

    /// <summary>Чем кончился вызов: кто поднял, помощник или голосовая почта. Пусто, пока строй зовёт.</summary>
    public static string? Result(RingGridView v)
    {
        if (v.AnsweredBy is { } answeredBy)
        {
            return PhoneStrings.RingAnsweredBy(answeredBy);
        }
        if (v.Answered)
        {
            return PhoneStrings.GridOutcomeColleague;
        }
        return v.HandedTo switch
        {
            "ai" => PhoneStrings.GridOutcomeAi,
            "voicemail" => PhoneStrings.GridOutcomeVoicemail,
            _ => null,
        };
    }

    /// <summary>Как вызов кончился: поднял, звонящий ушёл, передан помощнику или ушёл в голосовую почту.</summary>
    public static string Outcome(RingOutcome o) => o.Kind switch
    {
        RingOutcomeKind.Answered => o.Name is { } who ? PhoneStrings.RingAnsweredBy(who) : PhoneStrings.GridOutcomeColleague,
        RingOutcomeKind.CallerGone => PhoneStrings.GridOutcomeCallerGone,
        RingOutcomeKind.AiHandoff => PhoneStrings.GridOutcomeAi,
        _ => PhoneStrings.GridOutcomeVoicemail,
    };
}


/// <summary>
/// Обновляет текст всплывающего окна входящего звонка, пока он звонит.
/// </summary>
internal static class RingToastFeed
{
    /// <summary>Больше замен текста у одного звонка не бывает.</summary>
    public const int MaxUpdates = 2;

    /// <summary>
    /// Keys are call ids, compared exactly. One feed per call.
    /// </summary>
    private static readonly Dictionary<string, Feed> Feeds = new(StringComparer.Ordinal);

    /// <summary><paramref name="update" /> получает новый текст для окна; слежка идёт до <see cref="Stop" /> или пока звонок не перестанет звонить.</summary>
    public static void Watch(PhoneCallView call, Action<string> update)
    {
        // Watching the same call again replaces the earlier subscription instead of adding a
        // second one.
        Stop(call.Id);
        if (RingHub.Current is not { } hub)
        {
            return;
        }
        var feed = new Feed(hub, call, update);
        Feeds[call.Id] = feed;
        hub.Changed += feed.OnChanged;
        // The first text is pushed at once instead of waiting for the next hub change.
        feed.OnChanged();
    }

    public static void Stop(string callId)
    {
        if (Feeds.Remove(callId, out var feed))
        {
            feed.Hub.Changed -= feed.OnChanged;
        }
    }

    private sealed class Feed(RingHub hub, PhoneCallView call, Action<string> update)
    {
        public RingHub Hub { get; } = hub;

        private string? _kind;
        private int _updates;

        public void OnChanged()
        {
            if (!Hub.IsRinging(call.Id))
            {
                // This unsubscribes from inside the handler. The event already raised still
                // finishes.
                Stop(call.Id);
                return;
            }
            // A hidden toast uses up none of the update budget.
            if (!Hub.View.Visible(PhoneUiElement.IncomingCallToast))
            {
                return;
            }
            if (Hub.Board.Incoming(call.Id, call.RingKey) is not { } view)
            {
                return;
            }
            // No line means no update, and the count is not touched.
            if (RingText.Line(view) is not { } line)
            {
                return;
            }
            // Only a change of kind counts. New names within the same kind are not sent again.
            var kind = view.Answered ? "answered" : view.OnlyMe ? "only" : "others";
            // At most MaxUpdates (2) replacements per watch, even if the kind keeps changing.
            if (kind == _kind || _updates >= MaxUpdates)
            {
                return;
            }
            _kind = kind;
            _updates++;
            // The group caption goes on its own line above the status line.
            update(RingText.Group(view) is { } group ? group + "\n" + line : line);
        }
    }
}
