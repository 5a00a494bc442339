/*
 * Takes one reading of physical memory and commit charge and grades the pressure from them. Read
 * fills the totals and load from the Win32 calls, and the commit figures when that call succeeds.
 * With detailed set, it also fills the standby, free, modified, page-file and compressed figures
 * through WMI and the process list; each of these stays at zero when its source fails.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;

namespace Ventfreedom.Core
{
    // § O mapa da memória. A pressão mede também o COMMIT, não só o
    // percentual da carga.
    public class MemorySnapshot
    {
        /// <summary>
        /// These are byte counts; Load is the percentage from 0 to 100 that GlobalMemoryStatusEx
        /// reports.
        /// </summary>
        public ulong Total, Available, Standby, Modified, Free;
        public ulong Compressed;
        public ulong CommitUsed, CommitLimit;
        public ulong PageFileUsed;
        public uint Load;

        public ulong InUse
        {
            get
            {
                // Used memory minus the modified list, with each subtraction clamped so it cannot
                // wrap. Total 16 GB, Available 6 GB and Modified 1 GB give 9 GB.
                ulong used = Total > Available ? Total - Available : 0;
                return used > Modified ? used - Modified : used;
            }
        }

        public double UsedFraction => Total == 0 ? 0 : (double)InUse / Total;
        public double CommitFraction => CommitLimit == 0 ? 0 : (double)CommitUsed / CommitLimit;

        public int PressureLevel
        {
            get
            {
                // Either the load or the commit ratio can raise the level, so Load 70 with commit
                // at 85 % still gives 2.
                if (Load >= 90 || CommitFraction >= 0.92) return 3;
                if (Load >= 80 || CommitFraction >= 0.80) return 2;
                return 1;
            }
        }

        public string PressureText
        {
            get
            {
                switch (PressureLevel)
                {
                    case 3: return "Pressão crítica";
                    case 2: return "Pressão em alerta";
                    default: return "Pressão normal";
                }
            }
        }

        public static MemorySnapshot Read(bool detailed)
        {
            var s = new Native.MEMORYSTATUSEX();
            if (!Native.GlobalMemoryStatusEx(s)) return null;

            var m = new MemorySnapshot
            {
                Total = s.ullTotalPhys,
                Available = s.ullAvailPhys,
                Load = s.dwMemoryLoad,
            };

            Native.PERFORMANCE_INFORMATION pi;
            // If this call fails the commit fields stay 0, and CommitFraction then reads 0, so
            // pressure rests on Load alone.
            if (Native.GetPerformanceInfo(out pi, (uint)Marshal.SizeOf(typeof(Native.PERFORMANCE_INFORMATION))))
            {
                ulong page = (ulong)pi.PageSize;
                m.CommitUsed = (ulong)pi.CommitTotal * page;
                m.CommitLimit = (ulong)pi.CommitLimit * page;
            }

            if (!detailed) return m;

            try
            {
                using (var s2 = new ManagementObjectSearcher(
                    "SELECT StandbyCacheCoreBytes, StandbyCacheNormalPriorityBytes, StandbyCacheReserveBytes, " +
                    "FreeAndZeroPageListBytes, ModifiedPageListBytes FROM Win32_PerfRawData_PerfOS_Memory"))
                {
                    foreach (ManagementObject o in s2.Get())
                    {
                        // Each row overwrites these fields instead of adding to them, so the last
                        // row returned wins.
                        m.Standby = U(o["StandbyCacheCoreBytes"]) + U(o["StandbyCacheNormalPriorityBytes"]) + U(o["StandbyCacheReserveBytes"]);
                        m.Free = U(o["FreeAndZeroPageListBytes"]);
                        m.Modified = U(o["ModifiedPageListBytes"]);
                    }
                }
                using (var s3 = new ManagementObjectSearcher("SELECT CurrentUsage FROM Win32_PageFileUsage"))
                {
                    foreach (ManagementObject o in s3.Get())
                        m.PageFileUsed += U(o["CurrentUsage"]) * 1048576UL;
                }
            }
            catch { }

            try
            {
                foreach (var p in Process.GetProcessesByName("Memory Compression"))
                    m.Compressed += (ulong)p.WorkingSet64;
            }
            catch { }

            // When neither list was read, the free figure falls back to the available memory.
            if (m.Free == 0 && m.Standby == 0) m.Free = m.Available;

            return m;
        }

        private static ulong U(object o)
        {
            return o == null ? 0 : Convert.ToUInt64(o);
        }
    }
}
