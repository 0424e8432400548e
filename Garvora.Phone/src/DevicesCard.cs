/*
 * Builds the device card for the signed-in account's location from the DeviceUi.Current snapshot.
 * Each Render rebuilds the card and ends in exactly one state: hidden, access lost, loading,
 * failed with a retry, or the device list. While the card is loaded it listens to DeviceUi.Changed
 * and to window activation, and it detaches both on unload. Activation and Retry both resort
 * DeviceUi and start an extension refresh that is not awaited.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Garvora.Phone.Device;
using Garvora.Phone.Home;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Phone.Ui.Settings;
using S = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>My Number → My devices: the device list of the selected number with
/// its quota, a note when the data is stale, and a retry when loading failed.
/// Rows are capped at <see cref="DeviceManagementRules.CompactCap"/> with an expander.</summary>
internal sealed class DevicesCard : HomeBlock
{
    /// <summary>
    /// When true, visibility settings are ignored and rows are capped with an expander; when false,
    /// every row is listed.
    /// </summary>
    private readonly bool _always;
    private bool _expanded;
    private string? _expandedFor;   // location the expanded state belongs to
    /// <summary>
    /// Kept so Unloaded removes the Activated handler from the same window it was added to.
    /// </summary>
    private Avalonia.Controls.Window? _window;

    public DevicesCard(PhoneShell shell, bool always = false) : base(shell)
    {
        _always = always;
        Loaded += (_, _) =>
        {
            DeviceUi.Changed += Render;
            // Refresh again whenever the window is activated.
            _window = Garvora.Phone.Compat.WpfCompat.GetWindow(this);
            if (_window is not null) _window.Activated += OnActivated;
        };
        Unloaded += (_, _) =>
        {
            DeviceUi.Changed -= Render;
            if (_window is not null) _window.Activated -= OnActivated;
            _window = null;
        };
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        // A hidden card skips the resort and refresh.
        if (!IsVisible) return;
        DeviceUi.Resort();
        _ = Shell.Data.RefreshExtensionAsync();
    }

    protected override void Render()
    {
        if ((!_always && !Shell.View.Visible(PhoneUiElement.DevicesCard))
            || Shell.Host.Connector.Account is not { } account)
        {
            Content = null;
            return;
        }
        // The snapshot's flags are checked in order below, so AccessLost wins over Loading, which
        // wins over Failed.
        var now = DeviceUi.Current(Shell, Home.Connections);
        // Nothing loaded, loading or failed yet: the card shows nothing at all.
        if (!now.AccessLost && !now.Loading && !now.Failed && now.View is null)
        {
            Content = null;
            return;
        }
        // The expanded state belongs to the location it was drawn for.
        if (_expandedFor != account.LocationId) { _expanded = false; _expandedFor = account.LocationId; }
        var col = new StackPanel();
        col.Children.Add(Kit.Text(S.MyNumberDevices, "Garvora.Text.Title"));
        var card = Kit.Card(col, Top).TestId(PhoneUiElement.DevicesCard.Id());
        // Content is set before the state branches, so the early-return states still show the
        // titled card.
        Content = card;
        if (now.AccessLost)
        {
            col.Children.Add(Kit.Caption(S.DevicesAccessLost, 6));
            return;
        }
        if (now.Loading)
        {
            col.Children.Add(DeviceUi.Skeleton());
            col.Children.Add(DeviceUi.Skeleton());
            // An empty panel that only carries an automation name, so assistive tools announce
            // loading while the skeletons show.
            col.Children.Add(new StackPanel { [AutomationProperties.NameProperty] = S.DevicesLoading });
            return;
        }
        // Rows that are null without Failed set also count as a failure, so the code below can use
        // view.Rows without null checks.
        if (now.Failed || now.View?.Rows is null)
        {
            col.Children.Add(Kit.Text(S.DevicesLoadFailed, "Garvora.Text.Body", 6));
            col.Children.Add(Kit.TextButton(S.Retry, "devices_retry",
                                            () => { DeviceUi.Resort(); _ = Shell.Data.RefreshExtensionAsync(); })
                .With(b => b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right));
            return;
        }
        var view = now.View;
        var rows = view.Rows;
        if (view.Limit is { } limit)
        {
            col.Children.Add(Kit.Caption(S.DevicesQuota(limit.Used, limit.Max), 4));
            if (view.LimitReached) col.Children.Add(Kit.Caption(S.DevicesLimitReached));
        }
        // «Data from …» when the inventory is kept over a failed refresh; the
        // rows below it are that older snapshot.
        if (now.Stale && now.DataAtMs is { } dataAt)
            col.Children.Add(Kit.Colored(Kit.Caption(S.DevicesDataAt(
                                DeviceUi.Moment(DateTimeOffset.FromUnixTimeMilliseconds(dataAt), view.Timezone)), 4),
                            "Garvora.Brand.Warning.Brush"));
        if (rows.Count == 0)
        {
            col.Children.Add(Kit.Caption(S.DevicesEmpty, 6));
            // Comparing with false keeps the note out when Connections is null.
            if (Home.Connections?.CanConnectDevices == false)
                col.Children.Add(Kit.Caption(S.DevicesConnectRestricted));
            return;
        }
        // For example, 5 rows over a cap of 3 show 3 while collapsed; outside always mode, all
        // rows are shown.
        IReadOnlyList<DeviceRow> shown =
            _always && !_expanded ? rows.Take(DeviceManagementRules.CompactCap).ToList() : rows;
        foreach (var row in shown)
            col.Children.Add(DeviceUi.RowView(Shell, row, now.Stale, view.Timezone));
        // Counts problem rows that fall past the cap; the warning only appears while the capped
        // list is collapsed.
        var hidden = MyDevices.HiddenBlockers(rows, DeviceManagementRules.CompactCap);
        if (_always && !_expanded && hidden > 0)
            col.Children.Add(Kit.Colored(Kit.Caption(S.DevicesHiddenProblems(hidden), 4),
                     "Garvora.Brand.Danger.Brush"));
        // The toggle stays in both states; clicking flips _expanded and re-renders at once instead
        // of waiting for DeviceUi.Changed.
        if (_always && rows.Count > DeviceManagementRules.CompactCap)
            col.Children.Add(Kit.TextButton(_expanded ? S.DevicesCollapse : S.DevicesShowAll(rows.Count),
                                            PhoneUiElement.DevicesExpand.Id(),
                                            () => { _expanded = !_expanded; Render(); })
                .With(b => b.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right));
    }
}
