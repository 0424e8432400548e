using Garvora.Platform.Linux;

namespace Garvora.Platform;

/// <summary>Установка пакетом: есть ли у приложения пакетное удостоверение и имя семейства пакета.</summary>
public sealed record PackageIdentity(bool IsPackaged, string? FamilyName);

/// <summary>Каталоги и удостоверение приложения под общим с Windows-телефоном именем; на Linux — <see cref="LinuxAppPaths"/>.</summary>
public static class WindowsAppPaths
{
    /// <inheritdoc cref="LinuxAppPaths.Package"/>
    public static PackageIdentity Package() => LinuxAppPaths.Package(Environment.GetEnvironmentVariable);
}
