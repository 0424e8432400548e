/*
 * Drives the right-hand part of the PBX Manage screen: it fetches the hub's context, requires the
 * PbxAdmin capability, asks once per location whether setup is unfinished, and polls the overview
 * on a timer. Each answer becomes a new PmHubView snapshot, and Render hands that snapshot to the
 * static Compose, which rebuilds the list and card panels without calling the host. ReloadAsync
 * bumps a generation counter so that answers for a hub the user has left are dropped. RefreshAsync
 * also numbers its requests so that an older overview never replaces a newer one. User actions
 * come back in through the PmHubActions callbacks built in the constructor.
 */
using System.Linq;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using System.Text.Json.Nodes;
using Garvora.Phone.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>Правая часть экрана Manage: хаб как <i>часть</i> второй панели, живёт столько, сколько
/// её активная вкладка. Не окно: рамки и своего заголовка нет.</summary>
internal sealed class PmHubScreenPane
{
    /// <summary>Глиф кнопки «←» в заголовке.</summary>
    public const string HeaderBack = "\uF15C";

    /// <summary>Тексты экрана — из i18n-пакета: без аргументов — перевод ключа, с аргументами —
    /// форматированный перевод.</summary>
    public static readonly PbxText Text = (key, args) =>
        args.Length == 0 ? SsText.T(key) : SsText.F(key, args);

    /// <summary>
    /// Source of the current location, the context fetch and the host services used for every
    /// request.
    /// </summary>
    private readonly PbxHub _hub;
    /// <summary>
    /// Location the cached scope and setup flag belong to; ReloadAsync compares it with the hub's
    /// current location to detect a switch.
    /// </summary>
    private string? _location;
    private PbxScope? _scope;
    /// <summary>
    /// Set before the setup request is awaited, so a location gets at most one request even when
    /// that request fails.
    /// </summary>
    private bool _setupAsked;
    private readonly PmHubActions _actions;
    /// <summary>
    /// Last snapshot drawn or pending. Some steps update it without Render, and the next Render
    /// then draws those fields too.
    /// </summary>
    private PmHubView _view;
    private readonly DispatcherTimer _poll;
    /// <summary>
    /// Incremented only by ReloadAsync. RefreshAsync captures it without incrementing, so one
    /// reload invalidates every refresh still in flight.
    /// </summary>
    private int _gen;
    // Overview requests in the order they were asked, and the latest one drawn.
    private int _asked, _drawn;

    /// <summary>Список правой панели.</summary>
    public StackPanel ListPart { get; } = new IdStack { Margin = new Avalonia.Thickness(16, 8, 16, 16) };

    /// <summary>Карточка: внимание и быстрые действия.</summary>
    public StackPanel CardPart { get; } = new Avalonia.Controls.StackPanel { Margin = new Avalonia.Thickness(16, 8, 16, 16) };

    /// <summary>
    /// Both values come from the last snapshot, so they are null until a reload has stored a
    /// context and a refresh has stored an overview.
    /// </summary>
    public PhoneSsContext? Ctx => _view.Ctx;
    public PbxOverview? Overview => _view.Overview;

    /// <summary>
    /// Retry and the day/night toggle are wired back into this instance. The tasks they start are
    /// not awaited by the caller.
    /// </summary>
    public PmHubScreenPane(
        PbxHub hub, Action<PbxOpen> open, Action<string> why, Action<string> toast, Func<bool> visible)
    {
        _hub = hub;
        _actions = new PmHubActions(
            open, why, () => _ = ReloadAsync(), closed => _ = SetClosedAsync(closed, toast),
            hub.OpenConsole, hub.OpenWall, hub.SwitchPlace, hub.ConnectPlace);
        ListPart.TestId(PhoneUiElements.Id(PhoneUiElement.PmHub));
        _poll = new DispatcherTimer { Interval = PbxHubModel.PollInterval };
        // The first snapshot is Preload, so a Compose before any reload shows only the progress
        // bar.
        _view = new PmHubView(PbxHubLoad.Preload, null, null, DateTimeOffset.UtcNow, null, null, false, false);
        // A tick only refreshes the overview and never refetches the context, and it does nothing
        // while visible() returns false.
        _poll.Tick += (_, _) => { if (visible()) _ = RefreshAsync(); };
    }

    /// <summary>Контекст сменился — главное окно перенацеливает голос.</summary>
    public event Action? ContextChanged;

    public void Start() => _poll.Start();

    /// <summary>
    /// Stopping does not change the generation, so a refresh already in flight still renders when
    /// it completes.
    /// </summary>
    public void Stop() => _poll.Stop();

    /// <summary>Хаб → контекст → обзор. Поколение — на каждую загрузку: ответ устаревшей загрузки
    /// не пишется.</summary>
    public async Task ReloadAsync()
    {
        // Captured after the increment. Any later ReloadAsync makes this call return at the check
        // after the fetch.
        int gen = ++_gen;
        // On a location switch the scope cache, the setup flag and the canon state for the new
        // location are reset. Preload is drawn at once so the old place's overview does not stay
        // on screen while the fetch runs.
        if (_hub.LocationId != _location)
        {
            _location = _hub.LocationId;
            _scope = null;
            _setupAsked = false;
            _hub.Host.PbxManage.Canon.Reset(_location);
            Render(_view with
            {
                Load = PbxHubLoad.Preload, Overview = null, SetupUnfinished = false,
            });
        }
        var result = await _hub.FetchAsync();
        if (gen != _gen)
            return;
        // An unavailable context shows the retry view and leaves Ctx as it was.
        if (result is PhoneContextResult.Unavailable)
        {
            Render(_view with { Load = PbxHubLoad.Unavailable });
            return;
        }
        var ctx = result.ContextOrNull;
        // A missing context or one without PbxAdmin is shown as revoked access. ContextChanged
        // still fires so the main window can retarget voice.
        if (ctx is null || !ctx.Has(PhoneSsCapability.PbxAdmin))
        {
            Render(_view with { Load = PbxHubLoad.AccessRevoked, Ctx = ctx });
            ContextChanged?.Invoke();
            return;
        }
        // Stored without drawing. The Loaded render at the end of RefreshAsync draws the context,
        // the place name and the switcher.
        _view = _view with { Ctx = ctx, LocationName = _hub.LocationName, Places = Places() };
        ContextChanged?.Invoke();
        // Awaited before the refresh so that the first Loaded snapshot already carries the setup
        // flag.
        await LoadSetupOnceAsync(ctx);
        await RefreshAsync();
    }

    /// <summary>Обзор — своим поколением: пока ждём ответ, хаб успевает смениться — чужой
    /// обзор НЕ рисуется поверх нового хаба.</summary>
    public async Task RefreshAsync()
    {
        // With no location (hence no scope) or no context yet, polls and refreshes do nothing.
        if (Scope() is not { } scope || _view.Ctx is null)
            return;
        // Worked order: a poll takes asked=5, then a save takes asked=6. If 6 answers first,
        // _drawn becomes 6, and the late answer to 5 is dropped because 5 < 6.
        int gen = _gen, asked = ++_asked;
        try
        {
            var overview = await _hub.Host.PbxManage.OverviewAsync(scope);
            // An answer to an older request (a poll sent before a write) is not drawn over a newer one.
            if (gen != _gen || asked < _drawn)
                return;
            _drawn = asked;
            Render(_view with { Load = PbxHubLoad.Loaded, Overview = overview, Now = DateTimeOffset.UtcNow });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen != _gen || asked < _drawn)
                return;
            _drawn = asked;
            // Errors follow the same ordering rule as answers, so a late failure cannot cover a
            // newer overview.
            var load = PbxHubModel.LoadOf(e);
            Render(_view with { Load = load });
            // Доступ отозван — голос перечитывает контекст.
            if (load == PbxHubLoad.AccessRevoked)
                _hub.RefreshAsync();
        }
    }

    /// <summary>Баннер «Продолжить настройку»: спрашивается один раз на место и только с правом
    /// на настройку; сбой запроса баннер не показывает.</summary>
    private async Task LoadSetupOnceAsync(PhoneSsContext ctx)
    {
        // Skipped when already asked for this location, when the context lacks PbxConfig, or when
        // there is no scope yet.
        if (_setupAsked || !ctx.Has(PhoneSsCapability.PbxConfig) || Scope() is not { } scope)
            return;
        _setupAsked = true;
        try
        {
            var state = await _hub.Host.PbxManage.SetupAsync(scope);
            // Only the snapshot is updated; the refresh that follows in ReloadAsync draws the
            // banner.
            _view = _view with { SetupUnfinished = PbxHubModel.SetupUnfinished(state) };
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Спросим ещё раз при смене места: это не повод помножить запросы на сбой сервиса.
        }
    }

    /// <summary>Переключение день/ночь: пока запрос идёт, кнопка занята; доступ отозван — экран
    /// уходит в «нет доступа», голос перечитывает контекст.</summary>
    private async Task SetClosedAsync(bool closed, Action<string> toast)
    {
        // The busy flag blocks a second request while one is running. Rendering it makes Compose
        // show the toggle off with the busy reason.
        if (_view.DaynightBusy || Scope() is not { } scope)
            return;
        Render(_view with { DaynightBusy = true });
        try
        {
            await _hub.Host.PbxManage.SendAsync(
                "daynight.set", scope, new JsonObject { ["closed"] = closed }, null, null, null, null, true);
            toast(SsText.T("pmSaved"));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            toast(SsText.T(PbxHubModel.DaynightMessage(e)));
            // Only this error action switches the screen to revoked access. It returns without a
            // refresh, while any other error falls through to clear the busy flag and reload the
            // overview.
            if (e is PbxManageException { Action: PbxErrorAction.FetchStatement })
            {
                Render(_view with { DaynightBusy = false, Load = PbxHubLoad.AccessRevoked });
                _hub.RefreshAsync();
                return;
            }
        }
        // The busy flag is cleared in the snapshot only; the refresh below redraws the toggle.
        _view = _view with { DaynightBusy = false };
        await RefreshAsync();
    }

    /// <summary>Scope текущего места (кешируется до смены места). Места нет — не кешируем:
    /// скоуп появится позже.</summary>
    private PbxScope? Scope()
    {
        if (_scope is { } s)
            return s;
        // The assignment inside the conditional caches the scope. Without a location, null is
        // returned and nothing is cached, so a later call can still build it.
        return _hub.LocationId is { } loc
            ? _scope = PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub)
            : null;
    }

    /// <summary>Переключатель мест — остальные подключения хоста. На отсоединённом хабе
    /// переключение недоступно.</summary>
    private List<PmHubPlace> Places()
    {
        // A detached hub yields an empty list, and the header then shows no switch button.
        if (_hub.Detached)
            return [];
        var conn = _hub.Host.Connector;
        // Each other connection of the host becomes an entry keyed by its line, marked revoked
        // when the connector says so.
        return [.. conn.Others.Select(o => new PmHubPlace(
            PhoneDeviceConnector.LineKey(o), o.LocationId, o.LocationName, conn.IsRevoked(o)))];
    }

    /// <summary>Запоминает снимок и перестраивает обе части панели.</summary>
    private void Render(PmHubView v)
    {
        _view = v;
        Compose(v, _actions, ListPart, CardPart);
    }

    /// <summary>Строит экран из одного снимка <see cref="PmHubView"/>, <i>без обращений к хосту</i>:
    /// запросы делает <see cref="RefreshAsync"/>.</summary>
    public static void Compose(PmHubView v, PmHubActions a, Panel list, Panel card)
    {
        // Every call rebuilds both panels from scratch, so Compose is safe to call repeatedly with
        // any snapshot.
        list.Children.Clear();
        card.Children.Clear();
        // The three non-loaded states return early with content only in the list; the card panel
        // stays empty.
        switch (v.Load)
        {
            case PbxHubLoad.Preload:
                list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 }.TestId("pm_hub_loading"));
                return;
            case PbxHubLoad.Unavailable:
                // Retry is assumed non-null here; in the pane it is wired to ReloadAsync.
                var retryButton = Kit.Button(PhoneStrings.Retry, true, "manage-retry", a.Retry!);
                retryButton.Margin = new Avalonia.Thickness(0, 12, 0, 0);
                list.Children.Add(new IdStack
                {
                    Children =
                    {
                        Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body"),
                        retryButton,
                    },
                }.TestId(PhoneUiElements.Id(PhoneUiElement.PmRetry)));
                return;
            case PbxHubLoad.AccessRevoked:
                list.Children.Add(
                    Kit.Text(SsText.T("ssManageRevoked"), "Garvora.Text.Body").TestId("manage-revoked"));
                return;
        }
        // A Loaded snapshot without a context or an overview falls back to the same revoked-access
        // text.
        if (v.Ctx is not { } ctx || v.Overview is not { } o)
        {
            list.Children.Add(
                Kit.Text(SsText.T("ssManageRevoked"), "Garvora.Text.Body").TestId("manage-revoked"));
            return;
        }
        // Maps a right name to an enabled or disabled element state with a reason, based on the
        // context and the overview.
        PbxElementState Gate(string right) => PbxHubModel.State(right, ctx, o);
        // Supplies the Preparing, NoTrunks and NoStaff flags used below.
        var model = Garvora.Phone.Manage.Pbx.PbxHubModel.Empty(ctx, o);

        // Заголовок: имя места и переключатель мест.
        list.Children.Add(LocationHeader(v, a).TestId("pm_hub_location"));
        // While the PBX is still being prepared, only the header and the order card are shown, and
        // the card panel stays empty.
        if (model.Preparing)
        {
            var preparing = new StackPanel();
            preparing.Children.Add(Kit.Text(SsText.T("ssProvTitle"), "Garvora.Text.Section"));
            preparing.Children.Add(Kit.Caption(SsText.T("ssProvWait"), 4.0));
            preparing.Children.Add(Action(SsText.T("pmHubOrderLink"),
                Gate("more.billing"),
                "pm_hub_order", true,
                () => a.Open(new PbxOpen(PbxTarget.Order, null, null)), a.Why));
            list.Children.Add(Kit.Card(preparing).TestId("pm_hub_preparing"));
            return;
        }
        if (v.SetupUnfinished)
            list.Children.Add(Kit.Card(Action(SsText.T("pmHubContinueSetup"),
                Gate("more.wizard"),
                "pm_hub_setup_continue", true,
                () => a.Open(new PbxOpen(PbxTarget.Wizard, null, null)), a.Why)).TestId("pm_hub_setup"));

        // 1. Фонарики состояния.
        var lights = new StackPanel();
        // The trunks and phones lights are replaced by call-to-action buttons when there are no
        // trunks or no staff; every other light becomes a status row.
        foreach (var l in Garvora.Phone.Manage.Pbx.PbxHubModel.Lights(o, Text, v.Now))
        {
            if (l.Id == "trunks" && model.NoTrunks)
                lights.Children.Add(Action(SsText.T("pmHubConnectNumber"),
                    Gate("hub.quick.addTrunk"),
                    "pm_hub_empty_trunks", true, () => a.Open(
                        new PbxOpen(PbxTarget.NewTrunk, null, null)), a.Why));
            else if (l.Id == "phones" && model.NoStaff)
                lights.Children.Add(Action(SsText.T("pmHubAddFirstStaff"),
                    Gate("hub.quick.addStaff"),
                    "pm_hub_empty_staff", true, () => a.Open(
                        new PbxOpen(PbxTarget.NewStaff, null, null)), a.Why));
            else
                lights.Children.Add(LightRow(l, a.Retry));
        }
        if (Garvora.Phone.Manage.Pbx.PbxHubModel.Freshness(o, Text) is { } fresh)
            lights.Children.Add(Kit.Caption(fresh, 8.0).TestId("pm_hub_fresh"));
        list.Children.Add(Kit.Card(lights).TestId("pm_hub_lights").A11yName(SsText.T("pmTrkState")));

        // 2. Требует вашего внимания (до трёх строк).
        var attn = new IdStack();
        attn.Children.Add(Kit.Text(SsText.T("pmAttnTitle"), "Garvora.Text.Section"));
        // At most three rows are shown. The "nothing needs attention" caption also requires that
        // no items failed.
        var rows = Garvora.Phone.Manage.Pbx.PbxHubModel.Attention(o, Text, 3);
        if (rows.Count == 0 && o.Failed.Count == 0)
            attn.Children.Add(Kit.Caption(SsText.T("pmAttnNone"), 4.0).TestId("pm_hub_attention_none"));
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Error rows get a red dot and the rest amber. The index in the test id keeps each row
            // addressable.
            attn.Children.Add(Row(row.Text, null,
                row.Error ? PbxLevel.Red : PbxLevel.Amber,
                "pm_hub_attention_" + i, () => a.Open(row.Open)));
        }
        // Items beyond the shown rows are summed into a link to diagnostics.
        var moreCount = PbxHubModel.AttentionMore(o);
        if (moreCount > 0)
            attn.Children.Add(Kit.TextButton(SsText.F("pmAttnMore", ("n", moreCount)), "pm_hub_attention_more",
                () => a.Open(new PbxOpen(PbxTarget.Diagnostics, null, null))));
        card.Children.Add(attn.TestId("pm_hub_attention"));

        // 3. Быстрые действия: день/ночь, сотрудник, номер, проверка.
        var closed = PbxHubModel.ClosedNow(o);
        var dn = Gate("hub.daynight");
        // Only an enabled gate is downgraded, so a gate that is already off keeps its own reason.
        // A running request outranks an unknown state.
        if (dn.IsEnabled && v.DaynightBusy)
            dn = PbxElementState.Off("pmWhyBusy");
        else if (dn.IsEnabled && closed is null)
            dn = PbxElementState.Off("pmWhyUnknown");
        var addStaff = Gate("hub.quick.addStaff");
        var addTrunk = Gate("hub.quick.addTrunk");
        var diag = Gate("hub.quick.selftest");
        var quickWrap = new IdStack { Margin = new Avalonia.Thickness(0, 16, 0, 0) };
        var quick = new WrapPanel();
        // Example: closed=false gives the "close for the day" label, and pressing it sends
        // closed=true. When closed is null the toggle is already off, so the default in the
        // negation only matters for a disabled button.
        quick.Children.Add(Quick(SsText.T(closed == true ? "pmOpenNow" : "pmCloseDay"),
            dn, PhoneUiElements.Id(PhoneUiElement.PmLightToggle), () => a.SetClosed(!closed.GetValueOrDefault())));
        quick.Children.Add(Quick(SsText.T("pmQuickAddStaff"), addStaff,
            PhoneUiElements.Id(PhoneUiElement.PmQuickStaff), () => a.Open(new PbxOpen(PbxTarget.NewStaff, null, null))));
        quick.Children.Add(Quick(SsText.T("pmQuickAddTrunk"), addTrunk,
            PhoneUiElements.Id(PhoneUiElement.PmQuickTrunk), () => a.Open(new PbxOpen(PbxTarget.NewTrunk, null, null))));
        quick.Children.Add(Quick(SsText.T("pmDiagChainTitle"), diag,
            PhoneUiElements.Id(PhoneUiElement.PmQuickDiag), () => a.Open(new PbxOpen(PbxTarget.ForwardingChain, null, null))));
        // Консоль и стена — отдельной группой среди быстрых действий, если доступны.
        var svc = new IdStack { Orientation = Avalonia.Layout.Orientation.Horizontal };
        if (Garvora.Phone.SelfServe.PhoneSsEntry.PbxConsole.Visible(ctx))
            svc.Children.Add(Quick(SsText.T("brdConsoleTitle"),
                PbxElementState.Enabled, "pm_hub_console", a.OpenConsole));
        if (Garvora.Phone.SelfServe.PhoneSsEntry.PbxWall.Visible(ctx))
            svc.Children.Add(Quick(SsText.T("brdWallTitle"),
                PbxElementState.Enabled, "pm_hub_wall", a.OpenWall));
        if (svc.Children.Count > 0)
            quick.Children.Add(svc.TestId(PhoneUiElements.Id(PhoneUiElement.PmHubService)));
        quickWrap.Children.Add(quick);
        // Под кнопками — причины недоступности, без повторов.
        foreach (var why in new[] { dn, addStaff, addTrunk, diag }.Select(x=>x.Why).OfType<string>().Distinct())
            quickWrap.Children.Add(WhyLine(why, a.Why));
        card.Children.Add(quickWrap.TestId("pm_hub_quick").A11yName(SsText.T("brdActionsTitle")));

        // 4. Разделы управления и «Ещё».
        var sections = new IdStack { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        // An enabled section shows its count as the subtitle; a disabled one shows its reason text
        // instead.
        foreach (var row in PbxHubModel.Sections(o, Text))
        {
            var state = Gate(row.Right);
            sections.Children.Add(Nav(
                SsText.T(row.Target switch
                {
                    PbxTarget.Staff => "pmStaffTitle",
                    PbxTarget.Trunks => "pmTrunksTitle",
                    PbxTarget.Routes => "pmRoutesTitle",
                    PbxTarget.Rules => "pmRulesTitle",
                    _ => "pmDiagTitle",
                }),
                state.IsEnabled ? row.Count : (state.Why is { } w ? SsText.T(w) : null),
                state, "pm_hub_section_" + row.Target.ToString().ToLowerInvariant(), () => a.Open(new PbxOpen(row.Target, null, null)), a.Why));
        }
        list.Children.Add(sections.TestId("pm_hub_sections").A11yName(SsText.T("ssManageTitle")));
        var more = new IdStack { Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        more.Children.Add(Kit.Text(SsText.T("pmMoreTitle"), "Garvora.Text.Section"));
        // The gate is read twice per entry, once for the reason subtitle and once for the row
        // state.
        more.Children.Add(Nav(SsText.T("ssWizardTitle"), WhyText(Gate("more.wizard")), Gate("more.wizard"), PhoneUiElements.Id(PhoneUiElement.PmMoreStepByStep),
            () => a.Open(new PbxOpen(PbxTarget.Wizard, null, null)), a.Why));
        more.Children.Add(Nav(SsText.T("ssMoneyTitle"), WhyText(Gate("more.billing")), Gate("more.billing"), PhoneUiElements.Id(PhoneUiElement.PmMoreBilling),
            () => a.Open(new PbxOpen(PbxTarget.Money, null, null)), a.Why));
        more.Children.Add(Nav(SsText.T("pmMoreWebAdmin"), WhyText(Gate("more.webAdmin")), Gate("more.webAdmin"), PhoneUiElements.Id(PhoneUiElement.PmWebAdmin),
            () => a.Open(new PbxOpen(PbxTarget.WebAdmin, null, null)), a.Why));
        list.Children.Add(more.TestId("pm_hub_more"));
    }

    /// <summary>Причина недоступности словами оператора; у доступного элемента — ничего.</summary>
    private static string? WhyText(PbxElementState st) => !st.IsEnabled && st.Why is { } key ? SsText.T(key) : null;

    /// <summary>Заголовок (<c>pm_hub_location</c>): имя места; есть другие места — кнопка-меню с ними
    /// и пунктом «подключить ещё».</summary>
    private static Control LocationHeader(PmHubView v, PmHubActions a)
    {
        var row = new IdStack();
        // A missing location name shows as an empty title.
        row.Children.Add(Kit.Text(v.LocationName ?? "", "Garvora.Text.Title"));
        var places = v.Places;
        if (places is { Count: > 0 })
        {
            // The button's own handler does nothing; the menu is opened by the Click handler added
            // below.
            var btn = Kit.TextButton(SsText.T("pmHubSwitchLocation"), "pm_hub_switch", () => { });
            btn.Margin = new Avalonia.Thickness(-14, 0, 0, 0);
            var menu = new Garvora.Phone.Compat.WpfContextMenu
            {
                PlacementTarget = btn, Placement = Avalonia.Controls.PlacementMode.Bottom,
            };
            foreach (var p in places)
            {
                var item = new MenuItem
                {
                    Header = p.Revoked
                        ? p.Name + " · " + PhoneStrings.BrdPlacesDeviceDisabled
                        : p.Name,
                };
                item.TestId("pm_hub_place_" + p.LocationId);
                // Замыкание по ключу линии, не места: два подключения одного места на
                // одном хосте — разные линии.
                var key = p.Key;
                item.Click += (_, _) => a.SwitchPlace(key);
                menu.Items.Add(item);
            }
            var another = new MenuItem { Header = PhoneStrings.ConnectAnotherPlace };
            another.TestId("pm_hub_place_another");
            // The last menu item connects a new place instead of switching.
            another.Click += (_, _) => a.ConnectAnother();
            menu.Items.Add(another);
            btn.ContextMenu = menu;
            // The menu is opened on a normal click as well as through ContextMenu.
            btn.Click += (_, _) => menu.IsOpen = true;
            row.Children.Add(btn);
        }
        return row;
    }

    /// <summary>
    /// Three grid columns: the level dot, the label with the text and optional detail, and a retry
    /// button when the level is unknown.
    /// </summary>
    private static Control LightRow(PbxLight light, Action? retry)
    {
        // Any id other than pbx, trunks or phones gets the inbound label.
        var key = light.Id switch { "pbx" => "pmLightPbx", "trunks" => "pmLightTrunks", "phones" => "pmLightPhones", _ => "pmLightInbound" };
        var label = SsText.T(key);
        var text = new StackPanel { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        text.Children.Add(Kit.Caption(label));
        text.Children.Add(Kit.Text(light.Text, "Garvora.Text.Body"));
        if (light.Detail is { } d)
            text.Children.Add(Kit.Caption(d));

        var grid = new Grid { Margin = new Avalonia.Thickness(0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = Dot(light.Level);
        dot.Margin = new Avalonia.Thickness(0, 4, 12, 0);
        dot.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(dot);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        // Retry is assumed non-null when a light is unknown.
        if (light.Level == PbxLevel.Unknown)
        {
            // Состояние фонарика не получено — кнопка повтора загрузки.
            var retryBtn = Kit.TextButton(SsText.T("pmRetry"), "pm_hub_light_retry_" + light.Id, retry!);
            retryBtn.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(retryBtn, 2);
            grid.Children.Add(retryBtn);
        }

        // Empty parts are skipped; for example, a light without detail is named "label, text".
        var name = string.Join(", ", new[] { label, light.Text, light.Detail }.Where(x => !string.IsNullOrEmpty(x)));
        // Фонарик — ОДИН элемент фокуса с общим именем для экранного диктора.
        var row = new IdBorder { Child = grid, Focusable = true }.TestId("pm_hub_light_" + light.Id);
        AutomationProperties.SetName(row, name);
        // Уровень передаётся и словом, не только цветом.
        AutomationProperties.SetItemStatus(row, light.Level.ToString().ToLowerInvariant());
        return row;
    }

    /// <summary>
    /// Any level other than green, amber or red is drawn gray.
    /// </summary>
    private static Ellipse Dot(PbxLevel level) => new()
    {
        Width = 12, Height = 12,
        Fill = level switch
        {
            PbxLevel.Green => Kit.Green, PbxLevel.Amber => Kit.Amber,
            PbxLevel.Red => Kit.Red, _ => Kit.Gray,
        },
    };

    /// <summary>
    /// The dot is inserted only when the nav row's content is a DockPanel; otherwise the row is
    /// returned without it.
    /// </summary>
    private static Button Row(string title, string? subtitle, PbxLevel level, string testId, Action open)
    {
        var b = Kit.NavRow(title, subtitle, testId, open);
        if (b.Content is DockPanel dock)
        {
            var dot = Dot(level);
            dot.Margin = new Avalonia.Thickness(0, 0, 12, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(dot, Dock.Left);
            dock.Children.Insert(0, dot);
        }
        return b;
    }

    /// <summary>
    /// A disabled row stays clickable: pressing it reports the reason key instead of opening, and
    /// it does nothing when there is no reason.
    /// </summary>
    private static Button Nav(
        string title, string? subtitle, PbxElementState state, string testId, Action open,
        Action<string> why)
    {
        // Недоступный раздел по нажатию объясняет причину.
        var b = Kit.NavRow(title, subtitle, testId, () =>
        {
            if (state.IsEnabled) open();
            else if (state.Why is { } w) why(w);
        });
        Grey(b, state);
        return b;
    }

    /// <summary>Секционная кнопка (основная/вторичная): недоступность — серым + «почему», кнопка
    /// и причина под ней.</summary>
    private static Control Action(
        string label, PbxElementState state, string testId, bool primary, Action open,
        Action<string> why)
    {
        // The primary style is used only when the element is enabled. A disabled button is wrapped
        // with its reason line below it.
        var b = Kit.Button(label, primary && state.IsEnabled, testId, open);
        b.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        if (state.IsEnabled)
            return b;
        Grey(b, state);
        var wrap = new StackPanel();
        wrap.Children.Add(b);
        if (state.Why is { } key)
            wrap.Children.Add(WhyLine(key, why));
        return wrap;
    }

    /// <summary>
    /// Quick actions always use the secondary style.
    /// </summary>
    private static Button Quick(string label, PbxElementState state, string testId, Action act)
    {
        var b = Kit.Button(label, false, testId, act);
        b.Margin = new Avalonia.Thickness(0, 4, 8, 4);
        Grey(b, state);
        return b;
    }

    /// <summary>Недоступное остаётся видимым: строка-ссылка приглушается, кнопка выключается;
    /// причина — во всплывающей подсказке и в a11y-описании.</summary>
    private static void Grey(Button b, PbxElementState state)
    {
        // Rows with DockPanel content are only dimmed, so they stay clickable and can explain
        // themselves. Other buttons are disabled, and their tooltip is still allowed to show.
        if (state.IsEnabled)
            return;
        var why = state.Why is { } w ? SsText.T(w) : null;
        if (b.Content is DockPanel)
            b.Opacity = 0.55;
        else
        {
            b.IsEnabled = false;
            ToolTip.SetShowOnDisabled(b, true);
        }
        // Without a reason key the element is dimmed or disabled but gets no tooltip or help text.
        if (why is null)
            return;
        WpfCompat.set_ToolTip(b, why);
        AutomationProperties.SetHelpText(b, why);
    }

    /// <summary>Ссылка с причиной недоступности (<c>pm_hub_why_*</c>): текст переносится по ширине
    /// панели, нажатие открывает объяснение.</summary>
    private static Button WhyLine(string key, Action<string> why)
    {
        // The test id carries the reason key. Plain string content is replaced by a wrapping
        // TextBlock so long reasons fit the panel width.
        var b = Kit.TextButton(SsText.T(key), "pm_hub_why_" + key, () => why(key));
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        if (b.Content is string text)
            b.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        b.Padding = new Avalonia.Thickness(0, 4);
        // The muted foreground is set by resource key rather than as a fixed brush.
        WpfCompat.SetResourceReference(b, TemplatedControl.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return b;
    }
}
