using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using GarvoraStrings = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui;

/// <summary>
///     The "Intercom" page: one card each for the guest door, the stands, Solo and
///     colleague chat, repainted whenever one of their services reports a change.
/// </summary>
public sealed class IntercomHubPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly IntercomHub _hub;
    private readonly StackPanel _body;
    private readonly StackPanel _root;
    /// <summary>
    /// _queued merges bursts of changes into one repaint, _busy blocks a second connect while one
    /// is running, and _hooked keeps the change handlers subscribed at most once. _moreOpen keeps
    /// the disclosure's state, because every repaint builds the disclosure anew.
    /// </summary>
    private bool _queued, _busy, _hooked, _moreOpen, _talkLoaded;
    private string? _error;

    public static void Open(PhoneShell shell)
    {
        IntercomHub? hub = shell.Host.Intercom;
        // Resolve once: the null case is "don't open", not "crash mid-expression".
        if (hub is null || shell.Pages.Top is IntercomHubPage)
        {
            // The page is not pushed onto itself, so opening it twice in a row leaves one copy on
            // the stack.
            return;
        }

        shell.Pages.Push(new IntercomHubPage(shell, hub));
    }

    private IntercomHubPage(PhoneShell shell, IntercomHub hub)
    {
        this._shell = shell;
        this._hub = hub;
        this.Title = GarvoraStrings.CtrIsHubTitle;

        // Two parents: `root` owns the page's test id, `body` holds the cards and is
        // refilled on every repaint.
        this._root = new IdStack().TestId("icom-hub");

        this._body = new IdStack().TestId(PhoneUiElements.Id(PhoneUiElement.IcomHubBody));

        this._root.Children.Add(this._body);

        // Scroll host for constrained windows, with the content width capped.
        this.Content = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border
            {
                MaxWidth = 600,

                Padding = new Avalonia.Thickness(16, 12, 20, 24),
                Child = this._root
            }
        };

        this.Render();
    }

    protected override void OnShown()
    {
        // OnShown runs every time the page comes back into view. Subscribing again would leave a
        // handler behind after OnClosed removes only one.
        if (!this._hooked)
        {
            this._hooked = true;
            this._hub.Changed += this.Queue;

            // Colleague chat and Solo changes repaint this page like the intercom's own do.
            if (this._shell.Host.Talk is { } talkShown)
            {
                talkShown.Changed += this.Queue;
            }

            if (this._shell.Host.Solo is { } soloShown)
            {
                soloShown.Changed += this.Queue;
            }
        }

        // A connect failure from an earlier visit is not shown again.
        this._error = null;

        // Devices may have changed while the page was closed; ask Solo to look again.
        this._shell.Host.Solo?.CheckDevicesAsync(false);

        // These loads are not awaited. Their results reach the page through the Changed events,
        // which call Queue.
        this._hub.RefreshEntryAsync();
        this._hub.LoadStandsAsync();
        this.LoadTalkAsync();
        // Paints at once with whatever is already known, before any load finishes.
        this.Queue();
    }

    /// <summary>
    ///     Loads the colleague roster when the page is shown. A failing service must not
    ///     keep the card from painting, so errors are swallowed and the card is marked
    ///     loaded either way.
    /// </summary>
    private async Task LoadTalkAsync()
    {
        if (this._shell.Host.Talk is not { } talk)
        {
            return;
        }

        try
        {
            await talk.RefreshEntryAsync();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
        }

        // Set after a failure too, so the colleague card stops showing its neutral state and shows
        // the roster's reason.
        this._talkLoaded = true;
        this.Queue();
    }

    protected override void OnClosed()
    {
        // A page closed without ever being shown, or closed twice, has nothing to unhook.
        if (!this._hooked)
        {
            return;
        }

        this._hooked = false;
        this._hub.Changed -= this.Queue;

        if (this._shell.Host.Talk is { } talk)
        {
            talk.Changed -= this.Queue;
        }

        if (this._shell.Host.Solo is { } solo)
        {
            solo.Changed -= this.Queue;
        }
    }

    private void Queue()
    {
        // A repaint is already pending, and it will read the latest state when it runs.
        if (this._queued)
        {
            return;
        }

        this._queued = true;
        this.Dispatcher.BeginInvoke(() =>
        {
            // Cleared before rendering, so a change raised during Render schedules a new pass
            // instead of being dropped.
            this._queued = false;
            this.Render();
        });
    }

    private bool Owner => this._hub.Entry.Owner;

    /// <summary>
    ///     Rebuilds the cards. The focused element is captured before the old children
    ///     are removed and restored afterwards, so a repaint does not lose the reader's place.
    /// </summary>
    private void Render()
    {
        // Taken before Clear, since clearing removes the focused control from the tree.
        string? held = IntercomFocus.Capture(this);

        this._body.Children.Clear();

        this._body.Children.Add(this.GuestCard());

        this._body.Children.Add(this.StandCard());

        this._body.Children.Add(IntercomSoloUi.HubCard(this._shell));

        this._body.Children.Add(this.ColleagueCard());

        IntercomFocus.Restore(this, held);
    }

    /// <summary>
    ///     A dimmed row that still SAYS what is missing, as its help text.
    /// </summary>
    private static Button Dim(Button b, string why)
    {
        b.Opacity = 0.5;
        AutomationProperties.SetHelpText(b, why);
        return b;
    }

    private Control GuestCard()
    {
        // With no overview, g is null and the row is treated as guest being off.
        IntercomGuestAvail? g = this._hub.Overview?.Policy.Guest;

        Button row = Kit.NavRow(GarvoraStrings.CtrIsHubGuestPhone, GarvoraStrings.CtrIsHubGuestPhoneHint,
            "icom-hub-guest",
            () =>
            {
                // g is the state from the last repaint, not the state at tap time.
                if (g is { Available: true })
                {
                    IntercomGuestCodePage.Open(this._shell, false, false);
                    return;
                }

                _ = this.GuestWhy(g?.Reason);
            });

        if (g is not { Available: true })
        {
            // A dimmed row stays enabled so that a tap can explain why it is dimmed.
            return Dim(row,
                IntercomSimpleUi.Str(
                    IntercomIssueCard.OfGuest(g?.Reason ?? "guest_off", this.Owner).TextKey));
        }

        return row;
    }

    /// <summary>
    ///     The greyed guest row's explanation. When guest is off and it can be switched
    ///     on, the switch is offered directly; otherwise the issue card for the reason
    ///     is shown.
    /// </summary>
    private async Task GuestWhy(string? reason)
    {
        // Reads as (reason is null or "guest_off") && the switch can be turned on. Any other
        // reason goes to the issue card.
        if (reason is null or "guest_off"
            && this._hub.Overview?.Enable is { Can: true })
        {
            await IntercomSimpleUi.EnableAsync(this._shell);
            return;
        }

        await IntercomSimpleUi.IssueAsync(this._shell,
            IntercomIssueCard.OfGuest(reason ?? "guest_off", this.Owner),
            GarvoraStrings.CtrIsHubGuestPhone,
            () => this._hub.RefreshEntryAsync(), "icom-hub-why");
    }

    /// <summary>
    ///     The stands card: a caption explaining what connecting does, one row per
    ///     device, an optional button to place this phone as a stand, and connecting
    ///     by code behind a disclosure.
    /// </summary>
    private Control StandCard()
    {
        IntercomStandRows rows = this._hub.StandRows();

        List<Control> inner = new();

        TextBlock standHint = Kit.Caption(GarvoraStrings.CtrIsHubStandHint, 0);
        standHint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        inner.Add(standHint);

        // The last connect attempt's failure, shown above the rows.
        if (this._error is { } stale)
        {
            // Own id, not the generic caption id, so it can be told apart from the other captions.
            TextBlock staleNote = Kit.Colored(Kit.Caption(stale, 8), "Garvora.Brand.Danger.Brush")
                .TestId("icom-stands-error");
            staleNote.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            AutomationProperties.SetLiveSetting(staleNote, AutomationLiveSetting.Assertive);
            inner.Add(staleNote);
        }

        StackPanel perDevice = new IdStack();

        if (!this._hub.StandsLoaded)
        {
            // Still loading is a different word than no rows.
            perDevice.Children.Add(Kit.Caption(GarvoraStrings.CtrIcConnecting, 8));
        }

        foreach (IntercomStandRow row in rows.Rows)
        {
            perDevice.Children.Add(this.StandRow(row));
        }

        inner.Add(perDevice.TestId(PhoneUiElements.Id(PhoneUiElement.IcomStandsList)));

        if (rows.Place is { } place)
        {
            Button placeButton = Kit.Button(GarvoraStrings.CtrIsPlaceStand, rows.Rows.Count == 0,
                "icom-place-stand",
                () => IntercomKioskWindow.Open(this._shell, false, true));
            placeButton.Margin = new Avalonia.Thickness(0, 12, 0, 0);
            placeButton.HorizontalAlignment = HorizontalAlignment.Left;
            AutomationProperties.SetHelpText(placeButton, GarvoraStrings.CtrIsPlaceStandHint);

            StackPanel placeRow = new IdStack();
            placeRow.Children.Add(placeButton);

            TextBlock placeNote =
                Kit.Caption(GarvoraStrings.CtrIsPlaceStandHint, 4).TestId("icom-place-stand-hint");
            placeNote.TextWrapping = Avalonia.Media.TextWrapping.Wrap;

            placeRow.Children.Add(placeNote);

            inner.Add(placeRow.TestId(PhoneUiElements.Id(PhoneUiElement.IcomPlaceRow)));
        }

        // Connecting by code, one level down.
        inner.Add(Kit.Disclosure(GarvoraStrings.CtrIsMore, "icom-hub-more",
            () =>
            {
                Button byCode = Kit.TextButton(GarvoraStrings.CtrIsConnectByCode, "icom-hub-by-code",
                    () => IntercomStaffPage.Open(this._shell, null, true));
                byCode.HorizontalAlignment = HorizontalAlignment.Left;
                return byCode;
            },
            this._moreOpen, open => this._moreOpen = open));

        Border section = Kit.Section(GarvoraStrings.CtrIsHubStand, "icom-hub-stand", inner, 12);

        // A gated section is dimmed like its rows.
        if (!rows.CardEnabled && rows.CardWhyKey is not null)
        {
            // A card that is gated but has no reason key keeps full opacity.
            section.Opacity = 0.5;
        }

        return section;
    }

    /// <summary>
    ///     One device = one row: its name and its state as a second line. What the row
    ///     opens depends on the row's tap; a row that can be connected to directly also
    ///     gets its own Connect button beside it, outside the row.
    /// </summary>
    private Control StandRow(IntercomStandRow r)
    {
        DockPanel actions = new()
        {
            Margin = new Avalonia.Thickness(0, 8, 0, 0)
        };

        // The Connect button is added before the row because the DockPanel's last child fills the
        // remaining width.
        if (r.Tap == IntercomStandTap.Pick)
        {
            Button hear = Kit.Button(GarvoraStrings.CtrIsConnect, true,
                "icom-stand-connect",
                () => this.Connect(r));

            // All Connect buttons are disabled while any connect is running, not only the one that
            // was tapped.
            hear.IsEnabled = !this._busy;
            hear.Margin = new Avalonia.Thickness(8, 0, 0, 0);
            hear.VerticalAlignment = VerticalAlignment.Center;
            // The row title is included so that several Connect buttons read differently to a
            // screen reader.
            AutomationProperties.SetName(hear, GarvoraStrings.CtrIsConnect + " — " + r.Title);
            DockPanel.SetDock(hear, Dock.Right);

            actions.Children.Add(hear);
        }

        Button primary = Kit.NavRow(r.Title, IntercomSimpleUi.Text(r.State),
            "icom-stand-row",
            () =>
            {
                switch (r.Tap)
                {
                    case IntercomStandTap.JoinMine:
                        IntercomKioskWindow.Open(this._shell, false, false);
                        break;
                    case IntercomStandTap.AvailableLine:
                        IntercomStaffPage.Open(this._shell, r.DeviceId, false);
                        break;
                    case IntercomStandTap.Pick:
                        this.Connect(r);
                        break;
                }
            },
            c => c.TestId("icom-stand-state"));

        // Control rows are never tappable. Every row is disabled while a connect is running.
        primary.IsEnabled = r.Enabled && r.Tap != IntercomStandTap.Control && !this._busy;

        // A gated row is dimmed.
        if (!r.Enabled)
        {
            primary.Opacity = 0.5;
        }

        actions.Children.Add(primary);
        return actions;
    }

    /// <summary>
    ///     Connects to the row's stand. On success the stand's screen opens; on failure
    ///     the reason is shown above the rows.
    /// </summary>
    private async void Connect(IntercomStandRow r)
    {
        // A second tap during a running connect is ignored.
        if (this._busy)
        {
            return;
        }

        this._busy = true;
        this._error = null;
        // Repaints before the await so the buttons are already disabled while the call runs.
        this.Render();

        IcText? problem;
        try
        {
            problem = await this._hub.ConnectStandAsync(r.DeviceId);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure becomes the generic unavailable text, so the code below always clears
            // _busy.
            problem = new IcText("ctrUnavailable", null, null, null);
        }

        // Cleared before any repaint, so the rows come back enabled.
        this._busy = false;

        if (problem is null)
        {
            // Repaints before opening the stand's page, so this page underneath has its rows
            // enabled again.
            this.Render();
            IntercomStaffPage.Open(this._shell, r.DeviceId, false);
            return;
        }

        this._error = IntercomSimpleUi.Text(problem);
        this.Render();
    }

    /// <summary>
    ///     The colleague chat card. It is dimmed with a reason when there is no chat
    ///     service, when the roster is unavailable, or when it has nobody in it.
    /// </summary>
    private Control ColleagueCard()
    {
        TalkHub? hub = this._shell.Host.Talk;
        TalkRoster? roster = hub?.Roster;

        string? why;

        if (hub is null)
        {
            // Having no chat service uses the same message as an empty roster.
            why = "ctrIsHubNoColleagues";
        }
        else if (!this._talkLoaded)
        {
            // Until the first load finishes, the card is not dimmed and a tap opens the roster.
            why = null;
        }
        else if (roster is { Available: true })
        {
            // The roster counts as empty only when it has neither colleagues nor groups.
            why = roster.Colleagues.Count == 0 && roster.Groups.Count == 0
                ? "ctrIsHubNoColleagues"
                : null;
        }
        else
        {
            // A reason that cannot be explained here falls back to "no colleagues".
            why = TalkKeys.ExplainKey(roster?.Reason) ?? "ctrIsHubNoColleagues";
        }

        Button row = Kit.NavRow(GarvoraStrings.CtrIsHubColleague, GarvoraStrings.CtrIsHubColleagueHint,
            "icom-hub-colleague",
            () =>
            {
                if (why is null)
                {
                    TalkRosterPage.Open(this._shell);
                    return;
                }

                _ = GarvoraDialogs.AlertAsync(this._shell,
                    GarvoraStrings.CtrIsHubColleague,
                    IntercomSimpleUi.Str(why), "icom-hub-why");
            });

        return why is not null ? Dim(row, IntercomSimpleUi.Str(why)) : row;
    }
}
