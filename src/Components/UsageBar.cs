/*
 * Draws a fully rounded horizontal track and fills it left to right with segments sized by each
 * part's share of Total, the last one drawn faded. Parts and Total are plain fields, so changing
 * them does not by itself trigger a redraw.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Ventfreedom
{
    // "How your time was spent" — rounded bar. Last segment is lowest-opacity.
    public class UsageBar : FrameworkElement
    {
        public List<(double seconds, SolidColorBrush color)> Parts =
            new List<(double seconds, SolidColorBrush color)>();
        public double Total;

        protected override void OnRender(DrawingContext dc)
        {
            double h = ActualHeight;
            // A corner radius of half the height gives round ends; the same geometry serves as the
            // empty track and as the clip.
            var clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, h), h / 2, h / 2);
            dc.DrawGeometry(Theme.SurfaceHover, null, clip);
            // With no positive Total only the empty track is drawn, which also avoids dividing by
            // zero.
            if (Total <= 0) return;

            dc.PushClip(clip);
            double x = 0;
            for (int i = 0; i < Parts.Count; i++)
            {
                // Width 300, Total 60 and 20 seconds give 100 px; if the parts sum to more than
                // Total, the overflow is cut off by the clip.
                double w = ActualWidth * Parts[i].seconds / Total;
                if (w <= 0) continue;
                bool last = i == Parts.Count - 1;
                dc.DrawRectangle(last ? Theme.Alpha(Parts[i].color, 0.30) : Parts[i].color, null,
                    new Rect(x, 0, w, h));
                x += w;
                // A 1 px strip in the background color over the last pixel of each non-final
                // segment separates it from the next.
                if (!last && x < ActualWidth)
                    dc.DrawRectangle(Theme.Background, null, new Rect(x - 1, 0, 1, h));
            }
            dc.Pop();
        }
    }
}
