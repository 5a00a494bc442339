using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Ventfreedom.Core;

namespace Ventfreedom
{
    // Real-time line graph: fixed or data-fitted y-range, smoothed path, gradient fill to floor.
    public class GraphView : FrameworkElement
    {
        /// <summary>
        /// Samples drawn left to right in order, oldest first; the newest one sits on the right
        /// edge.
        /// </summary>
        public List<double> Values = new List<double>();
        /// <summary>
        /// Number of sample slots across the plot width, which sets the horizontal spacing.
        /// </summary>
        public int Capacity = SystemMonitor.Capacity;
        public string Unit = "°";
        /// <summary>
        /// Picks the stroke, fill and dot colour from the newest value only.
        /// </summary>
        public Func<double, SolidColorBrush> ColorFor = Theme.TempBrush;
        /// <summary>
        /// When set, (lo, hi) replaces the range fitted to the data.
        /// </summary>
        public (double, double)? FixedRange;
        public string EmptyText = "Coletando dados…";

        public void Set(List<double> values)
        {
            // Stores a copy, so later changes to the caller's list are not drawn.
            Values = values.ToList();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var full = new Rect(0, 0, ActualWidth, ActualHeight);
            dc.DrawRoundedRectangle(Theme.Surface, new Pen(Theme.Border, 1), full, 10, 10);

            double lo, hi;
            // Leaves 46px on the left for y labels and 14px on the right.
            var plot = new Rect(46, 12, Math.Max(0, ActualWidth - 60), Math.Max(0, ActualHeight - 24));
            // Maps lo to the plot bottom and hi to the top; lo and hi are assigned before the
            // first call.
            double Y(double y) => plot.Bottom - (y - lo) / (hi - lo) * plot.Height;

            // Too small to plot: only the frame is drawn.
            if (plot.Width < 20 || plot.Height < 20) return;

            if (FixedRange.HasValue)
            {
                lo = FixedRange.Value.Item1; hi = FixedRange.Value.Item2;
            }
            else
            {
                // Pads the data by 5 and snaps outward to tens, with lo clamped at 0. Example: min
                // 43, max 58 give 30..70; no data gives 30..80.
                lo = Math.Max(0, Math.Floor(((Values.Count > 0 ? Values.Min() : 40) - 5) / 10) * 10);
                hi = Math.Ceiling(((Values.Count > 0 ? Values.Max() : 70) + 5) / 10) * 10;
                // Keeps a span of at least 30 so flat data isn't stretched.
                if (hi - lo < 30) hi = lo + 30;
            }

            var typeface = new Typeface("Segoe UI");
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Grid + y labels
            double step = hi - lo > 80 ? 25 : (hi - lo > 60 ? 20 : 10);
            var gridPen = new Pen(Theme.Alpha(Theme.Border, 0.7), 0.6);
            // The 0.01 tolerance keeps the label at hi despite rounding; steps are 25 above a span
            // of 80, 20 above 60, else 10.
            for (double v = lo; v <= hi + 0.01; v += step)
            {
                double y = Y(v);
                dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                var t = new FormattedText(v.ToString("0") + Unit, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, 10, Theme.TextSecondary, dpi);
                dc.DrawText(t, new Point(plot.Left - t.Width - 8, y - t.Height / 2));
            }

            // The grid is still drawn; the placeholder text is centred in the plot.
            if (Values.Count < 2)
            {
                var empty = new FormattedText(EmptyText, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    typeface, 11, Theme.TextSecondary, dpi);
                dc.DrawText(empty, new Point(plot.Left + (plot.Width - empty.Width) / 2, plot.Top + (plot.Height - empty.Height) / 2));
                return;
            }

            // Example: a 300px-wide plot with Capacity 61 gives dx = 5. The Max guard avoids
            // dividing by zero when Capacity is 1 or less.
            double dx = plot.Width / Math.Max(Capacity - 1, 1);
            // Right-aligns the newest sample, so a partly filled buffer starts mid-plot.
            double x0 = plot.Right - dx * (Values.Count - 1);
            var color = ColorFor(Values[Values.Count - 1]);
            var line = new StreamGeometry();
            var area = new StreamGeometry();
            using (var g = line.Open())
            {
                g.BeginFigure(new Point(x0, Y(Values[0])), false, false);
                for (int i = 1; i < Values.Count; i++)
                    g.LineTo(new Point(x0 + dx * i, Y(Values[i])), true, true); // smoothed
            }
            using (var g = area.Open())
            {
                // A closed filled figure from the floor under the first sample; its edges are not
                // stroked.
                g.BeginFigure(new Point(x0, plot.Bottom), true, true);
                for (int i = 0; i < Values.Count; i++)
                    g.LineTo(new Point(x0 + dx * i, Y(Values[i])), false, true);
                // The last sample is at plot.Right, so this drops straight down to close the
                // shape.
                g.LineTo(new Point(plot.Right, plot.Bottom), false, true);
            }
            // An angle of 90 runs the gradient top to bottom, from 35% to 2% opacity.
            var fill = new LinearGradientBrush(Theme.Alpha(color, 0.35).Color, Theme.Alpha(color, 0.02).Color, 90);
            dc.DrawGeometry(fill, null, area);
            dc.DrawGeometry(null, new Pen(color, 2) { LineJoin = PenLineJoin.Round }, line);
            // Dot marking the current value.
            dc.DrawEllipse(color, null, new Point(plot.Right, Y(Values[Values.Count - 1])), 3.5, 3.5);
        }
    }
}
