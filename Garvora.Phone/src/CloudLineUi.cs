/*
 * Builds the cloud line's UI pieces from engine snapshots and call views. These are a status
 * string, a Settings row, an in-call path badge, incoming-origin rows, and a home screen row that
 * refreshes itself. Each builder returns null when there is nothing to show, so callers can simply
 * skip the control. The status label comes from mapping the snapshot's Status through
 * CloudLineStates to a string key. The home row listens to the engine's CloudChanged only while it
 * is loaded and rebuilds its content on each notification.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Cloud;

namespace Garvora.Phone.Ui;

/// <summary>
/// Облачная линия в UI: строка состояния, строка в Настройках, бейдж пути
/// в разговоре и строки происхождения входящего.
/// </summary>
internal static class CloudLineUi
{
    /// <summary>Текст состояния облачной линии.</summary>
    public static string? StateText(CloudLineSnapshot? s) =>
        s is null ? null : PhoneStrings.ClLineTitle + " · " + PhoneStrings.Table.Get(CloudLineStates.LabelKey(CloudLineStates.Of(s.Status)));

    /// <summary>
    /// Строка облачной линии в Настройках: название с внутренним номером,
    /// состояние (красным при отказе) и пояснение про работу без АТС.
    /// </summary>
    public static Control? SettingsRow(CloudLineSnapshot? s, string? extension)
    {
        // No snapshot means no cloud line, so no row is added to Settings.
        if (s is null) return null;
        CloudLineState state = CloudLineStates.Of(s.Status);
        StackPanel wrap = new() { Margin = new Thickness(0, 10, 0, 0) };
        // The extension suffix is added only when one is known. Otherwise the title stands alone.
        wrap.Children.Add(Kit.Text(PhoneStrings.ClLineTitle +
            (string.IsNullOrEmpty(extension) ? "" : " · " + PhoneStrings.InternalNumber(extension)),
            "Garvora.Text.Body", 0));
        TextBlock stateText = Kit.Caption(PhoneStrings.Table.Get(CloudLineStates.LabelKey(state)), 0)
            .TestId("cloud-line-state");
        // Only the Failed state is recolored. Every other state keeps the default caption brush.
        if (state == CloudLineState.Failed)
            stateText.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        wrap.Children.Add(stateText);
        wrap.Children.Add(Kit.Caption(PhoneStrings.ClLineNoPbx, 0));
        // Screen readers get the combined title and state text from StateText instead of the
        // individual lines.
        AutomationProperties.SetName(wrap, StateText(s));
        return wrap.TestId(PhoneUiElements.Id(PhoneUiElement.CloudLine));
    }

    /// <summary>
    /// Бейдж пути в разговоре по облачной линии: прямой путь или облако.
    /// Нажатие открывает сведения о качестве.
    /// </summary>
    public static Control? PathBadge(PhoneCallView c, Action openQuality)
    {
        // The badge appears only for cloud calls that are currently in the talking state.
        if (!PhoneEngine.IsCloud(c.Id) || !c.IsTalking) return null;
        string? key = CloudPathBadges.LabelKey(c.CloudPath);
        // A path with no label key has nothing to say, so no badge is shown.
        if (key is null) return null;
        // Only the direct path counts as good and gets the success border. Any other labelled path
        // gets the neutral border.
        bool good = c.CloudPath == CloudPathBadge.Direct;
        TextBlock label = Kit.Text(PhoneStrings.Table.Get(key), "Garvora.Text.Caption", 0);
        var button = new Button
        {
            Content = label, Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, BorderThickness = new Thickness(1),
        };
        button.SetResourceReference(TemplatedControl.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        button.SetResourceReference(TemplatedControl.BorderBrushProperty,
            good ? "Garvora.Brand.Success.Brush" : "Garvora.Brand.Border.Brush");
        AutomationProperties.SetName(button,
            good ? PhoneStrings.ClPathDirectA11y : PhoneStrings.ClPathCloudA11y);
        button.Click += (_, _) => openQuality();
        return button.TestId(PhoneUiElements.Id(PhoneUiElement.CloudPathBadge));
    }

    /// <summary>
    /// Строки происхождения входящего: с сайта (страница), из чата или
    /// выбранный пункт. Строки выровнены по центру.
    /// </summary>
    public static Control? OriginRows(PhoneCallView c)
    {
        // The origin templates are passed with literal {page} and {branch} placeholders for
        // CloudOriginLines to use. An empty result means the call has no known origin.
        IReadOnlyList<string> lines = CloudOriginLines.Of(c.CloudOrigin,
            PhoneStrings.ClIncomingFromSite("{page}"),
            PhoneStrings.ClIncomingFromChat("{page}"),
            PhoneStrings.ClIncomingChoice("{branch}"));
        if (lines.Count == 0) return null;
        var wrap = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0) };
        for (int i = 0; i < lines.Count; i++)
        {
            TextBlock tb = Kit.Caption(lines[i], 0);
            tb.TextAlignment = TextAlignment.Center;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            // Only the first line, and only when the origin has a page, is tagged as the page
            // line. All others carry the choice test id.
            bool page = i == 0 && !string.IsNullOrEmpty(c.CloudOrigin?.Page);
            wrap.Children.Add(tb.TestId(page ? "cloud-origin-page" : "cloud-origin-choice"));
        }
        return wrap.TestId(PhoneUiElements.Id(PhoneUiElement.CloudOrigin));
    }
}

/// <summary>
/// Строка состояния облачной линии на домашнем экране; без данных скрыта.
/// </summary>
public sealed class CloudLineHomeRow : ContentControl
{
    private readonly PhoneShell _shell;

    public CloudLineHomeRow(PhoneShell shell)
    {
        _shell = shell;
        Margin = new Avalonia.Thickness(4, 8, 0, 0);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.CloudLineHome));
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the engine from holding a row
        // that is no longer on screen.
        Loaded += (_, _) =>
        {
            // Подписка — на время жизни на экране.
            if (_shell.Host.Engine is { } e) e.CloudChanged += Update;
            // Called once right away so the row reflects the current snapshot without waiting for
            // the next change.
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (_shell.Host.Engine is { } e) e.CloudChanged -= Update;
        };
    }

    private void Update()
    {
        CloudLineSnapshot? s = _shell.Host.Engine?.CloudSnapshot;
        string? text = CloudLineUi.StateText(s);
        // StateText is null only for a null snapshot, so the row collapses whenever the engine has
        // no cloud data.
        if (text is null) { Content = null; this.Visibility = Visibility.Collapsed; return; }
        TextBlock tb = Kit.Caption(text, 0);
        // The null-forgiving operator holds because text was non-null, which requires a snapshot.
        if (CloudLineStates.Of(s!.Status) == CloudLineState.Failed)
            tb.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        Content = tb;
        this.Visibility = Visibility.Visible;
    }
}
