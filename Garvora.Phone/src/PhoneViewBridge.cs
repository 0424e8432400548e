using Garvora.Core.Net;
using Garvora.Phone.UiModel;
using Garvora.UiPersonalization;

namespace Garvora.Phone.Ui;

/// <summary>
/// Мост телефонного пресета вида к общей модели облака: классификация
/// и перевод — в <see cref="PhoneViewAdapter"/>.
/// </summary>
public static class PhoneViewBridge
{
    /// <summary>Пресет телефонов в терминах документа.</summary>
    public static string ViewPresetOf(PhoneUiPrefs p) => PhoneViewAdapter.ViewPresetOf(p.Preset.Id(), p.IsCustomized);

    /// <summary>
    /// Вид из документа облака. Документ без известного пресета — телефон не меняет свой.
    /// </summary>
    public static PhoneUiPrefs Merge(PhoneUiPrefs local, WindowEnvelope doc)
    {
        // No preset in the document, or one this phone does not know, leaves the local view as it
        // is.
        var preset = PhoneViewAdapter.PhonePresetFromDoc(doc);
        if (preset is null || PhoneUiPresets.Of(preset) is not { } cloud)
            return local;

        // Only an unchanged preset with no local customization keeps local as is. A customized
        // view still goes through SelectPreset even when the preset id matches.
        return cloud == local.Preset && !local.IsCustomized ? local : local.SelectPreset(cloud);
    }

    /// <summary>Вид из пресета облака; незнакомый пресет — телефон не меняет свой.</summary>
    public static PhoneUiPrefs MergePreset(PhoneUiPrefs local, string viewPreset)
    {
        // The preset string is mapped through ViewToPhone first; unmapped names keep the local
        // view.
        if (!PhoneViewAdapter.ViewToPhone.TryGetValue(viewPreset, out var preset) || PhoneUiPresets.Of(preset) is not { } cloud)
            return local;

        return cloud == local.Preset && !local.IsCustomized ? local : local.SelectPreset(cloud);
    }

    /// <summary>Общее устройство: вход по коду или служебная почта устройства.</summary>
    public static bool IsSharedDevice(string? idToken) =>
        Jwt.Claim(idToken, "login_method") == "code"
        || (Jwt.Claim(idToken, "email")?.EndsWith("@devices.invalid", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>Ключ облака пользователя на этом приложении; без бренда или субъекта — null.</summary>
    public static string? IdentityKey(string? brand, string? owner, string? sub) =>
        !string.IsNullOrEmpty(brand) && PrefKeys.IsSubject(sub)
            ? PrefKeys.IdentityKey(brand, PrefKeys.IsSubject(owner) ? owner : sub, sub, "native-sip-phone")
            : null;
}
