namespace Garvora.Tests.Auth;

/// <summary>Tests that set process-wide state (the app language, the session bus address, PATH)
/// run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AuthSerial
{
    public const string Name = "Auth: process-wide state";
}
