using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.LogicalTree;

namespace Garvora.Phone.Ui;

/// <summary>
/// Identified container widgets. Purely descriptive, as with the links: no handler and no
/// <c>Action</c>, pinned by <c>WidgetCoverageTests</c>.
///
/// <para>Only PANELS are identified here, never the leaves inside them. A container is what writes
/// make visible as added or removed (del_code/ins_code), what captures express as the same banner
/// reorganised, and what the report last served flattened into invisible noise. The leaves keep
/// their values in the captures and stay addressable by their own, stored ids, which are what a
/// write targets.</para>
///
/// <para>A sibling of the same type is told apart by its position among its siblings
/// (<see cref="PhoneWidgetGraph"/> records a path from the root), so stack, dock, wrap, grid
/// and border panels are one element rather than one per occurrence.</para>
///
/// <para>Each is the framework panel with a single addition: its automation peer reports an AT-SPI
/// group rather than the generic context that makes it invisible. Re-styling by overriding
/// <see cref="StyleKeyOverride"/> throughout keeps the appearance the referenced panel itself
/// would have produced. <see cref="OnCreateAutomationPeer"/> falls back unless an id was
/// actually declared.</para>
/// </summary>
internal sealed class IdStack : StackPanel
{
    /// <summary>
    /// Avalonia matches type selectors against the style key, so without this the theme's
    /// StackPanel styles would not apply to this subclass.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(StackPanel);

    /// <summary>
    /// With no id, or an empty one, the framework's own peer is kept, and the panel stays as
    /// unnamed to assistive tools as a plain StackPanel.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        string.IsNullOrEmpty(AutomationProperties.GetAutomationId(this))
            ? base.OnCreateAutomationPeer()
            : new IdGroupPeer(this);
}

internal sealed class IdDock : DockPanel
{
    protected override Type StyleKeyOverride => typeof(DockPanel);

    protected override AutomationPeer OnCreateAutomationPeer() =>
        string.IsNullOrEmpty(AutomationProperties.GetAutomationId(this))
            ? base.OnCreateAutomationPeer()
            : new IdGroupPeer(this);
}

internal sealed class IdWrap : WrapPanel
{
    protected override Type StyleKeyOverride => typeof(WrapPanel);

    protected override AutomationPeer OnCreateAutomationPeer() =>
        string.IsNullOrEmpty(AutomationProperties.GetAutomationId(this))
            ? base.OnCreateAutomationPeer()
            : new IdGroupPeer(this);
}

internal sealed class IdGrid : Grid
{
    protected override Type StyleKeyOverride => typeof(Grid);

    protected override AutomationPeer OnCreateAutomationPeer() =>
        string.IsNullOrEmpty(AutomationProperties.GetAutomationId(this))
            ? base.OnCreateAutomationPeer()
            : new IdGroupPeer(this);
}

internal sealed class IdBorder : Border
{
    protected override Type StyleKeyOverride => typeof(Border);

    protected override AutomationPeer OnCreateAutomationPeer() =>
        string.IsNullOrEmpty(AutomationProperties.GetAutomationId(this))
            ? base.OnCreateAutomationPeer()
            : new IdGroupPeer(this);
}

/// <summary>
/// The accessible face of an identified container.
///
/// <para>A container carries no role of its own, so until this it presented to the desktop as
/// <c>context</c> and every desktop driver skips that by design. A group is a real accessible,
/// it appears under the page in the tree, and because every panel in a banner reports one rather
/// than one changing a row out of nowhere shows a container being removed and added again.</para>
///
/// <para>The name is the first heading found beneath this container, so a captured group prints as
/// what it contains (a section's title) rather than as an anonymous group. The id beside it is
/// still the written one: the added name changes nothing an id writer sees.</para>
/// </summary>
internal sealed class IdGroupPeer : ControlAutomationPeer
{
    public IdGroupPeer(Control owner) : base(owner)
    {
    }

    protected override AutomationControlType GetAutomationControlTypeCore() =>
        AutomationControlType.Group;

    protected override bool IsControlElementCore() => true;

    protected override bool IsContentElementCore() => true;

    /// <summary>
    /// This reports the subclass name, such as IdStack, rather than the framework panel it styles
    /// as.
    /// </summary>
    protected override string GetClassNameCore() => Owner.GetType().Name;

    protected override string GetNameCore()
    {
        // A name set explicitly on the panel wins, and the heading is only a fallback. With
        // neither, the name is null.
        var explicitName = base.GetNameCore();
        return string.IsNullOrEmpty(explicitName) ? FirstHeading(Owner) : explicitName;
    }

    /// <summary>
    /// The heading a group presents as, found by looking downward.
    ///
    /// <para>A heading that has been appended is a logical child of its panel rather than the
    /// other way round, so looking away from the panel root finds nothing at all: the walk has
    /// to be bounded, and downward (through logical children) from this container only, never
    /// across it into a sibling. Hidden children are not searched.</para>
    /// </summary>
    internal static string? FirstHeading(Control root)
    {
        // The search is breadth-first, so a shallow heading beats a deeper one. Within one level,
        // logical child order decides.
        var frontier = new List<Avalonia.LogicalTree.ILogical> { root };

        // Each pass reads the children of the current frontier, so four passes reach headings at
        // most four levels below the root. Anything deeper is never found.
        for (var depth = 0; depth < 4 && frontier.Count > 0; depth++)
        {
            var next = new List<Avalonia.LogicalTree.ILogical>();

            foreach (var node in frontier)
            {
                foreach (var child in node.GetLogicalChildren())
                {
                    if (child is TextBlock text &&
                        !string.IsNullOrEmpty(text.Text) &&
                        AutomationProperties.GetHeadingLevel(text) > 0)
                    {
                        return text.Text;
                    }

                    // Hidden nodes are not descended into, so nothing beneath them can name the
                    // group.
                    if (child is Avalonia.Visual { IsVisible: false })
                    {
                        continue;
                    }

                    next.Add(child);
                }
            }

            frontier = next;
        }

        return null;
    }
}
