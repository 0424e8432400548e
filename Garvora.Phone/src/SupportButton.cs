/*
 * Builds a panel that sends a support report on a button press and shows the outcome underneath.
 * The send button and the retry link both go through SendAsync, which puts the button into a
 * sending state and asks DeviceReports to send the report built from the source tag and the line
 * supplier. On success it lists the send time and any support code. On failure it shows a red
 * notice with retry and save actions, and SaveAsync writes the same report as text to a file the
 * user picks. The _state panel holds these result lines and is cleared at each send.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Отправка отчёта в поддержку по кнопке, с видимым результатом и повторной отправкой</summary>
public sealed class SupportButton : StackPanel
{
    private readonly PhoneShell _shell;
    private readonly string _source;
    /// <summary>
    /// Called at send or save time, so each attempt reads the current lines rather than ones
    /// captured at construction; falls back to an empty list when none is given.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _lines;
    private readonly StackPanel _state = new();
    private readonly Button _send;
    /// <summary>
    /// Blocks overlapping sends, so a retry click while one is in flight returns at once.
    /// </summary>
    private bool _sending;

    public SupportButton(PhoneShell shell, string source,
        Func<IReadOnlyList<string>>? lines = null, bool showContents = false)
    {
        _shell = shell;
        _source = source;
        _lines = lines ?? (() => []);
        Margin = new Avalonia.Thickness(0, 12, 0, 0);
        if (showContents)
            Children.Add(Kit.Caption(PhoneStrings.ReportContents, 0).TestId("support_report_contents"));
        _send = Kit.Button(PhoneStrings.SendToSupport, false, "send_to_support",
            () => _ = SendAsync());
        _send.HorizontalAlignment = HorizontalAlignment.Right;
        _send.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        Children.Add(_send);
        Children.Add(_state);
    }

    private async Task SendAsync()
    {
        if (_sending) return;
        _sending = true;
        _send.IsEnabled = false;
        _send.Content = PhoneStrings.WorkSending;
        // Removes the time, notice and retry/save links of a previous attempt, so only one outcome
        // shows at a time.
        _state.Children.Clear();
        var host = _shell.Host;
        try
        {
            await DeviceReports.Support(host).SendAsync(_source, _lines());
            _state.Children.Add(Kit.Caption(
                PhoneStrings.SentAt(DateTime.Now.ToString("HH:mm")), 4).TestId("support_sent"));
            // The support code line appears only when the device reports hold a code after the
            // send.
            if (DeviceReports.For(host).SupportCode is { } code)
                _state.Children.Add(Kit.Caption(PhoneStrings.RptSupportCode(code), 2)
                    .TestId("support_code"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Only the exception's type name is logged, not its message.
            host.Log.Warn("support", "отчёт в поддержку не отправлен: " + e.GetType().Name);
            var notSent = Kit.Caption(PhoneStrings.NotSent, 4).TestId("support_not_sent");
            notSent.Foreground = Kit.Red;
            _state.Children.Add(notSent);
            var actions = new WrapPanel();
            actions.Children.Add(
                Kit.TextButton(PhoneStrings.Retry, "support_retry", () => _ = SendAsync()));
            actions.Children.Add(
                Kit.TextButton(PhoneStrings.SaveReport, "support_save_report", () => _ = SaveAsync()));
            _state.Children.Add(actions);
        }
        finally
        {
            // Runs on both success and failure, so the main button is usable again after every
            // attempt.
            _sending = false;
            _send.IsEnabled = true;
            _send.Content = PhoneStrings.SendToSupport;
        }
    }

    private async Task SaveAsync()
    {
        // Saving needs the window's storage provider and one that can save; without it the save
        // link does nothing and adds no line.
        var provider = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (provider is not { CanSave: true }) return;
        // The suggested name carries the current Unix time in seconds, so suggestions differ from
        // one second to the next.
        var file = await provider.SaveFilePickerAsync(new()
        {
            SuggestedFileName = $"garvora-phone-report-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.txt",
            DefaultExtension = "txt",
            FileTypeChoices = [new("Text") { Patterns = ["*.txt"] }],
        });
        // A cancelled picker gives null and leaves _state untouched.
        if (file == null) return;
        bool ok;
        try
        {
            // The report is rendered only after a file is chosen, from the same source and line
            // supplier the send uses.
            var text = await DeviceReports.Support(_shell.Host)
                .RenderTextAsync(_source, _lines());
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(text);
            ok = true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            // Only IO, access and invalid-operation failures are caught here and turned into a red
            // "not saved" line.
            _shell.Host.Log.Warn("support", "отчёт не сохранён: " + e.Message);
            ok = false;
        }
        var annotation = Kit.Caption(
            ok ? PhoneStrings.ReportSaved : PhoneStrings.ReportNotSaved, 4);
        if (!ok) annotation.Foreground = Kit.Red;
        // The save result is appended below any failure notice, so the retry link stays on screen.
        _state.Children.Add(annotation);
    }
}
