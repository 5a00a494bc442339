/*
 * Switches the lid-close action of the active Windows power plan between Sleep and Hibernate, and
 * can put back what the plan had before. On the first choice only, Set saves the plan and its
 * original plugged-in and battery values under the user's key. It then writes the new value
 * through Cooling and records it as Escolha, last of all. Restore writes the saved values back and
 * deletes Escolha, so the next Set captures the originals afresh.
 */
using System;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    // § O que fazer quando a tampa fecha.
    //
    // Só Suspender e Hibernar podem ser escolhidos; o ajuste de origem do
    // plano fica guardado para ser devolvido depois.
    public static class Lid
    {
        /// <summary>
        /// The numbers are the raw values of the power setting: Current casts read values straight
        /// into this enum, and Set writes (uint)action.
        /// </summary>
        public enum Action { Nothing = 0, Sleep = 1, Hibernate = 2, Shutdown = 3 }

        // Subgrupo e configurações da tampa — GUIDs públicos do Windows.
        private const string SubButtons = "4f971e89-eebd-4455-a8de-9e59040e7347";
        private const string LidAction  = "5ca83367-6e45-459f-a27b-476b1d01c936";

        private const string RegPath = @"Software\Ventfreedom\Tampa";

        // O que o Ventfreedom escolheu, ou null se nada.
        public static Action? Chosen
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    object v = k?.GetValue("Escolha");
                    // Only 1 and 2 count as a choice. A missing key, a missing or non-integer
                    // value, or any other number gives null.
                    if (v is int n && n >= 1 && n <= 2) return (Action)n;
                    return null;
                }
            }
        }

        // O que o plano faz hoje, como está — para a aba mostrar a verdade.
        public static (Action ac, Action dc)? Current()
        {
            string scheme = Cooling.ActiveScheme();
            if (scheme == null) return null;
            var v = Cooling.QueryIn(scheme, SubButtons, LidAction);
            // A value above 3 has no member in the enum, so the whole reading is rejected.
            if (!v.HasValue || v.Value.ac > 3 || v.Value.dc > 3) return null;
            return ((Action)v.Value.ac, (Action)v.Value.dc);
        }

        public static bool HibernateAvailable
        {
            get
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(
                               @"SYSTEM\CurrentControlSet\Control\Power"))
                    {
                        object v = k?.GetValue("HibernateEnabled");
                        // Only an integer other than 1 reports hibernation as unavailable. A
                        // missing key, a missing or non-integer value, or a registry error all
                        // report it as available.
                        return v is int h ? h == 1 : true;
                    }
                }
                catch { return true; }
            }
        }

        public static (bool ok, string error) Set(Action action)
        {
            if (action != Action.Sleep && action != Action.Hibernate)
                return (false, "Escolha inválida.");

            try
            {
                string scheme = Cooling.ActiveScheme();
                if (scheme == null)
                    return (false, "Não foi possível identificar o plano de energia.");

                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // Só guarda o de origem na PRIMEIRA escolha — depois disso
                    // o plano já traz a do Ventfreedom, e o de origem é o que
                    // consta de verdade.
                    bool primeira = !(k.GetValue("Escolha") is int);
                    if (primeira)
                    {
                        var atual = Current();
                        // Nothing has been written yet at this point, so failing here leaves no
                        // partial originals behind.
                        if (atual == null)
                            return (false, "Este Windows não permite ajustar a tampa.");
                        k.SetValue("Plano",      scheme);
                        k.SetValue("OriginalAC", (int)atual.Value.ac, RegistryValueKind.DWord);
                        k.SetValue("OriginalDC", (int)atual.Value.dc, RegistryValueKind.DWord);
                    }

                    // The same value goes to both the plugged-in and the battery slot. For
                    // example, a first Set(Hibernate) on a plan at 1/1 stores OriginalAC=1 and
                    // OriginalDC=1, writes 2/2 and records Escolha=2. A later Set(Sleep) leaves
                    // the stored 1/1 alone. If Windows refuses the write, Escolha stays unwritten.
                    if (!Cooling.SetIn(scheme, SubButtons, LidAction,
                        (uint)action, (uint)action, 3))
                        return (false, "O Windows recusou o ajuste. Tente abrir " +
                                       "o Ventfreedom como administrador.");

                    Cooling.ActivateScheme(scheme);
                    k.SetValue("Escolha", (int)action, RegistryValueKind.DWord);
                    return (true, null);
                }
            }
            catch (Exception e) { return (false, e.Message); }
        }

        // Devolve o que o utilizador tinha antes do Ventfreedom.
        public static (bool ok, string error) Restore()
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // With no recorded choice there is nothing to undo, so it reports success
                    // without touching the plan.
                    if (!(k.GetValue("Escolha") is int)) return (true, null);

                    // Missing saved values fall back to the active plan and to 1 (Sleep) for both
                    // slots.
                    string scheme = k.GetValue("Plano") as string ?? Cooling.ActiveScheme();
                    uint ac = Convert.ToUInt32(k.GetValue("OriginalAC") ?? 1);
                    uint dc = Convert.ToUInt32(k.GetValue("OriginalDC") ?? 1);

                    if (!Cooling.SetIn(scheme, SubButtons, LidAction, ac, dc, 3))
                        return (false, "Não foi possível devolver o ajuste da tampa. " +
                                       "Tente de novo.");

                    // Re-activates the plan that is active now, or the saved one if none is found.
                    // Escolha is deleted only after the write succeeds, so a failure keeps the
                    // choice for another attempt.
                    Cooling.ActivateScheme(Cooling.ActiveScheme() ?? scheme);
                    k.DeleteValue("Escolha", false);
                    return (true, null);
                }
            }
            catch (Exception e) { return (false, e.Message); }
        }

        public static string Name(Action a)
        {
            switch (a)
            {
                case Action.Nothing:   return "Não fazer nada";
                case Action.Sleep:     return "Suspender";
                case Action.Hibernate: return "Hibernar";
                // Shutdown and any value outside the enum both get the last label.
                default:               return "Desligar";
            }
        }
    }
}
