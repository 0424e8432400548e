namespace Garvora.Core.Platform;

/// <summary>
/// Каталог данных приложения: корень, секреты и журналы под ним.
/// </summary>
public sealed record AppDataLayout(string Root)
{
    /// <summary>Каталог секретов: <c>Root/secrets</c>.</summary>
    public string Secrets => Path.Combine(Root, "secrets");

    /// <summary>Каталог журналов: <c>Root/logs</c>.</summary>
    public string Logs => Path.Combine(Root, "logs");

    /// <summary>Создать корень, секреты и журналы, если их нет.</summary>
    public AppDataLayout Ensure()
    {
        foreach (var dir in new[] { Root, Secrets, Logs })
            Directory.CreateDirectory(dir);
        return this;
    }
}
