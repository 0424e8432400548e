/*
 * Shows a grid of time slots, one row per connection, for either the personal or the direct side,
 * and lets the user switch cells on and off, change the plan's length and save. The page holds a
 * draft from MyPlanEditor; every edit (cell tap, side switch, length button, reset, Reset,
 * DirectUnsupported, Saving) stores a new draft or flag and then calls Render, which clears and
 * rebuilds the whole body. The constructor builds a fixed frame once: a footer holding the save
 * button, which runs MyPlanFlow.SaveAsync with this page, and a scroll area around the body. Going
 * back while the draft is dirty asks for confirmation first, and Leave lets the second attempt
 * through.
 */
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.MyPlan;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using Thickness = Avalonia.Thickness;

namespace Garvora.Phone.Ui;

/// <summary>My plan: the slot grid of my connections, one side at a time.</summary>
/// <remarks>Cell hits, the slot count and the problems come from <see cref="MyPlanEditor"/>. Every cell
/// is a <see cref="Button"/>, so it takes focus, and its name and state reach a screen reader through
/// <see cref="AutomationProperties"/>.</remarks>
public sealed class MyPlanPage : StackPage
{
    /// <summary>The side of one cell button; its column adds the 1 px margin on each side.</summary>
    private const double Cell = 36;

    /// <summary>Paid cells are hatched.</summary>
    private static readonly Avalonia.Media.Brush Hatch = HatchBrush();

    private readonly PhoneShell _shell;
    private readonly string _thisConnectionId;

    /// <summary>A save is running; the button must not take a second click.</summary>
    private bool _saving;

    /// <summary>
    /// The _body field initializer has already run, so the scroll area below can hold it; the draft
    /// and Editable come from the catalogue, with nothing changed yet.
    /// </summary>
    public MyPlanPage(PhoneShell shell, PhoneMyConnections source, string thisConnectionId)
    {
        _shell = shell;
        _source = source;
        _thisConnectionId = thisConnectionId;
        _byId = ById(source);
        _draft = MyPlanEditor.Draft(source, thisConnectionId);
        Editable = source.CanEditPlan;
        Title = PhoneStrings.PlanEntry;
        this.TestId(PhoneUiElements.Id(PhoneUiElement.MyPlanPage));

        // The save button lives outside the scroll area, collapsed while locked.
        _save = Kit.Button(PhoneStrings.PlanSave, true, "myplan-save", () => MyPlanFlow.SaveAsync(_shell, this));
        // A 44 px minimum keeps the footer button an easy touch target.
        _save.MinHeight = 44;
        var foot = new Border
        {
            Padding = new Thickness(16, 8, 20, 12),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = _save,
        };
        // A resource reference rather than a fixed brush, so the border follows the theme resource
        // if it changes.
        foot.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        var page = new DockPanel();
        // The footer is docked and added before the list, so the list, as the DockPanel's last
        // child, fills the rest of the height and the footer stays visible while the body scrolls.
        DockPanel.SetDock(foot, Dock.Bottom);
        page.Children.Add(foot);
        // Horizontal scrolling is disabled here so the body wraps to the page width; the slot grid
        // gets its own horizontal scroller in Build.
        var list = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        list.Content = new Border
        {
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(16, 12, 20, 16),
            Child = _body,
        };
        page.Children.Add(list);
        Content = page;
        // Must stay last: Build writes to _save and _body, so both have to exist first.
        Render();
    }

    /// <summary>The catalogue the grids were drawn from.</summary>
    public PhoneMyConnections Source => _source;
    private PhoneMyConnections _source;

    /// <summary>
    /// Catalogue entries by id, read by NameOf for each row label and cell name; rebuilt whenever
    /// _source changes.
    /// </summary>
    private Dictionary<string, PhoneMyConnection> _byId;

    /// <summary>Shows a fresh catalogue, e.g. after a save, with the server's note; the edit starts
    /// over from it.</summary>
    public void Reset(PhoneMyConnections source, string? note, bool locked = false)
    {
        _source = source;
        _byId = ById(source);
        _draft = MyPlanEditor.Draft(source, _thisConnectionId);
        // A draft rebuilt from the catalogue would lose the forced direct flag, so it is set again
        // once the server has been found not to support it.
        if (_directUnsupported) _draft = MyPlanEditor.SetDirectFollows(_draft, true);
        // The locked argument can make the page read-only even when the catalogue allows editing.
        Editable = source.CanEditPlan && !locked;
        _note = note;
        Render();
    }

    /// <summary>Whether a save is running; setting it redraws the page.</summary>
    public bool Saving
    {
        get => _saving;
        // Redraws on every set, even when the value did not change, so the save button's enabled
        // state follows at once.
        set { _saving = value; Render(); }
    }

    private bool _leaving;

    /// <summary>
    /// GroupBy keeps the first entry for each id, so a duplicate id in the list does not make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, PhoneMyConnection> ById(PhoneMyConnections c) =>
        c.List.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());

    /// <summary>Leaves for real; <see cref="CanGoBack"/> does not ask a second time.</summary>
    public void Leave()
    {
        // The flag is set before the pop, so from then on CanGoBack lets the page go without
        // asking again, unless a save is running.
        _leaving = true;
        Stack?.Pop(this);
    }

    public override bool CanGoBack
    {
        get
        {
            // While saving the answer is always false. Otherwise it is true once leaving, or when
            // nothing needs to be kept. Example: dirty and not saving skips this line, opens the
            // question and refuses for now.
            if (_leaving || !Dirty || Saving) return !Saving;
            // A getter cannot await, so it refuses now, and a confirmed discard leaves later
            // through Leave.
            AskLeaveAsync();
            return false;
        }
    }

    private async Task AskLeaveAsync()
    {
        if (await MyPlanFlow.ConfirmDiscard(_shell)) Leave();
    }

    public bool Editable { get; private set; }
    /// <summary>
    /// Never dirty while not editable, so a locked page is never kept back by the discard question.
    /// </summary>
    public bool Dirty => Editable && MyPlanEditor.Dirty(_draft);

    /// <summary>
    /// Built from the current draft at the moment it is read.
    /// </summary>
    public MyPlanRequest Request => MyPlanEditor.Request(_draft);

    /// <summary>The server cannot take the direct side's flag: the switch is disabled and stays on,
    /// and saving sends the flag anyway.</summary>
    public void DirectUnsupported()
    {
        // Kept so that Reset and the reset button apply the forced flag again to every new draft.
        _directUnsupported = true;
        _draft = MyPlanEditor.SetDirectFollows(_draft, true);
        _note = PhoneStrings.PlanDirectUnsupported;
        Render();
    }

    private readonly StackPanel _body = new();
    private readonly Button _save;
    private MyPlanDraft _draft;
    private bool _directUnsupported;
    private MyPlanSide _side;
    private string? _note;

    // ---- rendering -------------------------------------------------------------------------------

    /// <summary>Rebuilds the body, keeping the focus where it was.</summary>
    private void Render() => FocusKeeper.Rebuild(_body, Build);

    /// <summary>
    /// Rebuilds every child of the body from the current draft, side and note, then updates the
    /// footer button, which lives outside the body.
    /// </summary>
    private void Build()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Caption(PhoneStrings.PlanIntro, 0));
        if (!Editable) _body.Children.Add(Warn(PhoneStrings.PlanLocked, 8));
        // A missing personal part of the server plan gets its own note.
        if (_draft.Server.Personal == null) _body.Children.Add(Kit.Caption(PhoneStrings.PlanNoPlanNote, 8).TestId("myplan-noplan"));
        if (_note != null) _body.Children.Add(Warn(_note, 8).TestId("myplan-note"));

        _body.Children.Add(Sides());
        _body.Children.Add(Kit.Caption(_side == MyPlanSide.Direct ? PhoneStrings.PlanSideDirectHint : PhoneStrings.PlanSideGroupHint, 2));
        var variants = MyPlanEditor.VariantsInfo(_draft.Server, _side);
        if (variants is { } v)
        {
            // No suffix when the current variant is unknown, the main text when it has no id, else
            // its name. An unnamed variant is shown by its 1-based position, e.g. NowIndex 0
            // becomes PlanVariantUntitled(1).
            var now = v.NowUnknown ? null : v.NowId == null ? PhoneStrings.PlanVariantsNowMain : PhoneStrings.PlanVariantsNow(v.NowName ?? PhoneStrings.PlanVariantUntitled(v.NowIndex + 1));
            _body.Children.Add(Kit.Caption(now == null ? PhoneStrings.PlanVariantsAdmin : $"{PhoneStrings.PlanVariantsAdmin} {now}", 4).TestId("myplan-variants"));
        }
        if (_side == MyPlanSide.Direct)
        {
            var follows = Kit.Switch(PhoneStrings.PlanDirectFollows, null, _draft.DirectFollows, "myplan-follows",
                on => { _draft = MyPlanEditor.SetDirectFollows(_draft, on); Dispatcher.BeginInvoke(Render); });
            // The switch can be used only when editable, supported by the server and not locked by
            // the draft.
            follows.IsEnabled = Editable && !_directUnsupported && !MyPlanEditor.DirectLocked(_draft);
            _body.Children.Add(follows);
            if (MyPlanEditor.DirectLocked(_draft)) _body.Children.Add(Kit.Caption(PhoneStrings.PlanDirectLocked, 2).TestId("myplan-direct-locked"));
        }

        // The view gives the slot count and the on/off mask per connection for the chosen side;
        // the grid, the end caption and the length row all read it.
        var view = MyPlanEditor.View(_draft, _side);
        _body.Children.Add(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxWidth = 680,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
            Content = Grid(view),
        });
        // The end time is slots times slot length, e.g. 8 slots of 5 s gives 40 s.
        _body.Children.Add(Kit.Caption(PhoneStrings.PlanAfterEnd(view.Slots * _draft.SlotSec), 4));
        _body.Children.Add(Length(view));
        _body.Children.Add(Legend());

        var problems = MyPlanEditor.Problems(_draft);
        // Only the first problem is shown: an empty plan has its own text, and any other kind
        // shows the paid text.
        if (problems.Count > 0)
            _body.Children.Add(Warn(problems[0].Item2 == MyPlanProblem.Empty ? PhoneStrings.PlanEmpty : PhoneStrings.PlanPaidProblem, 8).TestId("myplan-problem"));
        if (Editable)
        {
            var reset = Kit.TextButton(PhoneStrings.PlanReset, "myplan-reset",
                () => { _draft = MyPlanEditor.Draft(_source, _thisConnectionId); if (_directUnsupported) _draft = MyPlanEditor.SetDirectFollows(_draft, true); Render(); });
            reset.IsEnabled = MyPlanEditor.Dirty(_draft);
            reset.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(reset);
        }

        _save.Visibility = Editable ? Visibility.Visible : Visibility.Collapsed;
        // Enabled only when no save is running, something changed and there are no problems;
        // visibility covers the read-only case.
        _save.IsEnabled = !_saving && MyPlanEditor.Dirty(_draft) && problems.Count == 0;
    }

    private static TextBlock Warn(string text, double top)
    {
        var t = Kit.Caption(text, top);
        t.Foreground = Kit.Red;
        return t;
    }

    /// <summary>The personal and the direct side are edited one at a time: a radio button chooses
    /// whose rows are drawn.</summary>
    private Control Sides()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var (side, label, test) in new[]
        {
            (MyPlanSide.Personal, PhoneStrings.PlanSideGroup, "myplan-side-personal"),
            (MyPlanSide.Direct, PhoneStrings.PlanSideDirect, "myplan-side-direct"),
        })
        {
            // The shared group name keeps the two buttons exclusive.
            var radio = new WpfRadioButton
            {
                Content = label,
                GroupName = "myplan-side",
                IsChecked = _side == side,
                Margin = new Thickness(0, 0, 16, 4),
                MinHeight = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            Kit.Radio(radio);
            AutomationProperties.SetName(radio, label);
            // Checking the side already shown does nothing. A new side is drawn on the next
            // dispatcher turn, so the radio is not removed during its own event.
            radio.Checked += (_, _) =>
            {
                if (_side == side) return;
                _side = side;
                Dispatcher.BeginInvoke(Render);
            };
            row.Children.Add(radio.TestId(test));
        }
        return row;
    }

    private Grid Grid(MyPlanGrid view)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        // The first column holds row labels; each slot column is Cell plus the 1 px margin on both
        // sides, 38 px in all.
        for (var k = 0; k < view.Slots; k++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Cell + 2) });

        // Above twelve slots every second slot gets a label spanning two columns.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Example: with 20 slots, labels sit at slots 0, 2, …, 18, each spanning two columns. With
        // 13 slots the last label at slot 12 spans min(2, 1) = 1 column, so it never runs past the
        // grid.
        var span = view.Slots > 12 ? 2 : 1;

        for (var k = 0; k < view.Slots; k += span)
        {
            var mark = Kit.Caption(PhoneStrings.PlanSeconds(k * _draft.SlotSec), 0);
            mark.TextWrapping = TextWrapping.NoWrap;
            Avalonia.Controls.Grid.SetColumn(mark, k + 1);
            Avalonia.Controls.Grid.SetColumnSpan(mark, System.Math.Min(span, view.Slots - k));
            grid.Children.Add(mark);
        }

        // Row 0 holds the time marks, so connections start at row 1.
        var row = 1;
        foreach (var c in _draft.Connections)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A connection missing from the view gets an empty mask, and any slot past the end of
            // a mask counts as off.
            var mask = view.Masks.GetValueOrDefault(c.Id) ?? "";
            var label = RowLabel(c, mask);
            Avalonia.Controls.Grid.SetRow(label, row);
            grid.Children.Add(label);

            for (var k = 0; k < view.Slots; k++)
            {
                var cell = CellButton(c, k, k < mask.Length && mask[k] == '1');
                Avalonia.Controls.Grid.SetRow(cell, row);
                Avalonia.Controls.Grid.SetColumn(cell, k + 1);
                grid.Children.Add(cell);
            }
            row++;
        }
        return grid;
    }

    private string NameOf(MyPlanConnection c)
    {
        // The id when the catalogue does not know the connection.
        var p = _byId.GetValueOrDefault(c.Id);
        // A known connection falls back from label to number to SIP username, and last to the
        // internal-number text for the catalogue's extension.
        return p == null ? c.Id : p.Label ?? p.Number ?? p.SipUsername ?? PhoneStrings.InternalNumber(_source.Extension);
    }

    private StackPanel RowLabel(MyPlanConnection c, string mask)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Kit.Text(NameOf(c), "Garvora.Text.Body"));
        if (c.Id == _thisConnectionId) stack.Children.Add(Kit.Caption(PhoneStrings.PlanThisPhone));
        // A mask with no on slots is described as silent; otherwise each run is listed by start
        // and length.
        var runs = MyPlanEditor.Runs(mask, _draft.SlotSec);
        stack.Children.Add(Kit.Caption(runs.Count == 0 ? PhoneStrings.PlanRowSilent : string.Join(", ", runs.Select(x => PhoneStrings.PlanRun(x.From, x.Length)))));
        if (!c.Enabled) stack.Children.Add(Kit.Caption(PhoneStrings.PlanRowDisabled));
        if (MyPlanEditor.IsPaid(c)) stack.Children.Add(Kit.Caption(PhoneStrings.PlanRowPaid));
        // Disabled connections are dimmed, matching their cells.
        if (!c.Enabled) stack.Opacity = 0.55;
        return stack;
    }

    private Button CellButton(MyPlanConnection c, int k, bool on)
    {
        // The slot's time range in seconds, e.g. k = 3 with 5 s slots gives 15 to 20.
        var a = k * _draft.SlotSec;
        var b = a + _draft.SlotSec;
        var state = on ? PhoneStrings.PlanCellOn(NameOf(c), a, b) : PhoneStrings.PlanCellOff(NameOf(c), a, b);
        // Only an off cell that the editor does not allow is shown as paid; a cell that is on
        // never shows the lock.
        var paid = !on && !MyPlanEditor.CellAllowed(_draft, _side, c.Id, k);
        var button = new Button
        {
            Width = Cell,
            Height = Cell,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(1),
            BorderThickness = new Thickness(1),
            Content = paid ? "\U0001F512" : null,
            FontSize = 12,
            ToolTip = state,
            IsEnabled = Editable,
            Opacity = c.Enabled ? 1 : 0.55,
        };
        // On, paid and off cells use the same three fills as the legend.
        if (on) button.SetResourceReference(Button.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        else if (paid) button.Background = Hatch;
        else button.SetResourceReference(Button.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The same on/off text as the tooltip becomes the screen reader name.
        AutomationProperties.SetName(button, state);

        button.Click += (_, _) =>
        {
            // A denied toggle shows a toast. A toggle that changed nothing returns without a
            // redraw; otherwise the new draft is stored and the body rebuilt.
            var draft = MyPlanEditor.Toggle(_draft, _side, c.Id, k);
            if (draft.Denied) GarvoraToasts.Show(this, PhoneStrings.PlanPaidDenied);
            if (!draft.Changed) return;
            _draft = draft.Draft;
            Render();
        };
        // The test id includes the connection id and slot index, so each cell is unique within one
        // side's grid.
        return button.TestId($"myplan-cell-{c.Id}-{k}");
    }

    /// <remarks>Each tap makes the plan one slot shorter or longer, between one slot and
    /// <see cref="MyPlanDraft.MaxSlots"/>.</remarks>
    private Control Length(MyPlanGrid view)
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var value = Kit.Text(PhoneStrings.PlanLength(view.Slots * _draft.SlotSec), "Garvora.Text.Body");
        value.VerticalAlignment = VerticalAlignment.Center;
        value.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(value.TestId("myplan-length"));
        // The handlers capture this render's slot count; every change redraws, so the count they
        // use stays current.
        var shorter = Kit.Button(PhoneStrings.PlanShorter, false, "myplan-shorter", () => SetSlots(view.Slots - 1));
        // The limits are kept only by disabling the buttons: shorter stops at one slot, longer at
        // the draft's MaxSlots.
        shorter.IsEnabled = Editable && view.Slots > 1;
        shorter.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(shorter);
        var longer = Kit.Button(PhoneStrings.PlanLonger, false, "myplan-longer", () => SetSlots(view.Slots + 1));
        longer.IsEnabled = Editable && view.Slots < _draft.MaxSlots;
        row.Children.Add(longer);
        return row;
    }

    private void SetSlots(int n)
    {
        // Only the side being shown is changed.
        _draft = MyPlanEditor.SetSlots(_draft, _side, n);
        Render();
    }

    private static Control Legend()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Each swatch uses the same fill as the matching kind of cell.
        Swatch(b => b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush"), PhoneStrings.PlanLegendOn);
        Swatch(b => b.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush"), PhoneStrings.PlanLegendOff);
        Swatch(b => b.Background = Hatch, PhoneStrings.PlanLegendPaid);
        return row;

        // The local function adds a box and its caption to the row captured from Legend.
        void Swatch(System.Action<Border> paint, string text)
        {
            var box = new Border { Width = 14, Height = 14, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            box.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.TextMuted.Brush");
            paint(box);
            row.Children.Add(box);
            var label = Kit.Caption(text);
            label.Margin = new Thickness(0, 0, 14, 0);
            label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(label);
        }
    }

    private static Avalonia.Media.Brush HatchBrush()
    {
        // The gradient repeats every 6 px along the diagonal, in absolute units, so the stripes
        // keep the same size on any cell.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(6, 6, RelativeUnit.Absolute),
            SpreadMethod = GradientSpreadMethod.Repeat,
        };
        brush.GradientStops.Add(new GradientStop(Kit.Gray.Color, 0));
        // Two stops share position 0.35, so gray turns straight into transparent, giving stripes
        // that are 35% gray and 65% clear.
        brush.GradientStops.Add(new GradientStop(Kit.Gray.Color, 0.35));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.35));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        // One brush is held in a static field and shared by every paid cell and the legend swatch.
        brush.Freeze();
        return brush;
    }
}
