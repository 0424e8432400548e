using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Api;
using Garvora.Phone.Contacts;
using Garvora.Phone.Device;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>The colleagues placed in the fast-access favorites, in the saved order; extensions that are not
/// in the directory are skipped.</summary>
internal static class ColleagueOrderUi
{
    /// <summary>Raised when a favorites choice is saved; every open surface of the shell rebuilds from it.</summary>
    public static event Action? Changed;

    /// <summary>The scope of the account's own ordered list, or <see langword="null"/> when no member or
    /// account is set.</summary>
    public static (string Sub, string OwnerId, string LocationId)? Scope(PhoneHost host)
    {
        var sub = host.Sub;
        var acct = host.Connector.Account;
        // Both a member and an account are needed; either missing means no scope.
        return sub is not null && acct is not null ? (sub, acct.OwnerId, acct.LocationId) : null;
    }

    /// <summary>The raw order to arrange by: the account's own when scoped, otherwise the member's favorites
    /// list, or none when no member is set.</summary>
    public static IReadOnlyList<string> Order(PhoneHost host)
    {
        // The account's own order takes precedence over the member's favorites list.
        if (Scope(host) is (var sub, var owner, var location))
            return host.Prefs.ColleagueOrderOf(sub, owner, location);
        return host.Sub is { } only ? host.Prefs.Favorites(only) : Array.Empty<string>();
    }

    /// <summary>The fast-access favorites in the saved order, leaving out the own entry; at most
    /// <paramref name="limit"/> when given.</summary>
    public static IReadOnlyList<PhoneDirectoryEntry> Favorites(PhoneShell shell, int? limit = null)
    {
        var host = shell.Host;
        if (host.Sub is null)
            return [];
        // The own entry is removed before arranging, so it never appears even if its extension is
        // a favorite.
        return ColleagueOrder.Favorites(Order(host), host.Prefs.Favorites(host.Sub),
                                        (shell.Data.Directory?.Items ?? [])
                                            .Where(d => !d.Me),
                                        d => d.Extension, limit);
    }

    /// <summary>The entries arranged by the saved order.</summary>
    public static IReadOnlyList<PhoneDirectoryEntry> Arranged(PhoneShell shell, IEnumerable<PhoneDirectoryEntry> items)
        => ColleagueOrder.Arrange(Order(shell.Host), items, d => d.Extension);

    public static void Toggle(PhoneHost host, string extension)
    {
        if (host.Sub is not { } sub)
            return;
        var scope = Scope(host);
        // Without a scope, owner and location are passed as null.
        host.Prefs.ToggleFavorite(sub, scope?.OwnerId, scope?.LocationId, extension);
        // Raised after every toggle, whether or not the stored list changed.
        Changed?.Invoke();
    }

    /// <summary>The favorites choice list: the directory people in the saved order, the favorites ticked;
    /// ticking toggles a favorite and, when scoped, reordering saves the order and a reset button restores
    /// it. The <paramref name="changed"/> callback re-paints the caller's own surface.</summary>
    public static async Task OpenPickerAsync(PhoneShell shell, Action? changed = null)
    {
        var host = shell.Host;
        if (host.Sub is not { } sub)
            return;
        var scope = Scope(host);
        var people = (shell.Data.Directory?.Items ?? [])
            .Where(d => d.Kind == "person" && !d.Me)
            .ToList();
        var order = Order(host);
        // A snapshot of the ticks when the dialog opens; later state is read back from prefs.
        HashSet<string> starred = new(host.Prefs.Favorites(sub), StringComparer.Ordinal);
        bool Toggle(string ext)
        {
            ColleagueOrderUi.Toggle(host, ext);
            changed?.Invoke();
            // The tick reflects what prefs hold after the toggle, not a local flip.
            return host.Prefs.Favorites(sub).Contains(ext);
        }
        var list = new ColleagueCheckList(people, order, starred, Toggle,
                                          scope is not null ? rows =>
                                          {
                                              host.Prefs.SetColleagueOrder(sub, scope.Value.OwnerId,
                                                                           scope.Value.LocationId, rows);
                                              ColleagueOrderUi.Changed?.Invoke();
                                              changed?.Invoke();
                                          } : null);
        var body = new StackPanel();
        // The reset button exists only when scoped, matching where a saved order is kept.
        if (scope is (_, var owner, var location))
        {
            var reset = Kit.TextButton(Strings.PhoneStrings.BrdOrderReset, "favorites_order_reset", () =>
            {
                host.Prefs.ResetColleagueOrder(sub, owner, location);
                // Prefs are reset first so the list rebuilds from the restored order.
                list.Reset();
                ColleagueOrderUi.Changed?.Invoke();
                changed?.Invoke();
            });
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            body.Children.Add(reset);
        }
        body.Children.Add(list);
        await GarvoraDialogs.ShowAsync(shell, new Garvora.UI.Controls.GarvoraDialog
        {
            Title = Strings.PhoneStrings.ChooseColleagues,
            Content = body,
            PrimaryText = Strings.PhoneStrings.Done,
            ShowSecondary = false,
        }.TestId("favorites_picker"));
    }
}
