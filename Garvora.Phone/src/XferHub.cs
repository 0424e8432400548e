using System.Runtime.CompilerServices;
using Garvora.Phone.Api;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Settings;
using Garvora.Phone.Transfer;

namespace Garvora.Phone.Ui;

/// <summary>Общее состояние «Переводов»: избранное с кэшем в настройках (сначала кэш, затем сервер поверх)
/// и «Мой язык для перевода». <see cref="Changed"/> — всем открытым окнам.</summary>
internal sealed class XferHub
{
    /// <summary>
    /// This keeps one hub per shell without keeping the shell alive. The entry goes away when the
    /// shell is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, XferHub> All = new();

    private readonly PhoneShell _shell;
    private (string Url, string Ns, string Owner)? _scope;
    private TransferFavoritesRepo? _repo;
    private string? _langLocation;

    private XferHub(PhoneShell shell) => _shell = shell;

    public static XferHub Of(PhoneShell shell) => All.GetValue(shell, static s => new XferHub(s));

    private PhoneHost Host
    {
        get => _shell.Host;
    }
    
    /// <summary>Что-то в состоянии переменилось: обновить все окна (в потоке UI).</summary>
    public event Action? Changed;

    /// <summary>
    /// Changed always runs through the dispatcher, even when the repo or an await raises it on
    /// another thread.
    /// </summary>
    private void Notify() => _shell.Dispatcher.BeginInvoke(() => Changed?.Invoke());

    /// <summary>Избранное переводов текущего места или null без места.</summary>
    public TransferFavoritesRepo? Favorites
    {
        get
        {
            // The favorites are kept per API root, place and owner.
            var app = ColleagueOrderUi.Scope(Host) is { } s
                ? (Url: Host.Api.ApiRoot, Ns: s.LocationId, Owner: s.OwnerId)
                : ((string Url, string Ns, string Owner)?)null;
            
            // The same scope returns the same repo. When both scopes are null this returns null.
            if (app == _scope)
                return _repo;
            
            // сменилось место: кэш предыдущего места не имеет права рисоваться поверх
            if (_repo is not null) _repo.Changed -= Notify;
            _scope = app;
            _repo = null;
            if (app is not { } scope) return null;
            
            var prefs = Host.Prefs;
            // The cache is keyed by Url, Ns and Owner, so each place reads and writes only its own
            // cached list.
            _repo = new TransferFavoritesRepo(
                new ApiTransferFavoritesBackend(Host.Api, scope.Ns, scope.Owner),
                prefs.TransferFavoritesCache(scope.Url, scope.Ns, scope.Owner),
                json => prefs.SetTransferFavoritesCache(scope.Url, scope.Ns, scope.Owner, json));
            _repo.Changed += Notify;
            return _repo;
        }
    }

    /// <summary>Тест подставляет свой репозиторий (фейковый бэкенд), в обход сети Favorites.</summary>
    internal void UseRepoForTests(TransferFavoritesRepo repo)
    {
        // _scope is left unchanged, so the next Favorites read replaces this repo if Scope(Host)
        // differs from the stored scope.
        _repo = repo;
        repo.Changed += Notify;
    }

    /// <summary>Догрузка избранного с сервера.</summary>
    public async Task RefreshFavoritesAsync()
    {
        if (Favorites is { } repo) await repo.RefreshAsync();
    }

    /// <summary>«Мой язык для перевода» голоса на месте или null (не назначен).</summary>
    public MyTranslateLang? Lang { get; private set; }

    /// <summary>Читает «Мой язык» с сервера; без места или облачного перевода — очищает язык.</summary>
    public async Task RefreshLangAsync()
    {
        var account = Host.Connector.Account;
        if (account is null || !Garvora.Phone.CallTranslate.CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot))
        {
            Lang = null;
            Notify();
            return;
        }
        // The language is cleared before the request, so a failed request after a move does not
        // keep the previous place's language.
        if (_langLocation != account.LocationId)
            Lang = null; // переехали на другое место: старый язык не наш
        _langLocation = account.LocationId;
        try { Lang = await Host.Api.MyTranslateLangAsync(account.OwnerId, account.LocationId); }
        catch (PhoneApiException ex)
        {
            Host.Log.Warn("xfer", $"язык для перевода: {ex.Status} {ex.Code}");
            // On errors other than 404 the current Lang is kept.
            if (ex.Status == 404)
                Lang = null; // 404 — не назначен, пусто; прочее — только строчка в журнале
        }
        // Windows are notified on both success and failure.
        Notify();
    }

    /// <summary>Записывает «Мой язык» на сервер и запоминает в настройках. null — записалось.</summary>
    public async Task<PhoneApiException?> SetLangAsync(string lang)
    {
        var account = Host.Connector.Account;
        if (account is null)
            return new PhoneApiException(404, "no_extension", "no place", default);
        try
        {
            var saved = await Host.Api.SetMyTranslateLangAsync(account.OwnerId, account.LocationId, lang);
            Lang = saved;
            // The language is remembered only after the server has accepted it, and the remembered
            // value is the one the server returned.
            TranslateLangSettings.Remember(new Garvora.Phone.Settings.PrefsTranslateMemory(Host.Prefs, () => Host.Sub), saved);
            Notify();
            return null;
        }
        catch (PhoneApiException ex)
        {
            Host.Log.Warn("xfer", $"запись языка для перевода: {ex.Status} {ex.Code}");
            return ex;
        }
    }

}
