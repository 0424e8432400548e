/*
 * Builds the phone's View settings screen from the current view prefs and rebuilds it whenever
 * they change. Render clears Body and recreates every section from Host.View. Each user choice
 * goes through Set, which applies the new prefs, re-renders, and offers an undo toast. Attach
 * creates the personalization adapter once and Detach disposes it; Render appends the adapter's
 * panel only while one exists. Supported removes elements that have a platform exception, both
 * from the toggle groups and from the preview.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Auth;
using Garvora.Core.Support;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.Platform.Linux;
using Garvora.UI.Controls;
using Garvora.UiPersonalization;
using Garvora.UiPersonalization.Avalonia;
using Garvora.Voip.Linux;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// Экран «Вид»: подготовка под себя, готовые варианты, размер, масштаб, тема, стартовая страница и
/// предварительный просмотр.
/// </summary>
public sealed class ViewPage : PhonePage
{
    public ViewPage(PhoneShell shell)
        : base(shell, PhoneScreen.View, "view_settings") { }

    /// <summary>
    /// Reads Host.View on every access. Click handlers call P when they run, not the p captured by
    /// Render, so each change builds on the latest prefs.
    /// </summary>
    private PhoneUiPrefs P => Host.View;

    private UiPersonalizationAdapter? _personalization;

    internal UiPersonalizationAdapter? Personalization => _personalization;

    /// <summary>
    /// Подключает встроенную панель персонализации; повторно она не создаётся.
    /// </summary>
    protected override void Attach()
    {
        try
        {
            // The ??= keeps an existing adapter if Attach runs again without a Detach in between.
            _personalization ??= UiPersonalizationAdapter.Attach(Screen, Host);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these three exception types are caught; any other propagates. On failure the
            // field stays null, so Render simply omits the panel.
            Host.Log.Warn("uip", $"панель «Вид» адаптера не подключена: {ex.Message}");
            _personalization = null;
        }
    }

    protected override void Detach()
    {
        _personalization?.Dispose();
        // Clearing the field after disposing lets a later Attach create a fresh adapter through
        // ??=.
        _personalization = null;
    }

    /// <summary>
    /// Only the "done" action is handled, and it pops this page. Every other action returns null,
    /// and nothing happens when Stack is null.
    /// </summary>
    public override Action? HeaderAction(PhoneScreenAction a)
        => a.Action == "done" ? () => Stack?.Pop(this) : null;

    private void Set(PhoneUiPrefs next)
    {
        // Selecting a value that produces equal prefs does nothing: no apply, no re-render, no
        // toast.
        if (next == P) return;
        // The undo lambda restores this snapshot directly, so it also overwrites any changes made
        // after this one.
        var before = P;
        Host.SetView(next);
        Render();
        GarvoraToasts.Show(this, PhoneStrings.ViewChanged, PhoneStrings.Undo,
            () => { Host.SetView(before); Render(); });
    }

    protected override void Render()
    {
        // Clearing first keeps each Render a full rebuild rather than an append.
        Body.Children.Clear();
        var p = P;

        // 1. Варианты
        Body.Children.Add(Kit.Text(PhoneStrings.PresetSection, "Garvora.Text.Headline"));
        if (p.IsCustomized)
        {
            // The headline names the preset that the customized prefs started from.
            var customized = Kit.Text(
                PhoneStrings.CustomizedByYou(PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(p.Preset))), "Garvora.Text.Title", 4);
            // A resource reference, unlike a fixed brush, keeps the colour following theme changes
            // without a re-render.
            customized.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            Body.Children.Add(customized.TestId("view_customized"));
        }
        Body.Children.Add(Kit.Group(null,
            Enum.GetValues<PhoneUiPreset>().Select(x => Preset(x, p, $"preset_{PhoneUiPresets.Id(x)}")), 8));
        // The saved custom view is offered only while the prefs are a plain, uncustomized preset.
        if (p.Saved is not null && !p.IsCustomized)
        {
            var restore = Kit.Button(PhoneStrings.MyCustomView, false, "view_restore_saved",
                () => Set(P.RestoreSaved()));
            restore.HorizontalAlignment = HorizontalAlignment.Left;
            restore.MinHeight = 48;
            restore.Margin = new Thickness(0, 8, 0, 0);
            Body.Children.Add(restore);
        }

        // 2. Комфорт
        Body.Children.Add(Kit.Text(PhoneStrings.ComfortTitle, "Garvora.Text.Headline", 20));
        Body.Children.Add(Kit.Label(PhoneStrings.SizeTitle));
        Body.Children.Add(Kit.Segmented(Enum.GetValues<PhoneUiSize>(),
            p.Size, x => PhoneStrings.Table.Get(PhoneUiSizes.LabelKey(x)), x => Set(P with { Size = x }), "view-size",
            x => $"size_{PhoneUiSizes.Id(x)}"));
        Body.Children.Add(Kit.Label(PhoneStrings.ZoomTitle));
        Body.Children.Add(Kit.Caption(PhoneStrings.ZoomHint).TestId("view_scale"));
        Body.Children.Add(Kit.Segmented(
            Enum.GetValues<PhoneUiScale>(), p.Scale,
            x => (PhoneUiScales.Percent(x) / 100.0).ToString("P0", CultureInfo.CurrentUICulture), x => Set(P with { Scale = x }), "view-scale",
            x => $"scale_{PhoneUiScales.Id(x)}"));
        // 3. Тема и стартовая страница — внешний вид телефона и что открывается первым.
        Body.Children.Add(Kit.Label(PhoneStrings.ThemeTitle));
        Body.Children.Add(Kit.Segmented(Enum.GetValues<PhoneUiTheme>(),
            p.Theme, x => PhoneStrings.Table.Get(PhoneUiThemes.LabelKey(x)), x => Set(P with { Theme = x }), "view-theme",
            x => $"theme_{PhoneUiThemes.Id(x)}"));
        Body.Children.Add(Kit.Label(PhoneStrings.StartTabTitle));
        // The start tab options come from PhoneTabs.All rather than from an enum.
        Body.Children.Add(Kit.Segmented(PhoneTabs.All, p.StartTab,
            x => PhoneStrings.Table.Get(PhoneTabs.LabelKey(x)), x => Set(P with { StartTab = x }), "view-start",
            x => $"start_{PhoneTabs.Id(x)}"));

        // 4. Окно звонка — то, что видно на весь экран во время разговора.
        var callScreen = new StackPanel();
        callScreen.Children.Add(Kit.Label(PhoneStrings.SettingsCallScreenTitle));
        callScreen.Children.Add(Kit.Group(null, new[]
        {
            Kit.SwitchRow(PhoneStrings.SettingsColorfulBackground, PhoneStrings.SettingsColorfulBackgroundHint,
                Host.Prefs.ColorfulCallBackground,
                "view_colorful_call_background_switch", on => Host.Prefs.ColorfulCallBackground = on),
        }, 0));
        Body.Children.Add(callScreen.TestId("view_colorful_call_background"));

        // 5. Предпросмотр
        Body.Children.Add(Preview(p, "view_preview"));

        // 6. Что показывать, по группам
        Body.Children.Add(Kit.Text(PhoneStrings.WhatToShow, "Garvora.Text.Headline", 20));
        foreach (var group in Enum.GetValues<PhoneUiGroup>())
        {
            // A group whose elements are all unsupported is skipped entirely, including its title.
            var elements = PhoneUiElements.Adjustable(group).Where(Supported).ToList();
            if (elements.Count == 0) continue;
            if (PhoneUiGroups.LabelKey(group) is { } title)
                Body.Children.Add(Kit.GroupLabel(PhoneStrings.Table.Get(title)));
            if (group == PhoneUiGroup.ListsAndCall)
                Body.Children.Add(Kit.Caption(PhoneStrings.CallChangesNextCall));
            Body.Children.Add(Kit.Group(null,
                elements.Select(e => Control(e, p, $"toggle_{PhoneUiElements.Id(e)}")), 4));
        }

        // 7. Вернуть
        var reset = Kit.Button(PhoneStrings.ResetPreset, false, "view_reset", () => Set(P.ResetToPreset()));
        // Reset is only enabled while the prefs differ from their preset.
        reset.IsEnabled = p.IsCustomized;
        reset.HorizontalAlignment = HorizontalAlignment.Left;
        reset.MinHeight = 48;
        reset.Margin = new Thickness(0, 16, 0, 0);
        Body.Children.Add(reset);
        // The personalization panel always comes last and appears only while the adapter is
        // attached.
        if (_personalization is { } privacyPanel)
            Body.Children.Add(privacyPanel.PanelView);
    }

    private Control Preset(PhoneUiPreset x, PhoneUiPrefs p, string testId)
    {
        var label = PhoneStrings.Table.Get(PhoneUiPresets.LabelKey(x));
        var hint = PhoneStrings.Table.Get(PhoneUiPresets.HintKey(x));
        var content = new StackPanel();
        content.Children.Add(Kit.Text(label, "Garvora.Text.Title"));
        content.Children.Add(Kit.Caption(hint));
        // No preset radio is checked while the prefs are customized, even the one they started
        // from.
        var radio = new WpfRadioButton
        {
            Content = content, GroupName = "view-preset",
            IsChecked = x == p.Preset && !p.IsCustomized,
            MinHeight = 64, VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 4, 16, 4),
        };
        Kit.Radio(radio);
        AutomationProperties.SetName(radio, $"{label}, {hint}");
        // The handler is attached after IsChecked is set in the initializer, so building the radio
        // does not itself call Set.
        radio.Checked += (_, _) => Set(P.SelectPreset(x));
        return radio.TestId(testId);
    }

    private Control Control(PhoneUiElement e, PhoneUiPrefs p, string testId)
    {
        // An element without a label key falls back to showing its raw id.
        var label = PhoneUiElements.LabelKey(e) is { } key ? PhoneStrings.Table.Get(key) : PhoneUiElements.Id(e);
        var setting = p.Setting(e);
        var hiddenReason = PhoneUiElements.HiddenKey(e) is { } hr ? PhoneStrings.Table.Get(hr) : null;
        var host = new StackPanel();
        if (PhoneUiElements.Control(e) == PhoneUiControl.Toggle)
        {
            // A limit is appended only while the toggle is on. For example, a label "Recent" with
            // Limit 5 shows "Recent · 5".
            var name = setting.On
                ? label + (setting.Limit is { } n ? " · " + n : "")
                : label;
            // The hidden-reason hint appears only when the toggle is off.
            host.Children.Add(Kit.SwitchRow(name, setting.On ? null : hiddenReason,
                setting.On, $"view-{PhoneUiElements.Id(e)}", on => Set(P.SetToggle(e, on))));
        }
        else
        {
            var row = new StackPanel { Margin = new Thickness(16, 8, 16, 8) };
            row.Children.Add(Kit.Text(label, "Garvora.Text.Body"));
            row.Children.Add(Kit.Segmented(PhoneUiElements.Modes(e),
                setting.Mode ?? PhoneUiElements.Modes(e)[0], m => PhoneStrings.Table.Get(PhoneUiModes.LabelKey(m)),
                m => Set(P.SetMode(e, m)), $"view-{PhoneUiElements.Id(e)}"));
            // Unlike toggles, segmented rows show the hidden reason whenever the element has one,
            // regardless of the current mode.
            if (hiddenReason is not null) row.Children.Add(Kit.Caption(hiddenReason));
            host.Children.Add(row);
        }
        return host.TestId(testId);
    }

    /// <summary>
    /// Предварительный просмотр: какие элементы при текущих настройках окажутся на главной
    /// и в окне звонка, с их ограничениями.
    /// </summary>
    private static Control Preview(PhoneUiPrefs p, string testId)
    {
        var box = new StackPanel();
        // The local helper appends a section title followed by one bullet caption per line, adding
        // " · limit" when the line has one.
        void Group(string title, IReadOnlyList<PhoneUiPreview.Line> lines)
        {
            box.Children.Add(Kit.Text(title, "Garvora.Text.Body", 6));
            foreach (var line in lines)
            {
                var name = PhoneUiElements.LabelKey(line.Element) is { } key
                    ? PhoneStrings.Table.Get(key) : PhoneUiElements.Id(line.Element);
                box.Children.Add(Kit.Caption($"• {name}{(line.Limit is { } n ? " · " + n : "")}"));
            }
        }

        box.Children.Add(Kit.Text(PhoneStrings.PreviewTitle, "Garvora.Text.Title"));
        // The preview uses the same Supported filter as the toggle groups, so it lists only
        // elements that can actually appear.
        Group(PhoneStrings.TabHome, PhoneUiPreview.Home(p, Supported));
        Group(PhoneStrings.GroupCall, PhoneUiPreview.Call(p, Supported));
        return Kit.Card(box).TestId(testId);
    }

    /// <summary>Элементы пути, которых на этом устройстве нет, не предлагаются как переключатели.</summary>
    private static bool Supported(PhoneUiElement e) =>
        PhoneUiModel.Exception(PhoneUiElements.Id(e), PhoneUiPlatform.Phone) is null;
}
