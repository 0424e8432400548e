/*
 * Tests callback tasks on the phone screens. AddTaskAsync is the shared path: it opens the
 * new-task form from Home, fills a random outside number, a name and a comment, saves, opens the
 * callbacks list, and returns the row whose text holds the comment. Each comment ends in random
 * hex so it marks this test's rows. CancelAsync cancels every still-new task whose comment starts
 * with it, which is why most tests call it in finally. V and Texts search the whole visual tree
 * below a root.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.SelfServe;

/// <summary>M1-M5: callback tasks from Home, the call log and the dial field against the cloud stand-in.</summary>
public class TaskTests
{
    /// <summary>A control by test id anywhere on screen, dialogs in the overlay layer included.</summary>
    internal static T? V<T>(Avalonia.Visual root, string? testId) where T : Control =>
        root.GetVisualDescendants().OfType<T>().FirstOrDefault(b => b.TestIdOf() == testId);

    /// <summary>
    /// Joins all text blocks below the control with "|", so a single substring test covers every
    /// label in a row.
    /// </summary>
    static string Texts(Avalonia.Visual c) => string.Join("|", c.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>Home's "Add task" form, filled and saved; then the callbacks list from Home. Answers the task's row.</summary>
    internal static async Task<Control> AddTaskAsync(Window window, string name, string comment)
    {
        await Ui.Until(() => Ui.Find<Button>(window, "task_new") is not null);
        Ui.Click(Ui.Find<Button>(window, "task_new")!);
        await Ui.Until(() => V<TextBox>(window, "task_form_phone") is not null);
        // Random.Next excludes its upper bound, so the suffix always has eight digits.
        V<TextBox>(window, "task_form_phone")!.Text = "+49151" + Random.Shared.Next(10000000, 99999999);
        V<TextBox>(window, "task_form_name")!.Text = name;
        V<TextBox>(window, "task_form_comment")!.Text = comment;
        // Pending dispatcher jobs run here, so work queued by the text changes is done before save
        // is clicked.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Ui.Click(V<Button>(window, "task_form_save")!);
        // The form closing marks the save as done. The callbacks list is opened only after that.
        await Ui.Until(() => V<TextBox>(window, "task_form_phone") is null);
        await Ui.Until(() => Ui.Find<Button>(window, "callbacks-action") is not null);
        Ui.Click(Ui.Find<Button>(window, "callbacks-action")!);
        // A row counts when its test id starts with callback_item_ and its joined text contains
        // the unique comment.
        Control? Row() => window.GetVisualDescendants().OfType<Control>()
            .FirstOrDefault(c => c.TestIdOf()?.StartsWith("callback_item_") == true && Texts(c).Contains(comment));
        await Ui.Until(() => Row() is not null);
        return Row()!;
    }

    /// <summary>Cancels this test's tasks, so the place's open callbacks stay as other tests expect them.</summary>
    internal static async Task CancelAsync(Window window, string comment)
    {
        var hub = Garvora.Phone.Ui.Tasks.TaskHub.Of(Ui.All<Garvora.Phone.Ui.PhoneShell>(window).First());
        // Refreshes first, so tasks made during this test are in the list that is filtered.
        await hub.RefreshAsync(true);
        // StartsWith also catches comments extended later, such as " edited". Only tasks with
        // status "new" are cancelled, and ToList fixes that set before any cancel runs.
        foreach (var c in hub.Service.List.Items.Where(c => c.Comment?.StartsWith(comment) == true && c.Status == "new").ToList())
            await hub.Service.ActAsync(c, "cancel");
    }

    [AvaloniaFact] // M2
    public async Task A_task_added_on_home_reaches_the_cloud_and_lists_with_its_comment()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        var comment = "Table for four " + Guid.NewGuid().ToString("N")[..6];
        try { Assert.Contains("Ms Weber", Texts(await AddTaskAsync(phone.Window, "Ms Weber", comment))); }
        finally { await CancelAsync(phone.Window, comment); }
    }

    [AvaloniaFact] // M5: a task whose name is cleared
    public async Task Editing_a_task_to_an_empty_name_saves_the_change()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        var comment = "Edit me " + Guid.NewGuid().ToString("N")[..6];
        try
        {
            var row = await AddTaskAsync(phone.Window, "Mr Brandt", comment);
            // The task id is the row's test id after the callback_item_ prefix, so
            // "callback_item_42" gives "42".
            var id = row.TestIdOf()!["callback_item_".Length..];
            Ui.Click(V<Button>(row, "task_edit_" + id)!);
            // The edit form is taken as ready when its name box holds the original name.
            await Ui.Until(() => V<TextBox>(phone.Window, "task_edit_name") is { Text: "Mr Brandt" });
            V<TextBox>(phone.Window, "task_edit_name")!.Text = "";
            V<TextBox>(phone.Window, "task_edit_comment")!.Text = comment + " edited";
            Ui.Click(V<Button>(phone.Window, "task_edit_save")!);
            await Ui.Until(() => V<Control>(phone.Window, "task_edit") is null);
            // After the save, the same row must show the edited comment and no longer the old
            // name.
            await Ui.Until(() => V<Control>(phone.Window, "callback_item_" + id) is { } r && Texts(r).Contains(comment + " edited"));
            Assert.DoesNotContain("Mr Brandt", Texts(V<Control>(phone.Window, "callback_item_" + id)!));
            // A second edit right after it saves too: the first one raised the task's revision.
            Ui.Click(V<Button>(V<Control>(phone.Window, "callback_item_" + id)!, "task_edit_" + id)!);
            await Ui.Until(() => V<TextBox>(phone.Window, "task_edit_comment") is not null);
            V<TextBox>(phone.Window, "task_edit_comment")!.Text = comment + " again";
            Ui.Click(V<Button>(phone.Window, "task_edit_save")!);
            // Either the editor closing or an error ends the wait, and the assert then tells the
            // two apart.
            await Ui.Until(() => V<Control>(phone.Window, "task_edit") is null || V<TextBlock>(phone.Window, "task_edit_error") is not null);
            Assert.Null(V<Control>(phone.Window, "task_edit"));
        }
        finally { await CancelAsync(phone.Window, comment); }
    }

    /// <summary>
    /// An empty field and a short internal number keep save disabled; only the international number
    /// enables it.
    /// </summary>
    [AvaloniaTheory] // the form takes only an outside number
    [InlineData("", false)]
    [InlineData("102", false)]
    [InlineData("+4915112345678", true)]
    public async Task The_task_form_saves_only_with_an_outside_number(string number, bool enabled)
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        Ui.Click(phone.Find<Button>("task_new")!);
        await Ui.Until(() => V<TextBox>(phone.Window, "task_form_phone") is not null);
        V<TextBox>(phone.Window, "task_form_phone")!.Text = number;
        // Runs queued dispatcher work, so the save button's state reflects the new text before it
        // is read.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.Equal(enabled, V<Button>(phone.Window, "task_form_save")!.IsEnabled);
    }

    [AvaloniaTheory] // M4: the dial field offers a task only for an outside number
    [InlineData("+4930987654", true)]
    [InlineData("103", false)]
    public async Task The_dial_field_offers_a_task_for_an_outside_number(string number, bool offered)
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        Ui.All<Garvora.Phone.Ui.PhoneShell>(phone.Window).First().OpenTab(Garvora.Phone.UiModel.PhoneTab.Dial);
        var id = Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.Input);
        await Ui.Until(() => phone.Find<TextBox>(id) is not null);
        phone.Find<TextBox>(id)!.Text = number;
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The task button exists only for an outside number; with an internal number the test ends
        // here.
        Assert.Equal(offered, phone.Find<Button>("task_new_dial") is not null);
        if (!offered) return;
        Ui.Click(phone.Find<Button>("task_new_dial")!);
        await Ui.Until(() => V<TextBox>(phone.Window, "task_form_phone") is { Text.Length: > 0 });
        // The form opened from the dial field must carry exactly the typed number.
        Assert.Equal(number, V<TextBox>(phone.Window, "task_form_phone")!.Text);
    }

    [AvaloniaFact] // M3
    public async Task A_call_log_row_opens_the_task_form_for_its_number()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        Ui.All<Garvora.Phone.Ui.PhoneShell>(phone.Window).First().OpenTab(Garvora.Phone.UiModel.PhoneTab.Calls);
        // Looks through every control's context menu for the first task_form_open item.
        MenuItem? Item() => Ui.All<Control>(phone.Window).Select(c => c.ContextMenu).OfType<ContextMenu>()
            .SelectMany(m => m.Items.OfType<MenuItem>()).FirstOrDefault(m => m.TestIdOf() == "task_form_open");
        await Ui.Until(() => Item() is not null);
        Item()!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        await Ui.Until(() => V<TextBox>(phone.Window, "task_form_phone") is not null);
        // The number taken from the call log row starts with "+".
        Assert.StartsWith("+", V<TextBox>(phone.Window, "task_form_phone")!.Text);
    }

    [AvaloniaFact] // M1: an offer from the place's coach line shows on Home; taking it assigns the task
    public async Task A_task_offer_shows_on_home_and_taking_it_withdraws_it()
    {
        using var phone = new Phone();
        await phone.HomeAsync();
        var comment = "Offer " + Guid.NewGuid().ToString("N")[..6];
        await AddTaskAsync(phone.Window, "Ms Offer", comment);
        var shell = Ui.All<Garvora.Phone.Ui.PhoneShell>(phone.Window).First();
        shell.OpenTab(Garvora.Phone.UiModel.PhoneTab.Home);
        var hub = Garvora.Phone.Ui.Tasks.TaskHub.Of(shell);
        // The task is found in the hub's list by its unique comment, to get its id.
        var task = hub.Service.List.Items.First(c => c.Comment == comment);
        // The frame the cloud sends on the coach line when a task nobody holds is offered.
        hub.OnFrame(System.Text.Json.JsonDocument.Parse($$"""{"type":"task.offer","id":"{{task.Id}}","waiting":true}""").RootElement);
        await Ui.Until(() => phone.Find<Control>("task_offer_" + task.Id) is not null);

        Ui.Click(Ui.Find<Button>(phone.Find<Control>("task_offer_" + task.Id)!, "task_take")!);
        await Ui.Until(() => phone.Find<Control>("task_offer_" + task.Id) is null);
        // Taking the offer must remove its card and leave the task with an assignee in the hub's
        // list.
        await Ui.Until(() => hub.Service.List.Items.Any(c => c.Id == task.Id && c.Assignee is not null));
        await CancelAsync(phone.Window, comment);
    }
}
