/*
 * Shows the CPU temperature as a number drawn into a notification-area icon, with a menu to reopen
 * the window or quit. The constructor subscribes once to SystemMonitor.Shared.Temperature, and
 * each snapshot is redrawn only while an icon exists. The on/off choice is a per-user registry
 * value, read again on every access to Enabled. Each redraw creates a new icon handle and destroys
 * the one before it. PinToTaskbar edits the Windows notification settings so the icon stays by the
 * clock.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Ventfreedom.Core;

namespace Ventfreedom
{
    // The CPU temperature in the notification area, next to the clock.
    public class Tray : IDisposable
    {
        private const string RegPath = @"Software\Ventfreedom";
        private readonly MainWindow _window;
        private NotifyIcon _icon;
        /// <summary>
        /// The handle from the latest GetHicon, kept so that the next draw can destroy it.
        /// </summary>
        private IntPtr _drawn;

        public Tray(MainWindow window)
        {
            _window = window;
            // Subscribed even while disabled, because Show returns early without an icon. Turning
            // the icon on later therefore needs no new subscription.
            SystemMonitor.Shared.Temperature += Show;
            if (Enabled) Create();
        }

        // On unless turned off.
        public bool Enabled
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                    return !(k?.GetValue("Bandeja") is int n && n == 0);
            }
        }

        public void SetEnabled(bool on)
        {
            using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                k.SetValue("Bandeja", on ? 1 : 0, RegistryValueKind.DWord);
            // The _icon check means enabling twice does not add a second icon.
            if (on && _icon == null) Create();
            // Disabling removes the icon but leaves the Temperature handler in place.
            if (!on) Dispose();
        }

        private void Create()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(Localization.T("Abrir o Ventfreedom"), null, (s, e) => Open());
            menu.Items.Add(Localization.T("Sair"), null, (s, e) => System.Windows.Application.Current.Shutdown());
            // Starts with the generic application icon until the first snapshot is drawn.
            _icon = new NotifyIcon { Text = "Ventfreedom", ContextMenuStrip = menu, Icon = SystemIcons.Application, Visible = true };
            _icon.DoubleClick += (s, e) => Open();
            // Draws at once from the last snapshot, if there is one, instead of waiting for the
            // next event.
            if (SystemMonitor.Shared.LastThermal is ThermalSnapshot t) Show(t);
        }

        private void Open()
        {
            _window.Show();
            // Show alone leaves a minimized window minimized, so the state is restored before
            // activating.
            if (_window.WindowState == System.Windows.WindowState.Minimized)
                _window.WindowState = System.Windows.WindowState.Normal;
            _window.Activate();
        }

        public void Tell(string title, string text)
            => _icon?.ShowBalloonTip(5000, Localization.T(title), Localization.T(text), ToolTipIcon.Info);

        // The number drawn into the icon; the CPU use with % when nothing reports a temperature.
        private void Show(ThermalSnapshot t)
        {
            if (_icon == null) return;
            // "0" rounds, so 63.4 °C is drawn as 63. With no temperature and 7.6% use, it shows
            // 8%.
            string number = t.Cpu is double c ? c.ToString("0") : t.CpuUsage.ToString("0") + "%";
            var color = t.Cpu is double hot ? Theme.TempBrush(hot).Color : Theme.Accent.Color;

            // Text of three or more characters, such as 100 or 45%, drops from a 20 px to a 13 px
            // font to fit the 32 px square.
            using (var bitmap = new Bitmap(32, 32))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("Segoe UI", number.Length > 2 ? 13 : 20, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(Color.FromArgb(color.R, color.G, color.B)))
            using (var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.DrawString(number, font, brush, new RectangleF(0, 0, 32, 32), center);
                // The new handle is set on the icon before the old one is destroyed, so the icon
                // never refers to a freed handle.
                IntPtr before = _drawn;
                _drawn = bitmap.GetHicon();
                _icon.Icon = Icon.FromHandle(_drawn);
                if (before != IntPtr.Zero) Native.DestroyIcon(before);
            }

            string tip = "Ventfreedom · " + (t.Cpu is double cpu ? cpu.ToString("0") + " °C" : number) + "\n" + t.Source;
            // NotifyIcon.Text rejects more than 63 characters, so the tip is cut at that length.
            _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        }

        // Windows 11 keeps each tray icon under NotifyIconSettings; IsPromoted = 1 pins it by the clock.
        public static bool PinToTaskbar()
        {
            try
            {
                // Entries are matched by file name only, ignoring case, so any entry for an
                // executable with the same name counts.
                string exe = Path.GetFileName(Assembly.GetEntryAssembly().Location);
                using (var all = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings"))
                {
                    // Without this key there are no entries to promote.
                    if (all == null) return false;
                    foreach (string name in all.GetSubKeyNames())
                        using (var k = all.OpenSubKey(name, true))
                        {
                            // Entries without a string ExecutablePath are skipped.
                            if (!(k?.GetValue("ExecutablePath") is string path) ||
                                !string.Equals(Path.GetFileName(path), exe, StringComparison.OrdinalIgnoreCase)) continue;
                            k.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
                            // Stops at the first match; any other entry with the same name is left
                            // unchanged.
                            return true;
                        }
                }
            }
            catch { }
            // Any registry exception also ends here, as false.
            return false;
        }

        public void Dispose()
        {
            // A second call returns here, because _icon is cleared below.
            if (_icon == null) return;
            // Hidden before Dispose so the icon leaves the notification area at once.
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }
    }
}
