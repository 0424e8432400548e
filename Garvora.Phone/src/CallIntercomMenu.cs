using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// «Интерком» в «ещё» звонка: одна нога сквозной связи и диалог с её состоянием.
/// Живёт над <see cref="CallIntercomHub"/> на весь шелл.
/// </summary>
internal sealed class CallIntercomMenu : ICallIntercomHost
{
    /// <summary>
    /// The table is keyed by shell, so each shell gets one menu, and the entry goes away with the
    /// shell instead of being held alive by this static.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhoneShell, CallIntercomMenu> All = new();
    private readonly PhoneShell _shell;
    private CallIntercomHub? _hub;
    private IntercomHub? _hubOf;     // домен, для которого собран хаб
    private PhoneEngine? _engine;
    private Control? _anchor;
    private GarvoraDialog? _dialog;
    private bool _dialogWaiting;
    // Текст и индикатор одни на все окна: каждое новое окно забирает их из прежнего хоста,
    // а Render меняет только их содержимое.
    private readonly TextBlock _dialogText;
    private readonly ProgressBar _dialogBusy;
    private DispatcherTimer? _autoClose;

    /// <summary>
    /// GetValue builds the menu only on the first request, so every call for the same shell returns
    /// the same instance.
    /// </summary>
    public static CallIntercomMenu Of(PhoneShell shell) => All.GetValue(shell, s => new(s));

    private CallIntercomMenu(PhoneShell shell)
    {
        _dialogText = new() { TextWrapping = TextWrapping.Wrap };
        _dialogBusy = new() { IsIndeterminate = true, Height = 4, Margin = new(0, 0, 0, 12) };
        _shell = shell;
        _dialogText.TestId("call-intercom-dialog-text");
    }

    private PhoneHost Host => _shell.Host;

    /// <summary>
    /// Хаб от текущего интеркома. Собирать его в конструкторе нельзя: домен хоста собирается лениво
    /// (<see cref="PhoneHost.Intercom"/>), а к аккаунту привязывается при входе — и старый
    /// хаб, держащий прежнюю ссылку, на выходе и при входе на другой аккаунт заморозился бы на ней.
    /// </summary>
    private CallIntercomHub? Hub
    {
        get
        {
            var host = Host.Intercom;
            if (host is null)
                return null;
            // A new hub is built only when Host.Intercom returns a different object. The previous
            // hub is disposed first so it stops reporting to this menu.
            if (_hub is not null && ReferenceEquals(_hubOf, host))
                return _hub;
            _hub?.Dispose();
            _hubOf = host;
            _hub = new(Host.Api, host.PlaceAsync, host, Host.Talk, this, null, m => Host.Log.Info("icom", m));
            // Render touches controls, so hub changes are queued onto the shell's dispatcher.
            _hub.Changed += () => WpfCompat.BeginInvoke(_shell.Dispatcher, Render);
            return _hub;
        }
    }

    /// <summary>Следить за звонком; <paramref name="anchor"/> — к чему привязывать диалог.</summary>
    public void Follow(PhoneCallView c, Control? anchor)
    {
        _anchor = anchor;
        // Subscribes once per engine instance. When the engine is swapped, the old subscription is
        // removed so it cannot end legs for the new engine.
        if (Host.Engine is { } engine && !ReferenceEquals(engine, _engine))
        {
            if (_engine is not null)
                _engine.Changed -= OnEngine;
            _engine = engine;
            engine.Changed += OnEngine;
        }
        Hub?.Follow(c);
    }

    private void OnEngine() => WpfCompat.BeginInvoke(_shell.Dispatcher, () =>
    {
        // Если звонок пропал из тех, что движок знает, или перестал быть активным, нога интеркома кончилась.
        var u = _hub?.Ui;
        // A missing engine also counts as the call being gone, so the leg is ended.
        if (u is not null && (Host.Engine is null || !Host.Engine.Calls.Any(x => x.Id == u.CallId && x.IsActive)))
            _hub!.Ended(u.CallId);
    });

    /// <summary>Пункт «Интерком» в «ещё» — или <c>null</c>, пока интеркома нет.</summary>
    public MenuItem? MenuItem(PhoneCallView c)
    {
        // Only active calls get the item. For any other call the menu shows no intercom entry.
        var hub = c.IsActive ? Hub?.For(c.Id) : null;
        if (hub is null)
            return null;
        var header = new StackPanel();
        var title = new TextBlock { Text = PhoneStrings.CtrIcCallMenu };
        header.Children.Add(title);
        // Состояние — строкой под заголовком; для диктора оно же входит в имя пункта.
        var state = CallIntercomLogic.Subtitle(hub, Host.Intercom?.Entry.Owner == true, PhoneStrings.Table.Get, PhoneStrings.CtrIcCallTalk);
        if (state is not null)
        {
            var sub = Kit.Caption(state, 0);
            sub.TextWrapping = TextWrapping.Wrap;
            sub.MaxWidth = 320;
            sub.TestId("call-intercom-state");
            header.Children.Add(sub);
        }
        var item = new MenuItem { Header = header }
            .TestId(PhoneUiElements.Id(PhoneUiElement.IntercomMenu))
            .A11yName(state is null ? PhoneStrings.CtrIcCallMenu : $"{PhoneStrings.CtrIcCallMenu}. {state}");
        // A disabled hub still yields a clickable item; it is only dimmed.
        if (!hub.Enabled)
        {
            WpfCompat.SetResourceReference(title, TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
            item.Opacity = 0.6;
        }
        item.Click += (_, _) => _hub?.Press();
        return item;
    }

    private void Render()
    {
        var u = _hub?.Ui;
        // A null line closes the dialog, whether the hub wants no dialog or has no text for it.
        var line = u is { Dialog: true } ? CallIntercomLogic.DialogText(u, Host.Intercom?.Entry.Owner == true, PhoneStrings.Table.Get, PhoneStrings.CtrIcCallTalkWaiting) : null;
        if (u is null || line is null)
        {
            CloseDialog();
            return;
        }
        var waiting = u.Waiting;
        // The primary button is set only when the window is created, so a change in waiting needs
        // a new window.
        if (_dialog is not null && _dialogWaiting != waiting)
            CloseDialog();                           // окно «ждём ответ» с кнопкой «Отмена», а не «Готово»
        _dialogText.Text = line;
        _dialogBusy.Visibility = waiting ? Visibility.Visible : Visibility.Collapsed;
        if (_dialog is null)
            ShowDialogAsync(waiting);
        if (u.Phase == CallIntercomPhase.Connected)
            AutoClose();
    }

    private async Task ShowDialogAsync(bool waiting)
    {
        // If the anchor is no longer loaded, the shell is used so the dialog can still open.
        var anchor = _anchor is { IsLoaded: true } a ? a : (Control)_shell;
        (_dialogText.Parent as Panel)?.Children.Remove(_dialogText);
        (_dialogBusy.Parent as Panel)?.Children.Remove(_dialogBusy);
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.CtrIcTitle,
            Content = new StackPanel { MaxWidth = 420, Children = { _dialogBusy, _dialogText } },
            PrimaryText = waiting ? PhoneStrings.CtrIcCancel : PhoneStrings.CtrDone,
            PrimaryTestId = waiting ? "call-intercom-cancel" : "call-intercom-done",
            ShowSecondary = false,
        }.TestId("call-intercom-dialog");
        _dialog = dialog;
        _dialogWaiting = waiting;
        try
        {
            // «Отмена» — не просто закрытие окна: она и вешает трубку ждущим.
            await GarvoraDialogs.ShowAsync(anchor, dialog);
        }
        catch (InvalidOperationException ex)
        {
            Host.Log.Warn("icom", $"интерком из звонка: окно — {ex.Message}");
        }
        // A cleared or replaced _dialog means the close came from CloseDialog or a newer window.
        // Only a close by the user reaches Cancel or Dismiss.
        if (!ReferenceEquals(_dialog, dialog))
            return;
        _dialog = null;
        // Cancel only if the link is still waiting now. A window opened as waiting whose link has
        // since moved on is just dismissed.
        if (waiting && _hub?.Ui is { Waiting: true })
            _hub.Cancel();
        else
            _hub?.Dismiss();
    }

    private void CloseDialog()
    {
        _autoClose?.Stop();
        var dialog = _dialog;
        if (dialog is null)
            return;
        // Cleared before RequestClose so ShowDialogAsync sees a programmatic close.
        _dialog = null;
        dialog.RequestClose(false);
    }

    private void AutoClose()
    {
        // A running timer is not restarted, so the delay counts from the first Connected render.
        if (_autoClose is { IsEnabled: true })
            return;
        // Three hangup delays: if HangupDelay were 2 s, the window would close after 6 s.
        _autoClose ??= new() { Interval = CallIntercomLogic.HangupDelay * 3 };
        // Removing first keeps the handler attached exactly once when the timer is reused.
        _autoClose.Tick -= OnAutoClose;
        _autoClose.Tick += OnAutoClose;
        _autoClose.Start();
    }

    private void OnAutoClose(object? sender, EventArgs e)
    {
        _autoClose?.Stop();
        _hub?.Dismiss();
    }

    string ICallIntercomHost.DeviceLabel => Environment.MachineName;

    /// <summary>
    /// Host callbacks are queued onto the shell dispatcher.
    /// </summary>
    void ICallIntercomHost.Hangup(string callId) => WpfCompat.BeginInvoke(_shell.Dispatcher, () => Host.Engine?.Hangup(callId));

    void ICallIntercomHost.ShowStand() => WpfCompat.BeginInvoke(_shell.Dispatcher, () => IntercomKioskWindow.OpenFromCall(_shell));

    void ICallIntercomHost.ShowStaff(string standDeviceId) => WpfCompat.BeginInvoke(_shell.Dispatcher, () =>
    {
        Front();
        IntercomStaffPage.Open(_shell, standDeviceId, false);
    });

    void ICallIntercomHost.ShowTalk(TalkSession session) => WpfCompat.BeginInvoke(_shell.Dispatcher, () =>
    {
        Front();
        TalkScreenPage.Open(_shell, session);
    });

    private void Front()
    {
        if (WpfCompat.GetWindow(_shell) is PhoneWindow w)
            w.BringToFront();
    }
}
