/*
 * Renders the personal view settings as a stack that each Render call rebuilds from the spec list
 * of ControlContracts.ViewPanel: a heading, then one control per recognised spec id. The sync
 * problem block appears only while the sync state is Blocked. User actions are passed to the
 * callbacks given to the constructor. The _rendering flag keeps the opt-in callback quiet during a
 * render, and the previous problem code decides whether a new problem block is scrolled into view.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.UI.Controls;

namespace Garvora.UiPersonalization.Avalonia;

/// <summary>
/// Состояние личных настроек для отрисовки панели.
/// </summary>
public sealed record ViewPanelModel(
    string PresetLabel,
    bool Customized,
    bool OptedIn,
    SyncGate.State Sync,
    bool ShowSync = true);

/// <summary>
/// Панель личных настроек вида — встраивается в окно владельца.
/// Без рамки и без кнопок Готово/Отмена.
/// </summary>
public sealed class ViewPersonalizationPanel : StackPanel
{
    private readonly PersonalizationStrings _s;
    private readonly Action _onReset;
    private readonly Action<bool> _onOptIn;
    private readonly Func<ProblemFix, bool> _canFix;
    private readonly Action<ProblemFix> _onFix;

    /// <summary>
    /// True only inside Render; the switch handler checks it, so only changes made outside a render
    /// reach _onOptIn.
    /// </summary>
    private bool _rendering;
    private bool _rendered;
    /// <summary>
    /// Problem code of the previous render, or null when that state was not Blocked; Render
    /// compares against it to detect a new problem.
    /// </summary>
    private ProblemCode? _lastProblem;

    /// <summary>
    /// Specs used by the last Render; empty until Render is first called.
    /// </summary>
    public IReadOnlyList<UiElementSpec> Contract { get; private set; } = Array.Empty<UiElementSpec>();

    public ViewPersonalizationPanel(PersonalizationStrings s, Action onReset, Action<bool> onOptIn,
        Func<ProblemFix, bool> canFix, Action<ProblemFix> onFix)
    {
        _s = s;
        _onReset = onReset;
        _onOptIn = onOptIn;
        _canFix = canFix;
        _onFix = onFix;
        this.TestId("uip-view-panel").A11yName(s.PanelTitle);
        // отступ сверху
        Margin = new global::Avalonia.Thickness(0, 16, 0, 0);
    }

    public void Render(ViewPanelModel m)
    {
        _rendering = true;
        try
        {
            // Each render discards all previous children, so controls and their handlers never
            // carry over between calls.
            Children.Clear();
            Contract = ControlContracts.ViewPanel(_s, m.PresetLabel, m.Customized, m.OptedIn, m.Sync, m.ShowSync);
            var title = UipTheme.Text(_s.PanelTitle, "Garvora.Text.Section");
            AutomationProperties.SetHeadingLevel(title, 2);
            Children.Add(title);

            foreach (var e in Contract)
            {
                switch (e.Id)
                {
                    case "uip-view-customized":
                        Children.Add(UipTheme.Text(e.Label ?? "", "Garvora.Text.Body", top: 4).TestId(e.Id));
                        break;
                    case "uip-view-reset":
                    {
                        var b = UipTheme.Button(e, false, _onReset);
                        b.Margin = new global::Avalonia.Thickness(0, 8, 0, 0);
                        Children.Add(b);
                        break;
                    }
                    case "uip-view-reset-hint":
                        Children.Add(UipTheme.Caption(e.Label ?? "", top: 4).TestId(e.Id));
                        break;
                    case "uip-view-sync":
                        Children.Add(Switch(e, m.OptedIn));
                        break;
                    case "uip-view-sync-state":
                        Children.Add(UipTheme.Live(UipTheme.Caption(e.Label ?? "", top: 4), e));
                        break;
                    // The problem spec is skipped unless the state is Blocked, and spec ids not
                    // listed here add nothing.
                    case "uip-problem" when m.Sync is SyncGate.State.Blocked blocked:
                        var block = new ProblemView(_s, blocked.Problem, _canFix, _onFix);
                        Children.Add(block);
                        // Scrolls only on a change after the first render: a first render Blocked
                        // with code A gives no scroll, and a repeat with A gives none. A later
                        // render with code B, or with A after a non-Blocked state, scrolls. The
                        // call is posted, so it runs after Render returns.
                        if (_rendered && _lastProblem != blocked.Problem.Code)
                            Dispatcher.UIThread.Post(() => block.BringIntoView(), DispatcherPriority.Background);
                        break;
                }
            }
        }
        finally
        {
            // Kept in finally so that an exception while building still clears the flag and
            // records the state for the next comparison.
            _rendering = false;
            _rendered = true;
            _lastProblem = (m.Sync as SyncGate.State.Blocked)?.Problem.Code;
        }
    }

    /// <summary>
    /// ToggleSwitch строки синхронизации: подпись — в тексте строки,
    /// имя и подсказка для a11y — на самом switch.
    /// </summary>
    public ToggleSwitch? SyncSwitch { get; private set; }

    /// <summary>
    /// Builds the sync row: a star column with the title, plus the hint only while sync is off, and
    /// an auto column holding the switch.
    /// </summary>
    private Grid Switch(UiElementSpec e, bool on)
    {
        var grid = new Grid { MinHeight = e.MinHeight, Margin = new Thickness(0, 12, 0, 4),
            Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var desc = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        desc.Children.Add(UipTheme.Text(_s.SyncTitle, "Garvora.Text.Body"));
        if (!on) desc.Children.Add(UipTheme.Caption(_s.SyncHint));
        grid.Children.Add(desc);

        var sw = new ToggleSwitch
        {
            IsChecked = on,
            MinHeight = e.MinHeight,
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        sw.Classes.Add("Garvora.Switch");
        sw.TestId(e.Id).A11yName(_s.SyncTitle);
        if (!on) AutomationProperties.SetHelpText(sw, _s.SyncHint);
        // opt-in — только на пользовательский клик; во время Render колбэк не вызывается
        sw.IsCheckedChanged += (_, _) => { if (!_rendering) _onOptIn(sw.IsChecked == true); };
        Grid.SetColumn(sw, 1);
        grid.Children.Add(sw);

        // клик по тексту строки тоже переключает switch
        desc.PointerReleased += (_, ev) =>
        {
            // Changing IsChecked here raises IsCheckedChanged, and because this happens outside
            // Render it calls _onOptIn.
            if (ev.InitialPressMouseButton == MouseButton.Left && sw.IsEffectivelyEnabled)
                sw.IsChecked = sw.IsChecked != true;
        };

        // Holds the switch from the latest Switch call; it is replaced on each render that
        // contains the sync spec.
        SyncSwitch = sw;
        return grid;
    }
}
