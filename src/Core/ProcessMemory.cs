/*
 * Builds the rows for the memory view, one MemoryConsumer per executable path or per process.
 * Consumers reads private working sets for all processes in one WMI query and falls back to each
 * process's own working set. It groups by path when asked, keeps the 150 largest, and fills each
 * row's share of RAM and its size against the largest row. The row's bar properties turn those two
 * numbers into width and colour.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Media;

namespace Ventfreedom.Core
{
    // Responde "quem ocupa a RAM": uma linha por aplicativo, com todos os
    // processos dele somados.
    public class MemoryConsumer : INotifyPropertyChanged
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public ulong Bytes { get; set; }
        public double Share { get; set; }
        public double Relative { get; set; }
        public bool IsApp { get; set; }
        public bool HasWindow { get; set; }
        public List<int> Pids { get; } = new List<int>();

        private ImageSource _icon;

        public string BytesText => Format.Memory(Bytes);
        /// <summary>
        /// Shares under 0.1 % show as a lower bound instead of 0.0 %.
        /// </summary>
        public string ShareText => Share < 0.001 ? "<" + 0.1.ToString("0.0") + " %"
                                                 : (Share * 100.0).ToString("0.0") + " %";

        public string Subtitle => IsApp
            ? (Pids.Count == 1 ? Localization.T("1 processo") : Localization.T("{0} processos", Pids.Count))
            : "PID " + Pids.FirstOrDefault() + (Path != null ? " · " + Path : "");

        /// <summary>
        /// Width on a 160-wide bar, with a floor of 2 so tiny rows stay visible; Relative 0.25
        /// gives 40.
        /// </summary>
        public double BarWidth => System.Math.Max(2, Relative * 160);

        public System.Windows.Media.Brush BarBrush
        {
            get
            {
                if (Share >= 0.15) return Theme.Orange;
                if (Share >= 0.05) return Theme.Yellow;
                return Theme.Accent;
            }
        }

        /// <summary>
        /// The icon is loaded once, on first access, and kept.
        /// </summary>
        public ImageSource Icon => _icon ?? (_icon = Path != null ? Icons.FromExe(Path) : Icons.Generic());

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// A null property name tells bindings that every property changed.
        /// </summary>
        public void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
    }

    public static class ProcessMemory
    {
        public static List<MemoryConsumer> Consumers(bool groupByApp, ulong totalRam)
        {
            var privado = new Dictionary<int, ulong>();
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT IDProcess, WorkingSetPrivate FROM Win32_PerfRawData_PerfProc_Process"))
                {
                    foreach (ManagementObject o in s.Get())
                        privado[Convert.ToInt32(o["IDProcess"])] = Convert.ToUInt64(o["WorkingSetPrivate"]);
                }
            }
            catch { }

            var grupos = new Dictionary<string, MemoryConsumer>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in Process.GetProcesses())
            {
                // A process that exits or denies access midway is skipped, and each Process is
                // disposed either way.
                try
                {
                    if (p.Id == 0) continue;
                    // Zero or missing private bytes fall back to the full working set; a process
                    // that still shows 0 is dropped.
                    ulong bytes = privado.TryGetValue(p.Id, out var pv) && pv > 0 ? pv : (ulong)Math.Max(0L, p.WorkingSet64);
                    if (bytes == 0) continue;

                    string path = Native.ProcessPath(p.Id);
                    // Without a readable path a process keeps its own row even when grouping, so
                    // it is never merged with others.
                    string key = (groupByApp && path != null) ? path : "pid:" + p.Id;

                    if (!grupos.TryGetValue(key, out var c))
                    {
                        c = new MemoryConsumer
                        {
                            Key = key,
                            Path = path,
                            IsApp = groupByApp && path != null,
                            Name = path != null ? FriendlyName(path) : p.ProcessName,
                        };
                        // In per-process mode the executable name replaces the friendly name.
                        if (!groupByApp) c.Name = p.ProcessName + ".exe";
                        grupos[key] = c;
                    }
                    c.Bytes += bytes;
                    c.Pids.Add(p.Id);
                    if (p.MainWindowHandle != IntPtr.Zero) c.HasWindow = true;
                }
                catch { }
                finally { p.Dispose(); }
            }

            var lista = grupos.Values.OrderByDescending(c => c.Bytes).Take(150).ToList();
            // The first row is the largest, so its Relative is 1. Rows of 800 MB and 200 MB on 16
            // 000 MB of RAM get Shares 0.05 and 0.0125 and Relatives 1 and 0.25.
            ulong maior = lista.Count > 0 ? lista[0].Bytes : 1;
            foreach (var c in lista)
            {
                c.Share = totalRam > 0 ? (double)c.Bytes / totalRam : 0;
                c.Relative = (double)c.Bytes / maior;
            }
            return lista;
        }

        private static readonly Dictionary<string, string> NameCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string FriendlyName(string path)
        {
            lock (NameCache)
            {
                // The lock covers only the lookup and the store, so two threads may read the same
                // file's version info at once; both then store the same name.
                if (NameCache.TryGetValue(path, out var found)) return found;
            }

            string name = System.IO.Path.GetFileNameWithoutExtension(path);
            try
            {
                var v = FileVersionInfo.GetVersionInfo(path);
                // A description over 60 characters gives way to the product name. If neither is
                // usable the file name without extension stays, and that result is cached too.
                if (!string.IsNullOrWhiteSpace(v.FileDescription) && v.FileDescription.Length <= 60)
                    name = v.FileDescription.Trim();
                else if (!string.IsNullOrWhiteSpace(v.ProductName))
                    name = v.ProductName.Trim();
            }
            catch { }

            lock (NameCache) NameCache[path] = name;
            return name;
        }
    }
}
