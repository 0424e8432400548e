using Garvora.Core.Resources;
using Garvora.Platform.Notifications;

namespace Garvora.Platform.Linux.Resources;

/// <summary>The <c>/proc</c> file source the resource probe reads through: bounded reads, volume space.</summary>
public sealed class LinuxProcSource : ILinuxResourceSource
{
    public static readonly LinuxProcSource Instance = new();

    /// <summary>The biggest file the probe reads (a full maps listing is a few hundred KiB).</summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>Reads the file up to <see cref="MaxBytes"/>; <c>null</c> on any error (e.g. a file vanished mid-walk).</summary>
    public string? ReadText(string path)
    {
        try
        {
            // bufferSize 1 turns off FileStream's own buffering. /proc files report a size of
            // zero, so they are read until Read returns 0.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 1);
            var buffer = new byte[16 * 1024];
            using var output = new MemoryStream();
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, n);
                // Stops as soon as the data exceeds MaxBytes. A file of exactly MaxBytes is still
                // returned.
                if (output.Length > MaxBytes) return null; // a file this big is never one the probe wanted
            }
            // GetBuffer avoids a copy. The length limits decoding to the bytes actually written.
            return System.Text.Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Volume space at the nearest existing ancestor; garvora's data directory normally does not exist yet.</summary>
    public LinuxVolumeSpace? Space(string path)
    {
        try
        {
            var existing = ExistingAncestor(path);
            if (existing is null) return null;
            var info = new DriveInfo(existing);
            var total = info.TotalSize;
            var free = info.AvailableFreeSpace;
            // Free space is clamped to capacity. A zero capacity or negative free space gives
            // null.
            return total > 0 && free >= 0 ? new LinuxVolumeSpace(total, Math.Min(free, total)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The symlink's target with its relative directory joined; <c>null</c> when the path is not a symbolic link.</summary>
    public string? ResolveLink(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var target = info.LinkTarget;
            // A relative target resolves against the link's directory: /a/b/c → ../d gives /a/d.
            return target is null ? null : Path.GetFullPath(target, Path.GetDirectoryName(path) ?? "/");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Whether the path is a regular file; directories and vanished entries are <c>false</c>.</summary>
    public bool FileExists(string path) => File.Exists(path);

    /// <summary>The names under the directory; empty on a missing or unreadable one.</summary>
    public IReadOnlyList<string> List(string directory)
    {
        try
        {
            if (!Directory.Exists(directory)) return [];
            var names = new List<string>();
            // OfType drops names that GetFileName returned as null.
            names.AddRange(Directory.EnumerateFileSystemEntries(directory)
                .Select(Path.GetFileName).OfType<string>());

            return names;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Walks up to the nearest directory that exists; <c>null</c> only for pathless input.</summary>
    public static string? ExistingAncestor(string path)
    {
        var full = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(full) && !Directory.Exists(full)) full = Path.GetDirectoryName(full)!;
        return string.IsNullOrEmpty(full) ? null : full;
    }
}

/// <summary>One volume's capacity and free space — the inputs of the disk attribution.</summary>
public readonly record struct LinuxVolumeSpace(long Capacity, long Free);
