using System;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    /// <summary>
    /// O que o programa precisa saber deste PC: se roda como administrador, se o
    /// Windows e o 11 e se e um notebook.
    /// </summary>
    public sealed class SystemInfo
    {
        public static readonly SystemInfo Current = new SystemInfo();

        /// <summary>Build 22000 ou maior. Pelo registro: no .NET Framework a versao do sistema para no 6.2.</summary>
        public bool IsWindows11 { get; }

        /// <summary>Tem bateria.</summary>
        public bool IsLaptop { get; }

        private SystemInfo()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    IsWindows11 = int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out int build) && build >= 22000;
            }
            catch { }
            try
            {
                IsLaptop = (SystemInformation.PowerStatus.BatteryChargeStatus & BatteryChargeStatus.NoSystemBattery) == 0;
            }
            catch { }
        }

        public static bool IsAdmin
        {
            get
            {
                try
                {
                    using (var eu = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(eu).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }
    }
}
