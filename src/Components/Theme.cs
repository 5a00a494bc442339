/*
 * Holds the app's fixed colours as frozen brushes, and maps a Celsius value to a colour and to a
 * Portuguese status word. Every brush is built by the private Alpha, which freezes it before it is
 * stored or returned, so none of them can be changed afterwards. TempBrush and TempStatus use the
 * same cut-offs, so the colour and the word always agree.
 */
using System.Windows.Media;

namespace Ventfreedom
{
    // The one dark palette. Brushes are frozen: the monitor builds rows off the UI thread.
    public static class Theme
    {
        public static readonly SolidColorBrush Background = Brush(0x1B, 0x1C, 0x20);
        public static readonly SolidColorBrush Surface = Brush(0x25, 0x26, 0x2B);
        public static readonly SolidColorBrush SurfaceHover = Brush(0x30, 0x31, 0x37);
        public static readonly SolidColorBrush Border = Brush(0x3A, 0x3B, 0x42);
        public static readonly SolidColorBrush TextSecondary = Brush(0xA6, 0xA8, 0xB0);
        public static readonly SolidColorBrush Accent = Brush(0x4C, 0x9A, 0xFF);
        public static readonly SolidColorBrush Green = Brush(0x34, 0xC7, 0x7B);
        public static readonly SolidColorBrush Yellow = Brush(0xF2, 0xC9, 0x4C);
        public static readonly SolidColorBrush Orange = Brush(0xF2, 0x99, 0x4A);
        public static readonly SolidColorBrush Red = Brush(0xEB, 0x57, 0x57);
        public static readonly SolidColorBrush Gray = Brush(0x8A, 0x8C, 0x94);

        /// <summary>
        /// Opaque: an alpha of 1 becomes byte 255.
        /// </summary>
        private static SolidColorBrush Brush(byte r, byte g, byte b) => Alpha(Color.FromRgb(r, g, b), 1);

        private static SolidColorBrush Alpha(Color c, double alpha)
        {
            // The cast truncates, so an alpha of 0.5 gives 127.5, which is stored as 127 rather
            // than 128.
            var brush = new SolidColorBrush(Color.FromArgb((byte)(alpha * 255), c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Returns a new frozen brush with the same RGB. The source brush's own alpha is replaced,
        /// not multiplied.
        /// </summary>
        public static SolidColorBrush Alpha(SolidColorBrush brush, double alpha) => Alpha(brush.Color, alpha);

        // One scale for the colour and the word: 75 and 90 °C are the app's own thresholds.
        public static SolidColorBrush TempBrush(double celsius)
            => celsius < 60 ? Green : celsius < 75 ? Yellow : celsius < 90 ? Orange : Red;

        /// <summary>
        /// Uses the same cut-offs as TempBrush. For example, 74.9 gives Morno with Yellow, and 75
        /// gives Quente with Orange.
        /// </summary>
        public static string TempStatus(double celsius)
            => celsius < 60 ? "Normal" : celsius < 75 ? "Morno" : celsius < 90 ? "Quente" : "Crítico";
    }
}
