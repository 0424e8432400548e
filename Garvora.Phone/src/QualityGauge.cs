/*
 * Draws a half-circle dial for one nullable MOS value, sized at half as tall as it is wide and
 * capped at 260 wide. Rendering draws a faint track in the foreground colour, then one band per
 * quality zone. Band edges come from QualityCard.Bounds, turned into angles by QualityCard.Angle.
 * When a MOS is set, a needle and hub are drawn on top. Changes to Mos or to the inherited
 * foreground trigger a redraw. An automation peer presents the dial to assistive tools as an
 * image.
 */
using System;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Compat;
using Garvora.Phone.Diag;
using Level = Garvora.Phone.Calls.VoiceQuality.Level;

namespace Garvora.Phone.Ui {
    /// <summary>A half-circle dial showing one MOS as a position plus coloured zone bands.
    /// Bounds and zones are <see cref="QualityCard"/>'s.</summary>
    public sealed class QualityGauge : Control {
        /// <summary>
        /// Null means nothing measured yet: the bands draw in the track colour and no needle is
        /// drawn.
        /// </summary>
        public static readonly StyledProperty<double?> MosProperty =
            AvaloniaProperty.Register<QualityGauge, double?>(nameof(Mos));

        static QualityGauge() {
            // Only rendering is invalidated: the size depends on width alone, so a new value never
            // needs a new measure.
            AffectsRender<QualityGauge>(MosProperty, TextElement.ForegroundProperty);
        }

        public double? Mos {
            get => GetValue(MosProperty);
            set => SetValue(MosProperty, value);
        }

        public QualityGauge() {
            MaxWidth = 260;
            HorizontalAlignment = HorizontalAlignment.Center;
        }

        /// <summary>The band colour for a tier.</summary>
        internal static Color LevelColor(Level l) => l switch {
            Level.Excellent => Color.FromRgb(5, 150, 105),
            Level.Good => Color.FromRgb(101, 163, 13),
            Level.Fair => Color.FromRgb(202, 138, 4),
            Level.Poor => Color.FromRgb(217, 119, 6),
            _ => Color.FromRgb(220, 38, 38)
        };

        protected override Size MeasureOverride(Size available) {
            // An unbounded width falls back to 260. The height is always half the width, e.g. 200
            // wide gives 100 tall, which fits a half circle whose centre sits on the bottom edge.
            var width = double.IsInfinity(available.Width) ? 260 : Math.Min(available.Width, MaxWidth);
            return new Size(width, width / 2);
        }

        public override void Render(DrawingContext dc) {
            var w = this.ActualWidth;
            var h = this.ActualHeight;
            if (w <= 0 || h <= 0)
                return;

            var ink = TextElement.GetForeground(this) as ISolidColorBrush ?? Brushes.Black;
            // With w=260 and h=130, the thickness is 18.2 and the radius is 130 − 9.1 = 120.9. The
            // stroke's outer edge then touches the top and sides exactly.
            var thickness = h * 0.14;
            var radius = Math.Min(h, w / 2) - thickness / 2;
            var center = new Point(w / 2, h);
            // The foreground colour at alpha 48/255 gives a faint track that follows light or dark
            // themes.
            var track = new SolidColorBrush(Color.FromArgb(48, ink.Color.R, ink.Color.G, ink.Color.B));
            // In screen coordinates (y down), 180° is the left end, 270° the top and 360° the
            // right end, so this draws the upper half only.
            Arc(dc, center, radius, 180, 360, new Pen(track, thickness));
            var bounds = QualityCard.Bounds;
            var mos = Mos;
            // Band i spans Bounds[i] to Bounds[i+1], so Bounds must hold one more entry than
            // Zones.
            for (var i = 0; i < QualityCard.Zones.Length; i++) {
                var from = QualityCard.Angle(bounds[i]);
                var to = QualityCard.Angle(bounds[i + 1]);
                // Gapped so the bands read as separate ranges; drawn in the track colour
                // while nothing is measured yet.
                var brush = mos.HasValue
                    ? new SolidColorBrush(Color.FromArgb(0xD9, LevelColor(QualityCard.Zones[i]).R, LevelColor(QualityCard.Zones[i]).G, LevelColor(QualityCard.Zones[i]).B))
                    : track;
                // Trimming 0.6° from each end leaves a 1.2° gap between neighbouring bands. A band
                // narrower than 1.2° comes out empty and is skipped by Arc.
                Arc(dc, center, radius, from + 0.6, to - 0.6, new Pen(brush, thickness) { LineCap = PenLineCap.Flat });
            }

            if (mos is { } measured) {
                var theta = QualityCard.Angle(measured) * Math.PI / 180;
                // The tip stops 0.6 × thickness short of the bands' inner edge (radius −
                // thickness/2), so the needle never overlaps the coloured ring.
                var length = radius - thickness * 1.1;
                var tip = new Point(center.X + length * Math.Cos(theta), center.Y + length * Math.Sin(theta));
                dc.DrawLine(new Pen(ink, thickness * 0.22) { LineCap = PenLineCap.Round }, center, tip);
                dc.DrawEllipse(ink, null, center, thickness * 0.38, thickness * 0.38);
            }
        }

        /// <summary>One arc of the half-dial, swept clockwise from <paramref name="fromDeg"/> to
        /// <paramref name="toDeg"/> in the <see cref="QualityCard.Angle"/> degrees; an empty or
        /// reversed span draws nothing.</summary>
        private static void Arc(DrawingContext dc, Point c, double r, double fromDeg, double toDeg, Pen pen) {
            Point P(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));
            // A zero or negative span returns early, which is how over-trimmed bands vanish.
            if (toDeg <= fromDeg)
                return;

            var figure = new StreamGeometry();
            using (var ctx = figure.Open()) {
                ctx.BeginFigure(P(fromDeg), false);
                // The large-arc flag is set only for spans over 180°. Without it the flag would be
                // wrong for such spans and the renderer would take the short way round between the
                // endpoints.
                ctx.ArcTo(P(toDeg), new Size(r, r), 0, toDeg - fromDeg > 180, SweepDirection.Clockwise, true);
                ctx.EndFigure(false);
            }

            dc.DrawGeometry(null, pen, figure);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

        private sealed class Peer : ControlAutomationPeer {
            public Peer(QualityGauge owner) : base(owner) { }

            /// <summary>
            /// Reported as an image, so its meaning comes only from the automation name the card
            /// sets.
            /// </summary>
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Image;
            protected override string GetClassNameCore() => "QualityGauge";
        }
    }
}
