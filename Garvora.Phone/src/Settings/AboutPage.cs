/*
 * Renders the About screen by walking the blocks the screen model lists for it and turning each
 * recognised test id into a control. The tech details sit inside a disclosure whose expanded state
 * survives re-renders because the disclosure's callback writes it back into a field.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.Settings;

/// <summary>"О приложении"</summary>
public sealed class AboutPage : PhonePage
{
    /// <summary>
    /// Holds whether the tech-details disclosure is expanded, so that clearing and rebuilding the
    /// body does not collapse it.
    /// </summary>
    bool _techOpen;

    public AboutPage(PhoneShell shell) : base(shell, PhoneScreen.About, "settings_about_screen") { }

    protected override void Render()
    {
        Body.Children.Clear();
        foreach (var block in PhoneScreens.Blocks(Screen))
        {
            var control = Block(block);
            if (control is not null) Body.Children.Add(control);
        }
    }

    /// <summary>
    /// Only the version and tech-details ids produce controls; any other id yields null, which
    /// Render skips.
    /// </summary>
    Control? Block(PhoneScreenItem block) => block.TestId switch
    {
        "app_version" => Kit.Section(null, "app_version",
            [Kit.Text(PhoneStrings.AppVersion(Program.Version), "Garvora.Text.Section"), Kit.Caption(PhoneHost.UserAgent)]),
        "global.techDetails" => Kit.Group(null,
            [Kit.Disclosure(PhoneStrings.TechDetails, PhoneUiElements.Id(PhoneUiElement.TechDetails), Tech, _techOpen,
                open => _techOpen = open)], 12),
        _ => null,
    };

    Control Tech()
    {
        // The top margin separates the tech lines from the presence caption above them.
        var lines = TechLines.Panel(Host);
        lines.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return new StackPanel
        {
            Margin = new Avalonia.Thickness(16, 0, 16, 4),
            Children =
            {
                Kit.Text(PhoneStrings.PhoneState, "Garvora.Text.Section"),
                Kit.Caption(Shell.PresenceText(), 2),
                lines.TestId("about_tech"),
            },
        };
    }
}
