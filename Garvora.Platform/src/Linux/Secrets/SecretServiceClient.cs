#pragma warning disable CA1416 // бэкенд выбирается только внутри Linux-условия

using Tmds.DBus.Protocol;

namespace Garvora.Platform.Linux.Secrets;

/// <summary>
/// Минимум org.freedesktop.Secret.Service ровно под нужды секрет-хранилища: открыть сеанс,
/// найти / создать / прочитать / удалить элемент.
///
/// <para>Сеанс открывается с алгоритмом plain: значения идут открытым текстом между процессами
/// пользователя внутри одной сессионной шины — как в принятой модели secret-tool / libsecret.</para>
/// </summary>
internal sealed class SecretServiceClient : IDisposable
{
  internal const string BusName = "org.freedesktop.secrets";
  internal const string ServicePath = "/org/freedesktop/secrets";
  internal const string IService = "org.freedesktop.Secret.Service";
  internal const string ICollection = "org.freedesktop.Secret.Collection";
  internal const string IItem = "org.freedesktop.Secret.Item";
  internal const string IPrompt = "org.freedesktop.Secret.Prompt";
  /// <summary>«Объекта нет»: сервис не создаёт диалоги (уже отпер или нечего отпирать).</summary>
  internal const string NoObject = "/";

  private readonly DBusConnection _c;
  private readonly TimeSpan _promptTimeout;
  /// <summary>
  /// Stays "/" until OpenSession answers. Every secret sent or read names this session.
  /// </summary>
  private string _session = NoObject;

  private SecretServiceClient(DBusConnection c, TimeSpan promptTimeout)
  {
    _c = c;
    _promptTimeout = promptTimeout;
  }

  /// <summary>
  /// Подключается к сессионной шине и открывает сеанс (алгоритм plain: значения
  /// не защищены поверх шины — доверяем шине пользователя).
  /// </summary>
  public static async Task<SecretServiceClient> ConnectAsync(string address, TimeSpan promptTimeout, CancellationToken ct)
  {
    if (string.IsNullOrEmpty(address))
      throw new SecretServiceUnavailableException("нет сессионной шины D-Bus (DBUS_SESSION_BUS_ADDRESS)");

    DBusConnection c = new(address);
    SecretServiceClient client = new(c, promptTimeout);
    try
    {
      await c.ConnectAsync().AsTask().WaitAsync(ct).ConfigureAwait(false);
      string session = await c.CallMethodAsync(client.OpenSessionMessage(), static (Message m, object? _) =>
      {
        // Первым идёт вариант output (при plain — пустая строка), затем путь сеанса.
        Reader r = m.GetBodyReader();
        r.ReadVariantValue();
        return r.ReadObjectPathAsString();
      }).WaitAsync(ct).ConfigureAwait(false);
      client._session = session;
      return client;
    }
    catch (Exception e) when (e is IOException or System.Net.Sockets.SocketException or DBusExceptionBase or InvalidOperationException)
    {
      // Closes the half-opened connection, then reports the failure as the service being
      // unavailable.
      client.Dispose();
      throw new SecretServiceUnavailableException("Secret Service не ответил: " + e.Message, e);
    }
  }

  public void Dispose() => _c.Dispose();

  /// <summary>Элементы, сопоставимые ВСЕМ атрибутам (запертые перед этим отпираются).</summary>
  public async Task<IReadOnlyList<string>> SearchAsync(IReadOnlyDictionary<string, string> attributes, CancellationToken ct)
  {
    (List<string> unlocked, List<string> locked) = await Call(SearchItemsMessage(attributes), static (Message m, object? _) =>
    {
      Reader r = m.GetBodyReader();
      // SearchItems answers the unlocked array first, then the locked one. Both reads advance the
      // same reader, and tuple elements are evaluated left to right.
      return (ReadPaths(ref r), ReadPaths(ref r));
    }, ct).ConfigureAwait(false);

    if (locked.Count == 0)
      return unlocked;

    // Only locked matches go to Unlock, so a search whose matches are all unlocked never shows a
    // dialog.
    IReadOnlyList<string> opened = await UnlockAsync(locked, ct).ConfigureAwait(false);
    return [.. unlocked, .. opened];
  }

  /// <summary>Значение элемента (байты).</summary>
  public Task<byte[]> GetSecretAsync(string item, CancellationToken ct) => Call(
    Method(item, IItem, "GetSecret", "o", (ref MessageWriter w) => w.WriteObjectPath(_session)),
    static (Message m, object? _) =>
    {
      Reader r = m.GetBodyReader();
      // The reply is one (oayays) Secret struct. The session path and parameters are skipped, the
      // value is returned and the content type is left unread.
      r.AlignStruct();
      r.ReadObjectPath();
      r.ReadArrayOfByte();
      return r.ReadArrayOfByte();
    }, ct);

  /// <summary>Создаёт (или заменяет — replace=true, атрибуты уникальны) item в коллекции по умолчанию.</summary>
  public async Task CreateItemAsync(string label, IReadOnlyDictionary<string, string> attributes, byte[] value, CancellationToken ct)
  {
    string collection = await DefaultCollectionAsync(ct).ConfigureAwait(false);
    string prompt = await Call(
      CreateItemMessage(collection, label, attributes, value),
      static (Message m, object? _) =>
      {
        Reader r = m.GetBodyReader();
        // CreateItem answers (item, prompt). Only the prompt path is needed; "/" there means the
        // item is already stored.
        r.ReadObjectPath();
        return r.ReadObjectPathAsString();
      }, ct).ConfigureAwait(false);
    await PromptAsync(prompt, ct).ConfigureAwait(false);
  }

  public async Task DeleteAsync(string item, CancellationToken ct)
  {
    string prompt = await Call(Method(item, IItem, "Delete", ""), static (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString(), ct).ConfigureAwait(false);
    await PromptAsync(prompt, ct).ConfigureAwait(false);
  }

  /// <summary>Путь коллекции с псевдонимом default, без отпирания; «/» — такой коллекции нет.</summary>
  public Task<string> DefaultAliasAsync(CancellationToken ct) =>
    Call(Method(ServicePath, IService, "ReadAlias", "s", (ref MessageWriter w) => w.WriteString("default")), static (Message m, object? _) => m.GetBodyReader().ReadObjectPathAsString(), ct);

  /// <summary>
  /// Путь коллекции по умолчанию. Если коллекции нет — ошибка; запертую коллекцию
  /// пробует отпереть.
  /// </summary>
  private async Task<string> DefaultCollectionAsync(CancellationToken ct)
  {
    string path = await DefaultAliasAsync(ct).ConfigureAwait(false);
    // ReadAlias answers "/" when no collection carries the "default" alias.
    if (path == NoObject)
      throw new SecretServiceUnavailableException("у Secret Service нет коллекции по умолчанию (связка ключей не создана)");

    bool locked = await Call(
      Method(path, "org.freedesktop.DBus.Properties", "Get", "ss", (ref MessageWriter w) => { w.WriteString(ICollection); w.WriteString("Locked"); }),
      static (Message m, object? _) => m.GetBodyReader().ReadVariantValue().GetBool(), ct).ConfigureAwait(false);
    if (locked)
      locked = (await UnlockAsync([path], ct).ConfigureAwait(false)).Count == 0;
    if (locked)
      throw new SecretServiceUnavailableException("коллекция по умолчанию заблокирована, пользователь её не открыл");
    return path;
  }

  /// <summary>Отпирает объекты; если сервис выдал диалог — показываем его пользователю и ждём Completed.</summary>
  private async Task<IReadOnlyList<string>> UnlockAsync(IReadOnlyList<string> objects, CancellationToken ct)
  {
    (List<string> unlocked, string prompt) = await Call(
      Method(ServicePath, IService, "Unlock", "ao", (ref MessageWriter w) => WritePaths(ref w, objects)),
      static (Message m, object? _) =>
      {
        Reader r = m.GetBodyReader();
        return (ReadPaths(ref r), r.ReadObjectPathAsString());
      }, ct).ConfigureAwait(false);

    if (prompt == NoObject) return unlocked;
    // A prompt that was not dismissed counts as unlocking every requested object. A dismissed or
    // timed-out prompt leaves only the paths the service unlocked at once.
    return await PromptAsync(prompt, ct).ConfigureAwait(false) ? objects : unlocked;
  }

  /// <summary>Выполняет диалог Secret Service и ждёт Completed; true — диалог не отклонён.</summary>
  private async Task<bool> PromptAsync(string prompt, CancellationToken ct)
  {
    if (prompt == NoObject) return true;

    // Continuations run off the thread that delivers the signal, so awaiting code does not run
    // inside the connection's signal handler.
    TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    // Подписку делаем ДО вызова Prompt: сигнал может прийти сразу после ответа на метод.
    IDisposable? watch = await _c.WatchSignalAsync<bool>(
      sender: null, path: prompt, @interface: IPrompt, signal: "Completed",
      reader: static (m, _) => m.GetBodyReader().ReadBool(),
      handler: n =>
      {
        // The watch ended without a Completed signal. A failure surfaces as an error and a plain
        // end counts as dismissal. TrySet keeps only the first outcome, so later notifications
        // change nothing.
        if (n.IsCompletion)
        {
          if (n.Exception is { } ex) done.TrySetException(new SecretServiceUnavailableException("запрос Secret Service прерван", ex));
          else done.TrySetResult(false);
        }
        else if (n.HasValue)
          done.TrySetResult(!n.Value);
      }, ObserverFlags.None, false, null).ConfigureAwait(false);
    try
    {
      // The argument is a window id; an empty string gives the dialog no parent window.
      await Call(Method(prompt, IPrompt, "Prompt", "s", (ref MessageWriter w) => w.WriteString("")), static (_, _) => true, ct).ConfigureAwait(false);

      // Без таймаута диалог, на который никто не ответит (сервис умер, нет
      // GUI-сессии), подвесил бы вызывающего — ждём конечное время.
      try { return await done.Task.WaitAsync(_promptTimeout, ct).ConfigureAwait(false); }
      catch (TimeoutException) { return false; }
    }
    finally
    {
      watch?.Dispose();
    }
  }

  private async Task<T> Call<T>(MessageBuffer message, MessageValueReader<T> reader, CancellationToken ct)
  {
    try
    {
      // On cancellation WaitAsync only stops waiting. D-Bus and I/O failures become the
      // unavailable error; other exceptions pass through unchanged.
      return await _c.CallMethodAsync(message, reader).WaitAsync(ct).ConfigureAwait(false);
    }
    catch (Exception e) when (e is DBusExceptionBase or IOException)
    {
      throw new SecretServiceUnavailableException("Secret Service: " + e.Message, e);
    }
  }

  private delegate void BodyWriter(ref MessageWriter w);

  private MessageBuffer Method(string path, string iface, string member, string signature, BodyWriter? body = null)
  {
    MessageWriter w = _c.GetMessageWriter();
    try
    {
      // An empty signature marks a call without arguments and is passed as null.
      w.WriteMethodCallHeader(BusName, path, iface, member, signature: signature.Length == 0 ? null : signature);
      body?.Invoke(ref w);
      return w.CreateMessage();
    }
    finally
    {
      w.Dispose();
    }
  }

  private MessageBuffer OpenSessionMessage() => Method(ServicePath, IService, "OpenSession", "sv", (ref MessageWriter w) =>
  {
    w.WriteString("plain");
    // The plain algorithm takes an empty string as its input.
    w.WriteVariantString("");
  });

  private MessageBuffer SearchItemsMessage(IReadOnlyDictionary<string, string> attributes) =>
    Method(ServicePath, IService, "SearchItems", "a{ss}", (ref MessageWriter w) => WriteStringDict(ref w, attributes));

  /// <summary>
  /// CreateItem(a{sv} properties, (oayays) secret, b replace): метка и атрибуты — свойства
  /// элемента, значение — в секрете текущего сеанса (параметры пустые, как при plain).
  /// </summary>
  private MessageBuffer CreateItemMessage(string collection, string label, IReadOnlyDictionary<string, string> attributes, byte[] value) =>
    Method(collection, ICollection, "CreateItem", "a{sv}(oayays)b", (ref MessageWriter w) =>
    {
      ArrayStart dict = w.WriteDictionaryStart();
      w.WriteDictionaryEntryStart();
      w.WriteString("org.freedesktop.Secret.Item.Label");
      w.WriteVariantString(label);
      w.WriteDictionaryEntryStart();
      w.WriteString("org.freedesktop.Secret.Item.Attributes");
      // A variant is its signature followed by the value, so the a{ss} dictionary is written by
      // hand after the signature.
      w.WriteSignature("a{ss}");
      WriteStringDict(ref w, attributes);
      w.WriteDictionaryEnd(dict);
      w.WriteStructureStart();
      w.WriteObjectPath(_session);
      // Parameters stay empty with the plain algorithm.
      w.WriteArray(Array.Empty<byte>());
      w.WriteArray(value);
      w.WriteString("text/plain; charset=utf8");
      w.WriteBool(true); // replace: элемент с теми же атрибутами обновляем
    });

  private static void WriteStringDict(ref MessageWriter w, IReadOnlyDictionary<string, string> dict)
  {
    ArrayStart d = w.WriteDictionaryStart();
    foreach ((string k, string v) in dict)
    {
      w.WriteDictionaryEntryStart();
      w.WriteString(k);
      w.WriteString(v);
    }
    w.WriteDictionaryEnd(d);
  }

  private static void WritePaths(ref MessageWriter w, IReadOnlyList<string> paths)
  {
    ArrayStart a = w.WriteArrayStart(DBusType.ObjectPath);
    foreach (string p in paths)
      w.WriteObjectPath(p);
    w.WriteArrayEnd(a);
  }

  private static List<string> ReadPaths(ref Reader r)
  {
    List<string> res = [];
    // An empty array gives an empty list.
    ArrayEnd end = r.ReadArrayStart(DBusType.ObjectPath);
    while (r.HasNext(end))
      res.Add(r.ReadObjectPathAsString());
    return res;
  }
}
