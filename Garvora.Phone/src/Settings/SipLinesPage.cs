/*
 * Settings page that lists local SIP lines, built from the hub's line states plus store entries
 * that could not be read, and rebuilt in full on each render. While attached, the page listens to
 * the hub's LinesChanged event and queues a re-render on the dispatcher. Each readable line
 * becomes a navigation row that opens its account page. Its context menu can make the line the
 * default or delete it after confirmation. A wipe button, shown only when something exists, clears
 * every local line and then calls the optional callback. SipLineText turns a line's status into
 * display text.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Calls;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Settings;

/// <summary>Lokala SIP-linjer. Titel och serveruppgift samt tillstånd per rad.
/// Högerklick på raden: Gör till standard / Ta bort linje.</summary>
public sealed class SipLinesPage(PhoneHost host, Action? wiped = null) : PhonePage(host, PhoneScreen.SaLines, PhoneUiElements.Id(PhoneUiElement.SipLocalAccountsRoot))
{
    private readonly Action? _wiped = wiped;
    private LocalSipHub Local => Host.Local;

    protected override void Attach() => Local.LinesChanged += OnChanged;
    protected override void Detach() => Local.LinesChanged -= OnChanged;

    /// <summary>
    /// Render is queued on the dispatcher instead of rebuilding the controls inside the event
    /// handler.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    /// <summary>
    /// Only the "add" header action is handled; any other action yields null, so it gets no
    /// handler.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a)
        => a.Action == "add" ? Add : null;

    private void Add() => Stack?.Push(new SipAccountPage(Host));

    protected override void Render()
    {
        // Render always starts from an empty body, so calling it again replaces the rows rather
        // than appending duplicates.
        Body.Children.Clear();
        if (!Local.Store.Secrets.Persistent)
            Body.Children.Add(Kit.Colored(
                    Kit.Caption(PhoneStrings.WinSaSecretMemoryOnly, 12),
                    "Garvora.Brand.Warning.Brush")
                .TestId(PhoneUiElements.Id(PhoneUiElement.SecretMemoryOnlyNote)));

        var states = Local.States;
        var unreadable = Local.Store.Unreadable;
        var list = new StackPanel().TestId("sa_lines_list");
        // The empty state needs both collections empty; unreadable files alone still produce a
        // list.
        if (states.Count == 0 && unreadable.Count == 0)
        {
            list.Children.Add(new EmptyState { Title = PhoneStrings.SaLinesEmpty });
            list.Children.Add(Kit.Button(PhoneStrings.SaLinesAdd, true,
                "sa_lines_add_empty", Add));
        }
        else
        {
            var items = new System.Collections.Generic.List<Control>();
            // The first entry of States is marked as the default line; no other check for the
            // default is made here.
            bool first = true;
            foreach (var l in states)
            {
                items.Add(LineRow(l, first));
                first = false;
            }
            // Unreadable entries show only their file and reason, with no navigation or context
            // menu.
            foreach (var u in unreadable)
                items.Add(Kit.InfoRow(u.File, u.Reason));
            list.Children.Add(Kit.Group(null, items, 0));
        }
        Body.Children.Add(list);
        Body.Children.Add(
            Kit.Caption(PhoneStrings.SaLinesLocalNote, 12)
            .TestId("sa_lines_note"));

        // Hela strikt-lokala miljön — farlig, kräver bekräftelse.
        if (states.Count > 0 || unreadable.Count > 0)
        {
            var wipe = Kit.TextButton(
                PhoneStrings.SaWipeLocal,
                PhoneUiElements.Id(PhoneUiElement.SipLocalWipe),
                async () =>
                {
                    // Declining the dialog returns before anything is wiped; the toast and the
                    // callback follow only a completed wipe.
                    if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this,
                            PhoneStrings.SaWipeLocal, PhoneStrings.SaWipeLocalConfirm,
                            PhoneStrings.SaWipeLocal)) return;
                    Local.WipeAll();
                    GarvoraToasts.Show(this, PhoneStrings.SaWipeLocalDone);
                    _wiped?.Invoke();
                });
            WpfCompat.SetResourceReference(wipe, TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            Body.Children.Add(wipe.With(b => b.Margin = new Thickness(0, 16, 0, 0)));
            Body.Children.Add(Kit.Caption(PhoneStrings.SaWipeLocalHint, 0));
        }
    }

    private Control LineRow(LocalLineView s, bool isDefault)
    {
        var l = s.Line;
        // The registrar is shown when it is non-empty, otherwise the domain; the transport is
        // upper-cased, so "udp" shows as "UDP".
        var server = PhoneStrings.SaLineServer(l.Transport.ToUpperInvariant(), l.Registrar.Length > 0 ? l.Registrar : l.Domain);
        var state = SipLineText.State(s);
        var sub = server + " · " + state + (isDefault ? " · " + PhoneStrings.SaLineDefault : "");
        // The test id skips the first six characters of the Id and keeps the next eight, so
        // "local:abcdef1234" gives "sa_line_abcdef12"; the slice throws if fewer than eight
        // characters remain.
        var row = Kit.NavRow(l.Title, sub, "sa_line_" + l.Id.Substring("local:".Length)[..8],
            () => Stack?.Push(new SipAccountPage(Host, l)));
        var menu = new WpfContextMenu();
        // The default row gets no "make default" item; every row gets the delete item.
        if (!isDefault)
        {
            var makeDefault = new MenuItem { Header = PhoneStrings.SaLineMakeDefault };
            makeDefault.Click += (_, _) => Local.Store.MakeDefault(l.Id);
            menu.Items.Add(makeDefault);
        }
        var del = new MenuItem { Header = PhoneStrings.SaDeleteLine };
        del.Click += async (_, _) =>
        {
            if (await GarvoraDialogs.ConfirmIrreversibleAsync(this,
                    PhoneStrings.SaDeleteLine, PhoneStrings.SaDeleteLineConfirm(l.Title), PhoneStrings.SaDeleteLine))
                Local.DeleteLine(l.Id);
        };
        menu.Items.Add(del);
        row.ContextMenu = menu;
        return row;
    }
}

internal static class SipLineText
{
    /// <summary>
    /// A failed line shows its numeric code in invariant culture, else its reason, else a dash, so
    /// code 403 shows "403". Any other status is looked up in the string table by LabelKey.
    /// </summary>
    public static string State(LocalLineView s) => s.Status switch
    {
        LocalLineStatus.Failed => PhoneStrings.SaLineFailed(s.Code?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                                            ?? s.Reason ?? "—"),
        _ => PhoneStrings.Table.Get(s.LabelKey),
    };

    /// <summary>Sammanfattning: en linje → dess tillstånd, flera → titel och tillstånd per linje.</summary>
    public static string Count(System.Collections.Generic.IReadOnlyList<LocalLineView> states)
        => states.Count == 1
            ? State(states[0])
            : string.Join("; ", states.Select(s => s.Line.Title + ": " + State(s)));
}

internal static class WithExtensions
{
    /// <summary>
    /// Runs f on x and returns the same x, so an object can be configured inline inside an
    /// expression, as the wipe button's margin is.
    /// </summary>
    public static T With<T>(this T x, System.Action<T> f) { f(x); return x; }
}
