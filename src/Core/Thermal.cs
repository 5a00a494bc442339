/*
 * Reads temperatures into a ThermalSnapshot along with CPU usage. Read tries the ACPI thermal-zone
 * performance counters first, and the root\WMI ACPI class only if the first gives no zone. It
 * takes the hottest CPU-named zone, or the hottest zone of all, as both the board and the CPU
 * reading. A CoreSensors reading, when present, then takes the top row, the CPU value and the
 * source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Media;

namespace Ventfreedom.Core
{
    public class ThermalZone
    {
        public string Name { get; set; }
        public string Source { get; set; }
        public double Celsius { get; set; }

        public string ValueText => Celsius.ToString("0.0") + " °C";
        public System.Windows.Media.Brush Color => Theme.TempBrush(Celsius);
    }

    public class ThermalSnapshot
    {
        public double? Cpu;
        public double? Board;
        public string BoardName;
        public bool FromCore;
        public bool Verified;
        public SensorTrust Trust;
        public double CpuUsage;
        public List<ThermalZone> Zones = new List<ThermalZone>();
        public string Source = "—";
    }

    public static class Thermal
    {
        /// <summary>
        /// Totals from the previous CpuUsage call. They start at zero, so the first call averages
        /// over the whole time since boot.
        /// </summary>
        private static long _lastIdle, _lastKernel, _lastUser;

        public static double CpuUsage()
        {
            if (!Native.GetSystemTimes(out long idle, out long kernel, out long user)) return 0;
            long dIdle = idle - _lastIdle, dKer = kernel - _lastKernel, dUser = user - _lastUser;
            _lastIdle = idle; _lastKernel = kernel; _lastUser = user;
            // Kernel time includes idle time, so busy time is kernel plus user minus idle. Idle
            // 600, kernel 800 and user 200 give (1000 − 600) / 1000 = 40 %.
            long total = dKer + dUser;
            if (total <= 0) return 0;
            return Math.Max(0.0, Math.Min(100.0, (total - dIdle) * 100.0 / total));
        }

        public static ThermalSnapshot Read()
        {
            var s = new ThermalSnapshot { CpuUsage = CpuUsage() };

            try
            {
                using (var srch = new ManagementObjectSearcher(
                    "SELECT Name, HighPrecisionTemperature, Temperature FROM Win32_PerfFormattedData_Counters_ThermalZoneInformation"))
                {
                    foreach (ManagementObject o in srch.Get())
                    {
                        // HighPrecisionTemperature is in tenths of a kelvin and Temperature in
                        // whole kelvins. The -300 used when neither is usable falls outside the
                        // 1–130 °C window, so that zone is dropped.
                        double? c = Kelvin(o["HighPrecisionTemperature"], 10.0) ?? Kelvin(o["Temperature"], 1.0) ?? -300;
                        if (c > 1 && c < 130)
                            s.Zones.Add(new ThermalZone
                            {
                                Name = Describe(o["Name"] as string),
                                Source = Localization.T("Zona térmica ACPI"),
                                Celsius = c.Value,
                            });
                    }
                }
            }
            catch { }

            if (s.Zones.Count == 0)
            {
                try
                {
                    using (var srch = new ManagementObjectSearcher(@"root\WMI",
                        "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature"))
                    {
                        foreach (ManagementObject o in srch.Get())
                        {
                            // This class reports tenths of a kelvin: 3032 gives 303.2 K, about
                            // 30.05 °C.
                            double c = Convert.ToDouble(o["CurrentTemperature"]) / 10.0 - 273.15;
                            if (c > 1 && c < 130)
                                s.Zones.Add(new ThermalZone
                                {
                                    Name = Describe(o["InstanceName"] as string),
                                    Source = "ACPI (administrador)",
                                    Celsius = c,
                                });
                        }
                    }
                }
                catch { }
            }

            if (s.Zones.Count > 0)
            {
                var cpus = s.Zones.Where(z => z.Name.IndexOf("CPU", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // Describe puts CPU in the name of zones it recognises, so those win when present;
                // otherwise the hottest zone of any kind is taken.
                var mais = (cpus.Count > 0 ? cpus : s.Zones).OrderByDescending(z => z.Celsius).First();
                s.Board = mais.Celsius;
                s.BoardName = mais.Name + " · " + mais.Source;
                s.Cpu = mais.Celsius;
                s.Source = s.BoardName;
            }

            var core = CoreSensors.Read();
            if (core != null)
            {
                s.Zones.Insert(0, new ThermalZone
                {
                    Name = core.Name, Source = core.Source, Celsius = core.Celsius,
                });
                // The core reading replaces only the CPU value and the source; Board keeps the
                // zone picked above.
                s.Cpu = core.Celsius;
                s.FromCore = true;
                s.Verified = core.Verified;
                // Without a core reading, Trust keeps the enum's default value.
                s.Trust = core.Verified ? SensorTrust.Verified : SensorTrust.Unverified;
                s.Source = core.Name + " · " + core.Source;
            }

            return s;
        }

        private static double? Kelvin(object valor, double divisor)
        {
            if (valor == null) return null;
            double c;
            try { c = Convert.ToDouble(valor) / divisor; } catch { return null; }
            // A zero or negative kelvin value counts as no reading.
            return c > 0 ? c - 273.15 : (double?)null;
        }

        private static string Describe(string raw)
        {
            string r = (raw ?? "").Trim();
            string up = r.ToUpperInvariant();
            // Matching is case-insensitive on the raw name, and CPU is checked before GPU and
            // battery.
            if (up.Contains("CPU") || up.Contains("PROC")) return "CPU (" + Short(r) + ")";
            if (up.Contains("GFX") || up.Contains("GPU")) return "GPU (" + Short(r) + ")";
            if (up.Contains("BAT")) return Localization.T("Bateria") + " (" + Short(r) + ")";
            return Localization.T("Zona térmica") + " " + Short(r);
        }

        private static string Short(string n)
        {
            int p = n.LastIndexOf('.');
            // Keeps the part after the last dot, removes _TZ, and trims backslashes, underscores
            // and spaces. \_TZ.TZ00 becomes TZ00, shown after the translated thermal-zone label.
            return (p >= 0 ? n.Substring(p + 1) : n).Replace("_TZ", "").Trim('\\', '_', ' ');
        }
    }
}
