/*
 * Builds the main window in code: a top bar with a language picker and a licence button, above the
 * temperature view, all inside a scroll viewer. It creates the Tray, which App reads to decide
 * whether to show the window at launch. While the icon is on, closing only hides the window.
 * Changing the language calls Localization.Set, shows a notice, then starts a new copy of the
 * program and shuts this one down.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Ventfreedom.Core;
using Ventfreedom.Views;

namespace Ventfreedom
{
    // The app's one window: the temperature view, the licence and the language.
    public class MainWindow : Window
    {
        public Tray Tray { get; }
        /// <summary>
        /// Set on the first hide, so the balloon explaining the tray appears once per run.
        /// </summary>
        private bool _toldAboutTray;

        public MainWindow()
        {
            Title = "Ventfreedom";
            Width = 1000;
            Height = 780;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SetResourceReference(BackgroundProperty, "BgBrush");
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            // The title bar can be themed only once the native handle exists, and
            // SourceInitialized is when that happens.
            SourceInitialized += (s, e) => Ui.DarkTitleBar(this);
            // Created in the constructor, so it already exists when App checks Tray.Enabled.
            Tray = new Tray(this);

            var language = new ComboBox
            {
                ItemsSource = Localization.Names,
                DisplayMemberPath = "Value",
                SelectedValuePath = "Key",
                SelectedValue = Localization.Current,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // ChangeLanguage returns on null or on the code already in use, so reselecting the
            // current language does nothing.
            language.SelectionChanged += (s, e) => ChangeLanguage((string)language.SelectedValue);
            // An empty left array leaves the fill side blank, which puts the picker and the button
            // against the right edge.
            var bar = Ui.Row(new UIElement[0], language,
                Ui.M(Ui.Button("Licença…", (s, e) => LicenseWindow.ShowFor(this)), 8, 0, 0, 0));
            bar.Margin = new Thickness(0, 0, 0, 8);

            var page = new DockPanel { Margin = new Thickness(24, 14, 24, 24) };
            // The bar is docked to the top, and the temperature view, added last, fills the rest
            // of the page.
            DockPanel.SetDock(bar, Dock.Top);
            page.Children.Add(bar);
            page.Children.Add(new TemperatureView(this));
            Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        private void ChangeLanguage(string code)
        {
            if (code == null || code == Localization.Current) return;
            Localization.Set(code);
            Dialog.Show(this, "Idioma alterado", "O Ventfreedom vai reabrir para aplicar o novo idioma.");
            // If the new process cannot start, this copy stays open in the old language, with
            // Localization.Set already called.
            try { Process.Start(Assembly.GetEntryAssembly().Location); }
            catch { return; }
            Application.Current.Shutdown();
        }

        // With the tray icon on, closing hides the window; the icon's menu quits.
        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!Tray.Enabled) return;
            // Cancelling keeps the same window instance alive, so the tray's Open can show it
            // again.
            e.Cancel = true;
            Hide();
            if (_toldAboutTray) return;
            _toldAboutTray = true;
            Tray.Tell("O Ventfreedom continua na bandeja",
                "Clique duas vezes no ícone para abrir. Para sair, use o menu do ícone.");
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Tray.Dispose hides and frees the notify icon, so it does not stay in the
            // notification area after the window is gone.
            Tray.Dispose();
        }
    }
}
