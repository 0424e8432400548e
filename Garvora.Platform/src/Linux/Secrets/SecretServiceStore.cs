using System.Text;
using Garvora.Core.Platform;

namespace Garvora.Platform.Linux.Secrets;

/// <summary>
/// Хранилище секретов поверх <b>org.freedesktop.Secret.Service</b> — того же сервиса, которым
/// пользуется libsecret (GNOME Keyring / KDE Wallet по D-Bus).
///
/// <para>Элементы помечаются атрибутами <c>xdg:schema</c>, <c>application</c> и <c>name</c>,
/// так что секреты разных приложений не смешиваются.</para>
/// </summary>
public sealed class SecretServiceStore : ISecretStore
{
  /// <summary>Значение атрибута <c>xdg:schema</c>.</summary>
  public const string Schema = "com.garvora.Secret";

  private readonly string _app;
  private readonly Func<string> _address;
  private readonly TimeSpan _timeout;
  private readonly TimeSpan _promptTimeout;

  /// <param name="app">Имя приложения (атрибут application).</param>
  /// <param name="address">Адрес сессионной шины; по умолчанию — из окружения.</param>
  /// <param name="timeout">На подключение, без учёта ожидания диалога пользователя.</param>
  /// <param name="promptTimeout">Сколько ждём диалог (unlock/createItem); после истечения диалог считается отклонённым.</param>
  public SecretServiceStore(string app, Func<string>? address = null, TimeSpan? timeout = null, TimeSpan? promptTimeout = null)
  {
    _app = app;
    // A missing session address becomes "", which ConnectAsync rejects as unavailable.
    _address = address ?? (() => Tmds.DBus.Protocol.DBusAddress.Session ?? "");
    _timeout = timeout ?? TimeSpan.FromSeconds(10);
    _promptTimeout = promptTimeout ?? TimeSpan.FromMinutes(2);
  }

  /// <inheritdoc/>
  public bool Probe()
  {
    try
    {
      // Connects, opens a session and reads the default alias; nothing is unlocked. A keyring
      // without a default collection has nowhere to write, so it counts as unavailable.
      return Run(static async (c, ct) => await c.DefaultAliasAsync(ct).ConfigureAwait(false) != SecretServiceClient.NoObject);
    }
    catch (SecretServiceUnavailableException)
    {
      return false;
    }
  }

  /// <inheritdoc/>
  public string? Read(string name)
  {
    Check(name);
    return Run(async (c, ct) =>
    {
      IReadOnlyList<string> items = await c.SearchAsync(Attributes(name), ct).ConfigureAwait(false);
      // Only the first match is read; no match gives null.
      foreach (string item in items)
        return Encoding.UTF8.GetString(await c.GetSecretAsync(item, ct).ConfigureAwait(false));
      return (string?)null;
    });
  }

  /// <inheritdoc/>
  public void Write(string name, string? value)
  {
    Check(name);
    if (value is null)
    {
      Delete(name);
      return;
    }

    Run(async (c, ct) =>
    {
      // With replace=true, an item with the same attributes is overwritten. The label is what the
      // keyring shows.
      await c.CreateItemAsync($"Garvora {_app}: {name}", Attributes(name), Encoding.UTF8.GetBytes(value), ct).ConfigureAwait(false);
      return true;
    });
  }

  /// <inheritdoc/>
  public void Delete(string name)
  {
    Check(name);
    Run(async (c, ct) =>
    {
      IReadOnlyList<string> items = await c.SearchAsync(Attributes(name), ct).ConfigureAwait(false);
      foreach (string item in items)
        await c.DeleteAsync(item, ct).ConfigureAwait(false);
      return true;
    });
  }

  /// <inheritdoc/>
  public void Clear()
  {
    Run(async (c, ct) =>
    {
      // Matches on schema and application only. Every name of this app is removed, and entries of
      // other apps stay.
      IReadOnlyList<string> items = await c.SearchAsync(AppAttributes(), ct).ConfigureAwait(false);
      foreach (string item in items)
        await c.DeleteAsync(item, ct).ConfigureAwait(false);
      return true;
    });
  }

  internal Dictionary<string, string> AppAttributes() => new(StringComparer.Ordinal)
  {
    ["xdg:schema"] = Schema,
    ["application"] = "garvora-" + _app,
  };

  internal Dictionary<string, string> Attributes(string name)
  {
    // Each call builds a fresh dictionary, so adding "name" leaves no shared state.
    Dictionary<string, string> a = AppAttributes();
    a["name"] = name;
    return a;
  }

  private static void Check(string name)
  {
    // Names must match the same pattern as in the encrypted file store.
    if (!EncryptedFileSecretStore.SafeName().IsMatch(name))
      throw new ArgumentException($"Недопустимое имя секрета: '{name}'", nameof(name));
  }

  /// <summary>
  /// Подключение ограничено таймаутом операции, вся операция — им же плюс временем ожидания диалога.
  /// Выполняется на пуле потоков: вызывающий — синхронный код.
  /// </summary>
  private T Run<T>(Func<SecretServiceClient, CancellationToken, Task<T>> action)
  {
    // Runs on the thread pool, so blocking with GetResult does not deadlock on a caller's
    // synchronization context.
    Task<T> task = Task.Run(async () =>
    {
      using CancellationTokenSource cts = new(_timeout + _promptTimeout);
      using SecretServiceClient client = await SecretServiceClient.ConnectAsync(_address(), _promptTimeout, cts.Token)
        .WaitAsync(_timeout, cts.Token).ConfigureAwait(false);
      return await action(client, cts.Token).ConfigureAwait(false);
    });
    try
    {
      // GetResult rethrows the original exception rather than an AggregateException, so the filter
      // below sees timeouts and cancellation directly.
      return task.GetAwaiter().GetResult();
    }
    catch (Exception ex) when (ex is TimeoutException or OperationCanceledException)
    {
      throw new SecretServiceUnavailableException("Secret Service не ответил вовремя", ex);
    }
  }

}
