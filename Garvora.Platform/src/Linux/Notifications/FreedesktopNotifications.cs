/*
 * Sends desktop notifications over the D-Bus session bus and raises the server's signals as .NET
 * events. Every public call first gets the shared connection from ConnectAsync, which connects
 * lazily and subscribes to ActionInvoked, NotificationClosed and ActivationToken before it stores
 * the connection in _c. Each message is built fresh by Method or NotifyMessage and sent through
 * Call, which turns bus failures into NotificationsUnavailableException. When the connection
 * breaks, Drop clears _c and disposes the subscriptions, so the next call reconnects. Dispose
 * drops the connection for good and blocks later connects.
 */
using Tmds.DBus.Protocol;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Notifications;

/// dbus-клиент freedesktop.Notifications поверх Tmds.DBus: на сессионной шине, у .desktop.
/// Сигналы ActionInvoked/Closed и ActivationToken приходят не по обещанию, а линией:
/// обработчик срабатывает тем чаще, чем чаще сервер пишет в шину,
/// а не один раз за наш вызов.
public sealed class FreedesktopNotifications : INotificationBus, IDisposable
{
	public const string BusName = "org.freedesktop.Notifications";
	public const string ObjectPath = "/org/freedesktop/Notifications";
	public const string Interface = "org.freedesktop.Notifications";
	/// <summary>
	/// Action key the notification spec reserves for a click on the notification body rather than
	/// on a button.
	/// </summary>
	public const string DefaultAction = "default";

	private readonly string _address;
	private readonly ICoreLog _log;
	private readonly
	#pragma warning disable IDE0330
	SemaphoreSlim _connectLock = new(1, 1);
	#pragma warning restore IDE0330
	/// <summary>
	/// Subscription handles from WatchSignalAsync, which belong to the connection in _c and are
	/// disposed together with it in Drop.
	/// </summary>
	private readonly List<IDisposable> _watches = [];
	private DBusConnection?
	#pragma warning disable IDE0330
	_c;
	#pragma warning restore IDE0330
	private bool _disposed;

	public FreedesktopNotifications(string? address = null, ICoreLog? log = null)
	{
		// An explicit address wins over the environment; if neither is set the address stays empty
		// and ConnectAsync throws before it opens anything.
		_address = address ?? Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS") ?? "";
		_log = log ?? NullCoreLog.Instance;
	}

	/// Сигнал ActionInvoked: (id, action-key).
	public event Action<uint, string>? ActionInvoked;
	/// Сигнал NotificationClosed: (id, причина).
	public event Action<uint, NotificationCloseReason>? Closed;
	/// Сигнал ActivationToken: (id, token). Токен — повод вернуть окно на передний план.
	public event Action<uint, string>? ActivationToken;

	public async Task<uint> NotifyAsync(FreedesktopNotification n, CancellationToken ct = default)
	{
		var c = await ConnectAsync(ct).ConfigureAwait(false);
		return await Call(c, NotifyMessage(c, n), (m, _) => m.GetBodyReader().ReadUInt32(), ct).ConfigureAwait(false);
	}

	public async Task CloseAsync(uint id, CancellationToken ct = default)
	{
		// Zero is treated as no notification, so no bus round trip is made.
		if (id == 0) return;
		var c = await ConnectAsync(ct).ConfigureAwait(false);
		await Call(c, Method(c, "CloseNotification", "u", (ref MessageWriter w) => w.WriteUInt32(id)), (_, _) => true, ct).ConfigureAwait(false);
	}

	public async Task<IReadOnlyList<string>> CapabilitiesAsync(CancellationToken ct = default)
	{
		var c = await ConnectAsync(ct).ConfigureAwait(false);
		return await Call(c, Method(c, "GetCapabilities"), (m, _) => m.GetBodyReader().ReadArrayOfString(), ct).ConfigureAwait(false);
	}

	public async Task<(string Name, string Vendor, string Version, string Spec)> ServerInformationAsync(CancellationToken ct = default)
	{
		var c = await ConnectAsync(ct).ConfigureAwait(false);
		return await Call(c, Method(c, "GetServerInformation"), (m, _) => {
			var r = m.GetBodyReader();
			return (r.ReadString(), r.ReadString(), r.ReadString(), r.ReadString());
		}, ct).ConfigureAwait(false);
	}

	public void Dispose()
	{
		// The flag is set before Drop so that any ConnectAsync after this point throws
		// ObjectDisposedException instead of reconnecting.
		_disposed = true;
		Drop();
		_connectLock.Dispose();
	}

	/// Подключение вместе с подписками на сигналы.
	private async Task<DBusConnection> ConnectAsync(CancellationToken ct)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		// Fast path without the lock; a connection is only published once all three signal
		// subscriptions exist.
		if (_c is { } x) return x;
		if (string.IsNullOrEmpty(_address))
			throw new NotificationsUnavailableException("нет сессионной шины D-Bus (DBUS_SESSION_BUS_ADDRESS)", null);
		await _connectLock.WaitAsync(ct).ConfigureAwait(false);
		try {
			// Second check under the lock: concurrent first callers wait here and then reuse the
			// connection the winner created.
			if (_c is { } y) return y;
			DBusConnection c = new(_address);
			try {
				await c.ConnectAsync().AsTask().WaitAsync(ct).ConfigureAwait(false);
				_watches.Add(await c.WatchSignalAsync(
					null,
					ObjectPath,
					Interface,
					"ActionInvoked",
					(m, _) => { var r = m.GetBodyReader(); return (r.ReadUInt32(), r.ReadString()); },
					(s) => {
						// A non-value notification is an error or completion of the signal stream;
						// only this subscription forwards it to Lost.
						if (s.HasValue) {
							ActionInvoked?.Invoke(s.Value.Item1, s.Value.Item2);
							return;
						}
						Lost(s);
					},
					ObserverFlags.None,
					false,
					null).ConfigureAwait(false));
				_watches.Add(await c.WatchSignalAsync(
					null,
					ObjectPath,
					Interface,
					"NotificationClosed",
					(m, _) => { var r = m.GetBodyReader(); return (r.ReadUInt32(), r.ReadUInt32()); },
					(s) => {
						// The raw uint is cast unchecked, so a reason outside the enum arrives as
						// an undefined enum value.
						if (s.HasValue) Closed?.Invoke(s.Value.Item1, (NotificationCloseReason)s.Value.Item2);
					},
					ObserverFlags.None,
					false,
					null).ConfigureAwait(false));
				_watches.Add(await c.WatchSignalAsync(
					null,
					ObjectPath,
					Interface,
					"ActivationToken",
					(m, _) => { var r = m.GetBodyReader(); return (r.ReadUInt32(), r.ReadString()); },
					(s) => {
						if (s.HasValue) ActivationToken?.Invoke(s.Value.Item1, s.Value.Item2);
					},
					ObserverFlags.None,
					false,
					null).ConfigureAwait(false));
				_c = c;
				return c;
			} catch (Exception ex) when (ex is DBusExceptionBase or IOException or
				                           System.Net.Sockets.SocketException or InvalidOperationException) {
				// The half-built connection is disposed so a later call starts from scratch; _c is
				// still null here.
				c.Dispose();
				throw new NotificationsUnavailableException($"сессионная шина не ответила: {ex.Message}", ex);
			}
		} finally {
			_connectLock.Release();
		}
	}

	/// Соединение оборвалось — подписки мертвы, следующий вызов подключается заново.
	private void Lost<T>(Notification<T> s)
	{
		// Errors that do not complete the stream are ignored; only a completion means the
		// connection is gone.
		if (!s.IsCompletion) return;
		if (s.Exception is { } ex) _log.Warn("notify", "соединение с сервером уведомлений потеряно", ex);
		Drop();
	}

	private void Drop()
	{
		// Interlocked.Exchange hands the old connection to only one of several concurrent Drop
		// calls, so it is disposed once; watches go before the connection.
		var c = Interlocked.Exchange(ref _c, null);
		foreach (var w in _watches) w.Dispose();
		_watches.Clear();
		c?.Dispose();
	}

	/// Вызов метода поверх Tmds.DBus. Сбои сворачиваются в NotificationsUnavailableException:
	/// нет сервера уведомлений в сессии, мёртвое соединение (DBusConnectionException, IOException,
	/// ObjectDisposedException — соединение сбрасывается) и отказ сервера (DBusExceptionBase).
	/// Отмена вызывающим проходит как есть.
	private async Task<T> Call<T>(DBusConnection c, MessageBuffer message, MessageValueReader<T> reader, CancellationToken ct)
	{
		try {
			// WaitAsync only stops waiting on cancellation; OperationCanceledException is not
			// caught and reaches the caller unchanged.
			return await c.CallMethodAsync(message, reader).WaitAsync(ct).ConfigureAwait(false);
		} catch (DBusErrorReplyException ex) when (ex.ErrorName is "org.freedesktop.DBus.Error.ServiceUnknown" or "org.freedesktop.DBus.Error.NameHasNoOwner") {
			throw new NotificationsUnavailableException("нет сервера уведомлений (org.freedesktop.Notifications) в сессии", ex);
		} catch (Exception ex) when (ex is DBusConnectionException or IOException or ObjectDisposedException) {
			// Drop only if _c still holds this connection, so a newer connection made meanwhile by
			// another caller is not torn down.
			if (ReferenceEquals(_c, c)) Drop();
			throw new NotificationsUnavailableException($"шина уведомлений: {ex.Message}", ex);
		} catch (DBusExceptionBase ex) {
			throw new NotificationsUnavailableException($"сервер уведомлений отказал: {ex.Message}", ex);
		}
	}

	private delegate void BodyWriter(ref MessageWriter w);

	/// Заголовок + тело — сообщение строится заново на каждый вызов.
	private static MessageBuffer Method(DBusConnection c, string member, string signature = "", BodyWriter? body = null)
	{
		var w = c.GetMessageWriter();
		try {
			// An empty signature becomes null, meaning a call with no body, as for
			// GetCapabilities.
			w.WriteMethodCallHeader(BusName, ObjectPath, Interface, member, signature.Length == 0 ? null : signature);
			body?.Invoke(ref w);
			return w.CreateMessage();
		} finally {
			// The writer is released in finally, including when the body delegate throws; the
			// created message outlives it.
			w.Dispose();
		}
	}

	/// Notify(susssasa{sv}i): (s app, u replaces, s icon, s summary, s body, as actions,
	/// a{sv} hints, i timeout).
	private static MessageBuffer NotifyMessage(DBusConnection c, FreedesktopNotification n)
		=> Method(c, "Notify", "susssasa{sv}i", (ref MessageWriter w) => {
			// The writes must follow the signature order exactly: the server reads the body
			// positionally.
			w.WriteString(n.AppName);
			w.WriteUInt32(n.ReplacesId);
			w.WriteString(n.Icon);
			w.WriteString(n.Summary);
			w.WriteString(n.Body);
			// Actions go out as one flat string array alternating key and label, e.g. key
			// "default", label "Open" gives ["default", "Open"].
			var actions = w.WriteArrayStart(DBusType.String);
			foreach (var a in n.Actions) {
				w.WriteString(a.Key);
				w.WriteString(a.Label);
			}
			w.WriteArrayEnd(actions);
			var hints = w.WriteDictionaryStart();
			// Urgency is always sent; the other hints appear only when set. Hint writes the key
			// and the next line writes the variant value.
			Hint(ref w, "urgency");
			w.WriteVariantByte((byte)n.Urgency);
			if (n.Category is { Length: > 0 } category) {
				Hint(ref w, "category");
				w.WriteVariantString(category);
			}
			if (n.DesktopEntry is { Length: > 0 } desktopEntry) {
				Hint(ref w, "desktop-entry");
				w.WriteVariantString(desktopEntry);
			}
			// A sound name is left out when SuppressSound is set, so the server never gets both
			// hints.
			if (n.SoundName is { Length: > 0 } sound && !n.SuppressSound) {
				Hint(ref w, "sound-name");
				w.WriteVariantString(sound);
			}
			if (n.SuppressSound) {
				Hint(ref w, "suppress-sound");
				w.WriteVariantBool(true);
			}
			if (n.Resident) {
				Hint(ref w, "resident");
				w.WriteVariantBool(true);
			}
			w.WriteDictionaryEnd(hints);
			w.WriteInt32(n.ExpireTimeoutMs);
		});

	private static void Hint(ref MessageWriter w, string name)
	{
		w.WriteDictionaryEntryStart();
		w.WriteString(name);
	}
}
