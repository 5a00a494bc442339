/*
 * Checks the static Core classes against the live system: HeatGuard against a real busy process,
 * and Localization, Startup, Lid and MemorySnapshot through their public members. Each test
 * restores the shared state it touches in a finally block or a using block, because the state
 * persists across tests and parallel runs are disabled. The HeatGuard tests start a detached CPU
 * loop, find it by scanning, hold it and release it, and always kill the loop at the end.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Ventfreedom.Core;
using Xunit;

// The classes under test keep static state (language, sensor pauses, held processes).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ventfreedom.Tests
{
    public class SystemTests
    {
        // A busy loop left to run on its own: Mono reads the CPU time of a process it did not start.
        static Process Busy()
        {
            // The loop runs in the background with its output sent to /dev/null, so it doesn't
            // keep the redirected pipe open. The shell echoes the loop's PID and exits, leaving
            // the loop running.
            var sh = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"while :; do :; done >/dev/null 2>&1 & echo $!\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            // The only line printed is the value of $!, the PID of the background loop.
            int pid = int.Parse(sh.StandardOutput.ReadLine());
            sh.WaitForExit();
            // The returned Process is the loop itself, not the shell, so the caller must Kill it.
            return Process.GetProcessById(pid);
        }

        static HeatGuard.HotApp FindHot(Process p)
        {
            HeatGuard.Scan();
            // The first scan's result is discarded, and the pause gives the loop 1.5 seconds of
            // CPU time before the second scan.
            Thread.Sleep(1500);
            // Returns null when no reported app lists the loop's PID.
            return HeatGuard.Scan().FirstOrDefault(a => a.Pids.Contains(p.Id));
        }

        [Fact]
        public void HeatGuardFindsABusyProcessHoldsItAtIdleAndReleasesIt()
        {
            using (var busy = Busy())
            {
                try
                {
                    var hot = FindHot(busy);
                    Assert.NotNull(hot);
                    Assert.True(hot.Cpu >= HeatGuard.MinimumCpu);

                    // Holding lowers the process to Idle priority, as the next asserts check.
                    Assert.True(HeatGuard.Hold(hot));
                    Assert.True(HeatGuard.IsHolding);
                    busy.Refresh();
                    Assert.Equal(ProcessPriorityClass.Idle, busy.PriorityClass);

                    // Releasing returns the loop to Normal, the priority it started with.
                    HeatGuard.ReleaseAll();
                    Assert.False(HeatGuard.IsHolding);
                    busy.Refresh();
                    Assert.Equal(ProcessPriorityClass.Normal, busy.PriorityClass);
                }
                finally { HeatGuard.ReleaseAll(); busy.Kill(); }
            }
        }

        [Fact]
        public void HeatGuardNeverHoldsAProtectedName()
        {
            using (var busy = Busy())
            {
                string name = busy.ProcessName;
                // NeverHold is shared static state, so the name is removed again in the finally
                // block.
                HeatGuard.NeverHold.Add(name);
                try
                {
                    Assert.Null(FindHot(busy));
                    // A hand-built HotApp is refused as well, so the name check applies in Hold
                    // and not only in Scan.
                    Assert.False(HeatGuard.Hold(new HeatGuard.HotApp { Name = name, Pids = new[] { busy.Id } }));
                    busy.Refresh();
                    Assert.Equal(ProcessPriorityClass.Normal, busy.PriorityClass);
                }
                finally { HeatGuard.NeverHold.Remove(name); busy.Kill(); }
            }
        }

        [Fact]
        public void TranslatesKnownPhrasesAndKeepsPortugueseForUnknownOnes()
        {
            string before = Localization.Current;
            try
            {
                Localization.UseForTests("en");
                Assert.Equal("Couldn't identify the power plan.", Localization.T("Não foi possível identificar o plano de energia."));
                // A phrase missing from the table comes back unchanged.
                Assert.Equal("Frase que não está na tabela", Localization.T("Frase que não está na tabela"));
                // The pattern is translated before formatting, and {0:0} rounds 42.4 to 42.
                Assert.Equal("CPU usage: 42 %", Localization.T("Uso da CPU: {0:0} %", 42.4));
                Localization.UseForTests("pt");
                Assert.Equal("Uso da CPU: 42 %", Localization.T("Uso da CPU: {0:0} %", 42.4));
            }
            finally { Localization.UseForTests(before); }
        }

        [Fact]
        public void SetKeepsTheLanguageAndIgnoresAnUnknownCode()
        {
            string before = Localization.Current;
            using (var saved = new SavedValue(Localization.RegistryPath, "Idioma"))
            {
                try
                {
                    Localization.Set("en");
                    Assert.Equal("en", saved.Read());
                    // An unknown code leaves both the stored value and the current language at en.
                    Localization.Set("xx");
                    Assert.Equal("en", saved.Read());
                    Assert.Equal("en", Localization.Current);
                }
                finally { Localization.UseForTests(before); }
            }
        }

        [Fact]
        public void StartupWritesAndRemovesTheRunValueWithBandeja()
        {
            using (var saved = new SavedValue(@"Software\Microsoft\Windows\CurrentVersion\Run", "Ventfreedom"))
            {
                Startup.Enabled = true;
                Assert.True(Startup.Enabled);
                var command = (string)saved.Read();
                // The command is the quoted exe path followed by the --bandeja argument.
                Assert.StartsWith("\"", command);
                Assert.EndsWith(".exe\" --bandeja", command);

                Startup.Enabled = false;
                Assert.False(Startup.Enabled);
                // Disabling deletes the Run value, so Read returns null.
                Assert.Null(saved.Read());
            }
        }

        [Fact]
        public void LidRefusesNothingAndShutdown()
        {
            var chosen = Lid.Chosen;
            // Both actions are refused with the same message, and Chosen stays unchanged.
            Assert.Equal((false, "Escolha inválida."), Lid.Set(Lid.Action.Nothing));
            Assert.Equal((false, "Escolha inválida."), Lid.Set(Lid.Action.Shutdown));
            Assert.Equal(chosen, Lid.Chosen);
        }

        [Fact]
        public void MemoryPressureFollowsLoadAndCommit()
        {
            int Level(uint load, ulong commit) =>
                new MemorySnapshot { Load = load, CommitUsed = commit, CommitLimit = 100 }.PressureLevel;

            // 79/79 gives level 1, 80 in either field gives 2, and 90 load or 92 commit gives 3.
            Assert.Equal(1, Level(79, 79));
            Assert.Equal(2, Level(80, 10));
            Assert.Equal(2, Level(10, 80));
            Assert.Equal(3, Level(90, 10));
            Assert.Equal(3, Level(10, 92));
        }
    }
}
