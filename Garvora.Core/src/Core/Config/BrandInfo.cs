namespace Garvora.Core.Config;

/// <summary>Бренд облака: домен, адрес веб-кабинета и хранилище данных.</summary>
public sealed record BrandInfo(string Domain, string AdminWebBase, string DataBucket);
