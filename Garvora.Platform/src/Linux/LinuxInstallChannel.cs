/*
 * Install channels that LinuxAutostart switches on to choose the Exec command.
 */
namespace Garvora.Platform.Linux;

/// <summary>Как установлено приложение.</summary>
public enum LinuxInstallChannel
{
    Unpacked = 0,
    Deb = 1,
    Snap = 2,
}
