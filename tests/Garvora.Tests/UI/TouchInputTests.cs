/*
 * Covers the pure touch-input rules. DragScrollRule walks a chain of scrollable links from the
 * innermost outward to decide whether a drag waits, scrolls a given link on an axis, or is
 * dropped. It also computes fling velocity from recent samples and decays it step by step.
 * TouchKeyboardRules map entry kinds to input scopes and work out how much of an area the keyboard
 * covers. TouchPanningRule derives the allowed panning from disabled axes and the flags for text
 * fields and no-panning.
 */
using Garvora.UI.Input;

namespace Garvora.Tests.UI;

/// <summary>R5: drag-scroll, touch keyboard and touch panning rules.</summary>
public sealed class TouchInputTests
{
    /// <summary>
    /// The first flag is the vertical axis and the second the horizontal. Chains list the inner
    /// link first, so [Vertical, Horizontal] is a list inside a carousel.
    /// </summary>
    private static readonly DragLink Vertical = DragLink.Area(true, false);
    private static readonly DragLink Horizontal = DragLink.Area(false, true);

    [Fact]
    public void Drag_in_a_list_inside_a_carousel_scrolls_the_link_that_takes_its_axis()
    {
        DragLink[] chain = [Vertical, Horizontal];
        // With dx 30 and dy 5 the drag is horizontal, which link 0 cannot take, so link 1 scrolls.
        // With dy 30, link 0 takes it.
        Assert.Equal(new DragVerdict(DragDecision.Scroll, 1, DragAxis.Horizontal), DragScrollRule.Decide(30, 5, chain));
        Assert.Equal(new DragVerdict(DragDecision.Scroll, 0, DragAxis.Vertical), DragScrollRule.Decide(5, 30, chain));
        Assert.Equal(TextEntryKind.Decimal, TouchKeyboardRules.KindFor(digits: true, decimalInput: true));
        Assert.Equal(TouchPanning.VerticalOnly, TouchPanningRule.For(horizontalDisabled: true, verticalDisabled: false));
    }

    public static TheoryData<double, double, DragLink[], DragDecision> Chains => new()
    {
        { 5, 5, [Vertical], DragDecision.Wait },               // under the slop
        { 30, 0, [Vertical], DragDecision.Wait },              // a scroller that cannot take it
        { 30, 0, [], DragDecision.Drop },                      // nothing scrolls
        { 0, 30, [DragLink.BusyLink, Vertical], DragDecision.Drop },
        { 0, 30, [DragLink.OwnerLink, Vertical], DragDecision.Drop }, // the owner ends the walk
        { 20, 20, [Vertical, Horizontal], DragDecision.Scroll }, // a diagonal tie goes vertical
    };

    [Theory]
    [MemberData(nameof(Chains))]
    public void Decide_walks_the_chain(double dx, double dy, DragLink[] chain, DragDecision decision) =>
        Assert.Equal(decision, DragScrollRule.Decide(dx, dy, chain).Decision);

    /// <summary>
    /// Rows 1 and 2: 50 px over 100 ms is 0.5 px/ms. At now 150 the last sample is 50 ms old and
    /// counts, but at 250 it is 150 ms old and gives 0. Rows 3 and 4: 1000 px over 10 ms is 100,
    /// clamped to 8, and 1 px over 100 ms is 0.01, which falls to 0.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 100, 50, 150, 0.5)]    // 50 px over 100 ms
    [InlineData(0, 0, 100, 50, 250, 0)]      // the last sample is stale
    [InlineData(0, 0, 10, 1000, 10, 8)]      // clamped to MaxVelocity
    [InlineData(0, 0, 100, 1, 100, 0)]       // below MinVelocity
    public void Velocity_uses_the_last_100_ms(double t0, double p0, double t1, double p1, double now, double v) =>
        Assert.Equal(v, DragScrollRule.Velocity([(t0, p0), (t1, p1)], now), 3);

    [Fact]
    public void Step_decays_and_stops_under_min_velocity()
    {
        // Velocity decays from 2 to 1.90 within the 16 ms step. The distance uses the average of
        // the two: (2 + 1.90) / 2 × 16 = 31.2.
        var (delta, next) = DragScrollRule.Step(2, 16);
        Assert.Equal(31.2, delta, 1);
        Assert.Equal(1.90, next, 2);
        // 0.051 decays below the minimum within the step, so the returned velocity is zero.
        Assert.Equal(0, DragScrollRule.Step(0.051, 16).Velocity);
    }

    [Theory]
    [InlineData(TextEntryKind.Pin, "Number")]
    [InlineData(TextEntryKind.Email, "EmailSmtpAddress")]
    [InlineData(TextEntryKind.Phone, "TelephoneNumber")]
    [InlineData(TextEntryKind.Text, "Default")]
    public void Keyboard_scope_per_kind(TextEntryKind kind, string scope) =>
        Assert.Equal(scope, TouchKeyboardRules.ScopeName(kind));

    /// <summary>
    /// With the area ending at 800, a keyboard top of 500 covers 800 − 500 = 300. A keyboard that
    /// leaves under 160 above it, lies below the area or has a NaN top gives 0.
    /// </summary>
    [Theory]
    [InlineData(500, 800, 300)]   // keyboard over the lower part
    [InlineData(100, 800, 0)]     // less than 160 left above it
    [InlineData(900, 1000, 0)]    // below the area
    [InlineData(double.NaN, 800, 0)]
    public void Bottom_inset_is_the_covered_height(double kbTop, double kbBottom, double inset) =>
        Assert.Equal(inset, TouchKeyboardRules.BottomInset(400, 800, 0, kbTop, 400, kbBottom));

    /// <summary>
    /// Both axes disabled give None, and only vertical disabled gives HorizontalOnly. Neither
    /// disabled gives VerticalFirst, and the text-field or none flags force None.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, TouchPanning.None)]
    [InlineData(false, true, false, false, TouchPanning.HorizontalOnly)]
    [InlineData(false, false, false, false, TouchPanning.VerticalFirst)]
    [InlineData(false, false, true, false, TouchPanning.None)]
    [InlineData(false, false, false, true, TouchPanning.None)]
    public void Panning_from_disabled_axes(bool h, bool v, bool textField, bool none, TouchPanning panning) =>
        Assert.Equal(panning, TouchPanningRule.For(h, v, textField, none));
}
