namespace Garvora.UiPersonalization;

/// <summary>Keys of personal view documents: whose document it is, for which app.</summary>
public static class PrefKeys
{
    /// <summary>A user or owner id: letters, digits, '-' and '_' only, as account ids are written.</summary>
    public static bool IsSubject(string? id) =>
        !string.IsNullOrEmpty(id) && id.Length <= 128 && id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    /// <summary>The key of one person's document of one app: brand/owner/sub/app.</summary>
    public static string IdentityKey(string brand, string owner, string sub, string app) =>
        string.Join('/', brand.ToLowerInvariant(), owner, sub, app);
}
