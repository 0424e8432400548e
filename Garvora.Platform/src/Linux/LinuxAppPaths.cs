using System.Text.RegularExpressions;
using Garvora.Core.Platform;

namespace Garvora.Platform.Linux;

/// <summary>
/// Каталоги одного приложения на Linux: данные, конфигурация, кэш, состояние и runtime-каталог.
/// </summary>
public sealed record LinuxAppLayout(
    string App,
    AppDataLayout Data,
    string Config,
    string Cache,
    string State,
    string Runtime,
    bool Snap)
{
    /// <summary>
    /// Создать все каталоги с правами 0700 (или поправить права уже существующих).
    /// </summary>
    public LinuxAppLayout Ensure()
    {
        // Root and Secrets are passed through EnsurePrivateDirectory after Data.Ensure as well, so
        // they get the symlink check and mode 0700 even when they already exist.
        Data.Ensure();
        foreach (var dir in new[] { Data.Root, Data.Secrets, Config, Cache, State, Runtime })
        {
            LinuxAppPaths.EnsurePrivateDirectory(dir);
        }

        return this;
    }
}

public static partial class LinuxAppPaths
{
    /// <summary>
    /// Переменная окружения, переопределяющая корень всех каталогов приложения.
    /// </summary>
    public const string DataRootVariable = "GARVORA_DATA_ROOT";

    /// <summary>
    /// Каталоги приложения по окружению текущего процесса, уже созданные.
    /// </summary>
    /// <exception cref="ArgumentException">Недопустимый ключ приложения.</exception>
    public static LinuxAppLayout For(string app) =>
        Resolve(app, Environment.GetEnvironmentVariable, Directory.Exists).Ensure();

    /// <summary>
    /// Вычисляет каталоги по переданному окружению, ничего не создавая. Проверка существования каталогов
    /// подставляется, чтобы не зависеть от файловой системы.
    /// </summary>
    public static LinuxAppLayout Resolve(
        string app, Func<string, string?> env, Func<string, bool>? dirExists = null)
    {
        // Checks for empty first, since a null app cannot be passed to the regex. Valid keys are
        // 1–32 chars starting with a letter or digit, e.g. "chat-2"; "-chat" is rejected.
        if (string.IsNullOrEmpty(app) || !AppKey().IsMatch(app))
        {
            throw new ArgumentException(
                $"Недопустимый ключ приложения: '{app}' (ожидается [a-z0-9-], до 32 символов)", nameof(app));
        }

        // The override wins over both snap and XDG, and Snap is reported false. Example: root
        // /srv/x and app "chat" give /srv/x/garvora/chat/config.
        if (XdgDirectories.Absolute(env(DataRootVariable)) is { } root)
        {
            var dir = Path.Combine(root, "garvora", app);

            var data = new AppDataLayout(dir);
            return new LinuxAppLayout(
                app, data, Path.Combine(dir, "config"), Path.Combine(dir, "cache"),
                Path.Combine(dir, "state"), Path.Combine(dir, "run"), false);
        }

        var snap = IsSnap(env);

        // Внутри snap домашним каталогом считается SNAP_USER_DATA; из окружения берётся только XDG_RUNTIME_DIR.
        var xdg = snap ? XdgDirectories.From(name => name switch
        {
            "HOME" => env("SNAP_USER_DATA"),
            "XDG_RUNTIME_DIR" => env(name),
            _ => null,
        }) : XdgDirectories.From(env);

        return new LinuxAppLayout(
            app,
            new AppDataLayout(Path.Combine(xdg.DataHome, "garvora", app)),
            Path.Combine(xdg.ConfigHome, "garvora", app),
            Path.Combine(xdg.CacheHome, "garvora", app),
            Path.Combine(xdg.StateHome, "garvora", app),
            RuntimeDirectory(xdg.RuntimeDir, env, dirExists),
            snap);
    }

    /// <summary>
    /// Запущено ли приложение из snap: задано SNAP_NAME и SNAP_USER_DATA — абсолютный путь.
    /// </summary>
    public static bool IsSnap(Func<string, string?> env) =>
        env("SNAP_NAME") is { Length: > 0 } && XdgDirectories.Absolute(env("SNAP_USER_DATA")) is not null;

    /// <summary>
    /// Пакетное удостоверение: на Linux им служит snap — семейство пакета = <c>SNAP_INSTANCE_NAME</c>
    /// (или <c>SNAP_NAME</c>); вне snap пакета нет.
    /// </summary>
    public static PackageIdentity Package(Func<string, string?> env) =>
        IsSnap(env) ? new PackageIdentity(true, env("SNAP_INSTANCE_NAME") ?? env("SNAP_NAME")) : new PackageIdentity(false, null);

    /// <summary>
    /// Runtime-каталог: внутри <c>XDG_RUNTIME_DIR</c>, если он задан и существует он сам или его родитель; иначе —
    /// каталог во временной папке с uid пользователя в имени.
    /// </summary>
    internal static string RuntimeDirectory(
        string? xdgRuntime, Func<string, string?> env, Func<string, bool>? dirExists = null)
    {
        // With no dirExists, any set XDG_RUNTIME_DIR is accepted unchecked. Otherwise either the
        // directory or its parent must exist.
        if (xdgRuntime is null || (dirExists is not null && !dirExists(xdgRuntime)
                                   && (Path.GetDirectoryName(xdgRuntime) is not { } parent
                                       || !dirExists(parent))))
        {
            // Fallback is e.g. garvora-1000 under the temp path for uid 1000, keeping users apart.
            return Path.Combine(Path.GetTempPath(), "garvora-" + LinuxUser.Uid());
        }

        return Path.Combine(xdgRuntime, "garvora");
    }

    /// <summary>
    /// Гарантировать приватный каталог: создать с 0700 или выставить 0700 существующему; символическая ссылка и
    /// чужой каталог отвергаются.
    /// </summary>
    public static void EnsurePrivateDirectory(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite
                                            | UnixFileMode.UserRead);
            return;
        }

        // The symlink check comes before the chmod, because chmod follows links and would change
        // the target's mode.
        if (new DirectoryInfo(path).LinkTarget is not null)
        {
            throw new IOException($"Каталог {path} — символическая ссылка");
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserExecute | UnixFileMode.UserWrite
                                       | UnixFileMode.UserRead);
        }
        catch (UnauthorizedAccessException e)
        {
            throw new IOException($"Каталог {path} принадлежит другому пользователю", e);
        }
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,31}$")]
    private static partial Regex AppKey();
}
