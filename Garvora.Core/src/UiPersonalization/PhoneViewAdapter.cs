namespace Garvora.UiPersonalization;

/// <summary>
/// The phone's views in the cloud document's words: the phone's "mine" is the shared "personal"
/// view, "queues" is "team", and any view changed by hand is "custom".
/// </summary>
public static class PhoneViewAdapter
{
    private const string Custom = "custom";

    /// <summary>Document preset → phone preset id.</summary>
    public static IReadOnlyDictionary<string, string> ViewToPhone { get; } = new Dictionary<string, string>
    {
        ["personal"] = "mine",
        ["team"] = "queues",
    };

    /// <summary>The document preset of a phone preset; a customized view is <see cref="Custom"/>.</summary>
    public static string ViewPresetOf(string phonePreset, bool customized) =>
        customized ? Custom : ViewToPhone.FirstOrDefault(p => p.Value == phonePreset).Key ?? phonePreset;

    /// <summary>The phone preset a document asks for; null when it names none the phone knows.</summary>
    public static string? PhonePresetFromDoc(WindowEnvelope doc) =>
        doc.Preset is { } preset && ViewToPhone.TryGetValue(preset, out var phone) ? phone : null;
}
