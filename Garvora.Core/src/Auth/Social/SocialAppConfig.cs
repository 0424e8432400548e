namespace Garvora.Auth.Social;

/// <summary>
/// The app's sign-in provider config: <paramref name="Scheme"/> is the URL scheme the providers
/// send the sign-in answer back to (<c>scheme://…</c>).
/// </summary>
public sealed record SocialAppConfig(string Scheme);
