/*
 * Builds the home-screen task area from the TaskHub tied to the shell, and rebuilds it whenever
 * the hub reports a change. Render first adds the operator's own drafts (up to three cards). It
 * then adds either a single chip counting held offers while busy, or up to three offer cards plus
 * a "more" caption. When nothing was added, Content becomes null so the whole area disappears.
 * TaskGroup wraps each block in a Border whose automation peer reports a Group role with a name
 * and test id. NewTaskButton is a standalone static factory for the manual "add task" button.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.UI.Controls;
using Garvora.Voip.Linux;
using System;
using System.Linq;

namespace Garvora.Phone.Ui.Tasks;

/// <summary>
/// Домашний экран. ЧИСТЫЙ сигнал:
/// карточка появляется только пока есть дело — иначе её нет.
/// </summary>
internal sealed class TaskStack : ContentControl
{
    private readonly PhoneShell _shell;

    /// <summary>
    /// Looked up through TaskHub.Of on every access instead of being cached in a field.
    /// </summary>
    private TaskHub Hub => TaskHub.Of(_shell);

    public TaskStack(PhoneShell shell)
    {
        _shell = shell;
        // Subscribing in Loaded and unsubscribing in Unloaded limits re-rendering to while the
        // control is attached. The immediate Render fills the content without waiting for the next
        // Changed event.
        Loaded += (_, _) =>
        {
            Hub.Changed += Render;
            Render();
        };
        Unloaded += (_, _) => Hub.Changed -= Render;
    }

    /// <summary>
    /// Each call builds a brand-new StackPanel and replaces Content. Nothing from the previous
    /// render is reused.
    /// </summary>
    private void Render()
    {
        var hub = Hub;
        var panel = new StackPanel();

        // Своя заготовка между чужими заданиями — отдельным комом, как на макете.
        if (hub.PreparingMine.Count > 0)
            panel.Children.Add(Preparing(hub));

        // Busy with held offers shows one chip instead of the list, e.g. Busy and Held = 5 gives a
        // single chip and no offer cards. Busy with Held = 0 falls through to the rows branch.
        if (hub.Busy && hub.Held > 0)
        {
            var chip = Kit.Caption("↩ " + PhoneStrings.TaskChipBusy(hub.Held));
            panel.Children.Add(TaskGroup.Card(chip, "home_task_offers_chip", chip.Text ?? ""));
        }
        else if (hub.Rows.Count > 0)
        {
            var rows = new StackPanel();
            // At most three offer cards. With five rows, three cards are shown and the caption
            // below reads TaskMore(2).
            foreach (var (offer, callback) in hub.Rows.Take(3)) rows.Children.Add(Offer(hub, offer, callback));
            if (hub.Rows.Count > 3)
                rows.Children.Add(Kit.Caption(PhoneStrings.TaskMore(hub.Rows.Count - 3), 4));
            panel.Children.Add(TaskGroup.Of(rows, "home_task_offers", PhoneStrings.TaskTitleNoLine));
        }

        // Null rather than an empty panel, so no empty card frame is left on screen.
        Content = panel.Children.Count > 0 ? panel : null;
    }

    // ——— собственная заготовка: контрольный экран, не чат ————

    /// <summary>
    /// Начать задание вручную.
    /// </summary>
    public static Button NewTaskButton(PhoneShell shell)
    {
        // «＋ Добавить задачу» без плюса: иконка это слово.
        var plain = PhoneStrings.FormAdd.TrimStart('＋', '+', ' ');
        // The button is created with plain text, and then its content is replaced by an
        // icon-plus-text panel. Clicking opens the task form with an empty TaskPrefill.
        var button = Kit.Button(plain, primary: false,
            testId: "task_new", onClick: () => TaskForms.Open(shell, new TaskPrefill()));
        var label = new StackPanel { Orientation = Orientation.Horizontal };
        label.Children.Add(new GarvoraIcon { Glyph = "\uF10A", Margin = new Thickness(0, 0, 8, 0) });
        label.Children.Add(new TextBlock { Text = plain, VerticalAlignment = VerticalAlignment.Center });
        button.Content = label;
        // A resource reference, so the foreground follows the brand brush if the resource changes.
        button.SetResourceReference(TemplatedControl.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        return button;
    }

    /// <summary>
    /// With a null callback the card shows only the title and generic text, with no age label,
    /// details, badge or action buttons.
    /// </summary>
    private Control Offer(TaskHub hub, HeldOffer o, PhoneCallback? c)
    {
        // Taken once so the overdue check, age text and badge all use the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var tx = hub.Texts;

        var block = new StackPanel();
        var head = new DockPanel();
        if (c != null)
        {
            var overdue = CallbackTaskRules.Overdue(c, now);
            var age = tx.Age(c, now);
            // A waiting offer that is not yet overdue gets the age wrapped in the waiting label.
            // An overdue one shows the bare age, coloured red.
            var agelabel = Kit.Caption(o.Waiting && !overdue ? PhoneStrings.TaskWaitingLabel(age) : age);
            if (overdue) agelabel.Foreground = Kit.Red;
            // Docked right and added before the title, so the title (last child) fills the
            // remaining width.
            DockPanel.SetDock(agelabel, Dock.Right);
            head.Children.Add(agelabel);
        }
        head.Children.Add(Kit.Text(tx.Title(c), "Garvora.Text.Section"));
        block.Children.Add(head);

        block.Children.Add(Kit.Text(c == null ? PhoneStrings.TaskNewGeneric : TaskTexts.Who(c), "Garvora.Text.Body"));
        if (c != null)
        {
            // Target and details are each added only when the texts return non-null. The target is
            // resolved through the shell's NameOf.
            var goal = tx.To(c, _shell.Data.NameOf);
            if (goal != null) block.Children.Add(Kit.Caption(goal));
            var details = tx.Details(c);
            if (details != null) block.Children.Add(Kit.Caption(details));

            // Бейдж, когда он рутина («не раз отказались») — иначе просто копим.
            var badge = CallbackTaskRules.Badge(c, hub.Me, now);
            if (badge != null) block.Children.Add(Kit.Caption(tx.Badge(badge)));

            // Take, call and not-now buttons, each delegating to the matching hub method for this
            // callback.
            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            actions.Children.Add(Spaced(Kit.Button(PhoneStrings.TaskTake,
                testId: "task_take", onClick: () => hub.ClaimAsync(c))));
            actions.Children.Add(Spaced(Kit.Button("📞 " + PhoneStrings.TaskCall, primary: false,
                testId: "task_call", onClick: () => hub.DialAsync(c))));
            actions.Children.Add(Spaced(Kit.TextButton(PhoneStrings.TaskNotNow, "task_not_now",
                () => hub.SnoozeAsync(c))));
            block.Children.Add(actions);
        }

        // The test id carries the task id. The automation name joins title and who, or is the
        // generic text when there is no callback.
        return TaskGroup.Card(block, "task_offer_" + o.TaskId,
            c == null ? PhoneStrings.TaskNewGeneric : tx.Title(c) + " · " + TaskTexts.Who(c), 8);
    }

    /// <summary>
    /// Shows at most three drafts; unlike the offer list there is no "more" caption for the rest.
    /// </summary>
    private Control Preparing(TaskHub hub)
    {
        var block = new StackPanel();
        foreach (var c in hub.PreparingMine.Take(3))
        {
            var card = new StackPanel();
            // Обработанная заготовка открывается САМА: объявить, иначе
            // оператор слышит «зависло».
            var status = Kit.Text(hub.Texts.PreparingTitle(c), "Garvora.Text.Section");
            status.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
            card.Children.Add(status);
            card.Children.Add(Kit.Text(TaskTexts.Who(c), "Garvora.Text.Body"));
            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskAiFix, "task_preparing_edit", () => TaskEditDialog.Open(hub, c.Id)));
            // The release label comes from the hub's texts per draft and is not a fixed string.
            actions.Children.Add(Kit.TextButton(hub.Texts.ReleaseLabel(c), "task_preparing_release", () => hub.ReleaseAsync(c)));
            // Отменить можно только заготовку, что требует ручной правки.
            if (CallbackTaskRules.NeedsManual(c))
                actions.Children.Add(Kit.TextButton(PhoneStrings.TaskCancelTask, "task_preparing_cancel", () => hub.CancelAsync(c)));
            card.Children.Add(actions);
            block.Children.Add(TaskGroup.Card(card, "task_preparing_" + c.Id,
                hub.Texts.PreparingTitle(c) + " · " + TaskTexts.Who(c), 8));
        }
        // Uses the same group name as the offer group, with a different test id.
        return TaskGroup.Of(block, "home_task_preparing", PhoneStrings.TaskTitleNoLine);
    }

    /// <summary>
    /// Mutates the margin of the given button and returns the same instance so it can be used
    /// inline.
    /// </summary>
    private static Button Spaced(Button b) { b.Margin = new Thickness(0, 0, 8, 4); return b; }
}

/// <summary>
/// Карточка-группа заданий: контрол со своей ролью ГРУППЫ, чтобы верификатор и
/// озвучка говорили чисто — «Задания: …», а не «Border:».
/// </summary>
internal sealed class TaskGroup : Border
{
    /// <summary>
    /// A plain group: child, automation name and test id, with no card style or margin.
    /// </summary>
    public static TaskGroup Of(Control child, string testId, string name)
    {
        var g = new TaskGroup { Child = child };
        AutomationProperties.SetName(g, name);
        g.TestId(testId);
        return g;
    }

    /// <summary>
    /// Группа со стилем Garvora.Card, подключённым ссылкой на ресурс, и отступом сверху.
    /// </summary>
    public static TaskGroup Card(Control child, string testId, string name, double top = 0)
    {
        // Built on Of, adding only the top margin and the card style reference.
        var g = Of(child, testId, name);
        g.Margin = new Avalonia.Thickness(0, top, 0, 0);
        g.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Card");
        return g;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new Peer(this);

    private sealed class Peer(TaskGroup owner) : ControlAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Group;
        /// <summary>
        /// The class name comes from nameof, so it tracks a rename of TaskGroup.
        /// </summary>
        protected override string GetClassNameCore() => nameof(TaskGroup);
    }
}
