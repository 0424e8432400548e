namespace Garvora.Platform.Linux;

/// <summary>
/// Базовые каталоги XDG по окружению: заданная абсолютным путём переменная, иначе значение по умолчанию
/// от <c>HOME</c>. <see cref="RuntimeDir"/> по умолчанию нет.
/// </summary>
public sealed record XdgDirectories(
    string DataHome, string ConfigHome, string CacheHome, string StateHome, string? RuntimeDir)
{
    /// <summary>
    /// Without an absolute HOME in <paramref name="env"/>, the process user's home directory is used.
    /// </summary>
    public static XdgDirectories From(Func<string, string?> env)
    {
        var home = Absolute(env("HOME")) ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The spec says relative values are invalid and must be ignored.
        string Dir(string name, string fallback) => Absolute(env(name)) ?? Path.Combine(home, fallback);
        return new XdgDirectories(
            Dir("XDG_DATA_HOME", ".local/share"),
            Dir("XDG_CONFIG_HOME", ".config"),
            Dir("XDG_CACHE_HOME", ".cache"),
            Dir("XDG_STATE_HOME", ".local/state"),
            Absolute(env("XDG_RUNTIME_DIR")));
    }

    /// <summary>Путь, если он абсолютный; пустой, относительный или null — null.</summary>
    public static string? Absolute(string? path) => path is { Length: > 0 } && Path.IsPathRooted(path) ? path : null;
}
