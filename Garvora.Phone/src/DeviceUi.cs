using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Api;
using Garvora.Phone.Cache;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using System.Globalization;
using System.Text.Json;

namespace Garvora.Phone.Ui;

/// <summary>
/// My Devices. The presentation work — badges, glyphs, edit/disconnect chrome, and the
/// busy/inline-error/stale states, all built here.
/// </summary>
internal static class DeviceUi
{
    // Bumped by Resort. A remembered row order is reused only while its generation and its
    // account both still match.
    private static int _orderGen;

    /// <summary>
    /// The generation and account key that were current when the order was taken, with the
    /// connection ids in their shown order.
    /// </summary>
    private static (int Gen, string? Owner, IReadOnlyList<string>? Order)? _shown;

    /// <summary>
    /// Raised when a disconnect starts and again once it has settled and the extension is reloaded.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// What the devices card should draw now: the rows, or loading, lost access, failure,
    /// and whether the rows shown are stale.
    /// </summary>
    public sealed record DevicesNow(
        DeviceListView? View,
        bool Loading,
        bool AccessLost,
        bool Failed,
        bool Stale,
        long? DataAtMs);

    /// <summary>
    /// Whether a row's connection is mid-disconnect.
    /// </summary>
    public static bool IsDisconnecting(DeviceRow r) => Disconnecting.Contains(r.ConnectionId);

    /// <summary>
    /// The card to draw for the current extension data.
    /// </summary>
    public static DevicesNow Current(PhoneShell shell, PhoneMyConnections connections)
    {
        var ext = shell.Data.Extension;
        var note = shell.Data.ExtensionNote;
        if (ext is null)
        {
            // A 403 means access was lost; a retry that gave up is a failure; anything else is
            // still loading.
            if (note?.Error is { Status: 403 }) return new(null, false, true, false, false, null);
            if (note?.Kind == FreshnessKind.RetryFailed)
                return new(null, false, false, true, false, null);
            return new(null, true, false, false, false, null);
        }
        // Neither an inventory nor an extension number: an empty card with no loading, failure or
        // stale flag.
        if (ext.DeviceInventory is null && ext.Extension is not { Length: > 0 })
            return new(null, false, false, false, false, null);

        var acct = shell.Host.Connector.Account;
        var live = note?.Kind == FreshnessKind.Retrying;

        // The remembered order applies only to the same generation and the same account.
        var share = acct?.OwnerId + "|" + acct?.LocationId;
        // Any change of generation or of owner/location drops the order, and MyDevices.Build gets
        // null and sorts from scratch.
        var order = _shown is { } s && s.Gen == _orderGen && s.Owner == share ? s.Order : null;
        var view = MyDevices.Build(ext, connections, Local(shell), LocalLine(shell), TypeName,
            static (type, n) => PhoneStrings.DevicesFallbackNumber(type, n),
            acct?.OwnerId, acct?.LocationId, order);
        // Only a build with rows records an order, so a build without rows keeps the previous one
        // for later.
        if (view.Rows is { } rows)
            _shown = (_orderGen, share, rows.Select(r => r.ConnectionId).ToList());
        // Rows count as stale only while a retry is under way, and only then is the data time
        // passed on.
        return new(view, false, false, false, live, live ? note?.AtMs : null);
    }

    /// <summary>
    /// Forgets the remembered row order so the next build sorts afresh.
    /// </summary>
    public static void Resort() => _orderGen++;

    // Connections with a disconnect in flight, and the request id kept per connection so a
    // retried disconnect is sent as the same request until an answer settles it.
    private static readonly HashSet<string> Disconnecting = new(StringComparer.Ordinal);
    /// <summary>
    /// Entries outlive Disconnecting, which is cleared after every attempt. Only an answer removes
    /// an id.
    /// </summary>
    private static readonly Dictionary<string, string> RequestIds = new(StringComparer.Ordinal);

    /// <summary>
    /// "Last call Tuesday at 14:05 · Outgoing", or null when nothing is to be shown. With details,
    /// a device that has never placed a call says so.
    /// </summary>
    public static string? LastCallText(PhoneInventoryItem it, string? timezone, bool details)
    {
        // DeviceTime.LastCall decides first whether anything shows at all. When it says no, even
        // "no calls" is hidden.
        var (show, parts, dir) = DeviceTime.LastCall(it,
            ScheduleRules.Zone(timezone), DateTimeOffset.UtcNow, CultureInfo.CurrentCulture);
        if (!show) return null;
        // A device with no call on record gets the "no calls" line only in the details view. The
        // row shows nothing.
        if (it.LastCallAt is null) return details ? PhoneStrings.DevicesNoCalls : null;
        // A call on record whose day and time could not be worked out shows nothing.
        if (parts is null) return null;

        var text = PhoneStrings.DevicesLastCall(Day(parts));
        if (!details) return text;
        text += dir switch
        {
            "in" => " · " + PhoneStrings.DevicesLastCallIncoming,
            "out" => " · " + PhoneStrings.DevicesLastCallOutgoing,
            _ => ""
        };
        return text;
    }

    /// <summary>
    /// This device's own facts, used to mark its row.
    /// </summary>
    public static DeviceLocal Local(PhoneShell shell)
    {
        var acct = shell.Host.Connector.Account;
        return new DeviceLocal(
            DateTimeOffset.UtcNow,
            CultureInfo.CurrentUICulture.Name,
            acct?.ConnectionId,
            shell.Host.Connector.DeviceId,
            shell.Host.Engine?.Calls.Any() == true);
    }

    // null = there is no engine, so the line state is unknown
    private static bool? LocalLine(PhoneShell shell)
        => shell.Host.Engine?.Line is { } line ? line.Registered : null;

    /// <summary>The display name of a device type.</summary>
    public static string TypeName(DeviceKind k) => k switch
    {
        DeviceKind.Android => PhoneStrings.DevicesAndroid,
        DeviceKind.Ios => PhoneStrings.DevicesIos,
        DeviceKind.Desktop => PhoneStrings.DevicesDesktop,
        DeviceKind.Browser => PhoneStrings.DevicesBrowser,
        DeviceKind.Extension => PhoneStrings.DevicesExtension,
        DeviceKind.Poly => PhoneStrings.DevicesDeskPhone,
        _ => PhoneStrings.DevicesUnknownType
    };

    /// <summary>
    /// A null or unknown badge code falls back to the generic "this device" text.
    /// </summary>
    public static string BadgeText(string? code) => code switch
    {
        "thisPhone" => PhoneStrings.ThisPhone,
        "thisComputer" => PhoneStrings.DevicesThisComputer,
        "thisExtension" => PhoneStrings.DevicesThisExtension,
        "thisTab" => PhoneStrings.DevicesThisTab,
        _ => PhoneStrings.DevicesThisDevice
    };

    /// <summary>
    /// The icon concept for each kind. Unknown kinds get the unknown-device icon, never an empty
    /// one.
    /// </summary>
    public static string Concept(DeviceKind k) => k switch
    {
        DeviceKind.Android => "deviceAndroid",
        DeviceKind.Ios => "deviceIos",
        DeviceKind.Desktop => "deviceDesktop",
        DeviceKind.Browser => "deviceBrowser",
        DeviceKind.Extension => "deviceExtension",
        DeviceKind.Poly => "deviceDeskPhone",
        _ => "deviceUnknown"
    };

    public static string StatusText(DeviceStatus s) => s switch
    {
        DeviceStatus.Online => PhoneStrings.DevicesOnline,
        DeviceStatus.Offline => PhoneStrings.DevicesOffline,
        DeviceStatus.Background => PhoneStrings.DevicesBackground,
        DeviceStatus.Disabled => PhoneStrings.DevicesDisabled,
        _ => PhoneStrings.DevicesUnknownState
    };

    /// <summary>The plain words for a registration problem code.</summary>
    public static string ProblemText(string? code)
    {
        var p = PhoneCheckProblem.Of(code);
        var title = p is null ? null : PhoneStrings.Table.Get(p.TitleKey);
        // An empty title, or one equal to its own key, counts as no title, so the generic
        // connection-problem text is used.
        return title is { Length: > 0 } t && t != p?.TitleKey ? t : PhoneStrings.DevicesConnectionProblem;
    }

    /// <summary>Why a device will not ring, in plain words; null when nothing is in the way.</summary>
    public static string? ReasonText(DeviceRow r) => r.Reason switch
    {
        null => null,
        "notInRingPlan" => PhoneStrings.DevicesOutOfPlan,
        "scheduleClosed" => PhoneStrings.DevicesScheduleClosed,
        "onlyDirect" => PhoneStrings.DevicesRingDirect,
        "onlyGroup" => PhoneStrings.DevicesRingGroup,
        "scheduleOpen" => PhoneStrings.DevicesScheduleOpen,
        _ when r.Reason.StartsWith("problem:", StringComparison.Ordinal)
            => ProblemText(r.Reason["problem:".Length..]),
        _ => PhoneStrings.DevicesConnectionProblem
    };

    /// <summary>
    /// Unknown disconnect-refusal reasons read as "action unavailable".
    /// </summary>
    public static string DisconnectReasonText(string reason) => reason switch
    {
        "extension_session_required" => PhoneStrings.DevicesDisconnectExtension,
        "owner_only" => PhoneStrings.DevicesDisconnectManager,
        "policy" => PhoneStrings.ManagerCanChange,
        _ => PhoneStrings.DevicesActionUnavailable
    };

    /// <summary>A moment in the device's clock: "today at", "yesterday at", "tomorrow at" or a plain time.</summary>
    public static string? Moment(DateTimeOffset at, string? timezone)
        => Day(DeviceTime.Of(at, ScheduleRules.Zone(timezone), DateTimeOffset.UtcNow, CultureInfo.CurrentCulture));

    public static string? Moment(string? iso, string? timezone, bool pastOnly)
        => DeviceTime.Of(iso, ScheduleRules.Zone(timezone), DateTimeOffset.UtcNow,
            CultureInfo.CurrentCulture, pastOnly) is { } m ? Day(m) : null;

    private static string? Day((DeviceDay Day, string Time)? m) => m is { } d ? d.Day switch
    {
        DeviceDay.Today => PhoneStrings.DevicesTodayAt(d.Time),
        DeviceDay.Yesterday => PhoneStrings.DevicesYesterdayAt(d.Time),
        DeviceDay.Tomorrow => PhoneStrings.DevicesTomorrowAt(d.Time),
        _ => d.Time
    } : "";

    /// <summary>
    /// A small pill that shows a row's relationship badge.
    /// </summary>
    public static Border BadgeView(string text)
    {
        var badge = Kit.Text(text, "Garvora.Text.Caption");
        Kit.Colored(badge, "Garvora.Brand.Brand.Brush");
        var b = new Border
        {
            Child = badge,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        WpfCompat.SetResourceReference(b, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return b;
    }

    /// <summary>
    /// A placeholder shaped like a device row: an icon square and two text bars.
    /// </summary>
    public static Control Skeleton()
    {
        static Border Bar(double w, double h) => new()
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(4),
            Background = Kit.Gray,
            Opacity = 0.25,
            Margin = new Thickness(0, 3, 0, 3),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var icon = Bar(24, 24);
        icon.Margin = new Thickness(0, 0, 12, 0);
        DockPanel.SetDock(icon, Dock.Left);

        return new DockPanel
        {
            MinHeight = 56,
            Children =
            {
                icon,
                new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { Bar(160, 14), Bar(96, 12) }
                }
            }
        };
    }

    /// <summary>
    /// One device row — the name badged by its relationship, then detail lines for the things
    /// that could otherwise be confused with the name or the button: platform, registration,
    /// and WHY a device will not ring.
    /// </summary>
    public static Control RowView(PhoneShell shell, DeviceRow r, bool stale, string? timezone = null)
    {
        var disconnecting = IsDisconnecting(r);

        var detail = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

        {
            var nameRow = new DockPanel { LastChildFill = true };
            if (r.Badge is { } code)
            {
                var badge = BadgeView(BadgeText(code));
                DockPanel.SetDock(badge, Dock.Right);
                nameRow.Children.Add(badge);
            }
            var line = Kit.Text(r.Name, "Garvora.Text.Body");
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            line.MaxHeight = 44;
            nameRow.Children.Add(line);
            detail.Children.Add(nameRow);
        }
        {
            var t = Kit.Caption(StatusText(r.Status));
            if (r.Status == DeviceStatus.Online) Kit.Colored(t, "Garvora.Brand.Success.Brush");
            detail.Children.Add(t);
        }
        // While a disconnect is in flight the reason line says so instead, and the danger colour
        // for a blocker is not applied.
        var reason = disconnecting ? PhoneStrings.DevicesDisconnecting : ReasonText(r);
        if (reason is not null)
        {
            var t = Kit.Caption(reason);
            if (r.Blocker && !disconnecting) Kit.Colored(t, "Garvora.Brand.Danger.Brush");
            else if (r.Reason == "scheduleClosed") Kit.Colored(t, "Garvora.Brand.Warning.Brush");
            detail.Children.Add(t);
        }
        if (MyDevices.PhonesOnAccount(r.Item) is { } phones)
            detail.Children.Add(Kit.Caption(PhoneStrings.DevicesPhonesOnAccount(phones)));
        var last = LastCallText(r.Item, timezone, false);
        if (last is not null)
            detail.Children.Add(Kit.Caption(last));

        var plat = new GarvoraIcon { Concept = Concept(r.Kind), FontSize = 20, Width = 24, Margin = new Thickness(0, 0, 12, 0) };
        var body = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
        DockPanel.SetDock(plat, Dock.Left);
        body.Children.Add(plat);
        body.Children.Add(detail);

        // The accessible name reads every visible part in order. Missing parts (no badge, no
        // reason, no last call) are left out, not read as blanks.
        var label = string.Join(", ", new[]
        {
            r.Name,
            r.Badge is { } b ? BadgeText(b) : null,
            TypeName(r.Kind),
            StatusText(r.Status),
            reason,
            last
        }.Where(x => x is not null));

        // The whole body opens the details dialog. Edit and disconnect sit in their own columns,
        // so clicks on them do not open it.
        var click = CallsView.Clickable(
            body,
            PhoneUiElements.Id(PhoneUiElement.DeviceInfoRow),
            label,
            () => _ = DeviceDetailsDialog.OpenAsync(shell, r));
        AutomationProperties.SetHelpText(click, PhoneStrings.DevicesOpenA11y(r.Name));

        var grid = new Grid { MinHeight = 56 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));  // detail takes the width
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));       // edit
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));       // disconnect

        grid.Children.Add(click);

        if (CanEdit(r))
        {
            // Edit and disconnect are both disabled while the rows are stale or this connection is
            // mid-disconnect.
            var edit = EditButton(r, !stale && !disconnecting, () => _ = EditAsync(shell, r));
            Grid.SetColumn(edit, 1);
            grid.Children.Add(edit.TestId(PhoneUiElements.Id(PhoneUiElement.DeviceEditButton)));
        }

        if (r.Disconnect != DeviceIcon.None)
        {
            var disconnect = DisconnectButton(r, !stale && !disconnecting,
                () => _ = DisconnectAsync(shell, r));
            Grid.SetColumn(disconnect, 2);
            grid.Children.Add(disconnect.TestId(PhoneUiElements.Id(PhoneUiElement.DeviceDisconnectButton)));
        }

        return grid.TestId(PhoneUiElements.Id(PhoneUiElement.DeviceRow));
    }

    /// <summary>
    /// Needs both the edit icon and a connection. EditAsync also returns quietly when the
    /// connections are not loaded.
    /// </summary>
    public static bool CanEdit(DeviceRow r) => r.Edit == DeviceIcon.Edit && r.Connection is not null;

    /// <summary>Explicit edit trigger; the whole row is a separate details action.</summary>
    public static Button EditButton(DeviceRow r, bool enabled, Action onClick)
        => IconButton(new GarvoraIcon { Concept = "deviceEdit", FontSize = 18 },
            PhoneStrings.DevicesEditA11y(r.Name), enabled, onClick);

    /// <summary>
    /// The disconnect button. When locked it is disabled, and both its name and its tooltip say
    /// the call has to end first.
    /// </summary>
    public static Button DisconnectButton(DeviceRow r, bool enabled, Action onClick)
    {
        var blocked = r.Disconnect == DeviceIcon.Locked;
        // The locked state is part of the accessible name as well, since a tooltip alone is not
        // read for a disabled button.
        var label = PhoneStrings.DevicesDisconnectA11y(r.Name) + (blocked ? ". " + PhoneStrings.DevicesEndCallFirst : "");
        var button = IconButton(DisconnectGlyph(), label, enabled && !blocked, onClick);
        if (blocked)
        {
            WpfCompat.set_ToolTip(button, PhoneStrings.DevicesEndCallFirst);
            // Disabled controls show no tooltip by default, so without this the reason would never
            // appear.
            ToolTip.SetShowOnDisabled(button, true);
        }
        return button;
    }

    /// <summary>
    /// A 48×48 icon button whose tooltip and accessible name are both its label.
    /// </summary>
    private static Button IconButton(Control glyph, string label, bool enabled, Action onClick)
    {
        var b = new Button
        {
            Content = glyph,
            MinWidth = 48, MinHeight = 48, Width = 48, Height = 48,
            VerticalAlignment = VerticalAlignment.Center
        };
        WpfCompat.set_ToolTip(b, label);
        b.IsEnabled = enabled;
        // Bound as a resource reference, so the icon button style follows theme changes.
        WpfCompat.SetResourceReference(b, WpfCompat.get_StyleProperty(), "Garvora.Style.IconButton");
        AutomationProperties.SetName(b, label);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>Danger stroke so a destructive icon never reads as edit.</summary>
    public static Avalonia.Controls.Shapes.Path DisconnectGlyph()
    {
        var p = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M18.84,12.25 L20.56,10.54 L20.54,10.54 C22.457,8.554 22.403,5.39 20.42,3.47 C18.481,1.6 15.409,1.6 13.47,3.47 L11.75,5.18 M5.17,11.75 L3.46,13.46 C1.543,15.446 1.597,18.61 3.58,20.53 C5.519,22.4 8.591,22.4 10.53,20.53 L12.24,18.82 M8,2 L8,5 M2,8 L5,8 M16,19 L16,22 M19,16 L22,16"),
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 18,
            Height = 18
        };
        // Bound as a resource reference, so the danger colour follows the theme.
        WpfCompat.SetResourceReference(p, Shape.StrokeProperty, "Garvora.Brand.Danger.Brush");
        return p;
    }

    public static async Task EditAsync(PhoneShell shell, DeviceRow r)
    {
        var conns = HomeData.For(shell).Connections;
        var conn = r.Connection;
        // No connection on the row, or no connections loaded yet: nothing to edit.
        if (conn is null || conns is null) return;
        await HoursCard.EditAsync(shell, conn, conns, r.Name);
    }

    public static async Task DisconnectAsync(PhoneShell shell, DeviceRow r)
    {
        // This device goes through the shell's own disconnect: no confirmation here, no request id
        // and no in-flight marking.
        if (r.IsThis)
        {
            await shell.DisconnectThisAsync();
            return;
        }

        var acct = shell.Host.Connector.Account;
        // With no account or no device id the click does nothing, without a message.
        if (acct is null || r.Item.DeviceId is not { } deviceId) return;
        if (IsDisconnecting(r)) return;  // re-entry guard; the button is disabled, the click path is not

        var ext = shell.Data.Extension?.Extension ?? acct.Extension ?? "";
        var dlg = new GarvoraDialog
        {
            Title = PhoneStrings.DevicesDisconnectTitle(r.Name, ext),
            Content = new TextBlock
            {
                Text = PhoneStrings.DevicesDisconnectEffect(ext, acct.LocationName),
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryText = PhoneStrings.AppDisconnect,
            SecondaryText = PhoneStrings.AppCancel,
            ShowSecondary = true,
            IsDestructive = true,
            PrimaryTestId = PhoneUiElements.Id(PhoneUiElement.DeviceDetailsDisconnectConfirm)
        };

        // Checked again after the dialog closes, because a disconnect of the same connection can
        // start while the confirmation is still open.
        if (!await GarvoraDialogs.ShowAsync(shell, dlg) || IsDisconnecting(r)) return;

        // One request id per connection until an answer settles it, so a retry after a lost
        // reply is the same request.
        var id = r.ConnectionId;
        // Reuses a request id kept from an offline failure, so the server sees the retry as the
        // same request. Otherwise a new one is made and stored before the call.
        if (!RequestIds.TryGetValue(id, out var rid)) RequestIds[id] = rid = PhoneApi.NewRequestId();
        // Raised before the request so the row redraws as disconnecting, with its buttons
        // disabled.
        Disconnecting.Add(id);
        Changed?.Invoke();

        string? message;
        try
        {
            var result = await shell.Host.Api.DeviceDisconnectAsync(acct.OwnerId, acct.LocationId, deviceId, rid);
            // Any answer, even a partial one, settles the request, so the next disconnect of this
            // connection gets a fresh id.
            RequestIds.Remove(id);
            // AlreadyGone wins. A revoke that left the device in place still uses a slot only if
            // it counts toward the limit. Every other outcome shows no toast.
            message = result.AlreadyGone ? PhoneStrings.DevicesGone
                : result.Revoked && !result.Removed && r.Item.CountsTowardLimit
                ? PhoneStrings.DevicesSlotStillUsed : null;
        }
        catch (PhoneApiException e)
        {
            // An offline failure did not say which way it went, so its id is kept for the retry;
            // any other answer is final.
            if (!e.Offline) RequestIds.Remove(id);
            // A 404 means the device is already gone, the same as AlreadyGone in a successful
            // answer.
            message = e.Status == 404 ? PhoneStrings.DevicesGone : PhoneStrings.DevicesDisconnectFailed;
        }
        finally
        {
            // Cleared on every way out of the call, so the row does not stay stuck as
            // disconnecting and later clicks are not refused.
            Disconnecting.Remove(id);
        }

        if (message is not null)
            GarvoraToasts.Show(shell, message);
        // The next build sorts afresh, not by the remembered order, which still holds the
        // connection just acted on.
        Resort();
        // Reloaded before the second Changed, so listeners redraw from the refreshed extension.
        await shell.Data.RefreshExtensionAsync();
        Changed?.Invoke();
    }
}
