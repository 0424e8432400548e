/*
 * Builds the home screen's availability row from PhoneData. Build turns the row input into a view
 * with PresencePresentation.Project, and Compose lays out a header with a help button, one tile
 * per presentation button, and a footer of status lines and actions. A tile press goes through
 * Press, which asks PresencePresentation.PlanPress what to do: refresh, show an info dialog, do
 * nothing, or hand the press to data.Row.PressAsync along with a confirmation callback. Footer
 * actions map to the row's check, cancel, apply and retry calls, or open the sound page.
 * Presentation keys are localized by upper-casing their first letter, and every tile shares one
 * lazily built template that tints it from its Tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.Ui.Tasks;
using Garvora.UI.Controls;
using H = Garvora.Phone.Home.PresenceButton;
using P = Garvora.Phone.Home.PresenceIcon;

namespace Garvora.Phone.Ui;

/// <summary>
/// The single availability row: the caption with a quiet freshness mark,
/// the three buttons, one line per state cause, and the plan's footer actions.
/// </summary>
internal static class PresenceButtonsRow
{
    /// <summary>
    /// Public identifiers for the row and its parts; the ones applied below mark the row group,
    /// tile panel, footer group, help button and banner for tests and automation.
    /// </summary>
    public const string RowId = "home.presenceButtons";

    public const string ButtonsId = "presence-buttons";

    public const string OnSiteId = "home.onSite";

    public const string DndId = "home.dnd";

    public const string AutoAnswerId = "home.autoAnswer";

    public const string FactId = "presence-fact";

    public const string OperationId = "presence-operation";

    public const string HelpId = "presence-help";

    public const string AbsentId = "presence-aa-absent";

    /// <summary>
    /// Icon-font code points for the tile icons; Icon maps each PresenceIcon to one of these, and
    /// only MoonProhibited adds a second glyph as a badge.
    /// </summary>
    private const string PersonAvailable = "\uF5CA";

    private const string PersonAway = "\uF5C8";

    private const string PersonPaused = "\uE92C";

    private const string Moon = "\uF87E";

    private const string MoonOff = "\uEE48";

    private const string Prohibited = "\uF62E";

    private const string Call = "\uE271";

    private const string CallAuto = "\uE277";

    private const string CallPaused = "\uF20D";

    private const string Question = "\uF63E";

    private const string Clock = "\uF2DE";

    private const string ErrorGlyph = "\uF3F2";

    private const string Dialpad = "\uF35F";

    private const string ArrowRight = "\uF182";

    private const string ArrowLeft = "\uF15C";

    /// <summary>
    /// Built on the first Template call and reused by every tile after that; the template reads
    /// each button's Tag when it is applied, so one instance serves all tones.
    /// </summary>
    private static IControlTemplate? _template;

    public static Control Build(
        PhoneShell shell,
        Func<Func<Task>, Task> act
    )
    {
        var data = shell.Data;
        // The dial callback is set only while none is assigned, so a later Build keeps the
        // existing one.
        data.ServiceDial ??= n => shell.Dial(n);
        StackPanel col = new();
        // The banner appears only while AaAbsentShown holds a value; its Done button clears it
        // through DismissAaAbsent.
        if (data.AaAbsentShown is not null)
            col.Children.Add(AbsentBanner(data));
        var input = data.PresenceRowInput();
        // Without row input there is nothing to project, so only a caption is shown, still wrapped
        // with the same RowId and label so the row stays findable.
        if (input is null)
        {
            col.Children.Add(Kit.Caption(PhoneStrings.StatusNotKnownYet));
            return TaskGroup.Of(col, RowId, PhoneStrings.AaRowLabel);
        }

        // Each callback closes over shell and act; the press and help tasks are started and not
        // awaited here.
        var view = PresencePresentation.Project(input);
        Compose(
            col,
            view,
            shell.View.Size == UiModel.PhoneUiSize.Larger,
            b => Press(shell, act, b),
            does => FooterAction(shell, act, does),
            anchor => _ = HelpAsync(shell, anchor)
        );
        // One waiting line per pending change tracked outside the row. AutoAnswer kinds report the
        // self-pause state. Other kinds report DND: DndControl.On wins when present, otherwise Dnd
        // == true decides, so a null DndControl with Dnd true reads as on.
        var extension = data.Extension;
        foreach (var w in data.WaitingOutsideRow())
        {
            var summary = w.Kind != AvailabilityKind.AutoAnswer
                ? PhoneStrings.Dnd + ": " + (extension?.DndControl?.On ?? extension?.Dnd == true
                    ? PhoneStrings.DndIsOn
                    : PhoneStrings.DndIsOff)
                : extension?.SelfPause?.Paused == true
                    ? PhoneStrings.YouSteppedAway
                    : PhoneStrings.YouAreAvailable;
            col.Children.Add(Freshness.Waiting(summary, () => data.CancelWaiting(w)));
        }

        return TaskGroup.Of(col, RowId, PhoneStrings.AaRowLabel);
    }

    /// <summary>
    /// Upper-cases the first character to form the table key, for example "aaStatusChanging"
    /// becomes "AaStatusChanging". An empty key would fail on key[0].
    /// </summary>
    internal static string Tr(string key) =>
        PhoneStrings.Table.Get(char.ToUpperInvariant(key[0]) + key[1..]);

    /// <summary>
    /// Null vars become an empty set. Each value passes through the value callback together with
    /// its name before the table formats the string with those named arguments.
    /// </summary>
    private static string Fmt(
        string key,
        IReadOnlyDictionary<string, string>? vars,
        Func<string, string, string> value
    ) =>
        PhoneStrings.Table.Format(
            char.ToUpperInvariant(key[0]) + key[1..],
            (vars ?? new Dictionary<string, string>())
                .Select(kv => ((string Name, object Value))(kv.Key, value(kv.Key, kv.Value)))
                .ToArray()
        );

    /// <summary>
    /// Only a non-empty "action" variable is itself a key to translate; every other footer variable
    /// is inserted as given.
    /// </summary>
    private static string FooterVar(string name, string value) =>
        name == "action" && value.Length > 0 ? Tr(value) : value;

    /// <summary>
    /// "time" stays verbatim. "reason" is translated only when it starts with "aaStatus".
    /// "consequence" is a space-separated list of keys, so "aaA aaB" becomes Tr("aaA") + " " +
    /// Tr("aaB"). Any other non-empty value is translated, and empty values are returned untouched
    /// so Tr never sees an empty key.
    /// </summary>
    private static string A11yVar(string name, string value) =>
        name switch
        {
            "time" => value,
            "reason" when value.StartsWith("aaStatus", StringComparison.Ordinal) => Tr(value),
            "reason" => value,
            "consequence" => string.Join(" ", value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Tr)),
            _ when value.Length > 0 => Tr(value),
            _ => value,
        };

    /// <summary>
    /// Read from the current UI culture on every access, so arrows built later follow a culture
    /// change.
    /// </summary>
    private static bool Rtl =>
        CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

#pragma warning disable CA1416
    /// <summary>
    /// In right-to-left cultures the arrow points left so it follows the reading direction; it is
    /// centered on the text line.
    /// </summary>
    private static InlineUIContainer ArrowInline() =>
        new(new GarvoraIcon { Glyph = Rtl ? ArrowLeft : ArrowRight, FontSize = 12 })
        {
            BaselineAlignment = BaselineAlignment.Center,
        };

    /// <summary>
    /// The view's own composition, shared by the row and its renderer.
    /// </summary>
    internal static void Compose(
        Panel col,
        PresencePresentationView v,
        bool larger,
        Action<H> press,
        Action<PresenceFooterDoes> footer,
        Action<Control> help
    )
    {
        // Order matters for layout: header, then the tile panel built from v.Buttons in their
        // given order, then the footer. Each tile reports its own b.Button to press.
        col.Children.Add(Header(v, help));
        var buttons = new PresenceTiles(larger,
            v.Buttons.Select(b => Tile(b, () => press(b.Button))).ToArray())
            .TestId(ButtonsId);
        col.Children.Add(buttons);
        col.Children.Add(Footer(v, footer));
    }

    private static void FooterAction(PhoneShell shell, Func<Func<Task>, Task> act,
        PresenceFooterDoes does)
    {
        // Giveup and Discard both cancel synchronously; the asynchronous calls go through act.
        // Retry re-reads the input and does nothing once it is gone. Sound and any unlisted value
        // open the sound page.
        var row = shell.Data.Row;
        switch (does)
        {
            case PresenceFooterDoes.Check:
                _ = act(() => row.CheckAsync());
                break;
            case PresenceFooterDoes.Giveup:
            case PresenceFooterDoes.Discard:
                row.Cancel();
                break;
            case PresenceFooterDoes.Apply:
                _ = act(() => row.ApplyAsync());
                break;
            case PresenceFooterDoes.Retry when shell.Data.PresenceRowInput() is { } again:
                _ = act(() => row.RetryAsync(again));
                break;
            case PresenceFooterDoes.Retry:
                break;
            case PresenceFooterDoes.Sound:
            default:
                shell.Pages.Push(new SoundPage(shell));
                break;
        }
    }

    private static Control Header(PresencePresentationView v, Action<Control> onHelp)
    {
        // The help button is docked right and added before the caption, so the caption, as the
        // last child, takes the remaining width.
        DockPanel panel = new() { Margin = new Thickness(0, 0, 0, 4) };
        Button help = new()
        {
            Content = new GarvoraIcon { Glyph = "\uF4A4" },
            MinWidth = 48,
            MinHeight = 48,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(help, PhoneStrings.AaRowLabel);
        help.SetResourceReference(WpfCompat.StyleProperty, "Garvora.Style.IconButton");
        help.TestId(HelpId).A11yName(PhoneStrings.AaRowLabel);
        help.Click += (_, _) => onHelp(help);
        DockPanel.SetDock(help, Dock.Right);
        panel.Children.Add(help);
        StackPanel caption = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A stale heading gets a small clock glyph in front of the caption text.
        if (v.Heading.Stale)
            caption.Children.Add(new GarvoraIcon { Glyph = "\uF2DE", FontSize = 14, Margin = new Thickness(0, 0, 6, 0) });
        // Heading variables are inserted unchanged, with no translation.
        var text = Kit.Caption(Fmt(v.Heading.Key, v.Heading.Vars, (_, x) => x));
        text.VerticalAlignment = VerticalAlignment.Center;
        caption.Children.Add(text);
        panel.Children.Add(caption);
        return panel;
    }

    private static Button Tile(PresentationButton b, Action press)
    {
        TextBlock titleText = new() { Text = Tr(b.TitleKey), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        TextBlock detailText = new() { TextWrapping = TextWrapping.Wrap };
        // The detail line is assembled from runs: "?" for an unknown state, otherwise the
        // translated state, then the action text. For state "On" with an arrow and an action, the
        // runs are "On", " ", arrow, " ", action; without a state, the arrow leads with no space
        // before it.
        var detail = detailText.Runs();
        if (b.StateUnknown)
            detail.Add(new Avalonia.Controls.Documents.Run("?") { FontWeight = FontWeight.SemiBold });
        else if (b.StateKey is { } stateKey)
            detail.Add(new Avalonia.Controls.Documents.Run(Tr(stateKey)) { FontWeight = FontWeight.SemiBold });
        if (b.ActionKey is { } actionKey)
        {
            if (b.Arrow)
            {
                if (detail.Count > 0)
                    detail.Add(new Avalonia.Controls.Documents.Run(" "));
                detail.Add(ArrowInline());
                detail.Add(new Avalonia.Controls.Documents.Run(" "));
            }
            else if (detail.Count > 0)
                detail.Add(new Avalonia.Controls.Documents.Run(" "));

            detail.Add(new Avalonia.Controls.Documents.Run(Tr(actionKey)));
        }

        // When nothing was added, a non-breaking space still gives the detail line one line of
        // height.
        if (detail.Count == 0)
            detail.Add(new Avalonia.Controls.Documents.Run("\u00A0"));
        detailText.SetResourceReference(TextBlock.ForegroundProperty,
            "Garvora.Brand.TextPrimary.Brush");
        PresenceTileContent content = new(Icon(b), titleText, detailText);
        // A non-null Checked makes a ToggleButton, which reports the press through
        // IsCheckedChanged; a plain Button reports it through Click.
        Button button = b.Checked is { } on
            ? new ToggleButton { IsChecked = on }
            : new Button();
        button.Content = content;
        button.Template = Template();
        button.MinHeight = 64;
        button.Padding = new Thickness(8, 10, 8, 10);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Navigate tiles show the arrow cursor; every other interaction shows a hand.
        button.Cursor = b.Interaction == PresenceInteraction.Navigate
            ? Cursors.Arrow
            : Cursors.Hand;
        // The template reads the tone from Tag to choose the tint layer's colour.
        button.Tag = b.Tone;
        button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty,
            b.Tone switch
            {
                PresenceTone.Selected => "Garvora.Brand.Brand.Brush",
                PresenceTone.Warning => "Garvora.Brand.Warning.Brush",
                _ => "Garvora.Brand.Border.Brush",
            });
        // Neutral tiles get a 1px border; Selected, Warning and any other tone get 2px.
        button.BorderThickness = new Thickness(b.Tone == PresenceTone.Neutral ? 1 : 2);
        button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        button.TestId(b.Id);
        // The accessible name comes from the button kind, the item status from the A11y template
        // with variables mapped by A11yVar, and the help text from the explain key, or empty when
        // there is none.
        AutomationProperties.SetName(button, Tr(NameKey(b.Button)));
        AutomationProperties.SetItemStatus(button, Fmt(b.A11y.TemplateKey, b.A11y.Vars, A11yVar));
        AutomationProperties.SetHelpText(button, b.ExplainKey is { } explainKey ? Tr(explainKey) : "");
        if (button is ToggleButton toggle)
            toggle.IsCheckedChanged += (_, _) => press();
        else
            button.Click += (_, _) => press();
        return button;
    }

    /// <summary>
    /// OnSite and Dnd have their own keys; any other value falls to the auto-answer key.
    /// </summary>
    private static string NameKey(H b) => b switch
    {
        H.OnSite => "aaStatusPresence",
        H.Dnd => "aaBtnDnd",
        _ => "aaBtnAuto",
    };

    private static Control Icon(PresentationButton b)
    {
        // While in progress, the icon is replaced by a spinner grouped under a per-button id, for
        // example Dnd gives "presence-progress-dnd".
        if (b.Progress)
            return TaskGroup.Of(new Spinner { Width = 22, Height = 22 },
                "presence-progress-" + (b.Button switch
                {
                    PresenceButton.OnSite => "onSite",
                    PresenceButton.Dnd => "dnd",
                    _ => "autoAnswer",
                }),
                Tr("aaStatusChanging"));
        // Icons not listed fall back to the question glyph; only MoonProhibited carries a badge.
        var (glyph, badge) = b.Icon switch
        {
            PresenceIcon.Available => (PersonAvailable, (string?)null),
            PresenceIcon.Away => (PersonAway, null),
            PresenceIcon.Paused => (PersonPaused, null),
            PresenceIcon.MoonProhibited => (Moon, Prohibited),
            PresenceIcon.Moon => (Moon, null),
            PresenceIcon.Call => (CallAuto, null),
            PresenceIcon.Wordmark => (Call, null),
            PresenceIcon.PartialCall => (CallPaused, null),
            PresenceIcon.MoonOff => (MoonOff, null),
            PresenceIcon.Clock => (Clock, null),
            PresenceIcon.Error => (ErrorGlyph, null),
            PresenceIcon.Dialpad => (Dialpad, null),
            _ => (Question, null),
        };
        Grid icon = new() { Width = 28, Height = 26 };
        GarvoraIcon main = new() { Glyph = glyph, FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center };
        // The Error icon uses the danger brush; every other icon uses primary text.
        main.SetResourceReference(TextBlock.ForegroundProperty,
            b.Icon == P.Error ? "Garvora.Brand.Danger.Brush" : "Garvora.Brand.TextPrimary.Brush");
        icon.Children.Add(main);
        // The badge sits in a 14x14 round bubble at the bottom right, with a surface background
        // behind the warning-coloured mark.
        if (badge is not null)
        {
            GarvoraIcon mark = new() { Glyph = badge, FontSize = 10 };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Warning.Brush");
            Border bubble = new()
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = mark,
            };
            bubble.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
            icon.Children.Add(bubble);
        }

        return icon;
    }

    private static Control Footer(
        PresencePresentationView v,
        Action<PresenceFooterDoes> onAction
    )
    {
        // Actions dock right and are added only when there is at least one; the status lines are
        // added last and fill the rest.
        DockPanel footer = new() { Margin = new Thickness(0, 6, 0, 0) };
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in v.Footer.Actions)
        {
            var doing = a.Does;
            var button = Kit.TextButton(Tr(a.Key),
                doing switch
                {
                    PresenceFooterDoes.Check => "presence-check",
                    PresenceFooterDoes.Giveup => "presence-cancel",
                    PresenceFooterDoes.Discard => "presence-discard",
                    PresenceFooterDoes.Apply => "presence-apply",
                    PresenceFooterDoes.Retry => "presence-retry",
                    _ => "presence-sound",
                }, () => onAction(doing));
            button.MinHeight = 48;
            button.MinWidth = 48;
            actions.Children.Add(button);
        }

        if (actions.Children.Count > 0)
        {
            DockPanel.SetDock(actions, Dock.Right);
            footer.Children.Add(actions);
        }

        StackPanel lines = new() { VerticalAlignment = VerticalAlignment.Center };
        foreach (var line in v.Footer.Lines)
        {
            var text = Kit.Text(Fmt(line.Key, line.Vars, FooterVar), "Garvora.Text.Body");
            // Danger lines use Kit.Red, Warning lines the warning brush, and other tones keep the
            // text style's colour.
            if (v.Footer.Tone == PresenceFooterTone.Danger)
                text.Foreground = Kit.Red;
            else if (v.Footer.Tone == PresenceFooterTone.Warning)
                text.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Warning.Brush");
            lines.Children.Add(text);
        }

        footer.Children.Add(lines);
        // The group's value is every formatted line joined with spaces, the same text shown in the
        // lines.
        var value = string.Join(" ",
            v.Footer.Lines.Select(l => Fmt(l.Key, l.Vars, FooterVar)));
        // A known phase marks the footer as the fact; any other phase marks it as the operation.
        var tested = v.Phase == PresencePhase.Known ? FactId : OperationId;
        var group = TaskGroup.Of(footer, tested, value);
        // Danger footers are announced assertively, others politely, when the text changes.
        AutomationProperties.SetLiveSetting(group, v.Footer.Tone == PresenceFooterTone.Danger
            ? AutomationLiveSetting.Assertive
            : AutomationLiveSetting.Polite);
        return group;
    }

#pragma warning restore CA1416

    /// <summary>
    /// The input is read again at press time; when it is gone the press is dropped.
    /// </summary>
    private static async Task Press(PhoneShell shell, Func<Func<Task>, Task> act, H b)
    {
        var data = shell.Data;
        var input = data.PresenceRowInput();
        if (input is null) return;
        // The plan decides: Reload refreshes the extension, NeedsService explains with the button
        // name as title, None ignores the press, and every other kind goes to Row.PressAsync.
        var plan = PresencePresentation.PlanPress(input, b);
        switch (plan.Kind)
        {
            case PresencePlanKind.Reload:
                await act(() => data.RefreshExtensionAsync());
                break;
            case PresencePlanKind.NeedsService:
                await InfoAsync(shell, Tr(NameKey(b)), Tr(plan.Key));
                break;
            case PresencePlanKind.None:
                break;
            default:
                // The "t" short time pattern of the current culture gives, for example, "14:05" or
                // "2:05 PM", captured when the press happens.
                var time = DateTime.Now.ToString("t", CultureInfo.CurrentCulture);
                await act(() => data.Row.PressAsync(input, b,
                    () => ServiceCallAsync(shell), time));
                break;
        }
    }

    private static Border AbsentBanner(PhoneData data)
    {
        StackPanel text = new();
        text.Children.Add(Kit.Text(PhoneStrings.AaAbsentTitle, "Garvora.Text.Title"));
        text.Children.Add(Kit.Text(PhoneStrings.AaAbsentText, "Garvora.Text.Body", 2));
        var ok = Kit.TextButton(PhoneStrings.Done, "presence-aa-absent_ok", data.DismissAaAbsent);
        var banner = HomeKit.Alert("\uF4A4", "Garvora.Brand.Warning.Brush", text, ok)
            .TestId(AbsentId);
        banner.Margin = new Thickness(0, 0, 0, 8);
        return banner;
    }

    /// <summary>
    /// Letting the service dial for you is never silent: this asks for
    /// confirmation before it dials out.
    /// </summary>
    private static async Task<bool> ServiceCallAsync(PhoneShell shell)
    {
        // The result of ShowAsync is passed back unchanged to the PressAsync callback that
        // requested the confirmation.
        GarvoraDialog dialog = new()
        {
            Title = PhoneStrings.AaBtnDnd,
            Content = Kit.Text(PhoneStrings.AaStatusServiceConfirm),
            PrimaryText = PhoneStrings.AaStatusContinue,
            SecondaryText = PhoneStrings.AaStatusCancel,
        };
        dialog.TestId("dnd_via_call_warning");
        return await GarvoraDialogs.ShowAsync(shell, dialog);
    }

    private static async Task HelpAsync(PhoneShell shell, Control anchor)
    {
        StackPanel panel = new();
        // One title and help text for each of the three buttons; the first title gets no top
        // margin, later ones get 12.
        var entries = new[]
        {
            (PhoneStrings.AaStatusPresence, PhoneStrings.AaStatusHelpPresence),
            (PhoneStrings.AaBtnDnd, PhoneStrings.AaStatusHelpDnd),
            (PhoneStrings.AaBtnAuto, PhoneStrings.AaStatusHelpAuto),
        };
        foreach (var (title, help) in entries)
        {
            panel.Children.Add(Kit.Text(title, "Garvora.Text.Title", panel.Children.Count == 0 ? 0 : 12));
            panel.Children.Add(Kit.Text(help, "Garvora.Text.Body", 2));
        }

        GarvoraDialog dialog = new()
        {
            Title = PhoneStrings.AaRowLabel,
            Content = panel,
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = false,
        };
        // The sound button only sets a flag and closes the dialog; the sound page is pushed after
        // ShowAsync returns, so it is not opened underneath the dialog.
        bool sound = false;
        var soundButton = Kit.TextButton(PhoneStrings.AaStatusSound, "presence-help-sound",
            () => { sound = true; dialog.RequestClose(true); });
        soundButton.Margin = new Thickness(-14, 8, 0, 0);
        panel.Children.Add(soundButton);
        dialog.TestId("availability_help");
        // Shown against the help button's anchor rather than the shell.
        await GarvoraDialogs.ShowAsync(anchor, dialog);
        if (sound) shell.Pages.Push(new SoundPage(shell));
    }

    private static async Task InfoAsync(PhoneShell shell, string title, string text)
    {
        GarvoraDialog dialog = new()
        {
            Title = title,
            Content = Kit.Text(text),
            PrimaryText = PhoneStrings.Done,
            ShowSecondary = false,
        };
        // Reuses the help dialog's test id.
        dialog.TestId("availability_help");
        await GarvoraDialogs.ShowAsync(shell, dialog);
    }

    /// <summary>
    /// The template is built once and layered. The fill is bound to Background, the tint sits at
    /// 14% opacity and ignores hit testing, and the content border is bound to border brush,
    /// thickness and padding.
    /// </summary>
    private static IControlTemplate Template() => _template ??=
        Tpl.Make<ContentControl>((c, scope) =>
        {
            Panel host = new();
            Border fill = Tpl.Res(new Border(), Border.CornerRadiusProperty,
                "Garvora.Radius.Medium");
            fill.Bind(Border.BackgroundProperty, c.GetObservable(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty));
            host.Children.Add(fill);
            Border tint = Tpl.Res(new Border { Opacity = .14, IsHitTestVisible = false },
                Border.CornerRadiusProperty, "Garvora.Radius.Medium");
            // The tone is read once when the template is applied, not bound; a tone other than
            // Selected or Warning leaves the tint without a background.
            if (c.Tag is PresenceTone tone)
            {
                switch (tone)
                {
                    case PresenceTone.Selected:
                        tint.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
                        break;
                    case PresenceTone.Warning:
                        tint.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Warning.Brush");
                        break;
                }
            }
            host.Children.Add(tint);

            Border content = Tpl.Res(new Border(), Border.CornerRadiusProperty,
                "Garvora.Radius.Medium");
            content.Bind(Border.BorderBrushProperty, c.GetObservable(Avalonia.Controls.Primitives.TemplatedControl.BorderBrushProperty));
            content.Bind(Border.BorderThicknessProperty, c.GetObservable(Avalonia.Controls.Primitives.TemplatedControl.BorderThicknessProperty));
            content.Bind(Decorator.PaddingProperty, c.GetObservable(Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty));
            ContentPresenter presenter = new() { Name = "PresenceContent" };
            presenter.Bind(ContentPresenter.ContentProperty,
                c.GetObservable(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ForegroundProperty,
                c.GetObservable(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty));
            // The presenter is registered in the template's name scope under "PresenceContent".
            scope.Register(presenter.Name, presenter);
            presenter.Bind(Layoutable.HorizontalAlignmentProperty,
                c.GetObservable(ContentControl.HorizontalContentAlignmentProperty));
            // Content is centered vertically while its horizontal alignment follows
            // HorizontalContentAlignment, which tiles set to Stretch.
            presenter.VerticalAlignment = VerticalAlignment.Center;
            content.Child = presenter;
            host.Children.Add(content);
            return host;
        });
}
