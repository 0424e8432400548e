/*
 * Builds the home-screen block of PBX self-service entries from the shared hub's context, and
 * rebuilds it whenever the hub raises Changed while the control is loaded. Render clears the panel
 * and filters the fixed entry lists by visibility against the current context. It then lays out a
 * status card, a wrapping row of icon chips for order, manage, console and wall, and a primary
 * setup button. Each chip and button calls a hub Open method, so the hub handles all windows.
 */
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage;
using Garvora.Phone.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.SelfServe;

internal sealed class PbxHomeSection : UserControl
{
    public PbxHomeSection(PhoneShell shell)
    {
        _hub = PbxHub.For(shell);
        Content = _body;
        // Rendering once on Loaded shows the current state at once; removing the handler on
        // Unloaded stops the hub's event from holding this control and redrawing it while off
        // screen.
        Loaded += (_, _) => { _hub.Changed += Render; Render(); };
        Unloaded += (_, _) => _hub.Changed -= Render;
    }

    /// <summary>
    /// The order of these lists does not set the layout: Render only tests membership with Contains
    /// and places items in its own fixed order.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsEntry> PbxEntries =
    [
        PhoneSsEntry.PbxCard, PhoneSsEntry.PbxSetup, PhoneSsEntry.PbxManage,
    ];
    public static readonly IReadOnlyList<PhoneSsEntry> BoardEntries =
    [
        PhoneSsEntry.PbxConsole, PhoneSsEntry.PbxWall,
    ];

    // Вход заказа: оффер, если он виден; владельцу с договором — заказ монтажа;
    // иначе входа нет.
    public static PhoneSsEntry? OrderEntry(PhoneSsContext? c)
    {
        if (c is null) return null;
        if (PhoneSsEntry.OrderOffer.Visible(c)) return PhoneSsEntry.OrderOffer;
        // Provisioning needs all three conditions: kind id "owner", the Agreement capability and
        // its own visibility. Even such an owner gets the offer when the offer is visible.
        if (c.Kind?.Id == "owner" && c.Has(PhoneSsCapability.Agreement)
            && PhoneSsEntry.OrderProvisioning.Visible(c)) return PhoneSsEntry.OrderProvisioning;
        return null;
    }

    private void Render()
    {
        // The whole panel is rebuilt on every change, so a null context or nothing visible leaves
        // it empty.
        _body.Children.Clear();
        var c = _hub.Ctx;
        if (c is null) return;
        var pbx = PbxEntries.Where(e => e.Visible(c)).ToList();
        var board = BoardEntries.Where(e => e.Visible(c)).ToList();
        var order = OrderEntry(c);
        // With no visible entry at all, neither the card nor an empty chip row is added.
        if (pbx.Count == 0 && board.Count == 0 && order is null) return;
        if (pbx.Contains(PhoneSsEntry.PbxCard))
        {
            var box = new StackPanel();
            var state = c.Pbx;
            // With a known state the heading becomes the card title, " · " and the state's label
            // text; with no state it is the bare title.
            box.Children.Add(Kit.Text(state is null ? SsText.T("ssPbxCardTitle")
                : SsText.T("ssPbxCardTitle") + " · " + SsText.T(state.LabelKey), "Garvora.Text.Section"));
            // Any known state except Active adds its hint caption; a null state adds none.
            if (state is not null && state != PhoneSsPbxState.Active)
                box.Children.Add(Kit.Caption(SsText.T(state.HintKey)));
            _body.Children.Add(box.TestId(PhoneUiElements.Id(PhoneUiElement.SvcPbxCardPanel)));
        }
        var row = new WrapPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        if (order is not null)
        {
            // Provisioning gets its own title; otherwise the entry is the offer, titled as a
            // prospect when the PBX state is Prospect.
            var title = order == PhoneSsEntry.OrderProvisioning ? SsText.T("ssProvTitle")
                : c.Pbx == PhoneSsPbxState.Prospect ? SsText.T("ssPbxProspect")
                : SsText.T("ssOfferTitle");
            // The order chip's test id is the literal "home.order", not an id from
            // PhoneUiElements.
            row.Children.Add(Chip(title, "\uF10A", "home.order", _hub.OpenOrder));
        }
        if (pbx.Contains(PhoneSsEntry.PbxManage)) row.Children.Add(Chip(
            SsText.T("ssManageTitle"), "\uF6AA", PhoneUiElements.Id(PhoneUiElement.HomeCardManage), _hub.OpenManage));
        if (board.Contains(PhoneSsEntry.PbxConsole)) row.Children.Add(Chip(
            SsText.T("brdConsoleTitle"), ConsoleGlyph, PhoneUiElements.Id(PhoneUiElement.HomeCardConsole), _hub.OpenConsole));
        if (board.Contains(PhoneSsEntry.PbxWall)) row.Children.Add(Chip(
            SsText.T("brdWallTitle"), WallGlyph, PhoneUiElements.Id(PhoneUiElement.HomeCardWall), _hub.OpenWall));
        // The row is added only when it holds at least one chip.
        if (row.Children.Count > 0) _body.Children.Add(row);
        if (pbx.Contains(PhoneSsEntry.PbxSetup))
        {
            var setup = Kit.Button(SsText.T("ssSetupCta"), primary: true,
                testId: PhoneUiElements.Id(PhoneUiElement.SvcPbxSetup),
                onClick: () => _hub.OpenManageWeb(ManagePurpose.PbxSetup, null));
            setup.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            _body.Children.Add(setup);
        }
    }

    private static Button Chip(string label, string glyph, string testId, Action open)
    {
        // Setting Content below replaces whatever Kit.Button placed in the button, so the label
        // shows beside an icon.
        var button = Kit.Button(label, primary: false, testId: testId, onClick: open);
        var icon = new GarvoraIcon { Glyph = glyph, Margin = new Avalonia.Thickness(0, 0, 8, 0) };
        // A resource reference rather than a fixed brush, so the icon colour follows changes to
        // that resource.
        icon.SetResourceReference(Avalonia.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
        var inner = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        inner.Children.Add(icon);
        inner.Children.Add(new Avalonia.Controls.TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        button.Content = inner;
        button.Margin = new Avalonia.Thickness(0, 4, 8, 0);
        return button;
    }

    private readonly PbxHub _hub;
    private readonly StackPanel _body = new();
    private const string ConsoleGlyph = "\uF340";
    private const string WallGlyph = "\uF463";
}
