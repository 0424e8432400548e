/*
 * Static builders for intercom UI pieces: localized texts for languages, pairing state and
 * unavailability reasons, a QR code drawn on a canvas, the conversation feed, the guest QR button
 * and the language picker. Texts come from PhoneStrings.Table keys chosen by IntercomKeys or
 * IntercomGuest, with {lang} or {device} placeholders filled in. GuestQrButton ties the others
 * together: if the guest code is available it opens IntercomGuestCodePage, otherwise it shows
 * GuestWhy with the text from GuestReasonText.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media;
using Garvora.Phone.Compat;
using WpfThickness = Avalonia.Thickness;
using WpfColor = Avalonia.Media.Color;

namespace Garvora.Phone.Ui;

/// <summary>
/// UI-кусочки интеркома: сводка/фид, гостевой QR, язык (логика — Garvora.Phone.Intercom).
/// </summary>
internal static class IntercomUi
{
    public static string UiTag => GarvoraLanguage.Current;
    public static string LangName(string code)
    {
        CallTranslateLanguages.Language? l = CallTranslateLanguages.ByCode(code);
        // An unknown code is shown as is, and a null code becomes an empty string.
        return l is not null ? CallTranslateLogic.Label(l, UiTag) : code ?? "";
    }
    /// <summary>
    /// The peer's language source affects the key only when a peer language is set; {lang} is
    /// replaced with the localized language name.
    /// </summary>
    public static string PeerLangText(IntercomView v) =>
        PhoneStrings.Table.Get(IntercomKeys.PeerLangKey(v.PeerLang is null ? null : v.PeerLangSource)).Replace("{lang}", LangName(v.PeerLang!));
    /// <summary>
    /// A null or empty label falls back to the generic point title in {device}.
    /// </summary>
    public static string PairText(IntercomPairState s, string? label) =>
        PhoneStrings.Table.Get(IntercomKeys.LabelKey(s)).Replace("{device}", (label is { Length: > 0 }) ? label : PhoneStrings.CtrIcPointTitle);
    /// <summary>
    /// Empty or null gives null, so callers can leave the line out; reasons without an explain key
    /// are shown as the raw reason string.
    /// </summary>
    public static string? ReasonText(string? reason) => reason switch
    {
        "" or null => null,
        "intercom_off" => PhoneStrings.CtrIcWhyOff,
        "suspicious" => PhoneStrings.CtrIcGuestSilent,
        _ => IntercomKeys.ExplainKey(reason!) is { } k ? PhoneStrings.Table.Get(k) : reason!
    };
    /// <summary>QR из матрицы (Garvora.Phone.Intercom.IntercomQr) — чёрные блоки на белом холсте.</summary>
    public static Control? Qr(string payload, double size = 200)
    {
        if (IntercomQr.Matrix(payload) is not { } matrix) return null;
        var (n, bits) = matrix;
        // The canvas is n + 8 cells wide, which leaves a 4-cell white margin on each side: with n
        // = 21 and size = 200 a cell is 200 / 29 ≈ 6.9, and the matrix starts 4 cells in.
        var cell = size / (n + 8);
        var canvas = new Canvas { Width = size, Height = size, Background = Brushes.White };
        for (var y = 0; y < n; y++)
        {
            for (var x = 0; x < n; x++)
            {
                // The bits are row-major, so cell (x, y) is at y * n + x.
                if (!bits[y * n + x]) continue;
                // Each block is 0.3 larger than the cell, so neighbouring dark blocks overlap and
                // no seams show between them.
                var rect = new Rectangle { Width = cell + 0.3, Height = cell + 0.3, Fill = Brushes.Black };
                Canvas.SetLeft(rect, (x + 4) * cell);
                Canvas.SetTop(rect, (y + 4) * cell);
                canvas.Children.Add(rect);
            }
        }
        return canvas;
    }
    /// <summary>big — крупный текст для гостя рядом с собеседником; иначе — фид на телефоне.</summary>
    public static StackPanel Feed(IReadOnlyList<IntercomLine> lines, bool big, string testId)
    {
        var stack = new StackPanel { Margin = new WpfThickness(0, 12, 0, 0) };
        // Large mode keeps only the last 6 lines, and the phone feed keeps the last 30.
        foreach (var line in lines.TakeLast(big ? 6 : 30))
        {
            var row = new StackPanel { Margin = new WpfThickness(0, 6, 0, 0) }.TestId(line.Mine ? "icom-feed-me" : "icom-feed-peer");
            if (!big) row.Children.Add(Kit.Caption(line.Mine ? PhoneStrings.CtrIcMe : PhoneStrings.CtrIcPeer));
            // In large mode a peer line shows its source text, dimmed below; every other line
            // shows the translation, or the source when the translation is empty.
            var text = Kit.Text(big && !line.Mine ? line.Source : (line.Translated.Length > 0 ? line.Translated : line.Source),
                big ? "Garvora.Text.Title" : "Garvora.Text.Body");
            text.TextWrapping = TextWrapping.Wrap;
            if (big && !line.Mine) text.Opacity = 0.7;
            row.Children.Add(text);
            if (line.Original) row.Children.Add(Kit.Caption(PhoneStrings.CtrIcFeedOriginal).TestId("icom-feed-original"));
            // In the phone feed the source text is added as a caption under any translated line.
            if (!big && line.Translated.Length > 0 && line.Source.Length > 0)
            {
                var orig = Kit.Caption(line.Source);
                orig.TextWrapping = TextWrapping.Wrap;
                row.Children.Add(orig);
            }
            stack.Children.Add(row);
        }
        return stack.TestId(testId);
    }
    /// <summary>Причина недоступности из IntercomGuest.Availability; владелец видит и диагностику.</summary>
    public static string GuestReasonText(string reason, bool owner)
    {
        var (main, detail) = IntercomGuest.ReasonKeys(reason, owner);
        var text = PhoneStrings.Table.Get(main);
        // With a detail key the result is two sentences, "main. detail"; without one it is the
        // main text alone.
        return detail is null ? text : $"{text}. {PhoneStrings.Table.Get(detail)}";
    }
    /// <summary>Кнопка QR в Solo-панели интеркома (владелец/гость). Причина — в подсказке и в why-диалоге; бизнес-решения — IntercomGuest.</summary>
    public static Control GuestQrButton(PhoneShell shell, IntercomGuestAvail g, bool owner, bool wide, bool fromEntry)
    {
        Button btn;
        // Both variants use the same click logic; wide gives a full-width text button, and the
        // narrow one is a 40×40 icon with a tooltip.
        if (wide)
        {
            btn = Kit.Button(PhoneStrings.CtrIcGuestQr, false, "icom-guest-qr", () =>
            { if (g.Available) IntercomGuestCodePage.Open(shell, fromEntry); else IntercomUi.GuestWhy(shell, g.Reason, owner); });
            btn.Margin = new WpfThickness(0, 8, 0, 0);
        }
        else
        {
            btn = new Button
            {
                Content = new GarvoraIcon { Concept = "codes", FontSize = 18 },
                Width = 40, Height = 40, Margin = new WpfThickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            WpfCompat.SetResourceReference(btn, Control.StyleProperty, "Garvora.Style.IconButton");
            WpfCompat.set_ToolTip(btn, PhoneStrings.CtrIcGuestQr);
            btn.Click += (_, _) => { if (g.Available) IntercomGuestCodePage.Open(shell, fromEntry); else IntercomUi.GuestWhy(shell, g.Reason, owner); };
            btn.TestId("icom-guest-qr");
        }
        btn.A11yName(PhoneStrings.CtrIcGuestQr);
        // An unavailable button stays clickable but is dimmed, and its help text carries the same
        // reason that the why-dialog shows.
        AutomationProperties.SetHelpText(btn, g.Available ? PhoneStrings.CtrIcGuestQrHint : GuestReasonText(g.Reason, owner));
        if (!g.Available) btn.Opacity = 0.45;
        var b = new Border { Child = btn, VerticalAlignment = VerticalAlignment.Center };
        if (wide) b.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The Border wrapper, not the button, carries the invitation element id.
        return b.TestId(PhoneUiElements.Id(PhoneUiElement.ControlCicInvitation));
    }
    /// <summary>Диалог причины (нажата кнопка QR, а код недоступен).</summary>
    public static async Task GuestWhy(Control? anchor, string reason, bool owner)
    {
        // The dialog only informs; both buttons carry the close text and have separate test ids.
        var d = new GarvoraDialog { Title = PhoneStrings.CtrIcGuestQr, Content = GarvoraDialogs.Message(GuestReasonText(reason, owner)), PrimaryText = PhoneStrings.CtrIcGuestClose, SecondaryText = PhoneStrings.CtrIcGuestClose, PrimaryTestId = "icom-guest-qr-why-ok", SecondaryTestId = "icom-guest-qr-why-close" }.TestId("icom-guest-qr-why");
        await GarvoraDialogs.ShowAsync(anchor, d);
    }
    /// <summary>Список языков (+ первый пункт «как системный»).</summary>
    public static StackPanel LangList(string? current, Action<string?> pick, bool withAuto, string testId,
        string autoTestId = "icom-lang-auto")
    {
        var stack = new StackPanel();
        if (withAuto)
            stack.Children.Add(Kit.TextButton((current is null ? "✓ " : "") + PhoneStrings.CtrIcPointAuto, autoTestId, () => pick(null)));
        foreach (var l in CallTranslateLanguages.All)
        {
            // Only languages that IcomLink accepts on the wire are offered.
            if (!Garvora.Voip.Intercom.IcomLink.IsWireLang(l.Code)) continue;
            var text = (l.Code == current ? "✓ " : "") + l.SelfName;
            var b = Kit.TextButton(text, "icom-lang-" + l.Code, () => pick(l.Code));
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            // Visible text is the language's own name, while the accessible name is its label in
            // the UI language.
            AutomationProperties.SetName(b, CallTranslateLogic.Label(l, UiTag));
            stack.Children.Add(b);
        }
        return stack.TestId(testId);
    }
}
