using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ventfreedom.Core
{
    /// <summary>
    /// Ícone do executável de um programa instalado, pela Shell do Windows.
    /// </summary>
    public static class Icons
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Case-insensitive, matching Windows paths.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache =
            new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        private static readonly object Lock = new object();

        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string path, uint attrs, ref SHFILEINFO info, uint size, uint flags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Aceita o formato do registro ("C:\x\app.exe,0"). Sem arquivo, vai
        /// o ícone genérico de executável.
        /// </summary>
        public static ImageSource FromExe(string exeWithIndex)
        {
            if (string.IsNullOrWhiteSpace(exeWithIndex)) return Generic();

            var raw = exeWithIndex.Trim().Trim('"');
            // ",0" é o índice do ícone dentro do executável, não parte do caminho.
            int comma = raw.LastIndexOf(',');
            // Index ≤ 2 can't follow a real path, which keeps a drive prefix intact.
            // "C:\x\app.exe,0" becomes "C:\x\app.exe"; the inner Trim removes quotes left by
            // "\"C:\x\app.exe\",0".
            if (comma > 2 && int.TryParse(raw.Substring(comma + 1).Trim(), out _))
                raw = raw.Substring(0, comma).Trim('"');

            raw = Environment.ExpandEnvironmentVariables(raw);
            if (!File.Exists(raw)) return Generic();

            return Shell(raw, false, raw);
        }

        /// <summary>
        /// The "tipo:" key can't collide with a real path.
        /// </summary>
        public static ImageSource Generic() => Shell("programa.exe", false, "tipo:.exe");

        /// <summary>
        /// Ícone pela Shell, guardado em cache; null se a Shell não der ícone.
        /// </summary>
        private static ImageSource Shell(string path, bool directory, string cacheKey)
        {
            // The lock covers only lookup and store, so two threads may both query the Shell for
            // one key; the last store wins.
            lock (Lock)
                if (Cache.TryGetValue(cacheKey, out var hit)) return hit;

            ImageSource result = null;
            try
            {
                var info = new SHFILEINFO();
                // Arquivo que existe vai sem SHGFI_USEFILEATTRIBUTES, que olharia
                // só o nome e devolveria o ícone genérico. A flag serve pra caminho
                // inexistente, como `programa.exe`, que dá o ícone da extensão.
                bool existing = File.Exists(path) || Directory.Exists(path);
                uint flags = SHGFI_ICON
                           | (existing ? 0u : SHGFI_USEFILEATTRIBUTES)
                           | SHGFI_LARGEICON;
                // Attributes are read only when SHGFI_USEFILEATTRIBUTES is set.
                uint attrs = directory ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;

                SHGetFileInfo(path, attrs, ref info, (uint)Marshal.SizeOf(info), flags);
                if (info.hIcon != IntPtr.Zero)
                {
                    try
                    {
                        // The HICON belongs to this code and is destroyed in finally even if
                        // conversion throws.
                        var bmp = Imaging.CreateBitmapSourceFromHIcon(
                            info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        // Frozen so the cached image can be shared across threads.
                        bmp.Freeze();
                        result = bmp;
                    }
                    finally { Native.DestroyIcon(info.hIcon); }
                }
            }
            catch
            {
            }

            // Null is cached too, so a key that yielded no icon is never retried.
            lock (Lock)
                Cache[cacheKey] = result;

            return result;
        }
    }
}
