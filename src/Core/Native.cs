/*
 * Declares Win32 entry points for memory status, system performance counters, CPU times, icon
 * handles and process queries. It wraps one of them so that a process id resolves to its
 * executable path. The two memory structs are laid out sequentially so they marshal field by
 * field, and each carries its own size to the API (dwLength, or cb with the size argument).
 * ProcessPath opens, queries and closes its handle within the one call, so no handle outlives it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ventfreedom.Core
{
    // As chamadas do Windows da memória, da temperatura, dos processos e dos ícones.
    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        public class MEMORYSTATUSEX
        {
            /// <summary>
            /// GlobalMemoryStatusEx requires this to hold the struct's size before the call. The
            /// initializer sets it on every new instance.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
            public ulong ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX buffer);

        [StructLayout(LayoutKind.Sequential)]
        public struct PERFORMANCE_INFORMATION
        {
            /// <summary>
            /// The caller sets cb to the struct size and passes the same size to
            /// GetPerformanceInfo. The commit and physical fields are counts of pages, to be
            /// multiplied by PageSize.
            /// </summary>
            public uint cb;
            public UIntPtr CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable;
            public UIntPtr SystemCache, KernelTotal, KernelPaged, KernelNonpaged, PageSize;
            public uint HandleCount, ProcessCount, ThreadCount;
        }

        [DllImport("psapi.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetPerformanceInfo(out PERFORMANCE_INFORMATION info, uint size);

        // Os tempos vêm como FILETIME, em unidades de 100 ns.
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

        /// <summary>
        /// Frees an icon handle such as the one Bitmap.GetHicon creates. Tray calls it on the
        /// previous handle each time it draws a new one.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr icon);

        /// <summary>
        /// This limited right is enough for QueryFullProcessImageName, and it is granted on more
        /// processes than full query access.
        /// </summary>
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        // O caminho completo do executável do processo, ou null sem acesso.
        public static string ProcessPath(int pid)
        {
            try
            {
                IntPtr h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                // A zero handle means the process is gone or access was refused; both cases give
                // null.
                if (h == IntPtr.Zero) return null;
                try
                {
                    // The size goes in as the buffer capacity of 1024 characters. On success it
                    // comes back as the length written without the terminating null, which
                    // ToString uses to cut the result.
                    var nome = new StringBuilder(1024);
                    int tamanho = nome.Capacity;
                    return QueryFullProcessImageName(h, 0, nome, ref tamanho) ? nome.ToString(0, tamanho) : null;
                }
                finally { CloseHandle(h); }
            }
            catch { return null; }
        }
    }
}
