using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Phone.Ui;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Tests.Phone.Calls;

/// <summary>Reaching a call the way a user does: signed in, the place's line registered.</summary>
internal static class CallSteps
{
    public static PhoneShell? Shell(this Phone phone) => Ui.All<PhoneShell>(phone.Window).FirstOrDefault();

    /// <summary>Signs in (the demo owner, ext 101) and waits for the shell and the place's registered line.</summary>
    public static async Task<PhoneShell> ReadyAsync(this Phone phone)
    {
        await phone.ShellAsync();
        await Ui.Until(() => phone.Host.Engine?.Line.Registered == true && phone.Shell() is not null, 30000);
        return phone.Shell()!;
    }

    /// <summary>Types the number on the dial screen and presses Call.</summary>
    public static async Task DialAsync(this Phone phone, string number)
    {
        phone.Shell()!.OpenTab(Garvora.Phone.UiModel.PhoneTab.Dial);
        await Ui.Until(() => phone.Find<TextBox>(Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.Input)) is not null);
        phone.Find<TextBox>(Garvora.Phone.UiModel.PhoneUiElements.Id(Garvora.Phone.UiModel.PhoneUiElement.Input))!.Text = number;
        await Ui.Until(() => phone.Find<Button>("dial_call")!.IsEnabled);
        Ui.Click(phone.Find<Button>("dial_call")!);
    }

    /// <summary>The cloud stand-in's PBX rings this device, or <paramref name="to"/> (the group 600 rings Anna and Boris too),
    /// with extra headers; returns the PBX call id once the call rings here.</summary>
    public static async Task<string> RingAsync(this Phone phone, string from = "+4915112345678", string? name = "Eva Gast", string? to = null, object? headers = null)
    {
        var answer = await Cloud.StubAsync("ring", new { to = to ?? phone.Host.Connector.Account!.ConnectionId, from, name, headers });
        await Ui.Until(() => phone.Host.Engine!.Calls.Any(c => !c.Outgoing && c.Number == from));
        return answer!["callId"]!.GetValue<string>();
    }

    /// <summary>The texts of the toasts shown now.</summary>
    public static IEnumerable<string?> Toasts(this Phone phone) =>
        phone.Seen<Control>().Where(c => c.TestIdOf() == "toast").Select(AutomationProperties.GetName);

    /// <summary>The controls of the window and of its overlay (dialogs, toasts).</summary>
    public static IEnumerable<T> Seen<T>(this Phone phone) where T : Control =>
        Ui.All<T>(phone.Window).Concat(OverlayLayer.GetOverlayLayer(phone.Window) is { } o
            ? Ui.All<T>(o).Concat(o.GetVisualDescendants().OfType<T>()).Distinct() : []);

    /// <summary>The control with this test id in the window or its overlay.</summary>
    public static T? Seen<T>(this Phone phone, string testId) where T : Control =>
        phone.Seen<T>().FirstOrDefault(c => c.TestIdOf() == testId);

    public static void Tap(this Phone phone, string testId) => Ui.Click(phone.Find<Button>(testId) ?? throw new InvalidOperationException("no " + testId));

    /// <summary>The context menus open now.</summary>
    public static IEnumerable<ContextMenu> Menus(this Phone phone) =>
        phone.Seen<ContextMenu>().Concat(phone.Window.GetVisualDescendants().OfType<ContextMenu>())
            .Concat(Avalonia.Application.Current!.ApplicationLifetime is null ? [] : []).Where(m => m.IsOpen);

    /// <summary>A PBX call rung to this device and answered on its call screen.</summary>
    public static async Task<Phone> AnsweredAsync()
    {
        var phone = new Phone();
        await phone.ReadyAsync();
        await phone.RingAsync();
        await Ui.Until(() => phone.Find<Button>("call_answer") is not null);
        phone.Tap("call_answer");
        await Ui.Until(() => phone.Host.Engine!.Calls.SingleOrDefault()?.State == VoipCallState.Connected && phone.Find<Button>("call_more") is not null);
        return phone;
    }

    /// <summary>Opens the call's More menu and clicks the item with this test id.</summary>
    public static async Task MoreAsync(this Phone phone, string item)
    {
        await Ui.Until(() =>
        {
            foreach (var m in phone.Menus().ToList()) m.Close();
            phone.Tap("call_more");
            return phone.Menus().SelectMany(m => m.Items.OfType<MenuItem>()).Any(i => i.TestIdOf() == item);
        });
        phone.Menus().SelectMany(m => m.Items.OfType<MenuItem>()).First(i => i.TestIdOf() == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }
}
