/*
 * Builds and shows a modal, themed window with a title, an optional message, an optional extra
 * element and a right-aligned row of buttons, then reports which button was pressed. Show
 * localizes every label, builds the window, attaches the owner only when it is loaded, and blocks
 * in ShowDialog. Each button's click handler stores its own index in _result and closes the
 * window, so Show reads _result once the modal loop ends.
 */
using System.Windows;
using System.Windows.Controls;
using Ventfreedom.Core;

namespace Ventfreedom
{
    // In-app replacement for MessageBox: themed, localized, never an English OS box.
    public class Dialog : Window
    {
        /// <summary>
        /// Stays -1 if the window closes without any button's click handler running.
        /// </summary>
        private int _result = -1;

        private Dialog(string title, string message, string[] buttons, int dangerIndex, int accentIndex, UIElement extra)
        {
            Title = "Ventfreedom";
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = 480;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "BgBrush");
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI Variable Text, Segoe UI");

            var panel = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
            panel.Children.Add(Ui.Label(title, 16, FontWeights.SemiBold, "TextBrush", true));
            if (!string.IsNullOrEmpty(message))
                panel.Children.Add(Ui.M(Ui.Label(message, 13, null, "TextSecondaryBrush", true), 0, 8, 0, 0));
            if (extra != null) panel.Children.Add(extra);

            var row = new StackPanel { Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0) };
            for (int i = 0; i < buttons.Length; i++)
            {
                // A fresh copy for each pass gives every lambda its own index; the shared loop
                // variable would already equal buttons.Length when any click happens.
                int index = i;
                // If one index is both danger and accent, the danger style wins.
                string style = i == dangerIndex ? "DangerButton" : i == accentIndex ? "AccentButton" : null;
                var button = Ui.Button(buttons[i], (s, e) => { _result = index; Close(); }, style);
                button.Margin = new Thickness(8, 0, 0, 0);
                // Enter triggers the accent button, or the first button when accent is negative;
                // with accent -1 and three buttons, button 0 is the default.
                if (i == accentIndex || (accentIndex < 0 && i == 0)) button.IsDefault = true;
                // Escape maps to the last button only when there are at least two and it is
                // neither danger nor accent; with labels {"Comprar…", "Agora não"} and accent 0,
                // "Agora não" becomes the cancel button.
                if (i == buttons.Length - 1 && buttons.Length > 1 && dangerIndex != i && accentIndex != i) button.IsCancel = true;
                row.Children.Add(button);
            }
            panel.Children.Add(row);
            Content = panel;

            SourceInitialized += (s, e) => Ui.DarkTitleBar(this);
        }

        // Shows the dialog modally; returns the index of the clicked button (-1 if closed).
        public static int Show(Window owner, string title, string message, string[] buttons = null,
            int danger = -1, int accent = 0, UIElement extra = null)
        {
            // A null list yields a single OK button, which Show's default accent of 0 makes the
            // default button.
            var labels = buttons ?? new[] { "OK" };
            var localized = new string[labels.Length];
            for (int i = 0; i < labels.Length; i++) localized[i] = Localization.T(labels[i]);
            var dialog = new Dialog(Localization.T(title), Localization.T(message), localized, danger, accent, extra);
            // CenterOwner needs an owner, so without a loaded owner the dialog is centered on the
            // screen instead.
            if (owner != null && owner.IsLoaded) dialog.Owner = owner;
            else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.ShowDialog();
            return dialog._result;
        }
    }
}
