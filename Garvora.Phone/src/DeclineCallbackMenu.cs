/*
 * Lets an incoming call be declined with a scheduled call-back. For returns null when the option
 * does not apply; otherwise it returns an action. Open lists the presets, and choosing one calls
 * that action with the preset and a due time: 0 for fixed presets, or the milliseconds picked in
 * the custom dialog. The action rejects the call first, then creates the call-back task in the
 * background and reports the outcome as a toast on the UI dispatcher.
 */
using System;
using System.Collections.Generic;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using CpCore = Garvora.Phone.Calls;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using CmCore = Garvora.Phone.Calls;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.Ui.Tasks;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

// «Отклонить и перезвонить»: меню пресетов и создание задачи на перезвон.
internal static class DeclineCallbackMenu
{
    public const string CloseId = "decline_cb_close";

    /// <summary>
    /// This list sets the menu order, and each preset key also selects its label through Label.
    /// </summary>
    public static readonly IReadOnlyList<(string Preset, string TestId)> Rows =
    [
        ("10m", "decline_cb_10m"),
        ("1h", "decline_cb_1h"),
        ("evening", "decline_cb_evening"),
        ("custom", "decline_cb_custom"),
    ];

    // Контекстный список пресетов под якорем.
    public static void Open(Control anchor, Action<string, long> choose, string tz,
        Func<Control>? dialogAnchor = null)
    {
        var menu = new WpfContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom }
            .TestId("decline_cb_presets");
        AutomationProperties.SetName(menu, PhoneStrings.IncDeclineCbTitle);
        // A disabled, non-focusable first item that serves as the menu's title.
        menu.Items.Add(new MenuItem { Header = PhoneStrings.IncDeclineCbTitle, IsEnabled = false, Focusable = false });
        foreach (var (preset, testId) in Rows)
        {
            // Skipping "custom" here is why the click handler can pass dialogAnchor! to PickAsync.
            if (preset == "custom" && dialogAnchor is null) continue;   // without an anchor there is no dialog
            var item = new MenuItem { Header = Label(preset) }.TestId(testId);
            item.Click += (_, _) =>
            {
                // The custom dialog runs without being awaited, and fixed presets pass 0 for due.
                if (preset == "custom") _ = PickAsync(dialogAnchor!, choose, tz);
                else choose(preset, 0L);
            };
            menu.Items.Add(item);
        }
        // Esc closes the menu.
        menu.KeyDown += (_, e) => { if (e.Key == Key.Escape) menu.IsOpen = false; };
        menu.IsOpen = true;
    }

    // null when the options must not be shown (no account / someone else's call / unavailable).
    public static Action<string, long>? For(PhoneShell? shell, CpCore.PhoneCallView call, Action reject)
    {
        var a = shell?.Host.Connector.Account;
        if (a is null) return null;
        // Calls with a Place, a local line, a peer hex, the monitor flag or a cloud call id are
        // excluded.
        if (call.Place is not null || call.LocalLineId is not null || call.PeerHex is not null
            || call.Monitor || call.CloudCallId is not null) return null;
        // Prefers the key from the current ring board. If there is no RingHub, or KeyOf returns
        // null, the call's own RingKey is used.
        string key = RingHub.Current?.Board.KeyOf(call.Id, call.RingKey) ?? call.RingKey;
        if (!CpCore.DeclineCallback.Available(call.Number, key, a.LocationId, true, true)) return null;
        // Key and location are captured when For runs. The call is rejected before the task is
        // created, and the send is not awaited.
        return (preset, due) =>
        {
            reject();
            _ = SendAsync(shell!, call, key, a.LocationId, preset, due);
        };
    }

    private static async System.Threading.Tasks.Task SendAsync(PhoneShell shell, CpCore.PhoneCallView call,
        string key, string locationId, string preset, long due)
    {
        string tz = DeviceTimeZone.IanaId();
        try
        {
            var result = await TaskHub.Of(shell).Service.CreateAsync(
                CmCore.DeclineCallback.Draft(call, key, locationId, preset, tz, due));
            // Only the result's type name is logged, not its contents.
            shell.Host.Log.Info("call", "отклонить и перезвонить (" + preset + "): " + result.GetType().Name);
            string text = CmCore.DeclineCallback.ResultText(result, CallsHub.Texts, tz, true);
            // BeginInvoke puts the toast on the UI dispatcher whatever thread the await resumed
            // on.
            shell.Dispatcher.BeginInvoke(
                () => GarvoraToasts.Show(shell, text));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException is logged by type name and shown as a
            // generic failure toast.
            shell.Host.Log.Info("call", "отклонить и перезвонить: " + ex.GetType().Name);
            shell.Dispatcher.BeginInvoke(
                () => GarvoraToasts.Show(shell, PhoneStrings.IncDeclineCbFailed));
        }
    }

    /// <summary>
    /// Any unrecognised preset falls back to the custom label.
    /// </summary>
    public static string Label(string preset) => preset switch
    {
        "10m" => PhoneStrings.IncDeclineCb10m,
        "1h" => PhoneStrings.IncDeclineCb1h,
        "evening" => PhoneStrings.IncDeclineCbEvening,
        _ => PhoneStrings.IncDeclineCbCustom,
    };

    // Custom resurfacing time — a small date+time dialog.
    private static async System.Threading.Tasks.Task PickAsync(Func<Control> dialogAnchor, Action<string, long> choose, string tz)
    {
        var anchor = dialogAnchor();
        // A null anchor ends the pick silently, and choose is not called.
        if (anchor is null) return;
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var (defaultDate, startTime) = CmCore.DeclineCallback.CustomDefault(tz, now);
        var date = new CalendarDatePicker
        {
            SelectedDate = defaultDate,
            DisplayDateStart = DateTime.Today,
            DisplayDateEnd = DateTime.Today.AddDays(30),
        }.TestId("decline_cb_custom_date");
        var time = new WpfTextBox
        {
            Text = startTime,
            MaxLength = 5,
            Width = 80,
            HorizontalAlignment = HorizontalAlignment.Left,
        }.TestId("decline_cb_custom_time");
        var form = new StackPanel();
        form.Children.Add(date);
        form.Children.Add(Kit.Caption("HH:mm", 8));
        form.Children.Add(time);
        var dlg = new GarvoraDialog
        {
            Title = PhoneStrings.IncDeclineCbCustom,
            Content = form,
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = true,   // an explicit Cancel — the close-× alone must not be one
        };
        // The dialog is shown again until it is cancelled or yields a valid due time. On a missing
        // date or an unparseable time, only the time text is reset to its default and the chosen
        // date is kept.
        for (;;)
        {
            if (!await GarvoraDialogs.ShowAsync(anchor, dlg)) return;
            if (date.SelectedDate is { } d)
            {
                // The current time is read again at confirmation, not reused from when the dialog
                // first opened.
                long? due = CmCore.DeclineCallback.CustomDue(d, time.Text, tz, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                if (due is long value)
                {
                    choose("custom", value);
                    return;
                }
            }
            time.Text = startTime;
        }
    }
}
