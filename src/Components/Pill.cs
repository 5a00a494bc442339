/*
 * A small rounded label whose text is localized and whose background is a 16% alpha tint of the
 * text color, so text and fill always share one hue.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ventfreedom.Core;

namespace Ventfreedom
{
    // Tag/preset/info pill.
    public class Pill : Border
    {
        private readonly TextBlock _text = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold };

        public Pill(string text, SolidColorBrush color)
        {
            CornerRadius = new CornerRadius(10);
            Padding = new Thickness(9, 3, 9, 3);
            Margin = new Thickness(6, 0, 0, 0);
            VerticalAlignment = VerticalAlignment.Center;
            Child = _text;
            Set(text, color);
        }

        /// <summary>
        /// Can be called again later; it recomputes the tint from the new color each time, keeping
        /// text and background in step.
        /// </summary>
        public void Set(string text, SolidColorBrush color)
        {
            _text.Text = Localization.T(text);
            _text.Foreground = color;
            Background = Theme.Alpha(color, 0.16);
        }
    }
}
