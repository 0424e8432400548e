/*
 * Keeps the dial button's translation state outside the page, so it lasts across page rebuilds.
 * Refresh reads this device's stored choice, then asks the cloud for translation status in the
 * background. A request counter and an account check let only the latest answer, for the same
 * account, take effect. Render derives the icon, badge, tooltip and accessible name from that
 * status and choice. A click opens a language sheet whose pick is saved to prefs, or, while
 * translation is unavailable, explains why and asks again. LangFor and HeadersFor hand the current
 * choice to call setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Diag;
using Garvora.Phone.Device;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using static Garvora.Phone.Compat.FontWeights;
using static Garvora.Phone.Compat.Visibility;

namespace Garvora.Phone.Ui;

/// <summary>
/// The dial button's translation state, and the sheet that changes it.
///
/// The button beside the keypad and a badge on it. It lives apart from <see cref="PhonePage"/>
/// because that page is rebuilt on every signal and a dialog cannot be closed by a rebuild.
/// </summary>
internal sealed class DialTranslateUi
{
    internal const string Glyph = "\uF834";
    /// <summary>
    /// Opacity of the plain icon while translation is unavailable.
    /// </summary>
    private const double DisabledOpacity = 0.38;

    private readonly PhoneShell _shell;
    /// <summary>
    /// Two icons share the glyph and are stacked in one grid. Render shows exactly one: the
    /// brand-coloured one when a badge is up, otherwise the plain one.
    /// </summary>
    private readonly GarvoraIcon _icon = new() { Glyph = Glyph };
    private readonly GarvoraIcon _iconOn = new() { Glyph = Glyph };
    private readonly TextBlock _badgeText = new() { FontSize = 9, FontWeight = SemiBold, Foreground = Avalonia.Media.Brushes.White };
    private readonly Border _badge;

    // The status the cloud handed back, or none while it has not. "Available" reads this and
    // nothing else.
    private TranslateStatus _status;

    // The device's own choice.
    private string _choice;

    // Which question the board is answering. A rebuild while it is out must not paint an answer
    // that no longer matches the account.
    private int _ask;

    public DialTranslateUi(PhoneShell shell)
    {
        _shell = shell;

        // The negative top and right margins push the badge past the icon's top-right corner. Hit
        // testing is off so taps on it still reach the button.
        _badge = new Border
        {
            Child = _badgeText,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3, 0, 3, 0),
            MinWidth = 12,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -10, 0),
            IsHitTestVisible = false,
        };

        WpfCompat.SetResourceReference(_badge, Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");

        _badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        WpfCompat.SetResourceReference(_iconOn, TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");

        var glyphs = new Grid();
        glyphs.Children.Add(_icon);
        glyphs.Children.Add(_iconOn);
        glyphs.Children.Add(_badge);

        // The button's default content is replaced by the stacked icons. The Render that follows
        // runs before any status exists, so the button starts out looking unavailable.
        Button = PhoneChips.FieldIcon(Glyph, PhoneStrings.DtButton,
            PhoneUiElements.Id(PhoneUiElement.DialTranslate), OnClick);
        Button.Content = glyphs;
        Render();
    }

    public Button Button { get; }

    /// <summary>
    /// Only the cloud status decides this; the stored choice plays no part.
    /// </summary>
    public bool Available => DialTranslate.Available(_status);

    private PhoneHost Host => _shell.Host;
    private string UiTag => CallTranslateHub.UiTagOf(Host);

    /// <summary>The language to translate the call to this number into, or null.</summary>
    public string LangFor(string number) => DialTranslate.CallLang(_choice, null, CallVia.IsExternal(number), Available);

    /// <summary>The translation headers a call to this number carries.</summary>
    public IReadOnlyList<(string, string)> HeadersFor(string number) => DialTranslate.Headers(null, LangFor(number));

    /// <summary>Called whenever the sign-in, or the phone, changes.</summary>
    public void Refresh()
    {
        // With no sub the choice is null, which the sheet shows as "as PBX".
        _choice = Host.Sub is { } sub ? Host.Prefs.TranslateDial(sub) : null;
        // The counter rises before the early return too, so a sign-out also voids any answer still
        // on its way.
        var ask = ++_ask;

        // With no account, or when the cloud is not allowed for this API root, the status is
        // cleared and nothing is asked.
        if (Host.Connector.Account is not { } account || !CallTranslateLogic.CloudAllowed(Host.Api.ApiRoot))
        {
            _status = null;
            Render();
            return;
        }

        // Drawn now so a new choice shows at once, with the previous status, until the cloud
        // answers.
        Render();
        _ = AskAsync(account.OwnerId, account.LocationId, ask);
    }

    /// <summary>
    /// Voids any pending answer while keeping the state already shown.
    /// </summary>
    public void Forget() => _ask++;

    private async Task AskAsync(string ownerId, string locationId, int ask)
    {
        TranslateStatus status;

        // Any failure counts as having no status, which makes the button unavailable.
        try { status = await Host.Api.MyTranslateDialAsync(ownerId, locationId, UiTag); }
        catch (Exception) { status = null; }

        // A rebuild or a sign-out asked again, or for someone else.
        if (ask != _ask || Host.Connector.Account is not { } account || account.OwnerId != ownerId || account.LocationId != locationId)
            return;

        // Applied only after the counter and account checks above have passed.
        _status = status;
        Render();
    }

    private void Render()
    {
        var available = Available;
        // A badge appears only while available, and only if Badge gives text for the choice.
        var badge = available ? DialTranslate.Badge(_choice) : null;

        _badgeText.Text = badge ?? "";
        _badge.Visibility = badge is null ? Collapsed : Visible;

        _icon.Opacity = available ? 1 : DisabledOpacity;
        _icon.Visibility = badge is null ? Visible : Collapsed;
        _iconOn.Visibility = badge is null ? Collapsed : Visible;

        // The tooltip names the choice only when translation is available and a choice is stored.
        // The same text becomes the accessible name.
        var tip = available ? _choice is { } c ? PhoneStrings.DtButtonOn(ChoiceName(c)) : PhoneStrings.DtButton : PhoneStrings.DtButton;
        Button.ToolTip = tip;
        AutomationProperties.SetName(Button, tip);
    }

    /// <summary>
    /// "off" and "auto" get fixed strings, and a known language code gets its display name in the
    /// UI language. Any other value shows as it is.
    /// </summary>
    private string ChoiceName(string choice) => choice switch
    {
        "off" => PhoneStrings.DtOff,
        "auto" => PhoneStrings.CtrAuto,
        _ when CallTranslateLanguages.ByCode(choice) is { } language => CallTranslateLogic.DisplayName(language, UiTag),
        _ => choice,
    };

    private void OnClick()
    {
        if (Available)
        {
            _ = PickAsync();
            return;
        }

        // Say why it is unavailable, and ask the cloud again.
        _ = WarnAsync();
        // Refresh runs while the warning is open, so a new answer updates the button behind the
        // dialog. The warning's text comes from the status held when it opened.
        Refresh();
    }

    private Task WarnAsync() => GarvoraDialogs.ShowAsync(_shell, new GarvoraDialog
    {
        Title = PhoneStrings.DtUnavailable,
        Content = DialTranslate.WhyKey(_status) is { } key ? GarvoraDialogs.Message(PhoneStrings.Table.Get(key)) : null,
        PrimaryText = PhoneStrings.DtGotIt,
        ShowSecondary = false,
    }.TestId("dial-translate-unavailable"));

    private async Task PickAsync()
    {
        // Choices are stored per sub, so without one there is nothing to pick for.
        if (Host.Sub is not { } sub) return;

        var ui = UiTag;
        var picked = false;
        string chose = null;

        var dialog = new GarvoraDialog { Title = PhoneStrings.DtTitle, PrimaryText = PhoneStrings.Cancel, ShowSecondary = false };
        var list = new StackPanel();

        // Labels are built once per sheet. Language codes must be unique, or ToDictionary throws.
        var names = CallTranslateLanguages.All.ToDictionary(l => l.Code, l => CallTranslateLogic.Label(l, ui));
        var recent = Host.Prefs.TranslateRecent(sub);
        // The highlight is fixed when the sheet opens and does not follow taps.
        var selected = _choice;

        TextBox search;

        search = new WpfTextBox { FontSize = 16, MinHeight = 36, Margin = new Thickness(0, 4, 0, 4) }
            .TestId("dial-translate-search").A11yName(PhoneStrings.CtrSearch);
        // Each keystroke rebuilds the list. Fill reads search.Text, so its first call comes only
        // after search is assigned.
        search.TextChanged += (_, _) => Fill();

        var stack = new StackPanel().TestId("dial-translate-sheet");
        var hint = Kit.Caption(PhoneStrings.DtHint);
        hint.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(hint);
        stack.Children.Add(Kit.Caption(PhoneStrings.CtrSearch, top: 8));
        stack.Children.Add(search);
        stack.Children.Add(new ScrollViewer { Content = list, MaxHeight = 360, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });
        Fill();
        dialog.Content = stack;

        await GarvoraDialogs.ShowAsync(_shell, dialog);

        // Cancel leaves picked false. A pick is also dropped if the sub changed while the sheet
        // was open.
        if (!picked || Host.Sub != sub) return;

        Host.Prefs.SetTranslateDial(sub, chose);
        // Read back from prefs so _choice matches what was actually stored.
        _choice = Host.Prefs.TranslateDial(sub);
        Render();

        return;

        Button Option(string title, bool on, string testId, string flag, string value)
        {
            // A tap records the row's value and closes the sheet. The "as PBX" row carries null,
            // which clears the stored choice.
            var row = CallTranslateSheet.LangRow(title, on, testId, flag, () => { picked = true; chose = value; dialog.RequestClose(false); });
            return row;
        }

        void Fill()
        {
            list.Children.Clear();

            // The fixed options appear only while the search is empty or whitespace.
            if (search.Text.Trim().Length == 0)
            {
                list.Children.Add(Option(PhoneStrings.DtAsPbx, selected is null, "dial-translate-as-pbx", "", null));
                list.Children.Add(Option(PhoneStrings.DtOff, selected == "off", "dial-translate-off", "", "off"));
                list.Children.Add(Option(PhoneStrings.CtrAuto, selected == "auto", "translate-lang-auto", "", "auto"));
            }

            // Pick splits the languages into recent and all, matching the search against each
            // language's label.
            var page = CallTranslateLogic.Pick(recent, search.Text, l => names[l.Code]);

            if (page.Recent.Count > 0)
            {
                list.Children.Add(Kit.Label(PhoneStrings.CtrRecent, 12));

                foreach (var l in page.Recent)
                    list.Children.Add(Option(names[l.Code], l.Code == selected, PhoneTranslateModel.AnchorLang(l.Code) + "-recent", l.Code, l.Code));

                list.Children.Add(Kit.Label(PhoneStrings.CtrAllLangs, 12));
            }

            foreach (var l in page.All)
                list.Children.Add(Option(names[l.Code], l.Code == selected, PhoneTranslateModel.AnchorLang(l.Code), l.Code, l.Code));

            // Shown when the full list is empty, even if some recent rows matched.
            if (page.All.Count == 0)
                list.Children.Add(Kit.Caption(PhoneStrings.CtrNoMatch, 12));
        }
    }
}
