namespace Garvora.Core.Config;

/// <summary>Известные бренды облака и адрес API бренда.</summary>
public static class Brands
{
    /// <summary>Переменная окружения с корнем API облака; задана — перекрывает адрес бренда.</summary>
    public const string ApiRootVariable = "GARVORA_API_ROOT";

    /// <summary>Исходный бренд Garvora: он же — пока вход не назвал другой.</summary>
    public static readonly BrandInfo Legacy = new("garvora.com", "https://admin.garvora.com", "garvora-data");

    /// <summary>Корень API бренда без конечного «/»: <c>GARVORA_API_ROOT</c>, иначе <c>https://api.{домен}</c>.</summary>
    public static string ApiRoot(BrandInfo brand) =>
        (Environment.GetEnvironmentVariable(ApiRootVariable) is { Length: > 0 } root ? root : "https://api." + brand.Domain)
        .TrimEnd('/');
}

/// <summary>
/// Контур облака, в котором живут данные бренда (например <c>com</c> или <c>ru</c>): согласие на подключение
/// брендов другого контура спрашивается у пользователя для контура целиком.
/// </summary>
public sealed record BrandCircuit(string Id)
{
    /// <summary>Контур бренда — по зоне его домена: <c>example.ru</c> → <c>ru</c>.</summary>
    public static BrandCircuit Of(BrandInfo brand) =>
        new(brand.Domain[(brand.Domain.LastIndexOf('.') + 1)..].ToLowerInvariant());
}
