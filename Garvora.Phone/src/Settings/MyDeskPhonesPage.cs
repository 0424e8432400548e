/*
 * Shows the user's connected desk phones, their recent dial-bind journal and a dial-binding PIN
 * per extension. LoadAsync fetches a MyDeskPhones snapshot for the owner and location that Place
 * resolves. Render then rebuilds Body from the cached _data, _error and busy flags, in the order
 * of the screen's blocks. Detach and PIN actions set _detaching or _savingPin so their buttons are
 * disabled while the request runs, patch _data locally and show a toast; a detach also reloads
 * afterwards. Attach subscribes to claim events so a newly claimed phone triggers a reload, and
 * Detach unsubscribes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.DeskPhones;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// «Мои телефоны»: свои подключённые аппараты, PIN-ы привязки набором
/// и отвязка.
/// </summary>
public sealed class MyDeskPhonesPage : PhonePage
{
    /// <summary>
    /// Explicit overrides from the caller; when either is null, Place falls back to the device
    /// account or its lines.
    /// </summary>
    private readonly string _ownerId;
    private readonly string _locationId;
    private MyDeskPhones? _data;
    private Exception? _error;
    private bool _loading;
    /// <summary>
    /// Phone id whose detach request is in flight; while it is set, every detach button is disabled
    /// and ConfirmDetachAsync returns at once.
    /// </summary>
    private string? _detaching;
    /// <summary>
    /// Operator id whose PIN save is in flight; while it is set, all edit and clear buttons are
    /// disabled and SavePinAsync ignores further calls.
    /// </summary>
    private string? _savingPin;
    // Аппарат, подсвеченный в списке; задаётся вызывающей стороной.
    private string? _highlight;

    public MyDeskPhonesPage(PhoneShell shell, string? ownerId = null,
        string? locationId = null, string? highlight = null)
        : base(shell, PhoneScreen.MyDeskPhones, "my_desk_phones_screen")
    {
        _ownerId = ownerId;
        _locationId = locationId;
        _highlight = highlight;
    }

    /// <summary>
    /// Only the "refresh" header action is handled, and it reloads; every other action gets null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a)
        => a.Action == "refresh" ? (() => _ = LoadAsync()) : null;

    protected override void Attach()
    {
        // Removing before adding keeps a repeated Attach without a Detach from subscribing the
        // handler twice.
        Host.Claims.Claimed -= OnClaimed;
        Host.Claims.Claimed += OnClaimed;
        _ = LoadAsync();
    }

    protected override void Detach() => Host.Claims.Claimed -= OnClaimed;

    private void OnClaimed(FreePhoneClaimed c) => _ = LoadAsync();

    /// <summary>
    /// Владелец и площадка для запросов: без переданных берутся из
    /// аккаунта аппарата или его линий; без них цели нет.
    /// </summary>
    private (string AiId, string Lid)? Place()
    {
        // Example: with no overrides and an account at location "L1", lid is "L1" and the owner is
        // the account's. If the caller passed "L2" instead, the owner comes from the first line at
        // "L2", or is null when no line matches.
        var account = Host.Connector.Account;
        var lid = _locationId ?? account?.LocationId;
        var ai = _ownerId
            ?? (account?.LocationId == lid ? account?.OwnerId : null)
            ?? Host.Connector.Lines.FirstOrDefault(l => l.LocationId == lid)?.OwnerId;
        return lid is null || ai is null ? null : (ai, lid);
    }

    private async Task LoadAsync()
    {
        // Without a place, no request is made. Instead a 404 "no_extension" error is stored so
        // that Render shows its text and a retry button.
        if (Place() is not (var ai, var lid))
        {
            _error = new PhoneApiException(404, "no_extension", "no place");
            Render();
            return;
        }
        // The previous _data stays on screen under the progress bar while the request runs.
        _loading = true;
        Render();
        try
        {
            _data = await Host.Api.MyDeskPhonesAsync(ai, lid);
            _error = null;
        }
        catch (PhoneApiException e)
        {
            // Only PhoneApiException is handled. _data is left as it was, so a failed refresh
            // keeps the last loaded list.
            Host.Log.Warn("deskphones", $"«Мои телефоны»: {e.Status} {e.Code}");
            _error = e;
        }
        _loading = false;
        Render();
    }

    protected override void Render()
    {
        // The whole body is rebuilt on each call, so every state change must be followed by Render
        // to become visible.
        Body.Children.Clear();
        if (_loading)
        {
            Body.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 0, 0, 8) });
        }
        var d = _data;
        // Sections appear in the order given by the screen's blocks; any block whose test id is
        // not listed here is skipped.
        foreach (var block in PhoneScreens.Blocks(Screen))
        {
            switch (block.TestId)
            {
                case "dph_intro":
                    Body.Children.Add(Kit.Caption(PhoneStrings.DphIntro).TestId("dph_intro"));
                    // The error text and retry button appear only when nothing is loaded, an error
                    // exists and no load is running. Once data exists, a later error is only
                    // logged.
                    if (d is not null || _error is null || _loading) break;
                    Body.Children.Add(Kit.Text(ErrorText(_error), "Garvora.Text.Body", 12).TestId("dph_error"));
                    Body.Children.Add(Kit.TextButton(UiStrings.Retry, "dph_retry", () => _ = LoadAsync()));
                    break;
                case "dph_phones":
                    if (d is not null) Body.Children.Add(Kit.Section(PhoneStrings.DphPhonesTitle, "dph_phones", Phones(d)));
                    break;
                case "dph_recent":
                    if (d is not null && MyDeskPhonesRules.ShowRecent(d))
                        Body.Children.Add(Kit.Section(PhoneStrings.DphRecentTitle, "dph_recent", Recent(d)));
                    break;
                case "dph_pin":
                    if (d is not null) Body.Children.Add(Kit.Section(PhoneStrings.DphPinTitle, "dph_pin", Pin(d)));
                    break;
            }
        }
    }

    /// <summary>
    /// Карточка аппарата: вендор и модель через пробел, добавочный и время
    /// привязки — через точку.
    /// </summary>
    private IEnumerable<Control> Phones(MyDeskPhones d)
    {
        if (d.Phones.Count == 0)
        {
            yield return Kit.Text(PhoneStrings.DphNoPhones, "Garvora.Text.Body").TestId("dph_no_phones");
            yield break;
        }
        // Decided once for the whole list, so either every card shows its extension or none does.
        var showExt = MyDeskPhonesRules.ShowExtension(d);
        foreach (var p in d.Phones)
        {
            var id = p.PhoneId;
            // Parts are joined with " · " and blank ones are dropped. Example: vendor "yealink",
            // model "T46U", extension "101" gives "Yealink T46U · <extension text> · <bind time
            // text>".
            var detail = string.Join(" · ", new[]
            {
                string.Join(" ", new[] { Capitalize(p.Vendor), p.Model }.Where(s => !string.IsNullOrWhiteSpace(s))),
                showExt && !string.IsNullOrEmpty(p.Extension) ? PhoneStrings.DphExt(p.Extension) : null,
                MyDeskPhonesRules.TrimTime(PhoneStrings.Table.Format(MyDeskPhonesRules.BoundKey(p.Method), ("time", Time(p.BoundAt)))),
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var detach = Kit.Button(PhoneStrings.DphDetach, false, "dph_detach_" + id, () => _ = ConfirmDetachAsync(p));
            // Disabled whenever any detach is running, not only the one for this phone.
            detach.IsEnabled = _detaching is null;
            var row = Kit.Row(null, p.Label, detail, detach).TestId("dph_phone_" + id);
            // The highlighted phone's title is taken as the first child of the first StackPanel in
            // the row. If the row has a different shape, no colour is applied.
            if (id == _highlight
                && row.Children.OfType<StackPanel>().FirstOrDefault()?.Children[0] is TextBlock title)
                Kit.Colored(title, "Garvora.Brand.Brand.Brush");
            yield return row;
        }
    }

    /// <summary>
    /// Недавние привязки набором; ещё привязанный свой аппарат можно
    /// отвязать отсюда.
    /// </summary>
    private IEnumerable<Control> Recent(MyDeskPhones d)
    {
        // The notice about the unreadable journal is shown on top of any entries that were still
        // returned, without replacing them.
        if (d.JournalUnreadable)
            yield return Kit.Text(PhoneStrings.DphJournalUnreadable, "Garvora.Text.Body");
        foreach (var r in d.DialBinds)
        {
            var title = string.Join(" · ", new[] { r.Label, string.IsNullOrEmpty(r.Extension) ? null : PhoneStrings.DphExt(r.Extension) }.Where(s => s is not null));
            var detail = string.Join(" · ", new[] { Time(r.At), r.StillBound ? PhoneStrings.DphRecentNotYou : PhoneStrings.DphRecentGone }.Where(s => s.Length > 0));
            // Detaching from here is offered only when the entry is still bound and the phone is
            // also in the user's own list.
            var mine = r.StillBound ? d.Phones.FirstOrDefault(p => p.PhoneId == r.PhoneId) : null;
            var actions = mine is null
                ? []
                : new Control[] { Kit.TextButton(PhoneStrings.DphDetach, "dph_recent_detach_" + r.PhoneId, () => _ = ConfirmDetachAsync(mine)) };
            var row = Kit.Row(null, title, detail, actions);
            // The subtitle, the row's second text, is coloured as a danger when the phone is still
            // bound.
            if (r.StillBound
                && row.Children.OfType<StackPanel>().FirstOrDefault()?.Children is { Count: > 1 } ch && ch[1] is TextBlock sub)
                Kit.Colored(sub, "Garvora.Brand.Danger.Brush");
            yield return row;
        }
    }

    private IEnumerable<Control> Pin(MyDeskPhones d)
    {
        // With dialing turned off by policy, the section shows only a notice and no per-extension
        // controls.
        if (d.Policy == DeskPhoneDialPolicy.Off)
        {
            yield return Kit.Text(PhoneStrings.DphDialOff, "Garvora.Text.Body").TestId("dph_dial_off");
            yield break;
        }
        yield return Kit.Caption(PhoneStrings.DphPinHint(d.PinMin, d.PinMax));
        // Extension headings are added only when there is more than one extension to tell apart.
        var many = d.Extensions.Count > 1;
        foreach (var e in d.Extensions)
        {
            if (many) yield return Kit.Label(PhoneStrings.DphExt(e.Extension), 8);
            // An extension that does not allow binding by dial gets a notice instead of PIN
            // controls.
            if (!e.BindByDial)
            {
                yield return Kit.Text(PhoneStrings.DphDialOffMine, "Garvora.Text.Body");
                continue;
            }
            var status = Kit.Text(MyDeskPhonesRules.TrimTime(PhoneStrings.Table.Format(MyDeskPhonesRules.PinStatusKey(e, d.Policy), ("time", Time(e.PinSetAt)))), "Garvora.Text.Body").TestId("dph_pin_status_" + e.OperatorId);
            if (MyDeskPhonesRules.PinWarning(e, d.Policy)) Kit.Colored(status, "Garvora.Brand.Danger.Brush");
            yield return status;
            var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            var op = e.OperatorId;
            // The PIN limits are taken from this snapshot when the button is built and passed into
            // the dialog.
            var editBtn = Kit.Button(e.PinSet ? PhoneStrings.DphPinChange : PhoneStrings.DphPinSetAction, false, "dph_pin_edit_" + op, () => _ = EditPinAsync(e, d.PinMin, d.PinMax));
            editBtn.IsEnabled = _savingPin is null;
            actions.Children.Add(editBtn);
            if (e.PinSet)
            {
                // Clearing sends a null PIN through the same save path as setting one.
                var clearBtn = Kit.TextButton(PhoneStrings.DphPinClear, "dph_pin_clear_" + op, () => _ = SavePinAsync(op, null));
                clearBtn.IsEnabled = _savingPin is null;
                clearBtn.Margin = new Thickness(8, 0, 0, 0);
                actions.Children.Add(clearBtn);
            }
            yield return actions;
        }
    }

    /// <summary>
    /// Отвязка необратима: сначала подтверждение, затем запрос и
    /// обновление списка.
    /// </summary>
    private async Task ConfirmDetachAsync(MyDeskPhone p)
    {
        if (_detaching is not null) return;
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Shell,
            PhoneStrings.DphDetachConfirmTitle(p.Label),
            PhoneStrings.DphDetachConfirmText,
            PhoneStrings.DphDetach, "dph_detach_confirm")) return;
        // Place is checked only after the user confirms; if no place can be resolved, the detach
        // ends without a request or a toast.
        if (Place() is not (var ai, var lid)) return;
        _detaching = p.PhoneId;
        Render();
        string text;
        try
        {
            await Host.Api.MyDeskPhoneDetachAsync(ai, lid, p.PhoneId, PhoneApi.NewRequestId());
            // The phone is removed locally first, so the list updates even if the reload that
            // follows fails.
            if (_data is { } current) _data = MyDeskPhonesRules.WithoutPhone(current, p.PhoneId);
            if (_highlight == p.PhoneId) _highlight = null;
            text = PhoneStrings.DphDetached(p.Label);
            Host.Log.Info("deskphones", "аппарат отвязан: " + p.PhoneId);
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("deskphones", $"отвязка {p.PhoneId}: {e.Status} {e.Code}");
            text = ErrorText(e);
        }
        // The flag is reset, the page re-rendered and the toast shown whatever the outcome, and
        // then a fresh load runs.
        _detaching = null;
        Render();
        GarvoraToasts.Show(Shell, text);
        await LoadAsync();
    }

    /// <summary>Диалог ввода PIN с повтором; сохраняется только годный PIN.</summary>
    private async Task EditPinAsync(MyBindExtension e, int min, int max)
    {
        // MaxLength caps input at the maximum; the minimum is enforced only by PinValid in
        // Validate.
        var pin = new PasswordBox
        {
            MaxLength = max,
            MinHeight = 36,
            Margin = new Thickness(0, 4, 0, 0),
        }.TestId("dph_pin_field").A11yName(PhoneStrings.DphPinField);
        var repeat = new PasswordBox
        {
            MaxLength = max,
            MinHeight = 36,
            Margin = new Thickness(0, 4, 0, 0),
        }.TestId("dph_pin_repeat").A11yName(PhoneStrings.DphPinRepeat);
        var pinError = Kit.Colored(Kit.Caption("", 2), "Garvora.Brand.Danger.Brush");
        var repeatError = Kit.Colored(Kit.Caption("", 2), "Garvora.Brand.Danger.Brush");
        var body = new StackPanel
        {
            MinWidth = 300,
            Children =
            {
                Kit.Caption(PhoneStrings.DphPinHint(min, max)),
                Kit.Text(PhoneStrings.DphPinField, "Garvora.Text.Body", 8),
                pin,
                pinError,
                Kit.Text(PhoneStrings.DphPinRepeat, "Garvora.Text.Body", 8),
                repeat,
                repeatError,
            },
        };
        var dialog = new GarvoraDialog
        {
            Title = e.PinSet ? PhoneStrings.DphPinChange : PhoneStrings.DphPinSetAction,
            Content = body,
            PrimaryText = PhoneStrings.DphPinSave,
            IsPrimaryEnabled = false,
            PrimaryTestId = "dph_pin_save",
        }.TestId("dph_pin_dialog");
        // Error text appears only once a field is non-empty. Save is enabled only when the PIN is
        // valid and both entries match.
        void Validate()
        {
            var ok = MyDeskPhonesRules.PinValid(pin.Password, min, max);
            var same = pin.Password == repeat.Password;
            pinError.Text = pin.Password.Length > 0 && !ok
                ? PhoneStrings.DphPinInvalid(min, max) : "";
            repeatError.Text = repeat.Password.Length > 0 && !same
                ? PhoneStrings.DphPinMismatch : "";
            dialog.IsPrimaryEnabled = ok && same;
        }
        pin.PasswordChanged += (_, _) => Validate();
        repeat.PasswordChanged += (_, _) => Validate();
        pin.Loaded += (_, _) => pin.Focus();
        // The result is true only when the primary Save action closed the dialog.
        var saved = await GarvoraDialogs.ShowAsync(Shell, dialog);
        var value = pin.Password;
        // The value is read first, then both boxes are cleared before any network work starts.
        pin.Clear();
        repeat.Clear();
        // The value is checked again after the dialog closes, so an invalid PIN is never sent.
        if (!saved || !MyDeskPhonesRules.PinValid(value, min, max)) return;
        await SavePinAsync(e.OperatorId, value);
    }

    private async Task SavePinAsync(string operatorId, string? pin)
    {
        // Only one PIN save can run at a time across all extensions; any other call is ignored.
        if (_savingPin is not null || Place() is not (var ai, var lid)) return;
        _savingPin = operatorId;
        Render();
        string text;
        try
        {
            var saved = await Host.Api.MyBindPinAsync(ai, lid, operatorId, pin, PhoneApi.NewRequestId());
            // The server's reply is merged into the snapshot, so the status line reflects what was
            // actually stored.
            if (_data is { } current) _data = MyDeskPhonesRules.WithPin(current, saved);
            // The toast follows the PinSet value returned by the server, not the value that was
            // requested.
            text = saved.PinSet ? PhoneStrings.DphPinSaved : PhoneStrings.DphPinCleared;
            Host.Log.Info("deskphones", $"PIN привязки {operatorId}: {(saved.PinSet ? "задан" : "убран")}");
        }
        catch (PhoneApiException e)
        {
            Host.Log.Warn("deskphones", $"PIN привязки {operatorId}: {e.Status} {e.Code}");
            text = ErrorText(e);
        }
        _savingPin = null;
        Render();
        GarvoraToasts.Show(Shell, text);
    }

    private string ErrorText(Exception e)
    {
        // With no snapshot loaded, 4 and 8 fill the min and max placeholders in the error text.
        var min = _data?.PinMin ?? 4;
        var max = _data?.PinMax ?? 8;
        // A recognised error gets its own formatted message; any other error falls back to a
        // generic failure text carrying FailCode.
        return MyDeskPhonesRules.ErrorKey(e) is { } key
            ? PhoneStrings.Table.Format(key, ("min", min), ("max", max))
            : PhoneStrings.DphFailed(MyDeskPhonesRules.FailCode(e));
    }

    /// <summary>
    /// Formats the timestamp with the current UI culture.
    /// </summary>
    private static string Time(string? iso) => MyDeskPhonesRules.Time(iso, GarvoraLanguage.Culture);

    /// <summary>
    /// Uppercases only the first character and leaves the rest unchanged, so "yealink" becomes
    /// "Yealink".
    /// </summary>
    private static string Capitalize(string? s) => string.IsNullOrEmpty(s) ? s! : char.ToUpperInvariant(s[0]) + s[1..];
}
