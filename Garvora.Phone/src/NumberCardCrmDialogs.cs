/*
 * Runs the number card's two CRM flows as a sequence of modal dialogs over a shared
 * NumberCardModel, with the model holding all CRM state. Linking opens a search whose results are
 * rebuilt from the model's Changed events as the query and role change, then asks for confirmation
 * before the model stores the chosen entity. Creating loops over the model's pending create draft:
 * it shows the form, writes edits back to the model and saves, reopening the form while a draft
 * remains. Each flow calls the model's Open method first, because the dialogs read the CRM section
 * that call puts into the state. Cancelling at any step calls CloseCrm.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.NumberCard;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// The number card's CRM dialogs: link an existing CRM entity, and create a client card there.
/// </summary>
internal static class NumberCardCrmDialogs
{
    /// <summary>
    /// Returns null when there is no note; a note whose key takes a name is formatted with
    /// CrmNoteName, which is assumed to be set in that case.
    /// </summary>
    public static string? NoteText(NumberCardState s)
        => s.CrmNote is not { } n ? null : n.HasName()
            ? PhoneStrings.Table.Format(n.Key(), ("name", s.CrmNoteName!))
            : PhoneStrings.Table.Get(n.Key());

    /// Linking suggests the match — it does not apply it. The user searches, picks the entity their customer
    /// actually is (a client at a company or a company named the same), and confirms; the link is what the
    /// decision stored. A dismissed search does not link.
    public static async Task LinkAsync(Control anchor, NumberCardModel model)
    {
        // Must come before the dialog is built, since its constructor renders State.CrmLink at
        // once and Render does nothing while that is null.
        model.OpenLink();
        var search = new LinkSearchDialog(model);
        await GarvoraDialogs.ShowAsync(anchor, search);
        // Unsubscribes from the model after the dialog closes; otherwise later state changes would
        // keep re-rendering the closed dialog and the model would keep a reference to it.
        search.Detach();
        // Picked stays null when the search closes by its Cancel button or any way other than
        // clicking a hit.
        if (search.Picked is not { } hit) { model.CloseCrm(); return; }

        model.PickLink(hit);
        var confirm = new NumberCardDialog
        {
            Title = PhoneStrings.WorkCrmLinkTitle,
            Content = Kit.Text(PhoneStrings.WorkCrmLinkConfirm(model.Number, hit.Name), "Garvora.Text.Body"),
            PrimaryText = PhoneStrings.WorkCrmLinkDo, SecondaryText = PhoneStrings.Cancel,
            ShowSecondary = true, PrimaryTestId = "number_card_crm_confirm_yes", SecondaryTestId = "number_card_crm_confirm_no",
        }.TestId("number_card_crm_confirm");
        // A false result (the Cancel button or a dismissal) abandons the pick and closes the CRM
        // section.
        if (!await GarvoraDialogs.ShowAsync(anchor, confirm)) { model.CloseCrm(); return; }
        try
        {
            await model.ConfirmLinkAsync();
            // The CRM section is closed here only if the link state is still present after
            // confirming; a cancelled confirm ends the flow quietly without closing it.
            if (model.State.CrmLink is not null) model.CloseCrm();
        }
        catch (OperationCanceledException) { }
    }

    public static async Task CreateAsync(Control anchor, NumberCardModel model, string? prefill)
    {
        model.OpenCreate(prefill);
        // Each pass rebuilds the form from the model's current draft, and when the note is a
        // failure its text is shown as the form's error; the loop ends once the model no longer
        // holds a create draft.
        while (model.State.CrmCreate is { } existing)
        {
            var dialog = new CreateDialog(model.Number, existing, model.State.Card?.Crm?.Kinds == true,
                model.State.CrmNote is { } note && note.IsFailure() ? NoteText(model.State) : null);
            if (!await GarvoraDialogs.ShowAsync(anchor, dialog)) { model.CloseCrm(); return; }
            // The same request id — a retry carries the prefilled note, not a second card.
            var edited = dialog.Draft;
            // The edited draft is given the original RequestId before the record comparison, so
            // only a change to a user field triggers EditCreate.
            if (edited with { RequestId = existing.RequestId } != existing)
                model.EditCreate(_ => edited);
            // Cancellation leaves the flow without calling CloseCrm.
            try { await model.SaveCreateAsync(); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// Search the client's CRM: query and role are searchable, paged results carry the
    /// "already has this number" mark, and choosing one closes the search with the pick.
    private sealed class LinkSearchDialog : NumberCardDialog
    {
        private readonly NumberCardModel _model;
        private readonly StackPanel _results = new();
        private readonly WpfTextBox _q = new() { MinHeight = 32, MaxLength = 100 };
        /// <summary>
        /// Holds the last rendered (Loading, Failed, Items, Total) tuple; Render skips the rebuild
        /// when a new state yields an equal key.
        /// </summary>
        private object? _shown;

        public LinkSearchDialog(NumberCardModel model)
        {
            _model = model;
            Title = PhoneStrings.WorkCrmLinkTitle;
            PrimaryText = PhoneStrings.Cancel;
            ShowSecondary = false;
            PrimaryTestId = "number_card_crm_search_close";
            this.TestId("number_card_crm_search");

            var body = new StackPanel { MaxWidth = 480 };
            body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmSearchHint));
            _q.TestId("number_card_crm_q");
            AutomationProperties.SetName(_q, PhoneStrings.WorkCrmSearchHint);
            // Every keystroke is passed on to the model, which runs the search; results come back
            // through Changed.
            _q.TextChanged += (_, _) => _model.LinkQuery(_q.Text);
            body.Children.Add(_q);

            (string? Key, string Label, string Id)[] roles = [(null, PhoneStrings.WorkCrmFilterAll, "number_card_crm_role_all"), ("customer", PhoneStrings.WorkCrmRoleCustomer, "number_card_crm_role_customer"), ("supplier", PhoneStrings.WorkCrmRoleSupplier, "number_card_crm_role_supplier")];
            // The first entry has a null key and is the initial selection, meaning no role filter.
            var roleRow = Kit.Segmented<(string? Key, string Label, string Id)>(roles, roles[0], r => r.Label, r => _model.LinkRole(r.Key), "nc-crm-role");
            // Assumes Segmented adds one child per item in the same order, so index i gets the
            // test id of roles[i].
            for (var i = 0; i < roles.Length; i += 1) roleRow.Children[i].TestId(roles[i].Id);
            body.Children.Add(roleRow);

            body.Children.Add(new ScrollViewer { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = _results, Margin = new Thickness(0, 6, 0, 0) });

            Content = body;
            // Must be paired with Detach, which the link flow calls once the dialog has closed.
            _model.Changed += OnState;
            Render(_model.State);
        }

        public PhoneCrmHit? Picked { get; private set; }

        public void Detach() => _model.Changed -= OnState;

        /// <summary>
        /// Changed may fire off the UI thread, so rendering is posted to the dispatcher and reads
        /// the model's latest State rather than the argument.
        /// </summary>
        private void OnState(NumberCardState _) => WpfCompat.BeginInvoke(Dispatcher, () => Render(_model.State));

        private void Render(NumberCardState s)
        {
            if (s.CrmLink is not { } search) return;
            var key = (search.Loading, search.Failed, search.Items, search.Total);
            if (Equals(key, _shown)) return;
            _shown = key;
            FocusKeeper.Rebuild(_results, () =>
            {
                _results.Children.Clear();
                // The spinner shows only while the first page is loading; later loads keep the
                // existing list. The hits loop runs after every branch, so hits already loaded
                // stay visible under a failure caption.
                if (search.Loading && search.List.Count == 0)
                    _results.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 8) });
                else if (search.Failed)
                    _results.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.WorkCrmSearchFailed), "Garvora.Brand.Danger.Brush"));
                else if (search.List.Count == 0)
                    _results.Children.Add(Kit.Caption(PhoneStrings.WorkCrmNothingFound).TestId("number_card_crm_empty"));
                foreach (var hit in search.List) _results.Children.Add(Hit(hit));
                // Adds a "more" caption when the total is larger than what is listed, for example
                // 20 shown of 57.
                if (search.Total > search.List.Count && search.List.Count > 0)
                    _results.Children.Add(Kit.Caption(PhoneStrings.WorkCrmMore(search.List.Count, search.Total), 6));
            });
        }

        private Control Hit(PhoneCrmHit hit)
        {
            var parts = new StackPanel();
            parts.Children.Add(Kit.Text(hit.Name, "Garvora.Text.Section"));
            var meta = new List<string>
            {
                hit.Kind == "company" ? PhoneStrings.WorkCrmKindCompany : PhoneStrings.WorkCrmKindPerson,
                PhoneStrings.Table.Get(CrmRoles.Key(CrmRoles.Choice(hit.RoleList))),
            };
            if (hit.Linked) meta.Add(PhoneStrings.WorkCrmHasNumber);
            parts.Children.Add(Kit.Caption(string.Join(" · ", meta)));
            // Clicking a row records the hit and closes the dialog with a true result.
            var row = CallsView.Clickable(parts, "number_card_crm_hit", hit.Name, () => { Picked = hit; RequestClose(true); });
            row.Padding = new Thickness(6, 6, 6, 6);
            return row;
        }
    }

    /// Name, kind and role where the CRM offers kinds, and an optional note — one panel.
    private sealed class CreateDialog : NumberCardDialog
    {
        private readonly WpfTextBox _name, _note;
        /// <summary>
        /// Replaced with a new record on every field change; Draft exposes it after the dialog
        /// closes.
        /// </summary>
        private CrmCreateDraft _draft;

        public CreateDialog(string number, CrmCreateDraft draft, bool kinds, string? error)
        {
            _name = new WpfTextBox { MinHeight = 32, MaxLength = 220 };
            _note = new WpfTextBox { MinHeight = 64, MaxLength = 2200, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
            _draft = draft;
            Title = PhoneStrings.WorkCrmCreateTitle;
            PrimaryText = PhoneStrings.WorkCrmCreateDo;
            SecondaryText = PhoneStrings.Cancel;
            ShowSecondary = true;
            // Clicking the backdrop does not close the form, so a misclick cannot discard what was
            // typed.
            CloseOnBackdrop = false;
            PrimaryTestId = "number_card_crm_create_do";
            SecondaryTestId = "number_card_crm_create_cancel";
            this.TestId("number_card_crm_form");

            var body = new StackPanel { MaxWidth = 480 };
            if (error is not null) body.Children.Add(Kit.Colored(Kit.Text(error, "Garvora.Text.Body"), "Garvora.Brand.Danger.Brush")
                .TestId("number_card_crm_form_error"));
            body.Children.Add(Kit.Caption(number, 4));
            body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmName, 8));
            _name.Text = draft.Name;
            _name.TestId("number_card_crm_name");
            AutomationProperties.SetName(_name, PhoneStrings.WorkCrmName);
            _name.TextChanged += (_, _) => Update(_draft with { Name = _name.Text });
            body.Children.Add(_name);

            if (kinds)
            {
                body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmKind, 8));
                // Index 0 is false (person) and index 1 is true (company), matching the test ids
                // set below.
                var kindRow = Kit.Segmented<bool>([false, true], draft.Company, c => c ? PhoneStrings.WorkCrmKindCompany : PhoneStrings.WorkCrmKindPerson,
                    c => Update(_draft with { Company = c }), "nc-crm-kind");
                kindRow.Children[0].TestId("number_card_crm_kind_person");
                kindRow.Children[1].TestId("number_card_crm_kind_company");
                body.Children.Add(kindRow);
                body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmRole, 8));
                var roles = Enum.GetValues<CrmRoleChoice>();
                var roleRow = Kit.Segmented(roles, draft.Role, r => PhoneStrings.Table.Get(r.Key()),
                    r => Update(_draft with { Role = r }), "nc-crm-new-role");
                // Test ids come from the lowercased enum member names.
                for (var i = 0; i < roles.Length; i += 1) roleRow.Children[i].TestId("number_card_crm_role_" + roles[i].ToString().ToLowerInvariant());
                body.Children.Add(roleRow);
            }
            else body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmClientOnly, 8).TestId("number_card_crm_client_only"));

            body.Children.Add(Kit.Caption(PhoneStrings.WorkCrmNote, 8));
            _note.Text = draft.Note;
            _note.TestId("number_card_crm_note_field");
            AutomationProperties.SetName(_note, PhoneStrings.WorkCrmNote);
            _note.TextChanged += (_, _) => Update(_draft with { Note = _note.Text });
            body.Children.Add(_note);

            Content = new ScrollViewer { MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = body };
            // Sets the initial primary-button state from the incoming draft before any edit is
            // made.
            Update(draft);
        }

        /// The draft as the user left it.
        public CrmCreateDraft Draft => _draft;

        private void Update(CrmCreateDraft d)
        {
            _draft = d;
            // The primary button stays disabled while the draft reports it cannot be saved.
            IsPrimaryEnabled = d.CanSave;
        }
    }
}
