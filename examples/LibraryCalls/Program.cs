using System.Net.WebSockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Themes.Fluent;
using Garvora.Auth.Account;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Core.Net;
using Garvora.Platform.Linux.Notifications;
using Garvora.Platform.Linux.Resources;
using Garvora.Platform.Notifications;
using Garvora.UI.Input;
using Garvora.UI.Theme;
using Garvora.UiPersonalization;
using Garvora.UiPersonalization.Avalonia;

namespace Garvora.Examples;

/// <summary>
/// Makes the library parts' public calls that no screen or start of the program reaches (R3, R5, R10, R11,
/// R13, Q14, R15) on real input and prints what came back. The views run on Avalonia's headless platform;
/// the notification goes to the session bus (DBUS_SESSION_BUS_ADDRESS, e.g. the one .ci/hosts starts).
/// </summary>
public static class Program
{
    public static async Task<int> Main()
    {
        // R5: a drag inside a vertical list in a horizontal carousel; a decimal field; panning.
        DragLink[] chain = [DragLink.Area(true, false), DragLink.Area(false, true)];
        Console.WriteLine($"R5  DragScrollRule.Decide(30, 5): {DragScrollRule.Decide(30, 5, chain)}; Velocity: {DragScrollRule.Velocity([(0, 0), (100, 50)], 150)} px/ms");
        var kind = TouchKeyboardRules.KindFor(digits: true, decimalInput: true);
        Console.WriteLine($"R5  TouchKeyboardRules: {kind} -> {TouchKeyboardRules.ScopeName(kind)}; inset under a keyboard at 500..800 of 800: {TouchKeyboardRules.BottomInset(400, 800, 0, 500, 400, 800)}");
        Console.WriteLine($"R5  TouchPanningRule.For(horizontalDisabled): {TouchPanningRule.For(horizontalDisabled: true, verticalDisabled: false)}");

        // R10: account deletion and owner sign-up words.
        Console.WriteLine($"R10 AccountDeletionWords: {AccountDeletionWords.Entry(AccountKind.Company)} / {AccountDeletionWords.State(DeletionState.Stalled)} / {AccountDeletionWords.Problem(new DeletionProblem.Server("scope_forbidden", "partner_last_admin"))}");
        Console.WriteLine($"R10 OwnerSignupWords: {OwnerSignupWords.Limit("locations", 5)} / {OwnerSignupWords.Problem(new(OwnerSignupProblemKind.CloudMismatch, Brand: "Acme"))}");

        // R13: where each component is integrated.
        foreach (var c in LinuxCapabilities.Components)
            Console.WriteLine($"R13 LinuxCapabilities.Integrated({c}, phone): {LinuxCapabilities.Integrated(c, "phone")}");

        // Q14: this machine's resources, once by the probe and once by the sampler.
        var probe = new LinuxResourceProbe(LinuxProcSource.Instance, Path.GetTempPath());
        var s = probe.Sample(0, LinuxRenderFacts.Unknown, LinuxLifecycle.Active).Snapshot;
        Console.WriteLine($"Q14 LinuxResourceProbe.Sample: {s.PhysicalBytes} bytes, {s.AvailableBytes} available, {s.LogicalCores} cores, pressure {s.Pressure}, disk {s.DiskFreeBytes}/{s.DiskCapacityBytes}");
        using (var sampler = new LinuxResourceSampler(probe))
        {
            var budget = sampler.SampleNow();
            Console.WriteLine($"Q14 LinuxResourceSampler.SampleNow: lite {budget.Lite}, cache {budget.CacheBytes} bytes, samples {sampler.Samples}");
        }

        // R15: a frame of the server's socket becomes a desktop notification on the session bus.
        using var presenter = new LinuxNotificationPresenter("Garvora Phone", "garvora-phone");
        using var socket = WebSocket.CreateFromStream(new MemoryStream(), false, null, TimeSpan.Zero);
        using var bridge = new WsNotificationBridge(new GarvoraWebSocketClient(socket), new NotificationCenter(presenter, "phone"),
            m => new AppNotification
            {
                Data = new Dictionary<string, string> { ["type"] = m.Type, ["eventId"] = m.Data.GetProperty("id").GetString()! },
                Title = "Missed call",
                Body = m.Data.GetProperty("from").GetString(),
            });
        using var frame = JsonDocument.Parse("""{"type":"missed","id":"e1","from":"+49 30 123456"}""");
        foreach (var _ in new[] { 1, 2 })
            Console.WriteLine($"R15 WsNotificationBridge.HandleAsync(missed e1): {await bridge.HandleAsync(new WsMessage("missed", frame.RootElement))}");
        await presenter.FlushAsync();
        Console.WriteLine($"R15 LinuxNotificationPresenter: {presenter.LastError ?? "posted"}");

        // The views, last: the headless platform makes this thread its UI thread, whose dispatcher runs no loop here.
        AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).SetupWithoutStarting();
        Application.Current!.Styles.Add(new FluentTheme());

        // R3: the POS theme by name, base and accent, and the POS styles.
        var pos = PosTheme.Apply("dark", "dark", "#FF0000");
        Console.WriteLine($"R3  PosTheme.Apply(dark, dark, #FF0000): id {pos.Id}, accent #{pos.Theme.Accent:X8}, installed {PosTheme.IsInstalled}, Pos.Accent {Application.Current.FindResource("Pos.Accent")}");
        Console.WriteLine($"R3  GarvoraPosStyles.Build(): {GarvoraPosStyles.Build().Count} styles");

        // R11: a server problem with its fix button, clicked.
        var view = new ServerProblemView(FormStrings.En, new NativeProblemPlan(NativeProblemAction.Retry), "The server is busy",
            a => Console.WriteLine($"R11 ServerProblemView: button pressed -> {a}"));
        var texts = view.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);
        Console.WriteLine($"R11 ServerProblemView: {string.Join(" | ", texts)}");
        view.GetLogicalDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        return presenter.LastError is null ? 0 : 1;
    }
}
