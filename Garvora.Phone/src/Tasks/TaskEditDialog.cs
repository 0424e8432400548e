/*
 * A dialog for editing the name and comment of one callback task, which it reads through a task
 * hub by id. While the dialog is loaded, each hub Changed event makes Render rebuild the body from
 * scratch. The body shows a progress bar until the item is available, then status captions, the
 * two text boxes and the action buttons. SaveAsync and ReleaseAsync set a saving flag, render
 * again so the buttons are disabled, and await the hub. After that they either close the dialog or
 * record an error or conflict for the next render.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Tasks;

/// <summary>Редактирование контентных полей открытого кейса: имя и комментарий.</summary>
internal sealed class TaskEditDialog : GarvoraDialog
{
    private readonly TaskHub _hub;
    private readonly string _taskId;
    private readonly WpfTextBox _name;
    private readonly WpfTextBox _comment;
    private readonly ContentControl _body;
    /// <summary>
    /// Set only after a revision_conflict rejection; from then on every render also lists the
    /// task's current name and comment.
    /// </summary>
    private bool _conflict;
    private bool _saving;
    private string? _error;
    /// <summary>
    /// The item's values are copied into the text boxes only once and this flag is never reset, so
    /// later renders, including the refresh after a conflict, keep what the user typed.
    /// </summary>
    private bool _filled;

    private TaskEditDialog(TaskHub hub, string taskId)
    {
        _hub = hub;
        _taskId = taskId;
        Title = PhoneStrings.TaskEditTitle;
        ShowSecondary = false;
        CloseTestId = "task_edit_close";
        _name = new WpfTextBox { MaxLength = 80 }.TestId("task_edit_name");
        _comment = new WpfTextBox { MaxLength = 1000, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 72 }
            .TestId("task_edit_comment");
        AutomationProperties.SetName(_name, PhoneStrings.FormName);
        AutomationProperties.SetName(_comment, PhoneStrings.FormComment);
        _body = new ContentControl();
        // The width is 480 or the first value returned by Sheet, whichever is smaller.
        Content = new Border { Width = System.Math.Min(480, TaskFormDialog.Sheet(hub.Shell).Item1), Child = _body };
        this.TestId("task_edit");
        Loaded += (_, _) =>
        {
            // The subscription lives only between Loaded and Unloaded, so Render runs only while
            // the dialog is on screen.
            hub.Changed += Render;
            Render();
            // The item is requested without awaiting; the body stays a progress bar until a later
            // Changed event finds it.
            if (Item() is null) _ = _hub.Service.EnsureAsync(_taskId);
        };
        Unloaded += (_, _) => hub.Changed -= Render;
    }

    protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);
        // Основное действие диалога — «Сохранить» (блок тела), встроенная основная кнопка скрыта.
        var primary = this.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.TestIdOf() == PrimaryTestId);
        // Clearing IsDefault as well keeps Enter from activating the hidden button.
        if (primary is not null) { primary.IsDefault = false; primary.IsEnabled = false; primary.IsVisible = false; }
    }

    public static void Open(TaskHub hub, string taskId)
    {
        // The dialog task is not awaited, so Open returns as soon as the dialog is shown.
        GarvoraDialogs.ShowAsync(hub.Shell, new TaskEditDialog(hub, taskId));
    }

    private Api.PhoneCallback? Item() => _hub.Service.Item(_taskId);

    private void Render()
    {
        var panel = new StackPanel();
        if (Item() is not { } c)
        {
            panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
            _body.Content = panel;
            return;
        }
        if (!_filled)
        {
            _name.Text = c.Name ?? "";
            _comment.Text = c.Comment ?? "";
            _filled = true;
        }
        panel.Children.Add(Kit.Text(TaskTexts.Who(c), "Garvora.Text.Section", 0).TestId("task_edit_who"));
        if (CallbackTaskRules.NeedsManual(c))
            panel.Children.Add(Colored(Kit.Caption(PhoneStrings.TaskNeedsManual, 0), Kit.Red));
        else if (CallbackTaskRules.Preparing(c))
        {
            var still = Kit.Caption(PhoneStrings.TaskEditAiStill, 0);
            WpfCompat.SetResourceReference(still, TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            panel.Children.Add(still);
        }
        else if (CallbackTaskRules.AiFilled(c))
            panel.Children.Add(Kit.Caption(PhoneStrings.BadgeAiFilled, 0));

        if (c.Preparation?.CallbackWish is { } wish)
            panel.Children.Add(Kit.Caption(PhoneStrings.TaskAiWish(wish), 0).TestId("task_edit_wish"));

        // Each render builds a new StackPanel, but the same two text boxes are reused, so they
        // must first leave the previous panel.
        Detach(_name, _comment);
        panel.Children.Add(Kit.Caption(PhoneStrings.FormName, 8));
        panel.Children.Add(_name);
        panel.Children.Add(Kit.Caption(PhoneStrings.FormComment, 8));
        panel.Children.Add(_comment);

        if (_conflict)
        {
            // Each part is dropped when it is empty, for example "Ivan" with no comment gives
            // "Ivan", and both present give "Ivan · «call back»"; if both are empty, "—" is shown.
            var now = string.Join(" · ", new[] { c.Name?.Length > 0 ? c.Name : null, c.Comment is { Length: > 0 } m ? $"«{m}»" : null }
                .Where(s => s != null));
            panel.Children.Add(Kit.Caption(PhoneStrings.TaskEditNow(now.Length > 0 ? now : "—"), 6).TestId("task_edit_now"));
        }
        if (_error is { } err)
        {
            var t = Colored(Kit.Text(err, "Garvora.Text.Body", 6), Kit.Red).TestId("task_edit_error");
            AutomationProperties.SetLiveSetting(t, AutomationLiveSetting.Polite);
            panel.Children.Add(t);
        }

        var actions = new WrapPanel { Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        if (CallbackTaskRules.Preparing(c))
        {
            // The lambda captures the task object from this render, not one read at click time.
            var release = Kit.Button(_hub.Texts.ReleaseLabel(c), false, "task_edit_release", () => _ = ReleaseAsync(c));
            release.Margin = new Avalonia.Thickness(0, 0, 8, 0);
            release.IsEnabled = !_saving;
            actions.Children.Add(release);
        }
        var save = Kit.Button(_saving ? "…" : PhoneStrings.TaskEditSave, true, "task_edit_save", () => _ = SaveAsync(c));
        save.IsEnabled = !_saving;
        actions.Children.Add(save);
        panel.Children.Add(actions);
        _body.Content = panel;
    }

    private async Task SaveAsync(Api.PhoneCallback c)
    {
        var edit = CallbackTaskEdit.Of(c, _name.Text, _comment.Text);
        // When the edit reports Empty, the dialog closes without calling the service.
        if (edit.Empty)
        {
            RequestClose(true);
            return;
        }
        _saving = true;
        _error = null;
        // Rendering before the await shows "…" and disables both buttons, which blocks a second
        // save while this one runs.
        Render();
        var result = await _hub.Service.EditContentAsync(c, edit);
        _saving = false;
        switch (result)
        {
            case CallbackCaseResult.Ok:
                RequestClose(true);
                GarvoraToasts.Show(_hub.Shell, PhoneStrings.TaskEditSaved);
                // The callbacks list shows the task from the home data: read it again.
                _ = Home.HomeData.For(_hub.Shell).RefreshAsync();
                return;
            case CallbackCaseResult.RetryLater:
                RequestClose(true);
                GarvoraToasts.Show(_hub.Shell, PhoneStrings.TaskQueued);
                return;
            // This case must stay above the general Rejected case, which would otherwise match
            // first.
            case CallbackCaseResult.Rejected { Code: "revision_conflict" }:
                _conflict = true;
                _error = PhoneStrings.TaskEditConflict;
                // After the refresh, the next render shows the task's new values next to the
                // user's text, which is kept because _filled stays true.
                await _hub.RefreshAsync(true);
                break;
            case CallbackCaseResult.Closed:
                _error = PhoneStrings.TaskClosed;
                break;
            case CallbackCaseResult.Rejected r:
                _error = PhoneStrings.TaskFailed(r.Code);
                break;
            default:
                // Any other result shows its type name as the failure code.
                _error = PhoneStrings.TaskFailed(result.GetType().Name);
                break;
        }
        Render();
    }

    private async Task ReleaseAsync(Api.PhoneCallback c)
    {
        _saving = true;
        Render();
        // The dialog closes after this call returns; release has no error display.
        await _hub.ReleaseAsync(c);
        _saving = false;
        RequestClose(true);
    }

    /// <summary>
    /// Returns the same block so it can be used inline when adding it to a panel.
    /// </summary>
    private static TextBlock Colored(TextBlock t, Brush b) { t.Foreground = b; return t; }

    // Переход в другое тело диалога не может пройти, пока поля держит прежний родитель.
    private static void Detach(params Control[] items)
    {
        foreach (var c in items)
            if (c.Parent is Panel p) p.Children.Remove(c);
    }
}
