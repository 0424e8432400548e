/*
 * Adds an own SIP line through the settings screens and rings a call on it from the test call
 * host. The test answers that call and transfers it to a typed number from the transfer sheet. The
 * line's id is read from the local store after saving, and it ties both the ringing call and the
 * recent-call entry to that line. The finally deletes the line so later tests start without it.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;

namespace Garvora.Tests.Phone.Calls;

/// <summary>F19: signed in, a call on an own SIP line added in settings is transferred from the lamp sheet.</summary>
[Collection("calls-ring")]
public class LampTransferTests
{
    [AvaloniaFact]
    public async Task A_call_on_a_local_line_is_transferred_to_a_typed_number()
    {
        using var phone = new Phone();
        await phone.ReadyAsync();
        phone.Tap("header_settings");
        await Ui.Until(() => phone.Find<Button>("sip-lines-open") is not null);
        phone.Tap("sip-lines-open");
        await Ui.Until(() => phone.Find<Button>("sa_lines_add_empty") is not null);
        phone.Tap("sa_lines_add_empty");
        await Ui.Until(() => phone.Find<TextBox>("sa_domain") is not null);
        phone.Find<TextBox>("sa_domain")!.Text = "sip.example.test";
        phone.Find<TextBox>("sa_username")!.Text = "2919";
        phone.Find<PasswordBox>("sa_password")!.Password = "secret";
        phone.Tap("sa_save");
        // Saving completes asynchronously; waiting for the store to hold a line lets the Single
        // below succeed, and Single fails if more than one local line exists.
        await Ui.Until(() => phone.Host.Local.Store.Any());
        var line = phone.Host.Local.Store.List().Single().Id;
        try
        {
            await Ui.Until(() => Ui.All<TextBlock>(phone.Window).Any(t => t.Text?.Contains(PhoneStrings.SaLineReady) == true));
            Assert.True(phone.Host.Engine!.Line.Registered); // the place's line stays the one in view
            // Rings the call host as user 2919, the username just saved, so the call arrives on
            // the new local line, as the LocalLineId check below requires.
            using var ring = await Cloud.Http.PostAsJsonAsync($"http://127.0.0.1:{Cloud.CallHostPort}/ring",
                new { user = "2919", from = "+4930555771", name = "Lena Gast" });
            ring.EnsureSuccessStatusCode();
            await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => c.LocalLineId == line) && phone.Find<Button>("call_answer") is not null);
            phone.Tap("call_answer");
            await Ui.Until(() => phone.Find<Button>("call_transfer")?.IsEnabled == true);
            phone.Tap("call_transfer");
            await Ui.Until(() => phone.Seen<TextBox>("transfer_search") is not null);
            phone.Seen<TextBox>("transfer_search")!.Text = "+4930555772";
            Ui.Click(phone.Seen<Button>("transfer_now_typed")!);
            // The toast is checked right after the click, while it still shows and before the call
            // is gone.
            Assert.Contains(PhoneStrings.Transferring("Lena Gast"), phone.Toasts());
            await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
            Assert.Equal(line, phone.Host.Engine!.Recent[0].LocalLineId);
        }
        finally { phone.Host.Local.DeleteLine(line); }
        // Waits until the engine holds no state for the deleted line, so the next test does not
        // meet it.
        await Ui.Until(() => phone.Host.Engine!.LocalLineStateRaw(line) is null);
    }
}
