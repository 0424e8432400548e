namespace Garvora.Phone.UiModel;

/// <summary>Ready-made views: "my calls" for a personal phone, "queues" for call-centre work.</summary>
public enum PhoneUiPreset { Mine, Queues }

/// <summary>Size of controls.</summary>
public enum PhoneUiSize { Compact, Regular, Larger }

/// <summary>Zoom of the whole window.</summary>
public enum PhoneUiScale { S90, S100, S115, S130 }

/// <summary>Colour theme.</summary>
public enum PhoneUiTheme { System, Light, Dark }

/// <summary>How much of an element shows: all of it, the essentials, on demand, only mine, or nothing.</summary>
public enum PhoneUiMode { Essentials, Optional, Mine, All, Disabled }

/// <summary>Platforms the shared element catalogue is offered on; this app is the phone.</summary>
public enum PhoneUiPlatform { Phone }

/// <summary>One element's setting: shown or not, its mode and how many items it lists.</summary>
public sealed record PhoneUiSetting(bool On, PhoneUiMode? Mode = null, int? Limit = null);

/// <summary>
/// The device's view: preset, size, zoom, theme, start tab and the elements changed from the preset.
/// <see cref="Saved"/> keeps the user's own view while a preset is in effect.
/// </summary>
public sealed record PhoneUiPrefs
{
    public PhoneUiPreset Preset { get; init; } = PhoneUiPreset.Mine;
    public PhoneUiSize Size { get; init; } = PhoneUiSize.Regular;
    public PhoneUiScale Scale { get; init; } = PhoneUiScale.S100;
    public PhoneUiTheme Theme { get; init; } = PhoneUiTheme.System;
    public PhoneTab StartTab { get; init; } = PhoneTab.Home;
    /// <summary>Elements set differently from the preset.</summary>
    public IReadOnlyDictionary<PhoneUiElement, PhoneUiSetting> Changes { get; init; } =
        new Dictionary<PhoneUiElement, PhoneUiSetting>();
    /// <summary>The user's own view, kept when a preset replaced it.</summary>
    public PhoneUiPrefs? Saved { get; init; }

    /// <summary>True when some element differs from the preset.</summary>
    public bool IsCustomized => Changes.Count > 0;

    /// <summary>The element's setting: the user's change, else the preset's.</summary>
    public PhoneUiSetting Setting(PhoneUiElement e) => Changes.GetValueOrDefault(e) ?? PresetSetting(Preset, e);

    /// <summary>Whether the element shows; the default applies to elements outside the catalogue.</summary>
    public bool Visible(PhoneUiElement e, bool defaultValue) =>
        PhoneUiElements.Specs.ContainsKey(e) || Changes.ContainsKey(e) ? Setting(e).On : defaultValue;

    /// <summary>Whether the element shows; outside the catalogue the default of the preset's kind applies.</summary>
    public bool Visible(PhoneUiElement e, bool mineDefault = false, bool queuesDefault = false) =>
        Visible(e, Preset == PhoneUiPreset.Queues ? queuesDefault : mineDefault);

    /// <summary>Switches an element on or off; an element with modes goes back to its mode or to Disabled.</summary>
    public PhoneUiPrefs SetToggle(PhoneUiElement e, bool on)
    {
        if (PhoneUiElements.Control(e) == PhoneUiControl.Toggle) return With(e, Setting(e) with { On = on });
        var back = Setting(e).Mode is { } m && m != PhoneUiMode.Disabled ? m
            : PresetSetting(Preset, e).Mode ?? PhoneUiElements.Modes(e)[0];
        return SetMode(e, on ? back : PhoneUiMode.Disabled);
    }

    /// <summary>Picks a mode; <see cref="PhoneUiMode.Disabled"/> switches the element off.</summary>
    public PhoneUiPrefs SetMode(PhoneUiElement e, PhoneUiMode mode) =>
        With(e, Setting(e) with { On = mode != PhoneUiMode.Disabled, Mode = mode });

    /// <summary>Takes a preset; a customized view is kept in <see cref="Saved"/> for "my view".</summary>
    public PhoneUiPrefs SelectPreset(PhoneUiPreset preset) => this with
    {
        Preset = preset,
        Changes = new Dictionary<PhoneUiElement, PhoneUiSetting>(),
        Saved = IsCustomized ? this with { Saved = null } : Saved,
    };

    /// <summary>Drops the changes; the customized view is kept in <see cref="Saved"/>.</summary>
    public PhoneUiPrefs ResetToPreset() => SelectPreset(Preset);

    /// <summary>Brings back the saved view, keeping the current size, zoom, theme and start tab.</summary>
    public PhoneUiPrefs RestoreSaved() => Saved is { } s
        ? this with { Preset = s.Preset, Changes = s.Changes, Saved = null }
        : this;

    private PhoneUiPrefs With(PhoneUiElement e, PhoneUiSetting setting)
    {
        var changes = new Dictionary<PhoneUiElement, PhoneUiSetting>(Changes);
        if (setting == PresetSetting(Preset, e)) changes.Remove(e);
        else changes[e] = setting;
        return this with { Changes = changes };
    }

    /// <summary>The preset's own setting of an element.</summary>
    internal static PhoneUiSetting PresetSetting(PhoneUiPreset preset, PhoneUiElement e)
    {
        if (PhoneUiElements.Specs.GetValueOrDefault(e) is not { } s) return new(false);
        var queues = preset == PhoneUiPreset.Queues;
        return new(queues ? s.Queues : s.Mine, queues ? s.QueuesMode : s.MineMode, s.Limit);
    }

    public bool Equals(PhoneUiPrefs? other) =>
        other is not null && Preset == other.Preset && Size == other.Size && Scale == other.Scale
        && Theme == other.Theme && StartTab == other.StartTab && Equals(Saved, other.Saved)
        && Changes.Count == other.Changes.Count
        && Changes.All(c => other.Changes.TryGetValue(c.Key, out var o) && o == c.Value);

    public override int GetHashCode() => HashCode.Combine(Preset, Size, Scale, Theme, StartTab, Changes.Count);
}

/// <summary>Preset ids and PhoneStrings keys.</summary>
public static class PhoneUiPresets
{
    public static string Id(this PhoneUiPreset p) => p switch { PhoneUiPreset.Queues => "queues", _ => "mine" };
    public static PhoneUiPreset? Of(string? id) =>
        Enum.GetValues<PhoneUiPreset>().Cast<PhoneUiPreset?>().FirstOrDefault(p => p!.Value.Id() == id);
    public static string LabelKey(PhoneUiPreset p) => "ViewPreset" + p;
    public static string HintKey(PhoneUiPreset p) => "ViewPreset" + p + "Hint";
}

/// <summary>Size ids and PhoneStrings keys.</summary>
public static class PhoneUiSizes
{
    public static string Id(PhoneUiSize s) => s.ToString().ToLowerInvariant();
    public static string LabelKey(PhoneUiSize s) => "ViewSize" + s;
}

/// <summary>Zoom ids and percents.</summary>
public static class PhoneUiScales
{
    public static int Percent(PhoneUiScale s) => int.Parse(s.ToString()[1..], System.Globalization.CultureInfo.InvariantCulture);
    public static string Id(PhoneUiScale s) => Percent(s).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>Theme ids and PhoneStrings keys.</summary>
public static class PhoneUiThemes
{
    public static string Id(PhoneUiTheme t) => t.ToString().ToLowerInvariant();
    public static string LabelKey(PhoneUiTheme t) => "ViewTheme" + t;
}

/// <summary>Headings of the View page's groups.</summary>
public static class PhoneUiGroups
{
    public static string? LabelKey(PhoneUiGroup g) => "ViewGroup" + g;
}

/// <summary>Names of the modes.</summary>
public static class PhoneUiModes
{
    public static string LabelKey(PhoneUiMode m) => "ViewMode" + m;
}

/// <summary>What a platform does not offer of the shared catalogue.</summary>
public static class PhoneUiModel
{
    private static readonly Dictionary<(string Id, PhoneUiPlatform Platform), string> Exceptions = new()
    {
        // The Linux desktop has no launcher-icon shortcuts (HomeShortcuts publishes nothing).
        [(PhoneUiElement.HomeShortcuts.Id(), PhoneUiPlatform.Phone)] = "ViewNoIconShortcuts",
    };

    /// <summary>PhoneStrings key of why an element or row is missing on the platform; null when it is offered.</summary>
    public static string? Exception(string id, PhoneUiPlatform platform) => Exceptions.GetValueOrDefault((id, platform));
}

/// <summary>What the current view puts on the home screen and the call screen.</summary>
public static class PhoneUiPreview
{
    /// <summary>A shown element and how many items it lists.</summary>
    public sealed record Line(PhoneUiElement Element, int? Limit);

    public static IReadOnlyList<Line> Home(PhoneUiPrefs p, Func<PhoneUiElement, bool> supported) =>
        Lines(p, supported, s => s.Group == PhoneUiGroup.Home);

    public static IReadOnlyList<Line> Call(PhoneUiPrefs p, Func<PhoneUiElement, bool> supported) =>
        Lines(p, supported, s => s.OnCall);

    private static List<Line> Lines(PhoneUiPrefs p, Func<PhoneUiElement, bool> supported, Func<PhoneUiElements.Spec, bool> where) =>
        [.. PhoneUiElements.Specs.Where(s => where(s.Value) && supported(s.Key) && p.Setting(s.Key).On)
            .Select(s => new Line(s.Key, p.Setting(s.Key).Limit))];
}
