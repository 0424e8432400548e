/*
 * Draws the Home tab as a vertical column of blocks, whose ids come from PhoneScreens.Blocks for
 * the Home screen and are mapped to controls one by one. Render rebuilds the whole column. Data
 * changes trigger it only when the snapshot from Drawn differs from the last one drawn, whereas
 * voicemail notifications and actions run through Act always redraw. After each render it may
 * offer the tel-links hint, the AI consent prompt and one stale-availability question. HomeColumn
 * stacks the blocks with a fixed gap, leaving out gaps around empty ones.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using static Garvora.Phone.Ui.Kit;

namespace Garvora.Phone.Ui;

/// <summary>The Home tab: identity, presence buttons, DND, favourites, tasks, pending-actions.</summary>
public sealed class HomeView : UserControl, IScreenHeader
{
    readonly PhoneShell _shell;
    readonly HomeColumn _body = new();

    public HomeView(PhoneShell shell)
    {
        _shell = shell;
        Content = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { MaxWidth = 720, Padding = new Thickness(16, 4, 20, 24), Child = _body },
        }.TestId("home_scroll");
        // The engine is captured when the view loads, so that Unloaded unsubscribes from that same
        // engine even if Host.Engine has changed since.
        Loaded += (_, _) => { shell.Data.Changed += OnData; _mwiEngine = shell.Host.Engine; if (_mwiEngine is not null) _mwiEngine.MwiChanged += OnMwi; Render(); };
        Unloaded += (_, _) => { shell.Data.Changed -= OnData; if (_mwiEngine is not null) _mwiEngine.MwiChanged -= OnMwi; _mwiEngine = null; };
    }

    public PhoneScreen Screen => PhoneScreen.Home;

    public Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "settings" ? _shell.OpenSettings : null;

    /// <summary>The shell's data Home is drawn from, as one value compared field by field.</summary>
    object Drawn()
    {
        var d = _shell.Data;
        // A value tuple compares element by element. Pending actions are reduced to one string of
        // id and state per action, so a state change on any of them forces a redraw.
        return (d.Extension, d.ExtensionNote, d.PresenceRowInput(), d.Directory, d.AaAbsentShown, d.LastError,
            string.Join(",", d.Pending.Select(p => p.Id + p.State)));
    }

    object? _drawn;

    /// <summary>
    /// The shell's data changes on every read, the call log's follow-up reads after a call (every
    /// few seconds) included; Home is drawn again only when what it is drawn from changed, so its
    /// scroll stays where the user left it.
    /// </summary>
    void OnData()
    {
        if (!Equals(Drawn(), _drawn)) Render();
    }

    void Render()
    {
        // The snapshot is taken before drawing so that OnData compares later changes against what
        // this pass drew.
        _drawn = Drawn();
        _body.Children.Clear();
        var blocks = PhoneScreens.Blocks(Screen).ToList();
        // The inline hint is only inserted when the screen's block list does not already contain
        // the hint block itself.
        var hintVisible = blocks.TrueForAll(b => b.TestId != "home.telLinksHint");

        foreach (var b in blocks)
        {
            var view = Block(b);
            if (view is not null) _body.Children.Add(view);
            // The hint card goes after the first block that TelLinksUi names, and only once per
            // render.
            if (hintVisible && TelLinksUi.HintAfter(b.TestId))
            {
                hintVisible = false;
                var hint = TelLinksUi.HintCard(_shell, Render);
                if (hint is not null) _body.Children.Add(hint);
            }
        }
        if (_shell.Data.LastError is { } err)
            _body.Children.Add(Caption(PhoneStrings.LoadFailed + " · " + err));
        AiConsentUi.PromptIfNeeded(_shell);
        AskStale(_shell.Data.WaitingOutsideRow());
    }

    /// <summary>
    /// The ids home.signin and home.dnd, and any unknown id, draw nothing. Presence buttons and
    /// away both build the presence row, whose actions run through Act.
    /// </summary>
    Control? Block(PhoneScreenItem b) => b.TestId switch
    {
        "home.signin" => null,
        "pending_actions" => Freshness.PendingBanner(_shell),
        "global.connectionProblem" => new ProblemBanner(_shell),
        "global.ringPlanBanner" => new RingPlanBanner(_shell),
        "home.identity" => new StatusHeader(_shell),
        "home.checkConnection" => new ReadinessRow(_shell),
        "home.presenceButtons" or "home.away"
            => PresenceButtonsRow.Build(_shell, Act),
        "home.dnd" => null,
        "home.telLinksHint" => TelLinksUi.HintCard(_shell, Render),
        "home.voicemail" => VoicemailCard(),
        "home.ringingNow" => new Ring.RingingNowStrip(_shell),
        "home_task_offers" => new Tasks.TaskStack(_shell),
        "home.callbacks" => new CallbacksRow(_shell),
        "task_new" => Tasks.TaskStack.NewTaskButton(_shell),
        "remind-pending" => RemindLaterUi.PendingHost(_shell),
        "home.favorites" => FavoritesCard(),
        "home_pbx" => new SelfServe.PbxHomeSection(_shell).TestId("home_pbx"),
        "home.groups" => new QueuesCard(_shell) { Top = 0 },
        "home.hours" => new HoursCard(_shell, false, true) { Top = 0 },
        "home.devices" => new DevicesCard(_shell) { Top = 0 },
        _ => null,
    };

    /// <summary>The "N new voicemails" card; hidden until the PBX service has reported a mailbox.</summary>
    Control? VoicemailCard()
    {
        // No card is shown until the last voicemail notification yields a new-message count.
        if (Api.PaVoicemail.NewCount(_shell.Host.Engine?.LastMwi) is not { } count) return null;
        var listen = TextButton(PhoneStrings.AppVoicemailListen, "home.voicemail.listen",
            () => _shell.Dial("*5"));
        // Whether a call is in progress decides if listening is allowed; with no engine the call
        // count is taken as zero.
        listen.IsEnabled = Api.PaVoicemail.CanListen((_shell.Host.Engine?.Calls.Count ?? 0) > 0);
        var row = new DockPanel();
        DockPanel.SetDock(listen, Dock.Right);
        row.Children.Add(listen);
        var text = Text(PhoneStrings.AppVoicemailNew(count), "Garvora.Text.Body");
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        var card = Card(row);
        card.Padding = new Thickness(16, 6, 8, 6);
        return card.TestId("home.voicemail");
    }

    /// <summary>The favourites box; collapses when the device layout drops it.</summary>
    Control? FavoritesCard()
    {
        if (!_shell.View.Visible(PhoneUiElement.HomeFavorites)) return null;
        // The number of colleagues shown is capped by the device layout's limit for the favourites
        // element.
        var favorites = ColleagueOrderUi.Favorites(_shell, _shell.View.Setting(PhoneUiElement.HomeFavorites).Limit);
        // header row and colleague list share one stack, so the section reads as one group of rows
        var body = new StackPanel();
        var header = new DockPanel();
        var change = TextButton(PhoneStrings.ChooseColleagues, "choose_colleagues",
            () => ColleagueOrderUi.OpenPickerAsync(_shell, Render));
        DockPanel.SetDock(change, Dock.Right);
        header.Children.Add(change);
        var title = Text(PhoneStrings.Favorites, "Garvora.Text.Title");
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        body.Children.Add(header);
        if (favorites.Count == 0) body.Children.Add(Text(PhoneStrings.AddColleaguesHint, "Garvora.Text.Body", 4));
        foreach (var e in favorites) body.Children.Add(ColleagueRow.Build(_shell, e, false));
        var group = Tasks.TaskGroup.Of(body, PhoneUiElements.Id(PhoneUiElement.HomeFavorites), PhoneStrings.Favorites);
        WpfCompat.SetResourceReference(group, WpfCompat.StyleProperty, "Garvora.Card");
        group.Padding = new Thickness(16, 8, 8, 12);
        return group;
    }

    void AskStale(System.Collections.Generic.IReadOnlyList<Offline.AvailabilityIntent> waiting)
    {
        // Only the first intent that needs confirmation is asked about, and _asking keeps a second
        // question from opening while one is still showing.
        if (_asking || waiting.FirstOrDefault(w => w.NeedsConfirm) is not { } stale) return;
        _asking = true;
        // The question is posted through the dispatcher rather than awaited inside Render. The
        // finally block clears the flag even if asking throws.
        WpfCompat.BeginInvoke(Dispatcher, new Func<Task>(async () =>
        {
            try { await Freshness.AskStaleAsync(_shell, stale); }
            finally { _asking = false; }
        }));
    }

    PhoneEngine? _mwiEngine;
    bool _asking;
    /// <summary>
    /// Voicemail counts are not part of the Drawn snapshot, so a notification redraws
    /// unconditionally, posted through the dispatcher instead of on the raising thread.
    /// </summary>
    void OnMwi(Voip.SipUaEvent.Mwi _) => WpfCompat.BeginInvoke(Dispatcher, Render);

    async Task Act(Func<Task> action)
    {
        // Failures become toasts, and the finally block redraws whatever the outcome, so the
        // presence row shows the state after the action.
        try { await action(); }
        catch (PhoneApiException e)
        {
            GarvoraToasts.Show(this, e.Offline ? PhoneStrings.NoInternet
                : e.Code == "dnd_unsupported" ? PhoneStrings.DndUnavailable
                : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status));
        }
        catch (Offline.PaOpException e)
        {
            GarvoraToasts.Show(this, PhoneText.Of(e.Result.StringKey ?? "PaReasonNeedsPbx").T());
        }
        finally { Render(); }
    }
}

/// <summary>Home body column: children stack with the 12px rhythm, and empty children take no gap.</summary>
internal sealed class HomeColumn : Panel
{
    public const double Gap = 12;

    protected override Size MeasureOverride(Size available)
    {
        double h = 0, w = 0; bool any = false;
        foreach (var c in Children)
        {
            // Each child gets the full width and unbounded height, so it reports its natural
            // height.
            c.Measure(new Size(available.Width, double.PositiveInfinity));
            if (c.DesiredSize.Height <= 0) continue;
            // Gaps go only between children with positive height. Heights 40, 0 and 60 give 40 +
            // 12 + 60 = 112.
            h += (any ? Gap : 0) + c.DesiredSize.Height;
            w = Math.Max(w, c.DesiredSize.Width);
            any = true;
        }
        // With an unbounded width the column is as wide as its widest child; otherwise it takes
        // all the width offered.
        return new Size(double.IsInfinity(available.Width) ? w : available.Width, h);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double y = 0; bool any = false;
        foreach (var c in Children)
        {
            // Empty children are still arranged, with zero height at the current offset, and they
            // add no gap.
            if (c.DesiredSize.Height <= 0) { c.Arrange(new Rect(0, y, final.Width, 0)); continue; }
            if (any) y += Gap;
            c.Arrange(new Rect(0, y, final.Width, c.DesiredSize.Height));
            y += c.DesiredSize.Height;
            any = true;
        }
        return final;
    }
}
