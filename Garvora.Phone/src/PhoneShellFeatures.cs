/*
 * Adds a Features() extension on PhoneShell that returns CallFeaturesHub.For(shell).
 */
#nullable enable

using Garvora.Phone.Ui;

namespace Garvora.Phone.Ui;

internal static class PhoneShellFeatures
{
    public static CallFeaturesHub Features(this PhoneShell shell) => CallFeaturesHub.For(shell);
}
