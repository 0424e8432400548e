/*
 * Builds a dialog that either saves a contact (name, number, description and, when business saving
 * is allowed, a choice of where to save) or adds a note to an existing target card, as chosen by
 * the incoming state's NoteMode. When the state carries an issue, a card explains it and may offer
 * one follow-up button; pressing that button records a SaveAction and closes the dialog. The
 * parent reads State afterwards. State merges the edited text boxes into the kept state, and
 * choosing a place radio updates that state and clears its issue.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Contacts;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

internal sealed class SaveContactDialog : GarvoraDialog
{
    /// <summary>
    /// Text length limits are set at creation: 200 for name, 64 for number, 2000 for description
    /// and note.
    /// </summary>
    private readonly WpfTextBox _name;
    private readonly WpfTextBox _phone;
    private readonly WpfTextBox _description;
    private readonly WpfTextBox _note;
    /// <summary>
    /// Replaced whenever a place radio is checked, so State reflects the chosen place.
    /// </summary>
    private SaveContactState _state;

    public SaveContactDialog(SaveContactState state)
    {
        _name = Field(200);
        _phone = Field(64);
        _description = Field(2000, multiline: true);
        _note = Field(2000, multiline: true);
        _state = state;

        Title = state.NoteMode ? PhoneStrings.AddNote : PhoneStrings.SaveContact;
        PrimaryText = PhoneStrings.Save;
        SecondaryText = PhoneStrings.Cancel;
        PrimaryTestId = "save_contact_save";
        SecondaryTestId = "save_contact_cancel";

        // The width is capped at 460 and the content scrolls past 560 in height, so long notes and
        // the issue card stay inside the dialog.
        var body = new StackPanel { MaxWidth = 460 }.TestId(PhoneUiElements.Id(PhoneUiElement.SaveContactDialog));
        if (state.NoteMode)
            NoteFields(body, state);
        else
            ContactFields(body, state);

        if (state.Issue != null)
            body.Children.Add(IssueRow(state.Issue));

        Content = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = body };
    }

    /// <summary>Поля как их оставил пользователь — родитель сохраняет именно эту карточку.</summary>
    public SaveContactState State => _state with
    {
        Name = _state.NoteMode ? _state.Name : _name.Text,
        Phone = _state.NoteMode ? _state.Phone : _phone.Text,
        Description = _state.NoteMode ? _state.Description : _description.Text,
        Note = _state.NoteMode ? _note.Text : _state.Note,
    };

    /// <summary>Что нажал оператор; null — отмена.</summary>
    public SaveAction? Action { get; private set; }

    private void ContactFields(StackPanel body, SaveContactState s)
    {
        _name.Text = s.Name;
        _phone.Text = s.Phone;
        _description.Text = s.Description;

        body.Children.Add(Labeled(PhoneStrings.ContactName, _name.TestId("save_contact_name"), error: s.NameError ? PhoneStrings.NameRequired : null));
        body.Children.Add(Labeled(PhoneStrings.Number, _phone.TestId("save_contact_number"), error: null));
        body.Children.Add(Labeled(PhoneStrings.ContactDescription, _description.TestId("save_contact_description"), error: null, hint: PhoneStrings.ContactDescriptionHint));

        // Without business access the place choice is not shown at all, and the Place from the
        // incoming state is passed through unchanged.
        if (!s.BusinessAllowed)
            return;

        body.Children.Add(Kit.Label(PhoneStrings.SaveWhere, 12));
        body.Children.Add(Place(PhoneStrings.SaveToBusiness, PhoneStrings.SaveToBusinessHint, s.Place == SavePlace.Business, "save_contact_business", SavePlace.Business));
        body.Children.Add(Place(PhoneStrings.SaveToMine, PhoneStrings.SaveToMineHint, s.Place == SavePlace.Mine, "save_contact_mine", SavePlace.Mine));
    }

    private void NoteFields(StackPanel body, SaveContactState s)
    {
        // With no target, the note heading uses an empty name.
        var name = s.Target?.Name ?? "";
        _note.Text = s.Note;

        body.Children.Add(Kit.Text(PhoneStrings.NoteFor(name), "Garvora.Text.Body"));
        if (s.Target?.Several == true)
            body.Children.Add(Kit.Caption(PhoneStrings.SeveralCardsNote(name), 4).TestId("save_contact_several"));

        body.Children.Add(Labeled(PhoneStrings.NoteText, _note.TestId("save_contact_note"),
            error: s.NoteError ? PhoneStrings.NoteRequired : null,
            hint: PhoneStrings.NoteHint));

        // The colleagues-visibility caption is hidden while the note error is shown, to keep only
        // one message under the field.
        if (!s.NoteError)
            body.Children.Add(Kit.Caption(PhoneStrings.NoteColleaguesSee, 4));
    }

    private WpfRadioButton Place(string title, string hint, bool selected, string testId, SavePlace place)
    {
        var content = new StackPanel();
        content.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
        content.Children.Add(Kit.Caption(hint));

        // The shared GroupName keeps exactly one of the two place options checked.
        var radio = Kit.Radio(new WpfRadioButton
        {
            Content = content,
            GroupName = "save-place",
            IsChecked = selected,
            Margin = new Thickness(0, 6, 0, 0),
            MinHeight = 48,
            VerticalContentAlignment = VerticalAlignment.Center,
        });
        radio.TestId(testId);
        AutomationProperties.SetName(radio, title);
        // Checking a place clears Issue in the returned State; the issue card built in the
        // constructor stays on screen.
        radio.Checked += (_, _) => _state = _state with { Place = place, Issue = null };
        return radio;
    }

    private Border IssueRow(SaveIssue issue)
    {
        var stack = new StackPanel();
        // Any issue kind not matched here, NotSaved included, shows the generic retry text.
        stack.Children.Add(Kit.Text(issue switch
        {
            SaveIssue.AlreadyInBase a => PhoneStrings.AlreadyInBase(a.Target.Name),
            SaveIssue.NotInBase => PhoneStrings.NumberNotInBase,
            SaveIssue.QuickClientsOff => PhoneStrings.QuickClientsOff,
            SaveIssue.NoAccess => PhoneStrings.NoBaseAccess,
            _ => PhoneStrings.NotSavedRetry,
        }, "Garvora.Text.Body"));

        // Only these three kinds of issue offer a follow-up button. For QuickClientsOff and
        // NoAccess it is the same save-only-for-me action.
        Button? action = issue switch
        {
            SaveIssue.AlreadyInBase => Kit.Button(PhoneStrings.AddNote, false, "save_contact_add_note", () => Close(SaveAction.AddNote)),
            SaveIssue.NotInBase => Kit.Button(PhoneStrings.SaveContact, false, "save_contact_as_new", () => Close(SaveAction.AsNew)),
            SaveIssue.QuickClientsOff or SaveIssue.NoAccess => Kit.Button(PhoneStrings.SaveOnlyForMe, false, "save_contact_only_mine", () => Close(SaveAction.OnlyMine)),
            _ => null,
        };

        if (action != null)
        {
            action.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(action);
        }

        // For a failed save, the primary button is relabelled Retry.
        if (issue is SaveIssue.NotSaved)
            PrimaryText = PhoneStrings.Retry;

        return Kit.Card(stack, 12).TestId("save_contact_issue");
    }

    private void Close(SaveAction action)
    {
        // Action is set only by the issue buttons. The primary and secondary buttons leave it as
        // it was, which starts as null.
        Action = action;
        RequestClose(false);
    }

    private static StackPanel Labeled(string label, WpfTextBox box, string? error, string? hint = null)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(Kit.Caption(label));
        AutomationProperties.SetName(box, label);
        if (hint != null)
            box.ToolTip = hint;

        panel.Children.Add(box);
        // An error replaces the hint caption below the field, while the hint stays available as
        // the tooltip.
        if (error != null)
            panel.Children.Add(Kit.Colored(Kit.Caption(error), "Garvora.Brand.Danger.Brush"));
        else if (hint != null)
            panel.Children.Add(Kit.Caption(hint));
        return panel;
    }

    /// <summary>
    /// Multiline fields are taller (64 against 32), accept Enter and wrap; single-line fields never
    /// wrap.
    /// </summary>
    private static WpfTextBox Field(int max, bool multiline = false) => new()
    {
        MaxLength = max,
        MinHeight = multiline ? 64 : 32,
        AcceptsReturn = multiline,
        TextWrapping = multiline ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
    };
}
