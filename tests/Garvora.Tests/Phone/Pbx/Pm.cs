using Avalonia.Controls;
using Avalonia;
using Avalonia.Headless;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Pbx;

/// <summary>The PBX management window as a user reaches it: signed in, home, the Manage chip.</summary>
internal sealed class Pm : IDisposable
{
    public Phone Phone { get; } = new();
    public Window Window { get; private set; } = null!;

    public static async Task<Pm> OpenAsync(string email = "demo@garvora.test", string password = "garvora-demo")
    {
        var pm = new Pm();
        await pm.Phone.ShellAsync(email, password);
        await Ui.Until(() => pm.Phone.Find<Button>("home-card-manage") is not null, 60000);
        Ui.Click(pm.Phone.Find<Button>("home-card-manage")!);
        await Ui.Until(() => pm.Phone.Window.OwnedWindows.Count > 0);
        pm.Window = pm.Phone.Window.OwnedWindows[0];
        await Ui.Until(() => pm.Find<Control>("pm_hub_sections") is not null, 60000);
        return pm;
    }

    public T? Find<T>(string id) where T : Control => Ui.Find<T>(Window, id);

    /// <summary>Waits for the control with this test id in the window.</summary>
    public async Task<T> Wait<T>(string id) where T : Control
    {
        await Ui.Until(() => Find<T>(id) is { IsEffectivelyVisible: true });
        return Find<T>(id)!;
    }

    /// <summary>Waits for the button with this test id and presses it.</summary>
    public async Task Click(string id)
    {
        // Found again each time: a pane drawn again meanwhile (a load, a busy write) replaces its buttons.
        await Ui.Until(() => Find<Button>(id) is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true });
        Ui.Click(Find<Button>(id)!);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses the hold-to-confirm button with this test id until it confirms.</summary>
    public async Task Hold(string id)
    {
        // Found again until it is placed: a pane drawn again meanwhile replaces the button. One that was
        // there and is gone was confirmed by an earlier hold (its write took it away).
        Button? b = null;
        var at = default(Avalonia.Point);
        var seen = Find<Button>(id) is not null;
        await Ui.Until(() =>
        {
            if (Find<Button>(id) is not { } found) return seen;
            if (!found.IsEffectivelyVisible) return false;
            b = found;
            b.BringIntoView();
            Dispatcher.UIThread.RunJobs();
            if (b.TranslatePoint(new Avalonia.Point(b.Bounds.Width / 2, b.Bounds.Height / 2), Window) is not { } p) return false;
            at = p;
            return true;
        });
        if (b is null || Find<Button>(id) is null) return;
        Window.MouseDown(at, Avalonia.Input.MouseButton.Left);
        var end = Environment.TickCount64 + 3000;
        await Ui.Until(() => Environment.TickCount64 > end || !b.IsAttachedToVisualTree());
        Window.MouseUp(at, Avalonia.Input.MouseButton.Left);
    }

    /// <summary>The test id of the row (a button whose id starts so) that shows this text.</summary>
    public async Task<string> RowWith(string prefix, string text)
    {
        Button? row = null;
        await Ui.Until(() => (row = Ui.All<Button>(Window).FirstOrDefault(b => b.TestIdOf()?.StartsWith(prefix) == true
            && Ui.All<TextBlock>(b).Any(t => t.Text?.Contains(text) == true))) is not null);
        return row!.TestIdOf()!;
    }

    /// <summary>The window's back arrow.</summary>
    public void Back()
    {
        // Its press runs the command the scaffold binds to it (a raised Click event alone does not).
        var back = Window.GetVisualDescendants().OfType<Button>().First(b => b.TestIdOf() == "screen_back");
        back.Command!.Execute(back.CommandParameter);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The text a control shows (a button's label: its text content even before a layout made the text block).</summary>
    public string Label(string id) => Find<Control>(id) is ContentControl { Content: string text } ? text
        : string.Join(" ", Ui.All<TextBlock>(Find<Control>(id)!).Select(t => t.Text));

    /// <summary>Every text the window shows now.</summary>
    public string Texts => string.Join("\n", Ui.All<TextBlock>(Window).Where(t => t.IsEffectivelyVisible).Select(t => t.Text));

    public void Dispose() => Phone.Dispose();
}

/// <summary>The links the stand-in browser of .ci/hosts was handed.</summary>
internal static class Browser
{
    public static string[] Opened() =>
        Environment.GetEnvironmentVariable("GARVORA_BROWSER_LOG") is { } log && File.Exists(log) ? File.ReadAllLines(log) : [];
}
