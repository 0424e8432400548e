namespace Garvora.UI.Localization;

/// <summary>
/// Системный язык на Linux — из переменных локали (LANGUAGE, LC_ALL, LC_MESSAGES, LANG),
/// в порядке, в каком их читает gettext.
/// </summary>
public static class LinuxLanguage
{
    /// <summary>Задаёт <see cref="GarvoraLanguage.System"/> по окружению; без локали («C», «POSIX») оставляет прежний.</summary>
    public static void Install()
    {
        if (FromEnvironment(Environment.GetEnvironmentVariable) is { } code)
            GarvoraLanguage.System = code;
    }

    /// <summary>
    /// The first non-empty variable wins; LANGUAGE may list several ("uk:ru"), the first counts.
    /// "ru_RU.UTF-8" gives "ru"; "C" and "POSIX" give null.
    /// </summary>
    internal static string? FromEnvironment(Func<string, string?> env)
    {
        foreach (var name in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
        {
            var value = env(name)?.Split(':')[0].Split('.', '@', '_')[0];
            if (string.IsNullOrEmpty(value)) continue;
            return value is "C" or "POSIX" ? null : value.ToLowerInvariant();
        }
        return null;
    }
}
