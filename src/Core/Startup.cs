/*
 * Turns starting with Windows on or off through a value under the current user's Run key. The
 * value holds this executable's quoted path followed by the --bandeja argument.
 */
using System.Reflection;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    // Iniciar com o Windows, em CurrentUser\Run — sem admin.
    public static class Startup
    {
        private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string Name = "Ventfreedom";

        public static bool Enabled
        {
            get
            {
                // Enabled is true only when the value exists as a string; turning it off ignores
                // an absent value.
                using (var k = Registry.CurrentUser.OpenSubKey(RunPath))
                    return k?.GetValue(Name) is string;
            }
            set
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RunPath))
                {
                    if (value)
                        k.SetValue(Name, '"' + Assembly.GetEntryAssembly().Location +
                                         "\" --bandeja");
                    else
                        k.DeleteValue(Name, false);
                }
            }
        }
    }
}
