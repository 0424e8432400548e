namespace Garvora.UI.Strings;

/// <summary>A language the interface ships in: its code, its own name, and the culture tag it formats with.</summary>
public sealed record GarvoraLanguageInfo(string Code, string Name, string Tag);

/// <summary>The languages the interface's texts are written in.</summary>
public static class GarvoraLanguages
{
    public static IReadOnlyList<GarvoraLanguageInfo> All { get; } =
    [
        new("en", "English", "en"),
        new("ru", "Русский", "ru"),
    ];
}
