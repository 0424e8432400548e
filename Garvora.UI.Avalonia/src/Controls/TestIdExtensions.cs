using Avalonia.Automation;
using Avalonia.Controls;

namespace Garvora.UI.Controls;

/// <summary>
/// Метки для автотестов и специальных возможностей. TestId — AutomationId, по нему
/// элемент находят тесты и восстановление фокуса; A11yName — имя для экранного диктора.
/// </summary>
public static class TestIdExtensions
{
    public static T TestId<T>(this T control, string id) where T : Control
    {
        AutomationProperties.SetAutomationId(control, id);
        return control;
    }

    /// <summary>The id set by <see cref="TestId{T}"/>; null when none.</summary>
    public static string? TestIdOf(this Control control) => AutomationProperties.GetAutomationId(control);

    public static T A11yName<T>(this T control, string name) where T : Control
    {
        AutomationProperties.SetName(control, name);
        return control;
    }
}

/// <summary>Роли оформления из GarvoraStyles: класс с именем ключа темы.</summary>
public static class StyleRoleExtensions
{
    /// <summary>Text role such as "Garvora.Text.Body".</summary>
    public static TextBlock TextRole(this TextBlock text, string role)
    {
        if (!text.Classes.Contains(role))
            text.Classes.Add(role);
        return text;
    }

    /// <summary>Главная кнопка экрана (Garvora.Style.PrimaryButton).</summary>
    public static Button Primary(this Button button)
    {
        if (!button.Classes.Contains(Theme.GarvoraTheme.Keys.PrimaryButton))
            button.Classes.Add(Theme.GarvoraTheme.Keys.PrimaryButton);
        return button;
    }
}
