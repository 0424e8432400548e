using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Garvora.Core.Platform;

namespace Garvora.Platform.Linux.Secrets;

/// <summary>
/// Запасное хранилище секретов: файл на секрет в <c>$XDG_DATA_HOME/&lt;app&gt;/secrets</c> (0700/0600),
/// содержимое в конверте AES-GCM под ключом, выведенным HKDF из machine-id и uid.
/// </summary>
/// <remarks>
/// Слабее связки ключей/Secret Service: любой процесс того же пользователя с доступом к этому каталогу
/// может получить ключ. Это осознанный компромисс «без D-Bus-сессионки» — а не настоящий секрет.
/// Защита самого файла — только от других пользователей (режимы). Имя ключа подмешивается в AAD, поэтому
/// конверт нельзя переложить под другим именем.
/// </remarks>
public sealed partial class EncryptedFileSecretStore : ISecretStore
{
    /// <summary>
    /// File layout is a 4-byte magic, a 12-byte nonce, a 16-byte tag, then ciphertext as long as
    /// the UTF-8 plaintext. A 5-byte secret makes a 37-byte file.
    /// </summary>
    private static readonly byte[] Magic = "CNS1"u8.ToArray();
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const UnixFileMode PrivateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private readonly string _dir;
    private readonly string _app;
    private readonly Func<byte[]> _machineId;
    private readonly object _lock = new();
    private byte[]? _key;

    public EncryptedFileSecretStore(string directory, string app, Func<byte[]>? machineId = null)
    {
        _dir = directory;
        _app = app;
        _machineId = machineId ?? MachineId.Read;
    }

    public static EncryptedFileSecretStore For(LinuxAppLayout layout)
        => new(layout.Data.Secrets, layout.App);

    public string? Read(string name)
    {
        var file = PathOf(name);
        lock (_lock)
        {
            if (!File.Exists(file))
                return null;
            try
            {
                var blob = File.ReadAllBytes(file);
                // A file shorter than the 32-byte header, or with other magic, reads as "no
                // secret". An empty value is exactly 32 bytes and decrypts to "".
                if (blob.Length < Magic.Length + NonceSize + TagSize ||
                    !blob.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                    return null;
                var nonce = blob.AsSpan(Magic.Length, NonceSize);
                var tag = blob.AsSpan(Magic.Length + NonceSize, TagSize);
                var cipher = blob.AsSpan(Magic.Length + NonceSize + TagSize);
                var plain = new byte[cipher.Length];
                using var gcm = new AesGcm(Key(), TagSize);
                // The name is the associated data, so a file renamed to another secret fails the
                // tag check and returns null.
                gcm.Decrypt(nonce, cipher, tag, plain, Encoding.UTF8.GetBytes(name));
                return Encoding.UTF8.GetString(plain);
            }
            catch (CryptographicException)
            {
                // Подделан, другой пользователь/машина, или ключ не тот — для вызывающего это «секрета нет».
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    public void Write(string name, string? value)
    {
        if (value is null)
        {
            Delete(name);
            return;
        }
        var file = PathOf(name);
        lock (_lock)
        {
            var plain = Encoding.UTF8.GetBytes(value);
            var blob = new byte[Magic.Length + NonceSize + TagSize + plain.Length];
            Magic.CopyTo(blob, 0);
            var nonce = blob.AsSpan(Magic.Length, NonceSize);
            // A fresh random nonce on every write, since GCM must never reuse a nonce under the
            // same key.
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(Key(), TagSize);
            gcm.Encrypt(
                nonce,
                plain,
                blob.AsSpan(Magic.Length + NonceSize + TagSize),
                blob.AsSpan(Magic.Length + NonceSize, TagSize),
                Encoding.UTF8.GetBytes(name));
            // The blob is complete before the old file is touched, so a throw above leaves the
            // previous value intact.
            WritePrivate(file, blob);
        }
    }

    public void Delete(string name)
    {
        var file = PathOf(name);
        lock (_lock)
            File.Delete(file); // нет файла — тихо
    }

    public void Clear()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_dir))
                return;
            foreach (var f in Directory.EnumerateFiles(_dir, "*.sec"))
                File.Delete(f);
            // ключ (.salt) не трогаем: он общий для всех секретов и привязан к машине+юзеру, сброс не нужен
        }
    }

    public IReadOnlyList<string> Names()
    {
        lock (_lock)
        {
            if (!Directory.Exists(_dir))
                return Array.Empty<string>();
            // Only names that pass SafeName are listed, so each one can be passed back to Read
            // without throwing.
            return Directory.EnumerateFiles(_dir, "*.sec")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => SafeName().IsMatch(n))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }
    }

    /// <summary>Ключ выводится единожды на процесс и сохраняется соль в каталоге секретов.</summary>
    private byte[] Key()
    {
        // Key is called only under _lock, so two first calls can't each create a different salt.
        // The key is cached for this instance's lifetime.
        if (_key is not null)
            return _key;
        LinuxAppPaths.EnsurePrivateDirectory(_dir);
        var saltFile = Path.Combine(_dir, ".salt");
        byte[] salt;
        // A salt of any length other than 32 is replaced. That yields a new key, and every
        // existing .sec then reads as null.
        if (File.Exists(saltFile) && File.ReadAllBytes(saltFile) is { Length: 32 } s)
            salt = s;
        else
        {
            salt = RandomNumberGenerator.GetBytes(32);
            WritePrivate(saltFile, salt);
        }
        // The machine id plus ":" and the uid means the same directory copied to another machine
        // or user derives a different key.
        var ikm = _machineId().Concat(Encoding.UTF8.GetBytes(":" + LinuxUser.Uid())).ToArray();
        // Changing this info string changes the key and orphans every stored secret.
        _key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, salt, Encoding.UTF8.GetBytes("garvora-" + _app + "-secrets-v1"));
        return _key;
    }

    private void WritePrivate(string path, byte[] bytes)
    {
        LinuxAppPaths.EnsurePrivateDirectory(_dir);
        var tmp = path + ".tmp";
        // Clears a temp file left by an interrupted write, because CreateNew throws if it exists.
        File.Delete(tmp);
        using (var fs = new FileStream(tmp, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew,
                   Access = FileAccess.Write,
                   Share = FileShare.None,
                   UnixCreateMode = PrivateMode,
               }))
        {
            fs.Write(bytes);
            fs.Flush(flushToDisk: true);
        }
        // The rename replaces the file in one step, so a reader sees the old or the new contents,
        // never a partial file.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Имена секретов идут в имя файла — ограничиваем набор, чтобы не разбирать путь с traversal.</summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$")]
    internal static partial Regex SafeName();

    private string PathOf(string name)
    {
        // Allows 1–64 chars of lowercase letters, digits, '.', '_' and '-', starting with a letter
        // or digit. "../x" or "A" throw.
        if (!SafeName().IsMatch(name))
            throw new ArgumentException($"Недопустимое имя секрета: '{name}'", nameof(name));
        return Path.Combine(_dir, name + ".sec");
    }
}

/// <summary>
/// Идентификатор машины для привязки ключа запасного хранилища. /etc/machine-id привязывает секрет к
/// конкретной системе (скопировать каталог секретов на другую машину — и ключа не выведется).
/// </summary>
public static class MachineId
{
    public static byte[] Read()
    {
        foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                var id = File.ReadAllText(p).Trim();
                // Empty or truncated contents fall through to the next candidate path.
                if (id.Length >= 16)
                    return Encoding.ASCII.GetBytes(id);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Фиксированная константа: привязка ключа к машине в этом случае ослаблена.
        return "no-machine-id"u8.ToArray();
    }
}
