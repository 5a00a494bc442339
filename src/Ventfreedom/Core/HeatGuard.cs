using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Ventfreedom.Core
{
    /// <summary>
    /// Quando a CPU esquenta, acha o que está comendo o processador e reduz
    /// a prioridade desses programas. Voltamos a prioridade normal assim que
    /// a temperatura desce, ou pelo uso da CPU se a leitura sumir.
    /// </summary>
    public static class HeatGuard
    {
        /// <summary>Abaixo desta temperatura (°C), soltamos quem foi rebaixado.</summary>
        public const double ReleaseThreshold = 75;

        /// <summary>Abaixo disso a máquina está folgada, não vale derrubar nada.</summary>
        public const double MinimumCpu = 8;

        /// <summary>
        /// Soltura padrão pela medição de uso — usada quando LibreHardware
        /// não encontra um sensor de temperatura neste Windows. Abaixo
        /// do ponto em que a máquina já está folgada.
        /// </summary>
        public const double ReleaseUsage = 35;

        /// <summary>Só solta depois de esfriar de verdade e ficar um tempo assim.</summary>
        public static readonly TimeSpan ReleaseDuration = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Processos que nunca rebaixamos — rebaixar o sistema travaria a
        /// máquina inteira.
        /// </summary>
        public static readonly HashSet<string> NeverHold = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "Idle", "System", "Registry", "Memory Compression",
            "smss", "csrss", "wininit", "winlogon", "services", "lsass",
            "dwm", "explorer", "fontdrvhost", "sihost", "ctfmon",
            "audiodg", "svchost", "MsMpEng", "SecurityHealthService",
            "Ventfreedom",
        };

        private static readonly Dictionary<string, string> Apelidos =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SearchIndexer",          "Pesquisa do Windows" },
            { "SearchProtocolHost",     "Pesquisa do Windows" },
            { "TiWorker",               "Atualização do Windows" },
            { "TrustedInstaller",       "Atualização do Windows" },
            { "WmiPrvSE",               "Serviços do Windows" },
            { "OneDrive",               "OneDrive" },
            { "backgroundTaskHost",     "Tarefas em segundo plano" },
            { "RuntimeBroker",          "Aplicativos da Microsoft Store" },
        };

        private static readonly Dictionary<int, ProcessPriorityClass> Held =
            new Dictionary<int, ProcessPriorityClass>();
        private static readonly Dictionary<int, string> HeldName =
            new Dictionary<int, string>();

        private static Dictionary<int, TimeSpan> _lastCpu =
            new Dictionary<int, TimeSpan>();
        private static DateTime _lastSample = DateTime.MinValue;
        private static DateTime? _coolSince;

        /// <summary>Os que mais pesam agora, com o apelido que o usuário entende.</summary>
        public static List<HotApp> Top { get; private set; } = new List<HotApp>();

        /// <summary>Tem gente rebaixada agora.</summary>
        public static bool IsHolding => Held.Count > 0;

        public static string HeldNames
            => string.Join(", ", HeldName.Values.Distinct().OrderBy(n => n));

        /// <param name="cpuCelsius">
        /// Temperatura da CPU, ou null se este Windows não expõe. Quando é
        /// null, solta quem segura só quando o uso cai de verdade.
        /// </param>
        /// <param name="cpuUsage">Uso da CPU (0-100), pra isso mesmo.</param>
        public static void TemperatureUpdated(double? cpuCelsius, double cpuUsage = 0)
        {
            Top = Scan();

            if (!IsHolding)
            {
                _coolSince = null;
                return;
            }

            // Com sensor de temperatura, segue o limite de temperatura. Sem
            // ele, decide pelo uso da CPU — do contrário quem foi rebaixado
            // ficaria preso para sempre.
            bool cool = cpuCelsius is double c ? c < ReleaseThreshold : cpuUsage < ReleaseUsage;

            if (cool)
            {
                // Só solta depois de sustentar: foguinho de 1 segundo não vale.
                _coolSince = _coolSince ?? DateTime.Now;
                if (DateTime.Now - _coolSince.Value >= ReleaseDuration)
                    ReleaseAll();
            }
            else
            {
                _coolSince = null;
            }
        }

        /// <summary>
        /// Uso de CPU desde a última chamada, agrupado por programa (ex:
        /// "Google Chrome" reúne todos os processos dele).
        /// </summary>
        public static List<HotApp> Scan()
        {
            var now = DateTime.UtcNow;
            var elapsed = _lastSample == DateTime.MinValue
                ? 0
                : (now - _lastSample).TotalSeconds;

            var current = new Dictionary<int, TimeSpan>();
            var byName = new Dictionary<string, HotApp>(StringComparer.OrdinalIgnoreCase);

            int self = Process.GetCurrentProcess().Id;
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self || p.Id <= 4) continue;
                    if (NeverHold.Contains(p.ProcessName)) continue;

                    var total = p.TotalProcessorTime;
                    current[p.Id] = total;

                    if (elapsed < 0.5) continue;
                    if (!_lastCpu.TryGetValue(p.Id, out var prev)) continue;

                    // Porcentagem da máquina toda, como o Gerenciador de Tarefas mostra.
                    var pct = (total - prev).TotalSeconds / (elapsed * Math.Max(1, Environment.ProcessorCount)) * 100;
                    if (pct < 0.5) continue;

                    var name = FriendlyName(p);
                    if (byName.TryGetValue(name, out var agg))
                    {
                        agg.Cpu += pct;
                        agg.Pids = agg.Pids.Concat(new[] { p.Id }).ToArray();
                    }
                    else
                    {
                        byName[name] = new HotApp { Name = name, Pids = new[] { p.Id }, Cpu = pct };
                    }
                }
                catch
                {
                    // Processo de sistema sem acesso, ou que sumiu no meio do caminho.
                }
                finally
                {
                    try { p.Dispose(); } catch { }
                }
            }

            _lastCpu = current;
            _lastSample = now;

            return byName.Values.Where(a => a.Cpu >= MinimumCpu)
                         .OrderByDescending(a => a.Cpu)
                         .Take(3)
                         .ToList();
        }

        /// <summary>Nome que a pessoa reconhece: o do arquivo, ou um apelido da lista.</summary>
        public static string FriendlyName(Process p)
        {
            try
            {
                var desc = p.MainModule?.FileVersionInfo?.FileDescription;
                if (!string.IsNullOrWhiteSpace(desc)) return desc.Trim();
            }
            catch
            {
                // Alguns "svchost" e similares não abrem o executável pra gente.
            }
            return FriendlyName(p.ProcessName);
        }

        public static string FriendlyName(string processName)
        {
            return Apelidos.TryGetValue(processName, out var s) ? Localization.T(s) : processName;
        }

        /// <summary>Reduz a prioridade de todos os processos do programa.</summary>
        public static bool Hold(HotApp app)
        {
            if (app == null || app.Pids == null) return false;
            bool held = false;
            foreach (int pid in app.Pids)
            {
                try
                {
                    using (var p = Process.GetProcessById(pid))
                    {
                        if (NeverHold.Contains(p.ProcessName)) continue;
                        if (!Held.ContainsKey(pid)) Held[pid] = p.PriorityClass;
                        p.PriorityClass = ProcessPriorityClass.Idle;
                        HeldName[pid] = app.Name;
                        held = true;
                    }
                }
                catch
                {
                    // Fechou sozinho nesse meio tempo, ou a permissão não dá.
                }
            }
            if (held) _coolSince = null;
            return held;
        }

        /// <summary>Volta a prioridade normal de tudo que foi rebaixado.</summary>
        public static void ReleaseAll()
        {
            foreach (var kv in Held.ToArray())
            {
                try
                {
                    using (var p = Process.GetProcessById(kv.Key))
                        p.PriorityClass = kv.Value;
                }
                catch
                {
                    // O processo fechou — a prioridade voltou a ser a padrão sozinha.
                }
            }
            Held.Clear();
            HeldName.Clear();
            _coolSince = null;
        }

        /// <summary>Um programa agrupado pelo que o usuário enxerga.</summary>
        public class HotApp
        {
            public string Name;
            public int[] Pids;
            public double Cpu;
        }
    }
}
