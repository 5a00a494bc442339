/*
 * Starts the app. It sets the number format, reads an optional demo temperature, then builds the
 * App, loads its XAML and runs the message loop. On startup it creates the main window and shows
 * it, unless it was launched with --bandeja while the tray icon is on. It then starts the shared
 * monitor and awaits a licence revocation check, which may show a dialog.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using Ventfreedom.Core;

namespace Ventfreedom
{
    public partial class App : Application
    {
        [STAThread]
        public static void Main()
        {
            Localization.ApplyNumberFormat();
            // Demo mode, like VENTFREEDOM_DEMO_NOTEBOOK: a scripted temperature, never a reading.
            if (double.TryParse(Environment.GetEnvironmentVariable("VENTFREEDOM_DEMO_CELSIUS"),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double demo))
                SystemMonitor.DemoCelsius = demo;

            var app = new App();
            // Loads the App.xaml resources that the code-built views reference by key.
            app.InitializeComponent();
            app.Run();
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var window = new MainWindow();
            // Assigned before the show decision, so Application.MainWindow is this window even
            // while it stays hidden.
            MainWindow = window;
            // Started by Windows (the Run key): only the tray icon, when it is on.
            if (!(e.Args.Contains("--bandeja") && window.Tray.Enabled)) window.Show();
            // The monitor starts in both cases, so the tray icon gets readings while the window is
            // hidden.
            SystemMonitor.Shared.Start();

            // Awaited last, after the window and monitor are running, so the check does not hold
            // up startup.
            if (await Revogacao.ConferirAsync())
                Dialog.Show(window, "Licença desativada",
                    "A compra desta licença foi reembolsada ou contestada no cartão, então ela foi desativada neste computador. O app continua funcionando na versão grátis. Para voltar à versão completa, compre uma nova licença.");
        }
    }
}
