namespace Garvora.Tests.Platform;

/// <summary>A private temp directory removed after the test.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("garvora-t-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    /// <summary>An environment reader over the given variables only.</summary>
    public static Func<string, string?> Env(params (string Name, string Value)[] vars)
        => name => vars.FirstOrDefault(v => v.Name == name).Value;

    public void Dispose() => Directory.Delete(Path, true);
}
