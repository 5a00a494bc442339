using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Ventfreedom.Core;

/// <summary>Glues memory and temperature providers into one observable stream + histories.</summary>
public sealed class SystemMonitor
{
    public static readonly SystemMonitor Shared = new();
    public const int Capacity = 150;

    public List<double> MemoryHistory { get; } = new();
    public List<double> TempHistory { get; } = new();
    public List<double> CpuHistory { get; } = new();
    public double? TempMin, TempMax;

    public MemorySnapshot? LastMemory { get; private set; }
    public ThermalSnapshot? LastThermal { get; private set; }
    public event Action<MemorySnapshot>? Memory;
    public event Action<ThermalSnapshot>? Temperature;

    private DispatcherTimer? _timer;
    private bool _busy;
    private int _tick;
    private bool _eraDoNucleo;
    /// <summary>Modo de demonstração: temperatura de roteiro, nunca uma leitura real.</summary>
    public static double? DemoCelsius;
    private int _demoPasso;
    public void Start()
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Thermal.CpuUsage(); // primer (discard first reading)

        Tick(); // first sample ASAP: MemoryHistory has data before anyone renders the index
    }

    private void Tick()
    {
        // The timer fires every 2 s but a read can take longer; while one is in flight, the new
        // tick is dropped instead of queued, so reads never overlap.
        if (_busy) return; _busy = true;
        bool detailed = _tick++ % 2 == 0; // detailed breakdown only every other pass
        Task.Run(() => (Mem: MemorySnapshot.Read(detailed), Thermal: Thermal.Read()))
            .ContinueWith(t =>
            {
                // Cleared before the fault check so a failed read does not stop sampling for good.
                _busy = false;
                if (t.IsFaulted) return;
                var (mem, thermal) = t.Result;

                if (mem is not null)
                {
                    // Keep the volatile breakdown from the last detailed read
                    if (!detailed && LastMemory is not null)
                    {
                        mem.Standby = LastMemory.Standby; mem.Modified = LastMemory.Modified;
                        mem.Free = LastMemory.Free; mem.PageFileUsed = LastMemory.PageFileUsed; mem.Compressed = LastMemory.Compressed;
                    }
                    LastMemory = mem;
                    Push(MemoryHistory, mem.UsedFraction * 100);
                    Memory?.Invoke(mem);
                }

                // Demo mode overwrites Cpu before the snapshot is stored and pushed, so scripted
                // values reach TempHistory and min/max as if real.
                if (DemoCelsius is not null) Demonstrar(thermal);
                else Julgar(thermal);

                LastThermal = thermal;
                Push(CpuHistory, thermal.CpuUsage);
                // TempMin/TempMax cover everything since the last reset, not just the 150 samples
                // kept in TempHistory.
                if (thermal.Cpu is double c) { Push(TempHistory, c); TempMin = Math.Min(TempMin ?? c, c); TempMax = Math.Max(TempMax ?? c, c); }
                Temperature?.Invoke(thermal);
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void Demonstrar(ThermalSnapshot t)
    {
        if (t is null) return;
        double grau = DemoCelsius!.Value;
        // Seeded only on an empty history: 40 points from about grau−18 up to grau+1.4, so the
        // chart has shape at once.
        if (TempHistory.Count == 0)
        {
            // Historia curta e movimentada para o grafico nao ficar morto.
            for (int i = 0; i < 40; i++)
                TempHistory.Add(grau - 9 + 9 * Math.Sin(i / 5.0) + (i % 3) * 0.7);
            TempMin = TempHistory.Min();
            TempMax = TempHistory.Max();
        }
        // Swings ±1 °C around DemoCelsius, rounded to one decimal, e.g. 70 gives values from 69.0
        // to 71.0.
        t.Cpu = Math.Round(grau + Math.Sin(_demoPasso++ / 3.0), 1);
        t.Source = "CPU · " + Localization.T("pacote");
        t.Verified = true; t.FromCore = true; t.Trust = SensorTrust.Ok;
    }

    private readonly TrustWatch _confianca = new();

    /// <summary>
    /// Julga a leitura de temperatura. Quando a fonte muda (núcleo ↔ placa), o
    /// histórico e o mínimo/máximo são zerados. Leitura verificada zera a
    /// desconfiança; as demais são observadas junto com o uso do CPU, e enquanto
    /// não forem confiáveis a leitura do CPU é descartada e o histórico zerado.
    /// </summary>
    private void Julgar(ThermalSnapshot t)
    {
        if (t is null) return;

        // A fonte mudou (núcleo ↔ ACPI): o horizonte de antes não vale mais.
        if (t.FromCore != _eraDoNucleo)
        {
            _eraDoNucleo = t.FromCore;
            TempHistory.Clear(); TempMax = TempMin = null;
        }

        if (t.Verified) { _confianca.Reset(); return; }

        double? bruta = t.FromCore ? t.Cpu : t.Board;
        if (bruta is null) { t.Trust = SensorTrust.Checking; return; }

        _confianca.Observe(bruta.Value, t.CpuUsage);
        t.Trust = _confianca.State;

        // Runs on every untrusted tick, so the history stays empty until the sensor is trusted.
        if (!_confianca.Trusted)
        {
            // Guarda a leitura da placa para a mensagem dizer o porquê, e
            // descarta a do núcleo.
            if (t.Board is null) { t.Board = bruta; t.BoardName = t.Source; }
            t.Cpu = null;
            TempHistory.Clear(); TempMax = TempMin = null;
        }
    }

    /// <summary>
    /// Drops the oldest entries to keep at most Capacity; at 150 samples every 2 s that is 5
    /// minutes of history.
    /// </summary>
    private static void Push(List<double> list, double v) { list.Add(v); if (list.Count > Capacity) list.RemoveRange(0, list.Count - Capacity); }
}
