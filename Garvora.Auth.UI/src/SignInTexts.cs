using Garvora.Auth.Screens;
using Garvora.UI.Strings;

namespace Garvora.Auth.UI;

/// <summary>A sign-in message as words, by its kind; <c>null</c> when there is nothing to show.</summary>
internal static class SignInTexts
{
    public static string? Of(SignInMessage m) => m.Kind switch
    {
        SignInMessageKind.PasswordRule => AuthStrings.PasswordRule,
        SignInMessageKind.PasswordMismatch => AuthStrings.PasswordMismatch,
        SignInMessageKind.Offline => AuthStrings.Offline,
        SignInMessageKind.CodeSent => AuthStrings.CodeSent,
        _ => null,
    };
}
