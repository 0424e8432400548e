using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Tests.Phone.Log;

/// <summary>Reaching the phone's tabs and menus as a signed-in user does.</summary>
internal static class LogUi
{
    public static async Task<PhoneShell> ShellAsync(Phone phone, PhoneTab? tab = null)
    {
        var shell = await phone.ShellAsync();
        if (tab is { } t) shell.OpenTab(t);
        return shell;
    }

    /// <summary>A call placed from this phone and ended, so the log has a row from this phone.</summary>
    public static async Task LocalCallAsync(Phone phone, string number)
    {
        await Calls.CallSteps.ReadyAsync(phone);
        await Calls.CallSteps.DialAsync(phone, number);
        await Ui.Until(() => phone.Find<Button>("call_end") is not null);
        Calls.CallSteps.Tap(phone, "call_end");
        await Ui.Until(() => phone.Host.Engine!.Calls.Count == 0);
    }

    /// <summary>The control with this test id in the window or in a dialog open over it.</summary>
    public static T? Find<T>(Phone phone, string testId) where T : Control =>
        All(phone).OfType<T>().FirstOrDefault(c => c.TestIdOf() == testId);

    static IEnumerable<Control> All(Phone phone) => phone.Window.GetVisualDescendants().OfType<Control>();

    /// <summary>True when some text on screen (or in an open dialog) contains this.</summary>
    public static bool Shows(Phone phone, string text) =>
        All(phone).OfType<TextBlock>().Any(t => (t.Text is { Length: > 0 } s ? s
            : string.Concat(t.Inlines?.OfType<Avalonia.Controls.Documents.Run>().Select(r => r.Text) ?? [])).Contains(text, StringComparison.Ordinal));

    /// <summary>Clicks the item with this test id in the context menu of the control with that test id.</summary>
    public static void MenuClick(Phone phone, string owner, string item)
    {
        var menu = phone.Find<Control>(owner)!.ContextMenu!;
        var mi = menu.Items.OfType<MenuItem>().First(m => m.TestIdOf() == item);
        mi.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    /// <summary>Ui.Until that names what was on screen when it gave up.</summary>
    public static async Task Until(Phone phone, Func<bool> done, int timeoutMs = 15000)
    {
        try { await Ui.Until(done, timeoutMs); }
        catch (TimeoutException) { throw new TimeoutException("on screen: " + Screen(phone)); }
    }

    static string Screen(Phone phone) => string.Join(" ", All(phone)
        .Select(c => c.TestIdOf() is { Length: > 0 } id ? id : (c as TextBlock)?.Text is { Length: > 0 } t ? "'" + t + "'" : null).Where(s => s != null));

    /// <summary>Clicks the shown button whose caption is this text (a dialog's unnamed buttons).</summary>
    public static async Task ClickText(Phone phone, string caption)
    {
        Button? Target() => All(phone).OfType<Button>().LastOrDefault(b => b.Content as string == caption && b.IsEffectivelyEnabled);
        await Until(phone, () => Target() is not null);
        Ui.Click(Target()!);
    }

    /// <summary>
    /// Waits for the call-log row with this test id, pressing "Older" while it is on a later page
    /// (the run's other calls come first in the log).
    /// </summary>
    public static async Task<Button> RowAsync(Phone phone, string testId)
    {
        Button? pressed = null;
        await Until(phone, () =>
        {
            if (Find<Button>(phone, testId) is not null) return true;
            if (Find<Button>(phone, "calllog_older") is { } older && older != pressed) Ui.Click(pressed = older);
            return false;
        }, 30000);
        return Find<Button>(phone, testId)!;
    }

    /// <summary>Waits for a control with this test id, then clicks it.</summary>
    public static async Task ClickWhenShown(Phone phone, string testId)
    {
        await Until(phone, () => Find<Button>(phone, testId) is { IsEffectivelyEnabled: true });
        Ui.Click(Find<Button>(phone, testId)!);
    }
}
