/*
 * Builds WPF elements in code: labels and buttons whose text goes through Localization.T, stacked
 * and docked panels, cards and lists. It can also hand a link to the shell and darken a window's
 * title bar. Colours and styles given as strings are bound with SetResourceReference, so they
 * resolve from the resources once the element joins a tree that holds the key. Every builder
 * returns the new element, so calls can be nested, and M sets a margin along the way.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Ventfreedom
{
    // Small builders for the code-only views. Texts go through Localization; colours and
    // styles are resource keys from App.xaml.
    public static class Ui
    {
        public static TextBlock Label(string text, double size, FontWeight? weight = null, string color = null, bool wrap = false)
        {
            var label = new TextBlock
            {
                Text = Localization.T(text),
                FontSize = size,
                FontWeight = weight ?? FontWeights.Normal,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            };
            // This is a resource reference, not a brush, so TextBrush or the given key is looked
            // up from the element's resources. A key that is never found leaves the default
            // foreground.
            label.SetResourceReference(TextBlock.ForegroundProperty, color ?? "TextBrush");
            return label;
        }

        /// <summary>
        /// Returns the same element with its static type kept, so it can wrap any builder inline,
        /// as in Ui.M(Ui.Button(...), 8, 0, 0, 0).
        /// </summary>
        public static T M<T>(T element, double left, double top, double right, double bottom) where T : FrameworkElement
        {
            element.Margin = new Thickness(left, top, right, bottom);
            return element;
        }

        public static Button Button(string text, RoutedEventHandler click, string style = null)
        {
            var button = new Button { Content = Localization.T(text), Padding = new Thickness(14, 5, 14, 6) };
            // With no key the button keeps whatever implicit Button style applies.
            if (style != null) button.SetResourceReference(FrameworkElement.StyleProperty, style);
            button.Click += click;
            return button;
        }

        public static StackPanel V(params UIElement[] children) => Stack(Orientation.Vertical, children);

        public static StackPanel H(params UIElement[] children) => Stack(Orientation.Horizontal, children);

        private static StackPanel Stack(Orientation orientation, UIElement[] children)
        {
            var panel = new StackPanel { Orientation = orientation };
            // Children are added in array order. An element that already has a parent panel makes
            // Add throw.
            foreach (var child in children) panel.Children.Add(child);
            return panel;
        }

        // Left content fills; the right elements sit against the right edge.
        public static DockPanel Row(UIElement[] left, params UIElement[] right)
        {
            // Order matters here. A DockPanel's last child fills by default, so the right-hand
            // group is docked first. The left stack, added last, then takes all the remaining
            // width.
            var row = new DockPanel();
            var end = H(right);
            end.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(end, Dock.Right);
            row.Children.Add(end);
            row.Children.Add(V(left));
            return row;
        }

        /// <summary>
        /// Surface and Border are frozen Theme brushes set directly, not resource keys, so the
        /// card's colours do not follow the resource dictionary.
        /// </summary>
        public static Border Card(UIElement child, Thickness padding) => new Border
        {
            Child = child,
            Padding = padding,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Background = Theme.Surface,
            BorderBrush = Theme.Border,
        };

        public static ListBox List(string templateKey)
        {
            // A null background lets whatever is behind the list show through.
            var list = new ListBox { Background = null, BorderThickness = new Thickness(0) };
            list.SetResourceReference(ItemsControl.ItemTemplateProperty, templateKey);
            return list;
        }

        public static void OpenUrl(string url)
        {
            // UseShellExecute hands the URL to the shell's default handler. Any failure to start
            // it is swallowed, so a bad link simply does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        // Immersive dark mode: attribute 20, or 19 on the first Windows 10 builds that had it.
        public static void DarkTitleBar(Window window)
        {
            try
            {
                // The handle exists only after SourceInitialized; earlier it is IntPtr.Zero and
                // the DWM call fails. MainWindow therefore calls this from that event.
                var hwnd = new WindowInteropHelper(window).Handle;
                int on = 1;
                // On any non-zero result from attribute 20, attribute 19 is tried. The second
                // result is not checked.
                if (DwmSetWindowAttribute(hwnd, 20, ref on, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref on, sizeof(int));
            }
            catch { }
        }
    }
}
