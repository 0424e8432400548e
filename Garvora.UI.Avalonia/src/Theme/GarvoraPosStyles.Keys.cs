using Avalonia.Styling;

namespace Garvora.UI.Theme;

public static partial class GarvoraPosStyles
{
    private const string TextNumeric = "Pos.Text.Numeric";
    /// <summary>
    /// Brush maps this key to Brushes.Transparent instead of a resource lookup, so roles can name
    /// it without any theme key.
    /// </summary>
    private const string T = "Transparent";

    /// <summary>
    /// Every designed style class key — the button roles, the control roles,
    /// the containers, banners, focus visual and text roles.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; }

    /// <summary>
    /// Runs after every static field initializer of the type, in either partial file, so Roles is
    /// already filled when ButtonRoles and Keys are built from it.
    /// </summary>
    static GarvoraPosStyles()
    {
        // Role keys in declaration order; reordering Roles reorders this list.
        ButtonRoles = Roles.Select(r => r.Key).ToArray();
        // Filled by hand apart from roles and text keys. A new style class added in Build must be
        // listed here as well.
        Keys =
        [
            .. from r in Roles select r.Key,
            "Pos.ListBoxItem",
            "Pos.TextBox", "Pos.Switch",
            "Pos.Window", "Pos.Panel", "Pos.Surface",
            "Pos.Sheet", "Pos.Dialog",
            "Pos.Shadow.Surface", "Pos.Shadow.Sheet", "Pos.Strip",
            "Pos.Overlay", "Pos.Divider.Line", "Pos.Badge",
            "Pos.Banner.Success", "Pos.Banner.Warning", "Pos.Banner.Danger",
            "Pos.Banner.Info", "Pos.FocusVisual",
            .. from s in PosThemeResources.Styles.Text select s,
        ];
    }
}
