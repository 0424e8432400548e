namespace Garvora.Platform.Linux.Secrets;

/// <summary>Сервис связки ключей (org.freedesktop.secrets) отсутствует или не ответил.</summary>
public sealed class SecretServiceUnavailableException : Exception
{
    /// <summary>
    /// FallbackSecretStore catches only this type to fall back to the file.
    /// </summary>
    public SecretServiceUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}
