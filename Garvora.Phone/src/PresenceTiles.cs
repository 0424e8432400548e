using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace Garvora.Phone.Ui {
    /// <summary>One presence tile: the unchanged glyph and line controls, rearranged between a
    /// side-by-side arrangement (icon beside text) and a stacked one (icon over the two lines
    /// centred) as the measured pass decides.</summary>
    internal sealed class PresenceTileContent : Grid {
        /// <summary>
        /// Each arrangement only moves these same controls, so the text blocks keep their content
        /// and bindings across a switch.
        /// </summary>
        private readonly Control _icon;
        private readonly StackPanel _text;
        private readonly TextBlock[] _lines;
        /// <summary>
        /// Null until the first SetStacked, so the constructor's call always builds the grid
        /// instead of returning early.
        /// </summary>
        private bool? _stacked;

        public PresenceTileContent(Control icon, TextBlock line1, TextBlock line2) {
            _icon = icon;
            _lines = new[] { line1, line2 };
            _text = new StackPanel();
            _text.Children.Add(line1);
            _text.Children.Add(line2);
            Children.Add(icon);
            Children.Add(_text);
            // Tiles start with the icon over the text. MeasureOverride switches them to icon
            // beside text when the row stacks.
            SetStacked(false);
        }

        /// <summary>The width this content wants when nothing wraps: the wider of the icon and
        /// the widest line, so the icon-over-text arrangement shows both lines whole.</summary>
        public double NaturalWidth() {
            // An unset Width is NaN, so an icon without an explicit width counts as 24.
            var width = _icon.Width > 0 && !double.IsNaN(_icon.Width) ? _icon.Width : 24;
            foreach (var line in _lines) {
                // Measuring at infinite size gives each line's unwrapped width. It also leaves the
                // TextBlock measured at that size until the next layout pass.
                line.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                width = Math.Max(width, line.DesiredSize.Width);
            }

            // Rounded up, so a fractional overflow still counts against the column. For example,
            // 97.3 becomes 98.
            return Math.Ceiling(width);
        }

        public void SetStacked(bool stacked) {
            // Calls that repeat the current arrangement return before the definitions are cleared,
            // so each measure pass does not rebuild the grid.
            if (_stacked == stacked)
                return;

            _stacked = stacked;
            RowDefinitions.Clear();
            ColumnDefinitions.Clear();

            // True puts the icon in an auto column beside a star text column. This is the form
            // used when each tile has the full row width.
            if (stacked) {
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(_icon, 0);
                Grid.SetColumn(_icon, 0);
                Grid.SetRow(_text, 0);
                Grid.SetColumn(_text, 1);
                _icon.Margin = new Thickness(4, 0, 12, 0);
                _icon.VerticalAlignment = VerticalAlignment.Center;
                _icon.HorizontalAlignment = HorizontalAlignment.Left;
                foreach (var line in _lines)
                    line.TextAlignment = TextAlignment.Left;
            } else {
                // False puts the icon centred above the text in two auto rows. This fits the
                // narrow equal columns.
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(_icon, 0);
                Grid.SetColumn(_icon, 0);
                Grid.SetRow(_text, 1);
                Grid.SetColumn(_text, 0);
                _icon.Margin = new Thickness(0, 0, 0, 6);
                _icon.VerticalAlignment = VerticalAlignment.Top;
                _icon.HorizontalAlignment = HorizontalAlignment.Center;
                foreach (var line in _lines)
                    line.TextAlignment = TextAlignment.Center;
            }
        }
    }

    /// <summary>The presence tiles, laid out side by side in equal columns or stacked one per
    /// row. The stacked decision is made across ALL of a pass's tiles, so the row never
    /// half-stacks - between passes, each tile keeps the decision the last pass made for it,
    /// so a tile arrives already sized for its content.</summary>
    internal sealed class PresenceTiles : Panel {
        /// <summary>The gap between tiles: horizontal side by side, vertical when stacked.</summary>
        public const double Gap = 8;

        private readonly bool _larger;

        public PresenceTiles(bool larger, params Button[] tiles) {
            _larger = larger;
            foreach (var tile in tiles)
                Children.Add(tile);
        }

        /// <summary>Whether the last measure pass stacked the tiles.</summary>
        public bool Stacked {
            get; private set;
        }

        private static PresenceTileContent ContentOf(Control element) => (element as ContentControl)?.Content as PresenceTileContent;

        /// <summary>The horizontal padding + border a tile spends on top of its content width.</summary>
        private static double Chrome(Control element) =>
            element is TemplatedControl templated
                ? templated.Padding.Left + templated.Padding.Right + templated.BorderThickness.Left + templated.BorderThickness.Right
                : 0;

        protected override Size MeasureOverride(Size available) {
            var count = Children.Count;
            if (count == 0)
                return default;

            var width = double.IsInfinity(available.Width) ? 360 : available.Width;
            // Column width after the gaps. For example, 360 wide with 3 tiles gives (360 - 16) / 3
            // = 114.67.
            var col = (width - Gap * (count - 1)) / count;
            // Stacking is forced when _larger is set. Otherwise one overflowing tile stacks them
            // all. Children that are not PresenceTileContent never trigger it.
            var stacked = _larger || Children.Any(c => {
                var content = ContentOf(c);
                return content != null && content.NaturalWidth() + Chrome(c) > col;
            });
            // ArrangeOverride reuses this decision rather than rechecking against the final width.
            Stacked = stacked;
            foreach (var c in Children)
                ContentOf(c)?.SetStacked(stacked);

            if (stacked) {
                var top = 0.0;
                foreach (var c in Children) {
                    c.Measure(new Size(width, double.PositiveInfinity));
                    top += c.DesiredSize.Height;
                }

                // Heights plus one gap between each pair of tiles, with none after the last.
                return new Size(width, top + Gap * (count - 1));
            }

            var height = 0.0;
            foreach (var c in Children) {
                c.Measure(new Size(col, double.PositiveInfinity));
                height = Math.Max(height, c.DesiredSize.Height);
            }

            // Reports the full width even when given infinity, so an unbounded parent gets the 360
            // fallback.
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size final) {
            var count = Children.Count;
            if (count == 0)
                return final;

            if (Stacked) {
                var y = 0.0;
                foreach (var c in Children) {
                    c.Arrange(new Rect(0, y, final.Width, c.DesiredSize.Height));
                    y += c.DesiredSize.Height + Gap;
                }

                return final;
            }

            // Recomputed from the final width, which can differ from the width used to measure.
            var col = (final.Width - Gap * (count - 1)) / count;
            // Every tile gets the tallest tile's height, so the row lines up at the bottom.
            var height = Children.Max(c => c.DesiredSize.Height);

            // Tile i starts at i * (col + Gap). For example, the third of three 114.67 columns
            // starts at 245.33.
            for (var i = 0; i < count; i++)
                Children[i].Arrange(new Rect(i * (col + Gap), 0, col, height));

            return final;
        }
    }
}
