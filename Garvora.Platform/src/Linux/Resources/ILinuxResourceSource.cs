namespace Garvora.Platform.Linux.Resources;

/// <summary>Доступ к файловой системе для сбора сведений о ресурсах машины.</summary>
public interface ILinuxResourceSource
{
    /// <summary>
    /// The three nullable results let a lookup report that nothing was found.
    /// </summary>
    string? ReadText(string path);

    LinuxVolumeSpace? Space(string path);

    string? ResolveLink(string path);

    bool FileExists(string path);

    IReadOnlyList<string> List(string directory);
}
