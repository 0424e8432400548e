/*
 * Open chooses the secret backend, and FallbackSecretStore keeps one copy of each secret across
 * the Secret Service and the encrypted file. Reads try the service first and fall back to the file
 * when the service throws SecretServiceUnavailableException. A secret found only in the file is
 * moved into the service on read. Names whose write or move into the service failed are kept in
 * _stuckInFile. While a name is listed there, reads prefer its file copy. Each of the two warnings
 * is logged at most once per instance.
 */
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Secrets;

/// <summary>
/// Сборщик хранилища секретов Linux: Secret Service ↔ файл 0600.
/// </summary>
public static class LinuxSecrets
{
    public static (ISecretStore Store, SecretBackend Backend) Open(
        LinuxAppLayout layout,
        ICoreLog? log = null,
        SecretServiceStore? service = null)
    {
        log ??= NullCoreLog.Instance;
        var file = EncryptedFileSecretStore.For(layout);
        service ??= new SecretServiceStore(layout.App);
        // Probe is called only here, so a false result returns the file store alone and the
        // service is not tried again through it.
        if (service.Probe())
        {
            log.Info("secrets", "секреты — Secret Service сессии");
            return (new FallbackSecretStore(service, file, log), SecretBackend.SecretService);
        }
        log.Warn("secrets", "Secret Service недоступен — секреты в зашифрованном файле 0600 (слабее связки ключей: "
                            + "ключ выводится из machine-id и uid)");
        return (file, SecretBackend.EncryptedFile);
    }
}

/// <summary>
/// Связка основного хранилища и запасного: чтение проверяет оба; запись — как получится.
/// Секрет, найденный только в файле, при чтении переносится в Secret Service и удаляется из файла.
/// Неудачное удаление в Secret Service НЕ считается ошибкой.
/// </summary>
public sealed class FallbackSecretStore : ISecretStore
{
    private readonly ISecretStore _primary;
    private readonly EncryptedFileSecretStore _fallback;
    private readonly ICoreLog _log;
    /// <summary>
    /// Uses ordinal comparison and is also the lock object for every access to itself.
    /// </summary>
    private readonly HashSet<string> _stuckInFile = new(StringComparer.Ordinal);
    /// <summary>
    /// Stays 0 until the first warning. Interlocked.Exchange hands back the old value, so only the
    /// first caller to swap in 1 sees 0 and logs.
    /// </summary>
    private int _migrationWarned;
    private int _writeWarned;

    public FallbackSecretStore(ISecretStore primary, EncryptedFileSecretStore fallback, ICoreLog? log = null)
    {
        _primary = primary;
        _fallback = fallback;
        _log = log ?? NullCoreLog.Instance;
    }

    /// <summary>Секрет сейчас живёт в файле — записать его в Secret Service не удалось.</summary>
    internal bool IsStuckInFile(string name)
    {
        lock (_stuckInFile)
            return _stuckInFile.Contains(name);
    }

    public string? Read(string name)
    {
        bool stuck;
        lock (_stuckInFile)
            stuck = _stuckInFile.Contains(name);
        // After a failed write, the service may still hold an older value, so the file copy wins.
        // If that file copy is gone or unreadable, the mark is dropped and the service is read.
        if (stuck)
        {
            // выигрывает только та копия, что осталась в файле
            var fromFile = _fallback.Read(name);
            if (fromFile is not null)
                return fromFile;
            lock (_stuckInFile)
                _stuckInFile.Remove(name);
        }

        string? v;
        try
        {
            v = _primary.Read(name);
        }
        catch (SecretServiceUnavailableException ex)
        {
            _log.Warn("secrets", "Secret Service не ответил — читаю запасной файл", ex);
            // The file is read directly here, and no move is attempted while the service is
            // failing.
            return _fallback.Read(name);
        }

        if (v is not null)
            return v;

        var old = _fallback.Read(name);
        if (old is null)
            return null;

        try
        {
            // Writing before deleting means a failed service write leaves the file copy in place,
            // so the secret is not lost.
            _primary.Write(name, old); // один секрет — одна копия
            _fallback.Delete(name);
            _log.Info("secrets", "секрет «" + name + "» перенесён из файла в Secret Service");
        }
        catch (SecretServiceUnavailableException ex)
        {
            // Once marked, later reads return the file copy through the early branch and never
            // retry the move.
            lock (_stuckInFile)
                _stuckInFile.Add(name);
            if (Interlocked.Exchange(ref _migrationWarned, 1) == 0)
                _log.Warn("secrets", "перенос секрета в Secret Service не удался — остаётся в файле (до перезапуска больше не пробую)", ex);
        }

        return old;
    }

    public void Write(string name, string? value)
    {
        try
        {
            _primary.Write(name, value);
            _fallback.Delete(name);
            lock (_stuckInFile)
                _stuckInFile.Remove(name);
        }
        catch (SecretServiceUnavailableException ex)
        {
            // With a null value this deletes the file, through EncryptedFileSecretStore.Write.
            _fallback.Write(name, value);
            lock (_stuckInFile)
            {
                if (value is null)
                    _stuckInFile.Remove(name); // удалили секрет, а он числился в файле — больше не о чем
                else
                    _stuckInFile.Add(name);
            }
            if (Interlocked.Exchange(ref _writeWarned, 1) == 0)
                _log.Warn("secrets", "Secret Service не ответил — секрет записан в зашифрованный файл 0600 (дальше — без строки в журнале)", ex);
        }
    }

    public void Delete(string name)
    {
        lock (_stuckInFile)
            _stuckInFile.Remove(name);
        _fallback.Delete(name);
        // The file copy is removed first, and a service failure is only logged, so Delete does not
        // throw for an unavailable service.
        Primary(() => _primary.Delete(name));
    }

    public void Clear()
    {
        lock (_stuckInFile)
            _stuckInFile.Clear();
        _fallback.Clear();
        Primary(_primary.Clear);
    }

    /// <summary>
    /// Only SecretServiceUnavailableException is caught; any other exception reaches the caller.
    /// </summary>
    private void Primary(Action action)
    {
        try
        {
            action();
        }
        catch (SecretServiceUnavailableException ex)
        {
            _log.Warn("secrets", "Secret Service не ответил — удаление в связке ключей не выполнено", ex);
        }
    }
}
