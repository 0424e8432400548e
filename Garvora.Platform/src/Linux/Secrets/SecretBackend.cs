namespace Garvora.Platform.Linux.Secrets;

/// <summary>Где хранятся секреты.</summary>
public enum SecretBackend
{
    /// <summary>
    /// Explicit values keep the numbering fixed if members are reordered.
    /// </summary>
    SecretService = 0,
    EncryptedFile = 1,
}
