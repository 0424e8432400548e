/*
 * Tests the personalization widgets and rules: the problem view and its optional fix button, the
 * panel's rendering of sync state, the high-contrast styling helpers, the Linux capability table
 * and the sync gate's decision. The view tests find controls through their test ids in the logical
 * tree, and a missing control counts as absence. The high-contrast test replaces the contrast
 * probe and restores it in finally, so the global override never leaks into other tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Garvora.UI.Controls;
using Garvora.UiPersonalization;
using Garvora.UiPersonalization.Avalonia;

namespace Garvora.Tests.UI;

/// <summary>R11 problem view and panel, R12 high-contrast widgets, R13 capability table, and the sync gate.</summary>
public sealed class PersonalizationTests
{
    private static readonly PersonalizationStrings En = PersonalizationStrings.ForLanguage("en");
    private static readonly UiProblem NoIdentity = new(ProblemCode.NoIdentity, ProblemFix.ConfirmIdentity);

    /// <summary>
    /// Walks logical descendants, not the visual tree, so controls can be found without a window or
    /// applied templates. Returns null when no control has that id.
    /// </summary>
    private static T? Find<T>(Control root, string id) where T : Control =>
        root.GetLogicalDescendants().OfType<T>().FirstOrDefault(c => c.TestIdOf() == id);

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void Problem_view_shows_the_problem_and_a_fix_button_only_when_the_client_can_fix(bool canFix)
    {
        var fixes = new List<ProblemFix>();
        // The third argument decides whether the fix button exists, and the fourth receives the
        // fix when the button is clicked.
        var view = new ProblemView(En, NoIdentity, _ => canFix, fixes.Add);

        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == En.ProblemTitle[ProblemCode.NoIdentity]);
        var fix = Find<Button>(view, "uip-problem-fix");
        Assert.Equal(canFix, fix is not null);
        // The click is raised as a routed event with no window. When the button is absent, nothing
        // is raised and the list stays empty.
        fix?.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(canFix ? [ProblemFix.ConfirmIdentity] : [], fixes);
    }

    [AvaloniaFact]
    public void Panel_shows_a_blocked_sync_problem_and_reports_only_user_toggles()
    {
        var optIns = new List<bool>();
        // The third argument collects sync opt-in changes. The other callbacks do nothing here.
        var panel = new ViewPersonalizationPanel(En, () => { }, optIns.Add, _ => true, _ => { });
        // A Blocked state must render one ProblemView. Render itself must not report a toggle,
        // which is why optIns is still empty afterwards.
        panel.Render(new("Compact", true, true, new SyncGate.State.Blocked(NoIdentity)));

        Assert.Single(panel.Children.OfType<ProblemView>());
        Assert.True(Find<Button>(panel, "uip-view-reset")!.IsEnabled);
        Assert.Empty(optIns);
        // Changing IsChecked in code counts as a user toggle and reports false exactly once.
        panel.SyncSwitch!.IsChecked = false;
        Assert.Equal([false], optIns);

        // With ShowSync false and an Off state, both the problem view and the sync-state control
        // disappear on re-render.
        panel.Render(new("Compact", false, false, new SyncGate.State.Off(), ShowSync: false));
        Assert.Empty(panel.Children.OfType<ProblemView>());
        Assert.Null(Find<Control>(panel, "uip-view-sync-state"));
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void High_contrast_thickens_borders_and_drops_primary_styling(bool highContrast)
    {
        // Replaces the contrast probe so both branches can be tested whatever the host's setting.
        UipTheme.HighContrastOverride = () => highContrast;
        try
        {
            var surface = UipTheme.Surface(new TextBlock());
            var button = UipTheme.Button(new UiElementSpec("b", "Go", 44), primary: true, () => { });
            // High contrast gives a border 2 wide instead of 1 and removes the primary-button
            // class. The label "Go" still becomes the automation name.
            Assert.Equal(highContrast ? 2 : 1, surface.BorderThickness.Left);
            Assert.Equal(!highContrast, button.Classes.Contains("Garvora.Style.PrimaryButton"));
            Assert.Equal("Go", Avalonia.Automation.AutomationProperties.GetName(button));
        }
        finally { UipTheme.HighContrastOverride = null; }
    }

    /// <summary>
    /// Only the exact host "phone" matches: "kds|pos" is not split into hosts. ServerProblem is not
    /// integrated for phone, and an unknown component is false.
    /// </summary>
    [Theory]
    [InlineData(LinuxCapabilities.ViewPanel, "phone", true)]
    [InlineData(LinuxCapabilities.SyncProblem, "phone", true)]
    [InlineData(LinuxCapabilities.ServerProblem, "phone", false)]
    [InlineData(LinuxCapabilities.ViewPanel, "pos", false)]
    [InlineData(LinuxCapabilities.ViewPanel, "kds|pos", false)]
    [InlineData("unknown", "phone", false)]
    public void Integrated_only_for_integrated_rows_of_that_host(string component, string host, bool integrated)
    {
        Assert.Equal(integrated, LinuxCapabilities.Integrated(component, host));
        // Linux and Windows must expose the very same Components instance.
        Assert.Same(WindowsCapabilities.Components, LinuxCapabilities.Components);
    }

    private static readonly PrefIdentity Me = new("garvora", "o1", "u1", "native-sip-phone", "d1");

    [Theory]
    [InlineData(false, true, true, true, true, null)]
    [InlineData(true, true, false, true, true, ProblemCode.AppNotServed)]
    [InlineData(true, false, true, true, true, ProblemCode.NoIdentity)]
    [InlineData(true, true, true, false, true, ProblemCode.SharedDevice)]
    [InlineData(true, true, true, true, false, ProblemCode.Offline)]
    public void Sync_gate_blocks_on_the_first_failing_condition(bool optedIn, bool identity, bool cloud, bool trusted, bool online, ProblemCode? code)
    {
        // The constructor arguments are a leading true, then opt-in, identity, trusted device,
        // online, the client kind and the cloud flag. Each row fails exactly one condition, so the
        // expected code ties each condition to its problem: cloud to AppNotServed, trust to
        // SharedDevice.
        var state = SyncGate.Evaluate(new(true, optedIn, identity ? Me : null, trusted, online, "native-sip-phone", cloud));
        Assert.Equal(code, (state as SyncGate.State.Blocked)?.Problem.Code);
        // The result is Off exactly when not opted in. An opted-in evaluation is either Blocked or
        // Ready.
        Assert.Equal(optedIn, state is not SyncGate.State.Off);
        Assert.IsType<SyncGate.State.Ready>(SyncGate.Evaluate(new(true, true, Me, true, true, "native-sip-phone", true)));
    }
}
