/*
 * Builds the quality card as one vertical stack. The stack holds a face (dial, level word and
 * score), a line naming the source, a no-echo warning, a section of call-loop figures, a section
 * of check figures, and a measuring line or a measure button. QualityCard.Pick chooses the level,
 * MOS, source and estimate from the two inputs, and everything below reads from that model. Each
 * call builds a new control tree, so showing changed state means calling Build again with the new
 * report, run and measuring flag.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Check;
using Garvora.Phone.Compat;
using Garvora.Phone.Diag;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Phone.Ui.Tasks;

namespace Garvora.Phone.Ui {
    /// <summary>What the quality card carries: the one judgement as a dial, then each measurement
    /// behind it from the last call and the last check.</summary>
    public static class QualityCardView {
        /// <summary><paramref name="loop"/> is the call's snapshot and <paramref name="last"/> the
        /// last check run; either may be absent.</summary>
        public static Control Build(EchoLoopReport? loop, PhoneCheckRun? last, bool measuring, Action? onMeasure) {
            // The model decides level, score and source; the raw loop and last run are still read
            // directly further down for times and figures.
            var model = QualityCard.Pick(loop, last);
            var body = new StackPanel();
            body.Children.Add(Kit.Text(PhoneStrings.CqTitle, "Garvora.Text.Section"));
            // A missing level leaves label null, so the headline falls back to a dash and the
            // accessible name falls back to the no-reading text.
            var label = model.Level is { } level ? PhoneStrings.Table.Get(QualityCard.LevelKey(level)) : null;
            var score = model.Mos is { } value ? QualityCard.MosText(value) : null;

            var face = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
            var dial = new QualityGauge { Mos = model.Mos };
            face.Children.Add(dial);
            var word = Kit.Text(label ?? "—", "Garvora.Text.Headline");
            word.HorizontalAlignment = HorizontalAlignment.Center;
            word.Margin = new Thickness(0, 4, 0, 0);
            // Only a known level tints the headline, using the same tier colour the gauge uses for
            // that band, so word and dial agree.
            if (model.Level is { } tier) {
                word.Foreground = new SolidColorBrush(QualityGauge.LevelColor(tier));
            }

            face.Children.Add(word);
            if (score != null) {
                var number = Kit.Text(PhoneStrings.CqScore(score), "Garvora.Text.Body");
                number.HorizontalAlignment = HorizontalAlignment.Center;

                face.Children.Add(number);
            }

            // The combined spoken text needs both a level and a score. If either is missing, the
            // no-reading string is used for both the dial's name and the group's name.
            var label_ = label != null && score != null ? PhoneStrings.CqGaugeA11y(label, score) : PhoneStrings.CqNone;
            AutomationProperties.SetName(dial, label_);
            body.Children.Add(TaskGroup.Of(face, "help_quality_gauge", label_));
            // Each source arm also checks that its input is present, so a Call source with no loop
            // report, or a Check source with no run, falls through to the no-reading text instead
            // of dereferencing null.
            var from = model.Source switch {
                QualitySource.Call when loop != null => PhoneStrings.CqFromCall(DeviceReportSection.Time(loop.AtMs)),
                QualitySource.Check when last != null => PhoneStrings.CqFromCheck(DeviceReportSection.Time(last.FinishedAtMs)),
                _ => PhoneStrings.CqNone
            };
            var provenance = Kit.Caption(from, 4);
            provenance.TextAlignment = TextAlignment.Center;
            provenance.HorizontalAlignment = HorizontalAlignment.Stretch;

            body.Children.Add(provenance);
            // NoEcho is nullable, so only an explicit true shows the warning. HeardPbx then picks
            // which message: the exchange was heard but no echo came back, or no sound was heard
            // at all.
            if (model.NoEcho is true && loop != null) {
                var heard = Kit.Text(loop.HeardPbx ? PhoneStrings.CqNoEcho : PhoneStrings.CqNoSound, "Garvora.Text.Body", 6);
                heard.Foreground = Kit.Red;

                body.Children.Add(heard.TestId("help_quality_no_echo"));
            }

            if (loop != null) {
                body.Children.Add(Divider());
                body.Children.Add(Kit.Caption(PhoneStrings.CqLoopSection));
                var rows = new StackPanel();
                // When the judgement came from the call, the model's estimate feeds the figures;
                // otherwise the loop's own quality value is used.
                foreach (var figure in QualityCard.LoopFigures(loop, model.Source is QualitySource.Call ? model.Estimate : loop.Quality, Fmt)) {
                    rows.Children.Add(Figure(PhoneStrings.Table.Get(figure.LabelKey), figure.Value, figure.Bad));
                }

                body.Children.Add(TaskGroup.Of(rows, "help_quality_loop", PhoneStrings.CqLoopSection));
            }

            if (last != null) {
                var rows = QualityCard.CheckFigures(last, Fmt);
                // An empty or null figure list drops the whole check section, including the
                // divider, heading and control note.
                if (rows != null && rows.Count > 0) {
                    body.Children.Add(Divider());
                    body.Children.Add(Kit.Caption(PhoneStrings.CqCheckSection + " · " + DeviceReportSection.Time(last.FinishedAtMs)));
                    var panel = new StackPanel();
                    foreach (var row in rows) {
                        panel.Children.Add(Figure(PhoneStrings.Table.Get(PhoneCheckSteps.LabelKey(row.Step)), row.Value, row.Bad));
                    }

                    body.Children.Add(TaskGroup.Of(panel, "help_quality_check", PhoneStrings.CqCheckSection));
                    if (QualityCard.ControlNote(last)) {
                        body.Children.Add(Kit.Caption(PhoneStrings.CqControlNote, 4));
                    }
                }
            }

            // The measuring flag wins over the button, so a second measurement cannot be started
            // while one runs. With neither a flag nor a callback, nothing is added here.
            if (measuring) {
                var progress = Kit.Text(PhoneStrings.CqMeasuring, "Garvora.Text.Body", 8);
                progress.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Accent.Brush");
                body.Children.Add(progress.TestId("sound_check_measuring"));
            } else if (onMeasure != null) {
                var lower = Kit.Button(PhoneStrings.CqMeasure, false, "help_quality_measure", onMeasure);
                lower.Margin = new Thickness(0, 8, 0, 0);
                lower.MinHeight = 40;
                lower.HorizontalAlignment = HorizontalAlignment.Left;

                body.Children.Add(lower);
            }

            return TaskGroup.Card(body, "help_quality", PhoneStrings.CqTitle, 12);
        }

        private static Control Divider() => new Separator {
            Margin = new Thickness(0, 8, 0, 4),
            Opacity = 0.5
        };

        /// <summary>One figure as a row: the name on the left taking the spare width, the value
        /// kept whole on the right.</summary>
        private static Control Figure(string label, string value, bool bad) {
            // The star column gives the label all spare width while the auto column sizes to the
            // value, so a long label is squeezed before the value is.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = Kit.Text(label, "Garvora.Text.Body");
            var figure = Kit.Text(value, "Garvora.Text.Body");
            figure.FontWeight = FontWeights.SemiBold;
            figure.TextAlignment = TextAlignment.Right;
            figure.Margin = new Thickness(12, 0, 0, 0);
            if (bad) {
                figure.Foreground = Kit.Red;
            }
            Grid.SetColumn(figure, 1);

            grid.Children.Add(name);
            grid.Children.Add(figure);
            // Screen readers get the label and value as one string, e.g. a label "Jitter" and
            // value "12 ms" read as "Jitter: 12 ms".
            AutomationProperties.SetName(grid, label + ": " + value);

            return grid;
        }

        /// <summary>
        /// Passed to QualityCard as its formatter, so the figure texts are built from the same
        /// string table as the rest of the card.
        /// </summary>
        private static string Fmt(string key, params (string name, object value)[] args) => Phone.Strings.PhoneStrings.Table.Format(key, args);
    }
}
