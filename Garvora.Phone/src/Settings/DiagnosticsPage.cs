/*
 * Builds the diagnostics screen: an account section when the screen model lists the diag_account
 * block, and then always a support button. While the page is attached it listens to the engine's
 * Changed event and re-renders on the dispatcher. The same report lines feed both the support
 * button and the share header action, which copies them to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.Settings;

/// <summary>Длинное имя и расшифровка в пользовательском отчёте.</summary>
public sealed class DiagnosticsPage : PhonePage
{
    public DiagnosticsPage(PhoneShell shell) : base(shell, PhoneScreen.Diagnostics, "diagnostics_screen") { }

    /// <summary>
    /// Only the "share" action is handled; any other header action returns null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a) => a.Action == "share" ? Share : null;

    protected override void Attach()
    {
        // With no engine there is nothing to subscribe to, and the page then renders only on
        // explicit calls.
        if (Host.Engine is { } engine) engine.Changed += OnChanged;
    }

    protected override void Detach()
    {
        if (Host.Engine is { } engine) engine.Changed -= OnChanged;
    }

    /// <summary>
    /// Posts Render to the page's dispatcher rather than running it directly inside the event
    /// callback.
    /// </summary>
    void OnChanged() => Compat.WpfCompat.BeginInvoke(Dispatcher, Render);

    protected override void Render()
    {
        Body.Children.Clear();
        foreach (var block in PhoneScreens.Blocks(Screen))
        {
            if (block.TestId == "diag_account") Body.Children.Add(Account());
        }
        // The support button is added after the blocks loop, so it always ends the body. It
        // receives the report-lines method itself rather than a list built at this point.
        Body.Children.Add(new SupportButton(Shell, "call-help", ReportLines));
    }

    Control Account()
    {
        var data = Host.Connector.Account;
        // The heading joins the location name and the internal-number text with " · ", dropping
        // empty parts. A missing account shows the not-signed-in text instead.
        return Kit.Section(
            data is null ? PhoneStrings.AppNotSignedIn : string.Join(" · ",
                new[] { data.LocationName, PhoneStrings.InternalNumber(data.Extension) }.Where(s => !string.IsNullOrEmpty(s))),
            "diag_account",
            [Kit.Caption(Shell.PresenceText()),
            TechLines.Panel(Host).TestId("diag_tech")]);
    }

    /// <summary>Строки общего технического среза, который публикует и десктоп: их же
    /// читает «Поддержка», поэтому телефонная диагностика говорит тем же языком.</summary>
    IReadOnlyList<string> ReportLines()
    {
        // The report starts with the tech-details title, then the app version with the OS label,
        // then the presence text, before the shared tech lines.
        var rows = new List<string>
        {
            PhoneStrings.TechDetails,
            $"Garvora Phone {Program.Version} · {DeviceReports.OsLabel}",
            Shell.PresenceText(),
        };
        rows.AddRange(TechLines.Lines(Host));
        return rows;
    }

    void Share()
    {
        try
        {
            // Joins the report with the platform newline, so each report row becomes its own line
            // in the clipboard.
            Clipboard.SetText(string.Join(Environment.NewLine, ReportLines()));
            GarvoraToasts.Show(this, PhoneStrings.WinReportCopied);
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // Only COMException is caught; in that case the failure is logged and no copied toast
            // is shown.
            Host.Log.Warn("diag", "буфер обмена занят: " + ex.Message);
        }
    }
}
