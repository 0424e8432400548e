using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Core.Config;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Discovery;
using Garvora.Phone.Device;
using Garvora.Phone.Manage;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.SelfServe;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Phone.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garvora.Phone.Ui;

/// <summary>
/// Экран «где вы принимаете звонки»: все места клиента одной строкой у каждого, выбор мест и
/// подключение к ним этого устройства.
/// </summary>
public sealed class ConnectView : UserControl
{
    private readonly PhoneHost _host;
    private readonly Func<IReadOnlyList<PhoneLocation>, Task> _onConnected;
    private readonly Func<Task> _signOut;
    private readonly Func<Task>? _back;

    private bool _owner;
    /// <summary>
    /// Set for the whole of ConnectAsync. It blocks a second connect and disables checkboxes and
    /// setup buttons, and event handlers skip redraws and reloads while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Auto-connect is tried at most once per view instance, and the flag is set only when a place
    /// was actually chosen.
    /// </summary>
    private bool _autoTried;
    /// <summary>
    /// True only while the place list is on screen. Loading, error and device-limit screens clear
    /// it, so background events redraw only the list and never replace those screens.
    /// </summary>
    private bool _listShown;

    /// <summary>Разворот запуска: какие обнаруженные уже места складываются и какие проверяются, —
    /// один расчёт на полную перерисовку. <c>null</c> до первой загрузки.</summary>
    private DiscoveryPlaces.CapResult? _cap;

    /// <summary>Шёл ли поиск к прошлой перерисовке: так экран замечает конец поиска.</summary>
    private bool _searchWasRunning;

    /// <summary>Несколько семейств — у каждого свой вход, и их места помечены. Одно — бренда нет.</summary>
    private bool _grouped;

    private readonly StackPanel _body = new();
    /// <summary>
    /// Place keys ticked by the user. Cleared on every load, and per place after each connect
    /// attempt whatever its outcome.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>
    /// Last connect error per place key. LoadAsync clears it, a place's entry is removed when that
    /// place connects, and the device-limit path removes one place before retrying. So the "all
    /// succeeded" check in ConnectAsync also sees unresolved failures from earlier attempts.
    /// </summary>
    private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);

    /// <summary>Только свежие места — пометка «Готово» срабатывает на них, а не на прошлых.</summary>
    private readonly List<PhoneLocation> _fresh = new();

    private IReadOnlyList<PhonePlace> _places = Array.Empty<PhonePlace>();
    private IReadOnlyList<PlaceLoss> _losses = Array.Empty<PlaceLoss>();

    /// <summary>Вход АТС места, по ключу места. Кеш в рамках экрана: одно место — один экземпляр.</summary>
    private readonly Dictionary<string, PbxHub> _hubs = new(StringComparer.Ordinal);

    /// <summary>Места, где подключение закончилось отказом «нет номера»: владелец видит для них
    /// строку входа АТС, пока сервер не разрешит место.</summary>
    private readonly HashSet<string> _noNumber = new(StringComparer.Ordinal);

    /// <param name="onConnected">вызывается, когда хотя бы одно место подключено</param>
    /// <param name="signOut">выйти из всей сессии</param>
    /// <param name="back">назад — туда, где пользователь был до визарда; без неё кнопки нет вовсе</param>
    public ConnectView(PhoneHost host, Func<IReadOnlyList<PhoneLocation>, Task> onConnected,
        Func<Task> signOut, Func<Task>? back = null)
    {
        _host = host;
        _onConnected = onConnected;
        _signOut = signOut;
        _back = back;

        Content = Kit.Centered(_body, 460);

        // Paired with Unloaded. Re-attaching the view subscribes again and rebuilds hubs from
        // scratch, because Unloaded empties the hub cache.
        Loaded += async (_, _) =>
        {
            _host.BrandHub.Changed += OnBrandsChanged;
            await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _host.BrandHub.Changed -= OnBrandsChanged;
            foreach (var hub in _hubs.Values)
            { hub.Changed -= OnHubChanged; hub.WindowsClosed -= OnHubWindowsClosed; }
            _hubs.Clear();
        };
    }

    private async Task LoadAsync()
    {
        // Only withdrawn losses become banners. They stay until a successful connect acknowledges
        // them.
        _losses = _host.Connector.PendingLosses.Where(l => l.Withdrawn).ToList();
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(new LoadingBox());
        _errors.Clear();

        // Состояние поиска до загрузки: если он кончится, пока грузимся, список перечитывается.
        var brandsBefore = _host.BrandHub.State;

        try
        {
            var fetched = await _host.PlacesAsync();
            if (fetched is not null)
            {
                _places = fetched.Places;
                _owner = fetched.Owner;
            }
            else
            {
                // Телефонии нет — список строится из мест клиента.
                _owner = false;
                var locations = await _host.LocationsAsync();
                // Each client location becomes a place built from its id and name. The other
                // constructor arguments are fixed values.
                _places = locations.Select(l => new PhonePlace(l.Id, l.Name, "unknown", null, null,
                    true, PhonePlaceBlock.None, 0, 0, false, "", null, "")).ToList();
            }
        }
        catch (Exception ex)
        {
            _host.Log.Warn("connect", $"места: {ex.Message}");
            ShowError(PhoneStrings.AppLocationsError, LoadAsync);
            return;
        }

        _picked.Clear();
        var shown = _places.Where(Selectable).ToList();

        // Recorded before Render so that OnBrandsChanged can tell when the search ends after this
        // load.
        _searchWasRunning = _host.BrandHub.State.Running;

        if (!_autoTried && !_searchWasRunning)
        {
            var auto = PhonePlaces.AutoConnect(_places, _host.Connector.Lines.Count, _back is not null,
                _host.Connector.HeldOff);
            if (auto is not null)
            {
                // Set before the await, so a reload triggered while connecting does not
                // auto-connect again.
                _autoTried = true;
                await ConnectAsync(new[] { auto });
                return;
            }
        }

        var connected = _places.Where(Connected).Select(p => p.PlaceKey).ToHashSet(StringComparer.Ordinal);
        // The cap of 20 here is the same limit Toggle enforces on connected plus ticked places.
        _cap = DiscoveryPlaces.Cap(_places, connected, _host.MainBrand, _host.BrandHub.State.All, 20);

        // Первый запуск: заранее отмечено то, что расчёт запуска пометил к проверке.
        if (_back is null && _host.Connector.Lines.Count == 0)
            foreach (var place in shown)
                if (_cap.Checked.Contains(place.PlaceKey)) _picked.Add(place.Key);

        // Признак «номера нет» сбрасывается там, где сервер уже разрешил место.
        _noNumber.RemoveWhere(k => _places.Any(p => p.Key == k && p.Allowed));

        // Not awaited. Loading goes straight on to Render.
        foreach (var place in _places.Where(OwnerNoNumber))
            PlaceHub(place)?.RefreshAsync();
        Render();

        // Поиск кончился, пока шла загрузка, — перечитать список с его результатом.
        if (brandsBefore is { Running: true } b && !_host.BrandHub.State.Running && !ReferenceEquals(b, _host.BrandHub.State))
            _ = LoadAsync();
    }

    /// <summary>Место уже подключено в этом клиенте: есть линия на то же место того же владельца.</summary>
    private bool Connected(PhonePlace p)
        => _host.Connector.Lines.Any(l => l.LocationId == p.LocationId
            && (p.OwnerId.Length == 0 || l.OwnerId == p.OwnerId));

    /// <summary>Место можно выбрать: сервер его разрешает, и оно ещё не подключено.</summary>
    private bool Selectable(PhonePlace p)
        => p.Allowed && !Connected(p);

    /// <summary>Главная — все места клиента одной строкой у каждого; пусто — отдельный экран.</summary>
    private void Render()
    {
        _listShown = true;
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.WhereYouTakeCalls, "Garvora.Text.Title", 0));

        foreach (var loss in _losses)
        {
            _body.Children.Add(PlaceLossText.Banner(loss));
        }

        if (_places.Count == 0)
        {
            RenderEmpty();
            return;
        }

        _body.Children.Add(Kit.Caption(PhoneStrings.BrdPlacesHint, 4));

        // The partial banner counts places connected in this view against connected plus failed.
        // For example, 2 connected and 1 error show as 2 of 3. It needs at least one success.
        if (_errors.Count > 0 && _fresh.Count > 0)
            _body.Children.Add(Kit.Colored(
                Kit.Text(PhoneStrings.BrdPlacesPartial(_fresh.Count, _fresh.Count + _errors.Count), "Garvora.Text.Body", 12),
                "Garvora.Brand.Danger.Brush"));

        RenderBrands();

        // The connect button is added when nothing has connected in this view yet (it is disabled
        // while nothing is ticked) or when something is ticked.
        var go = Kit.Button(PhoneStrings.BrdPlacesConnect(_picked.Count), _fresh.Count == 0, "connect-places-go",
            () => _ = ConnectAsync(_places.Where(p => _picked.Contains(p.Key)).ToList()));
        go.Margin = new Thickness(0, 16, 0, 0);
        go.IsEnabled = _picked.Count > 0 && !_busy;
        if (_fresh.Count == 0 || _picked.Count > 0) _body.Children.Add(go);

        // «Готово» только когда уже есть место — иначе продолжать некуда.
        if (_fresh.Count > 0)
        {
            var done = Kit.Button(PhoneStrings.AppDone, true, "connect-places-done",
                () => _ = _onConnected(_fresh.ToList()));
            done.Margin = new Thickness(0, 12, 0, 0);
            _body.Children.Add(done);
        }

        Footer();
    }

    // ----- бренды -------------------------------------------------------------------------------

    private void RenderBrands()
    {
        var hub = _host.BrandHub;
        var main = _host.MainBrand;
        var running = hub.State.Running;

        var q = hub.ConsentQuestion(false);
        if (q is not null)
            _body.Children.Add(BrandRows.Consent(q.Value.Item2,
                () => _ = ConsentAsync(q.Value.Item1, true), () => _ = ConsentAsync(q.Value.Item1, false)));

        if (_cap is { Capped: true } cap)
            _body.Children.Add(BrandRows.Limit(SelectedCount(), cap.Total));

        // Бренды из результатов поиска и из мест; главный — всегда.
        var brands = hub.Visible().Select(o => o.Brand).Concat(_places.Select(p => p.Brand == "" ? main : p.Brand))
            .Distinct(StringComparer.Ordinal).ToList();
        // The main brand is always present, and goes first if no source listed it. An empty place
        // brand counts as the main brand.
        if (!brands.Contains(main)) brands.Insert(0, main);
        // More than one brand switches on headers and brand-qualified test ids (see PlaceTag).
        var grouped = brands.Count > 1;
        _grouped = grouped;

        // Одно семейство и идёт поиск — без строки экран висел бы без подписи до конца поиска.
        if (!grouped && running)
            _body.Children.Add(Kit.Caption(PhoneStrings.MbStatusSearching, 8).TestId(BrandRows.Anchor(PhoneUiElement.SearchProgress, main)));

        foreach (var brand in brands)
        {
            // Same empty-brand-to-main mapping as the brand list, so every place lands under
            // exactly one brand.
            var members = _places.Where(p => (p.Brand == "" ? main : p.Brand) == brand).ToList();
            var outcome = hub.Visible().FirstOrDefault(x => x.Brand == brand);

            // Одно семейство — заголовка нет. Больше одного — каждый со своим входом.
            if (grouped)
                _body.Children.Add(BrandRows.Header(brand, outcome, running,
                    (b, pw) => _host.BrandHub.SignInBrandAsync(b, pw),
                    b => _host.BrandHub.ReconnectAsync(b)));

            foreach (var group in PhonePlaces.Groups(members))
            {
                if (group.Title is { } title) _body.Children.Add(Kit.Label(title, 16).TestId($"connect-owner-{group.OwnerId}"));
                foreach (var p in group.Places) _body.Children.Add(PlaceRow(p));
            }
        }
    }

    /// <summary>Подпись тега места: на одном бренде достаточно ключа места, на нескольких — с брендом.</summary>
    private string PlaceTag(PhonePlace p)
        => _grouped ? $"{(p.Brand.Length > 0 ? p.Brand : _host.MainBrand)}-{p.LocationId}" : p.LocationId;

    /// <summary>Сколько мест учитывает экран: уже подключённые и отмеченные.</summary>
    private int SelectedCount() => _places.Count(Connected) + _picked.Count;

    private async Task ConsentAsync(BrandCircuit cloud, bool yes)
    {
        _host.BrandHub.SetConsent(cloud, yes);
        if (!yes)
        {
            _host.DropHeldCredential();
            if (_listShown && !_busy) Render();
            return;
        }
        await _host.StartBrandsAsync();
    }

    private void OnBrandsChanged()
    {
        // Runs later on the dispatcher. By then the view may be unloaded or connecting, so both
        // are checked again.
        global::Garvora.Phone.Compat.WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            if (!IsLoaded || _busy) return;

            // Конец поиска — перезагрузка, чтобы найденное попало в список; иначе только перерисовка.
            var running = _host.BrandHub.State.Running;
            if (_searchWasRunning && !running) _ = LoadAsync();
            else if (_listShown) Render();
            // Not updated while busy. The next LoadAsync records it afresh.
            _searchWasRunning = running;
        });
    }

    // ----- строки мест --------------------------------------------------------------------------

    private Control PlaceRow(PhonePlace p)
    {
        var on = Connected(p);
        var selectable = Selectable(p);

        var title = new StackPanel();
        title.Children.Add(Kit.Text(p.Name, "Garvora.Text.Body", 0));
        // Note precedence: connected, then last error, then block reason, then the user's own
        // number.
        string? note = on ? PhoneStrings.BrdPlacesConnected
            : _errors.TryGetValue(p.Key, out var error) ? error
            : !p.Allowed ? Reason(p)
            : p.Extension is { } extension ? PhoneStrings.BrdPlacesYourNumber(extension) : null;
        if (note is not null)
        {
            var line = Kit.Caption(note, 0);
            if (_errors.ContainsKey(p.Key)) Kit.Colored(line, "Garvora.Brand.Danger.Brush");
            title.Children.Add(line);
        }

        // IsChecked is set before the Checked/Unchecked handlers are attached, so building a row
        // never calls Toggle. Connected places show as ticked but disabled.
        var check = new WpfCheckBox
        {
            Content = title,
            IsChecked = on || _picked.Contains(p.Key),
            IsEnabled = selectable && !_busy,
            Margin = new Thickness(0, 12, 0, 0),
            VerticalContentAlignment = VerticalAlignment.Center
        }.TestId($"connect-place-{PlaceTag(p)}");

        AutomationProperties.SetName(check,
            note != null ? $"{p.Name} · {note}" : p.Name);

        check.Checked += (_, _) => Toggle(p, true);
        check.Unchecked += (_, _) => Toggle(p, false);

        if (!OwnerNoNumber(p)) return check;
        var hub = PlaceHub(p);
        if (hub is null) return check;   // нет окна — строка без настройки, экран жив

        var column = new StackPanel();
        column.Children.Add(check);
        column.Children.Add(ManageEntry(p, hub));
        return column;
    }

    /// <summary>Владелец видит у места строку входа АТС: место не подключено, у него есть владелец, и
    /// либо подключение отказало «нет номера», либо сервер место не разрешает без иной причины.</summary>
    private bool OwnerNoNumber(PhonePlace p)
        => _owner && !Connected(p) && p.OwnerId.Length > 0
           && (_noNumber.Contains(p.Key) || (!p.Allowed && p.Block is PhonePlaceBlock.None or PhonePlaceBlock.NoExtension));

    /// <summary>Вход АТС места — кеш по ключу, чтобы у места существовал один экземпляр.</summary>
    private PbxHub? PlaceHub(PhonePlace p)
    {
        if (_hubs.TryGetValue(p.Key, out var hub)) return hub;
        // A hub needs an owner window. Without one nothing is cached, so a later render tries
        // again.
        var owner = global::Garvora.Phone.Compat.WpfCompat.GetWindow(this);
        if (owner is null) return null;
        hub = PbxHub.ForPlace(_host, owner, p.OwnerId, p.LocationId, p.Name, () => _ = BackFromManageAsync());
        hub.Changed += OnHubChanged;
        hub.WindowsClosed += OnHubWindowsClosed;
        _hubs[p.Key] = hub;
        return hub;
    }

    /// <summary>Строка входа АТС под местом: кнопка и, если есть, пояснение мелким текстом.</summary>
    private Control ManageEntry(PhonePlace p, PbxHub hub)
    {
        var entry = PlaceManageEntry.Of(hub.Context);

        var box = new StackPanel { Margin = new Thickness(28, 4, 0, 0) };
        var go = Kit.Button(Garvora.Phone.Ui.SelfServe.SsText.T(entry.LabelKey), false, $"connect-place-setup-{PlaceTag(p)}",
            () => _ = OpenManageAsync(p, hub));
        go.HorizontalAlignment = HorizontalAlignment.Left;
        go.IsEnabled = entry.Kind != PlaceManageKind.Loading && !_busy;
        box.Children.Add(go);
        if (entry.WhyKey is { } why)
        {
            var text = Garvora.Phone.Ui.SelfServe.SsText.T(why);
            AutomationProperties.SetHelpText(go, text);
            box.Children.Add(Kit.Caption(text, 4).TestId($"connect-place-setup-why-{p.LocationId}"));
        }
        return box;
    }

    /// <summary>Открыть вход АТС места: сначала свежий контекст, затем мастер настройки или управление.</summary>
    private async Task OpenManageAsync(PhonePlace p, PbxHub hub)
    {
        // Always fetches fresh context rather than using the cached hub.Context that drew the row.
        var fetched = await hub.FetchAsync();
        if (fetched is PhoneContextResult.Unavailable)
        {
            // Без связи настроенность неизвестна — владелец видит причину, а не молчащую кнопку.
            GarvoraToasts.Show(this, PhoneStrings.AppErrOffline, null, null);
            return;
        }

        var entry = PlaceManageEntry.Of(fetched);
        if (entry.Kind == PlaceManageKind.Loading)
        {
            if (_listShown) Render();
            return;
        }

        // Stays null when the entry is not Setup or when the progress request fails. OpensWizard
        // then decides with the value unknown.
        bool? unfinished = null;
        if (entry.Kind == PlaceManageKind.Setup && hub.LocationId is { } location)
        {
            try
            {
                var state = await _host.PbxManage.SetupAsync(PbxHubModel.Scope(hub.OwnerId, location, _host.Sub));
                unfinished = PbxHubModel.SetupUnfinished(state);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _host.Log.Warn("connect", $"прогресс мастера: {ex.Message}");
            }
        }
        _host.Log.Info("connect",
            $"место {p.Key}: вход АТС {entry.Kind}, мастер не закончен: {unfinished?.ToString() ?? "?"}");
        if (PlaceManageEntry.OpensWizard(entry.Kind, unfinished))
            hub.OpenManageWeb(ManagePurpose.PbxSetup);
        else
            hub.OpenManage();
    }

    /// <summary>Вход АТС изменился — перерисовать список.</summary>
    private void OnHubChanged()
    {
        if (_listShown && !_busy) Render();
    }

    /// <summary>Окна входа АТС закрыты — перезагрузка перечитывает места заново.</summary>
    private void OnHubWindowsClosed()
    {
        if (_listShown && !_busy) _ = LoadAsync();
    }

    /// <summary>Возврат из входа АТС: окно клиента вперёд и перезагрузка списка.</summary>
    private async Task BackFromManageAsync()
    {
        (global::Garvora.Phone.Compat.WpfCompat.GetWindow(this) as PhoneWindow)?.BringToFront();
        if (IsLoaded && !_busy)
            await LoadAsync();
    }

    private void Toggle(PhonePlace p, bool on)
    {
        // Сверх лимита — механически откатываем обратно.
        if (on && !_picked.Contains(p.Key) && SelectedCount() >= 20) { Render(); return; }

        if (on) _picked.Add(p.Key); else _picked.Remove(p.Key);
        Render();
    }

    // Причина, по которой место выбрать нельзя.
    private string? Reason(PhonePlace p) => p.Block switch
    {
        PhonePlaceBlock.SelfServiceDisabled => PhoneStrings.BrdPlacesSelfServiceOff,
        PhonePlaceBlock.DeviceLimit => PhoneStrings.BrdPlacesDeviceLimit(p.MaxDevices > 0 ? p.MaxDevices : p.Devices),
        PhonePlaceBlock.DeviceDisabled => PhoneStrings.BrdPlacesDeviceDisabled,
        _ => _owner ? PhoneStrings.BrdPlacesOwnerNoExtension : PhoneStrings.BrdPlacesNoExtension
    };

    // ----- пустое -------------------------------------------------------------------------------

    private void RenderEmpty()
    {
        // Only owners get the telephony setup button. Staff get a plain message. Both get retry
        // and the footer.
        if (_owner)
        {
            _body.Children.Add(Kit.Text(PhoneStrings.AppErrNoExtension, "Garvora.Text.Body", 8));
            var manage = Kit.Button(PhoneStrings.ConnectTelephony, true, "connect-telephony", () =>
                PbxHub.OpenExternal(_host.Auth.Sessions.Brand.AdminWebBase + "/" + GarvoraLanguage.Current + "/telephony"));
            manage.Margin = new Thickness(0, 16, 0, 0);
            _body.Children.Add(manage);
        }
        else
            _body.Children.Add(Kit.Text(PhoneStrings.BrdPlacesStaffEmpty, "Garvora.Text.Body", 8));

        var retry = Kit.TextButton(PhoneStrings.AppRetry, "connect-retry", () => _ = LoadAsync());
        retry.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(retry);
        Footer();
    }

    // ----- коннект ------------------------------------------------------------------------------

    private async Task ConnectAsync(IReadOnlyList<PhonePlace> places)
    {
        // An empty list, or a connect already running, does nothing.
        if (places.Count == 0 || _busy) return;

        _busy = true;
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(new global::Garvora.UI.Controls.LoadingBox { Text = PhoneStrings.BrdPlacesConnecting });

        // У мест без владельца владелец берётся из текущей сессии.
        string? session = null;
        // The session owner id is fetched only when some place has no owner. On failure _busy is
        // reset, and retry repeats the same list.
        if (places.Any(p => p.OwnerId.Length == 0))
            try
            {
                session = await _host.Auth.Sessions.CurrentOwnerIdAsync();
            }
            catch (Exception ex)
            {
                _busy = false;
                _host.Log.Warn("connect", $"владелец: {ex.Message}");
                ShowError(PhoneStrings.AppErrOffline, () => ConnectAsync(places));
                return;
            }

        var label = PhoneDeviceConnector.DeviceLabel(Environment.MachineName);
        // All places connect in parallel. Task.WhenAll keeps input order, so "first device limit"
        // below means first in the given list.
        var results = await Task.WhenAll(places.Select(async p =>
            (p, await _host.ConnectPlaceAsync(p.OwnerId.Length > 0 ? p.OwnerId : session, p.Location, p.Brand, label, false))));
        _busy = false;

        var fresh = new List<PhoneLocation>();
        ConnectOutcome.DeviceLimit? limit = null;
        PhonePlace? limited = null;

        foreach (var (p, outcome) in results)
        {
            _host.Log.Info("connect", $"место {p.Key}: {outcome.GetType().Name}");
            // Ticks are dropped whatever the outcome, so failed places have to be ticked again.
            _picked.Remove(p.Key);
            if (outcome is ConnectOutcome.Connected)
            {
                _errors.Remove(p.Key);
                fresh.Add(p.Location);
                continue;
            }
            // NoExtension marks the place, so its owner gets the PBX setup entry until the server
            // allows the place.
            if (outcome is ConnectOutcome.NoExtension) _noNumber.Add(p.Key);
            _errors[p.Key] = Message(outcome);
            if (outcome is ConnectOutcome.DeviceLimit deviceLimit && limit is null) { limit = deviceLimit; limited = p; }
        }

        // _fresh collects successes across every attempt in this view and is never cleared here.
        _fresh.AddRange(fresh);

        // The device-limit screen appears only for a single-place attempt that failed on the
        // limit. In a multi-place attempt the limit becomes a row error instead.
        if (limit is not null && limited is not null && fresh.Count == 0 && results.Length == 1)
        {
            ShowDeviceLimit(limited, limit.Devices);
            return;
        }

        // Удачный вход снимает показанные потери мест.
        if (fresh.Count > 0 && _losses.Count > 0)
        {
            // Losses are acknowledged only after at least one place connected.
            _host.Connector.AcknowledgeLosses();
            _losses = Array.Empty<PlaceLoss>();
        }

        // Все выбранные вошли — дальше по плану, без лишнего «Готово». Частичный исход остается
        // на экране с пометками у мест (и «Готово» для тех, что вошли).
        if (_errors.Count == 0)
        {
            // Hands over every place connected in this view, not only those from this attempt.
            await _onConnected(_fresh.ToList());
            return;
        }
        // Partial result: rows show per-place errors, and Done offers the places already
        // connected.
        Render();
    }

    private static string Message(ConnectOutcome o) => o switch
    {
        ConnectOutcome.NoExtension => PhoneStrings.AppErrNoExtension,
        ConnectOutcome.SelfServiceDisabled => PhoneStrings.AppErrSelfServiceDisabled,
        ConnectOutcome.DeviceLimit => PhoneStrings.AppErrDeviceLimit,
        ConnectOutcome.NotDeployed => PhoneStrings.AppErrNotDeployed,
        ConnectOutcome.PbxNotReady => PhoneStrings.AppErrPbxNotReady,
        ConnectOutcome.Offline => PhoneStrings.AppErrOffline,
        ConnectOutcome.Failed f => f.Status == 403 ? PhoneStrings.AppErrForbidden : PhoneStrings.AppErrGeneric(f.Code.Length > 0 ? f.Code : f.Status),
        _ => PhoneStrings.AppErrGeneric(o.GetType().Name)
    };

    /// <summary>Отклонили — показываем, на каком устройстве лимит, и даём освободить его тут же.</summary>
    private void ShowDeviceLimit(PhonePlace place, IReadOnlyList<PhoneDevice> devices)
    {
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.AppErrDeviceLimit, "Garvora.Text.Title", 0));
        _body.Children.Add(Kit.Caption(place.Name, 4));

        foreach (var d in devices)
        {
            // Отключение — через то же подтверждение, что и на экране управления.
            var confirm = Kit.TextButton(PhoneStrings.AppDisconnect, $"device-disconnect-{d.ConnectionId}", async () =>
            {
                if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, PhoneStrings.DeviceDisconnectTitle(d.Label),
                    PhoneStrings.DisconnectDeviceConfirm(d.Label), PhoneStrings.AppDisconnect))
                    return;
                try
                {
                    // Same owner rule as ConnectAsync: the place owner, else the session owner.
                    var owner = place.OwnerId.Length > 0 ? place.OwnerId : await _host.Auth.Sessions.CurrentOwnerIdAsync();
                    await _host.Api.DeviceDisconnectAsync(owner, place.LocationId, d.DeviceId, PhoneApi.NewRequestId());
                    // The error is removed before retrying, so a success leaves no stale entry in
                    // _errors.
                    _errors.Remove(place.Key);
                    await ConnectAsync(new[] { place });
                }
                catch (PhoneApiException ex)
                {
                    ShowError(ex.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(ex.Code.Length > 0 ? ex.Code : ex.Status),
                        () => ConnectAsync(new[] { place }));
                }
            }).TestId(PhoneUiElements.Id(PhoneUiElement.DeviceDisconnect));
            _body.Children.Add(Kit.Row(null, d.Label.Length > 0 ? d.Label : d.Platform, d.LastSeenAt, confirm));
        }

        // Back redraws the list without reloading, so errors recorded so far stay on the rows.
        _body.Children.Add(Kit.TextButton(PhoneStrings.AppBack, "connect-back", Render));
    }

    // ----- ошибки -------------------------------------------------------------------------------

    private void ShowError(string message, Func<Task> retry)
    {
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(message, "Garvora.Text.Body", 0));
        var again = Kit.Button(PhoneStrings.AppRetry, true, "connect-retry", () => _ = retry());
        again.Margin = new Thickness(0, 16, 0, 0);
        _body.Children.Add(again);
        Footer();
    }

    private void Footer()
    {
        // Когда есть к чему вернуться — назад, а не выход. Когда назад некуда (первый вход) — выход.
        if (_back is not null)
            _body.Children.Add(Kit.TextButton(PhoneStrings.AppBack, "connect-back", () => _ = _back()));
        else
            _body.Children.Add(Kit.TextButton(PhoneStrings.AppSignOut, "connect-sign-out", () => _ = _signOut()));
    }
}
