/*
 * Keeps this device's push registration in the cloud in step with the signed-in account. SyncAsync
 * loads the saved PushState and drops the registration on sign-out. Otherwise it reads the channel
 * token and lets PushRules.Plan decide whether a PUT is due. The PUT goes once to each cloud API,
 * each body carrying the connections that API serves, all under one installation path. Only a
 * fully successful run writes the new Registered back through the store. That keeps the file and
 * Current on the last registration every cloud accepted. JsonFilePhonePushStore persists that
 * state as one JSON file.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Phone.Api;
using Garvora.Phone.Device;
using Garvora.Platform.Notifications;

namespace Garvora.Phone.Push;

/// <summary>Канал push этого устройства: поставщик и токен (null — токена сейчас нет).</summary>
public interface IPhonePushChannel
{
    string Provider { get; }

    /// <summary>
    /// A null token makes SyncAsync return NoToken before anything is planned, sent or saved.
    /// </summary>
    Task<string?> TokenAsync(CancellationToken ct = default);
}

/// <summary>Итог синхронизации регистрации канала входящих.</summary>
public enum PhonePushSyncResult
{
    /// <summary>
    /// Every per-cloud PUT succeeded and the new registration was saved.
    /// </summary>
    Registered,
    /// <summary>
    /// Plan found nothing to send; Current is set from the saved state.
    /// </summary>
    Unchanged,
    /// <summary>Учётки нет: регистрация снята.</summary>
    SignedOut,
    /// <summary>Канал есть, но токена не дал.</summary>
    NoToken,
    /// <summary>Сервер отказал.</summary>
    Rejected,
    /// <summary>Сервер недоступен.</summary>
    Failed,
    /// <summary>Сервер потерял регистрацию линии этого устройства (410): её надо повторить.</summary>
    NeedsRegister,
}

/// <summary>Состояние регистрации канала в JSON-файле (запись через временный файл).</summary>
public sealed class JsonFilePhonePushStore(string path) : IPushStateStore
{
    /// <summary>
    /// Returned for a missing file or one holding bad JSON, so a first run and a damaged file both
    /// start with no registration.
    /// </summary>
    private static readonly PushState Empty = new(null, false, new Dictionary<string, long>(), null);

    public async Task<PushState> LoadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(path)) return Empty;
        try
        {
            await using var file = File.OpenRead(path);
            // A file holding the JSON literal null also yields Empty; I/O errors other than
            // JsonException reach the caller.
            return await JsonSerializer.DeserializeAsync<PushState>(file, cancellationToken: ct).ConfigureAwait(false) ?? Empty;
        }
        catch (JsonException) { return Empty; }
    }

    public async Task SaveAsync(PushState state, CancellationToken ct = default)
    {
        // Resolving the full path first gives a bare file name a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writing beside the target and then moving over it replaces the file whole, so a failed
        // write leaves the old state in place.
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(state), ct).ConfigureAwait(false);
        File.Move(tmp, path, true);
    }
}

/// <summary>
/// Регистрация канала входящих этого ПК в облаке: одна установка на процесс, в ней — все подключения этого
/// устройства (своё и остальные), со здоровьем канала. Повторяется по правилам <see cref="PushRules.Plan"/>.
/// Без канала (Linux) устройство регистрируется с поставщиком <c>none</c>: входящие идут по постоянной регистрации.
/// </summary>
public sealed class PhonePushRegistrar(
    PhoneApi api,
    IPushStateStore store,
    Func<IPhonePushChannel?> channel,
    string identity,
    string version,
    Action<string>? trace = null,
    Func<CancellationToken, Task<PhonePushHealth>>? health = null,
    Func<string, PhoneApi>? apiFor = null,
    Func<DateTimeOffset>? now = null)
{
    public const string Surface = "phone";
    public const string NoProvider = "none";

    /// <summary>Путь установки под корнем API.</summary>
    public static string PathOf(string installationId) => "/v1/phone/push/installations/" + Uri.EscapeDataString(installationId);

    /// <summary>Действующая регистрация; null — её нет.</summary>
    public Registered? Current { get; private set; }

    public async Task<PhonePushSyncResult> SyncAsync(
        PhoneDeviceAccount? account, bool force = false, IReadOnlyList<PhoneDeviceAccount>? others = null,
        CancellationToken ct = default)
    {
        var state = await store.LoadAsync(ct).ConfigureAwait(false);
        var prev = state.Last;
        if (account is null)
        {
            // DeleteAsync only traces API errors, so sign-out clears the saved registration even
            // when the server cannot be reached.
            if (prev is not null) await DeleteAsync(api, prev, ct).ConfigureAwait(false);
            await store.SaveAsync(state with { Last = null }, ct).ConfigureAwait(false);
            Current = null;
            return PhonePushSyncResult.SignedOut;
        }

        var ch = channel();
        // Without a channel the token is the empty string, which passes the null check below and
        // is sent as JSON null with provider "none".
        var token = ch is null ? "" : await ch.TokenAsync(ct).ConfigureAwait(false);
        if (token is null) return PhonePushSyncResult.NoToken;
        var provider = ch?.Provider ?? NoProvider;
        // The saved installation id is reused. A new 32-hex-digit GUID is made only when nothing
        // is saved, e.g. on first run or after a 410.
        var installation = prev?.InstallationId ?? Guid.NewGuid().ToString("N");
        var nowMs = (now?.Invoke() ?? DateTimeOffset.UtcNow).ToUnixTimeMilliseconds();
        // Plan decides both whether to PUT and whether the old registration must be removed first.
        var plan = PushRules.Plan(prev, state.RotatePending, account.OwnerId, installation, Surface, provider, token, nowMs, force);
        if (!plan.Put)
        {
            Current = prev;
            return PhonePushSyncResult.Unchanged;
        }
        if (plan.DeletePrevious && prev is not null) await DeleteAsync(api, prev, ct).ConfigureAwait(false);

        var h = health is null ? null : await health(ct).ConfigureAwait(false);
        // One registration per cloud (brand): each carries the connections that cloud serves.
        var all = new[] { account }.Concat(others ?? []).ToList();
        try
        {
            // Accounts with an empty Brand, or all accounts when apiFor is absent, go to the
            // default api; the rest are grouped by the PhoneApi that apiFor returns. PUTs run one
            // after another. If a later one throws, earlier clouds already hold the new body while
            // the saved state and Current stay as before.
            foreach (var group in all.GroupBy(a => a.Brand.Length == 0 || apiFor is null ? api : apiFor(a.Brand)))
                await group.Key.CallAsync(HttpMethod.Put, PathOf(installation), Body(provider, token, h, group), ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e) when (e.Offline)
        {
            trace?.Invoke("регистрация канала: сервер недоступен — " + e.Message);
            return PhonePushSyncResult.Failed;
        }
        catch (PhoneApiException e) when (e.Status == 410)
        {
            trace?.Invoke("регистрация канала: сервер потерял регистрацию линии — повторить");
            // Clearing Last makes the next sync see no previous registration, so it makes a new
            // installation id and sends a full PUT.
            await store.SaveAsync(state with { Last = null }, ct).ConfigureAwait(false);
            Current = null;
            return PhonePushSyncResult.NeedsRegister;
        }
        catch (PhoneApiException e)
        {
            // Any other API error leaves the saved state untouched, so the next sync plans the
            // same PUT again.
            trace?.Invoke($"регистрация канала: отказ {e.Status}");
            return PhonePushSyncResult.Rejected;
        }

        Current = new Registered(account.OwnerId, account.OwnerId, installation, Surface, provider, token, nowMs);
        // RotatePending is cleared only here, after every PUT succeeded.
        await store.SaveAsync(state with { Last = Current, RotatePending = false }, ct).ConfigureAwait(false);
        // The count is of accounts sent, not of clouds.
        trace?.Invoke($"регистрация канала: {provider}, подключений {all.Count}");
        return PhonePushSyncResult.Registered;
    }

    /// <summary>
    /// An empty token and a missing health report are both sent as JSON null; connections holds
    /// only the accounts of this one group.
    /// </summary>
    private JsonObject Body(string provider, string token, PhonePushHealth? h, IEnumerable<PhoneDeviceAccount> accounts) => new()
    {
        ["identity"] = identity,
        ["version"] = version,
        ["surface"] = Surface,
        ["provider"] = provider,
        ["token"] = token.Length == 0 ? null : token,
        ["health"] = h is null ? null : new JsonObject { ["notifications"] = h.Notifications, ["mic"] = h.Mic },
        ["connections"] = new JsonArray([.. accounts.Select(a => (JsonNode)new JsonObject
        {
            ["connectionId"] = a.ConnectionId,
            ["ownerId"] = a.OwnerId,
            ["locationId"] = a.LocationId,
        })]),
    };

    private async Task DeleteAsync(PhoneApi target, Registered prev, CancellationToken ct)
    {
        // API errors are traced and swallowed, so sign-out and re-registration go on after a
        // failed delete.
        try { await target.CallAsync(HttpMethod.Delete, PathOf(prev.InstallationId), null, ct).ConfigureAwait(false); }
        catch (PhoneApiException e)
        {
            trace?.Invoke("снятие регистрации канала: " + e.Message);
        }
    }
}
