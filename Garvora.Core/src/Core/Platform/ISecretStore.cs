namespace Garvora.Core.Platform;

/// <summary>Хранилище именованных секретов.</summary>
public interface ISecretStore
{
    /// <summary>Значение секрета или null, если его нет.</summary>
    string? Read(string name);

    /// <summary>Записать секрет; null — удалить.</summary>
    void Write(string name, string? value);

    /// <summary>Удалить секрет; отсутствующий — не ошибка.</summary>
    void Delete(string name);

    /// <summary>Удалить все секреты приложения.</summary>
    void Clear();
}
