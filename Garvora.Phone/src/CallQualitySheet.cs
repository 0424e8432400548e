/*
 * Builds a scrolling sheet of live call-quality figures: a header with a close button, a gauge, a
 * measuring caption, one labelled row per quality field and a closing note. The constructor
 * creates every row once and keeps each value TextBlock keyed by field. Update then rewrites only
 * those texts and the gauge, using Format to turn one field's value into text by its kind and Unit
 * to add the localized unit.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

internal sealed class CallQualitySheet : UserControl {
    private readonly StackPanel _rows = new();
    private readonly QualityGauge _gauge;
    private readonly TextBlock _measuring;
    /// <summary>
    /// Filled in the constructor with exactly one entry per enum value, so Update rewrites every
    /// row and never adds one.
    /// </summary>
    private readonly Dictionary<PhoneLiveAssistQualityField, TextBlock> _values = new();

    public CallQualitySheet(Action close) {
        _gauge = new QualityGauge { Margin = new Thickness(0, 8, 0, 8) };
        _measuring = Kit.Caption(PhoneStrings.LaMeasuring, 4);

        this.TestId("call.qualitySheet").A11yName(PhoneStrings.CqTitle);
        var stack = new StackPanel();
        var head = new DockPanel();
        var x = Kit.TextButton("✕", "quality-sheet-close", close);
        AutomationProperties.SetName(x, PhoneStrings.FormClose);
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        head.Children.Add(Kit.Text(PhoneStrings.CqTitle, "Garvora.Text.Title"));
        stack.Children.Add(head);

        stack.Children.Add(_gauge);
        stack.Children.Add(_measuring);

        // Rows follow the order Enum.GetValues returns. Each value is docked right, so long text
        // wraps within 200 pixels, and each row is wrapped in a UiaGroup carrying the field's
        // anchor and label.
        foreach (var f in Enum.GetValues<PhoneLiveAssistQualityField>()) {
            var val = new TextBlock {
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 200,
            };
            _values[f] = val;
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            DockPanel.SetDock(val, Dock.Right);
            row.Children.Add(val);
            var label = PhoneStrings.Table.Get(PhoneLiveAssistQualityFields.LabelKey(f));
            row.Children.Add(Kit.Caption(label));
            _rows.Children.Add(UiaGroup.Of(row, PhoneLiveAssistQualityFields.Anchor(f), label));
        }
        stack.Children.Add(_rows);

        var note = Kit.Caption(PhoneStrings.LaQualitySheetNote, 12);
        note.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(note);

        Content = new ScrollViewer {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(16, 12, 20, 16), Child = stack },
        };
    }

    public void Update(LiveQualityFigures? f) {
        // A null argument means no figures yet: the measuring caption shows, the gauge is cleared
        // and every row shows a dash.
        _measuring.Visibility = f == null ? Visibility.Visible : Visibility.Collapsed;
        // The 0–5 score is rescaled onto 0–4.5 for the gauge; for example, a score of 4 gives 4 /
        // 5 × 4.5 = 3.6.
        _gauge.Mos = f is { } fq ? fq.Score / 5.0 * 4.5 : null;
        foreach (var (field, txt) in _values)
            txt.Text = f == null ? "—" : Format(f, field);
    }

    internal static string Format(LiveQualityFigures f, PhoneLiveAssistQualityField field) {
        var c = System.Globalization.CultureInfo.CurrentCulture;
        // The score field prints its own number to one decimal but takes its level label from
        // f.Score, so 3.96 becomes "4.0/5 · " plus that label. Other numbers use Decimals only to
        // choose between zero and one decimal, all in the current culture. Unmatched kinds show
        // the no-data text.
        return f.Value(field) switch {
            LiveQualityValue.Number n when PhoneLiveAssistQualityFields.Unit(field) == "score"
                => n.Value.ToString("0.0", c) + "/5 · " + PhoneStrings.Table.Get(PhoneLiveAssistQualityLevels.LabelKey(PhoneLiveAssistModel.Level(f.Score))),
            LiveQualityValue.Number n => Unit(PhoneLiveAssistQualityFields.Unit(field), n.Value.ToString(n.Decimals == 0 ? "0" : "0.0", c)),
            LiveQualityValue.Text t => t.Value,
            LiveQualityValue.Key k => PhoneStrings.Table.Get(k.Value),
            LiveQualityValue.Encryption e => e.Encrypted ? PhoneStrings.LaEncrypted("SRTP") : PhoneStrings.LaNotEncrypted,
            _ => PhoneStrings.LaNoData,
        };
    }

    /// <summary>
    /// Any other unit, including an empty one, returns the number bare.
    /// </summary>
    private static string Unit(string unit, string n) => unit switch {
        "ms" => PhoneStrings.CqMs(n),
        "pct" => PhoneStrings.CqPct(n),
        "kbps" => PhoneStrings.LaKbps(n),
        _ => n,
    };
}
