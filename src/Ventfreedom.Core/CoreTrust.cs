using System;
using System.Collections.Generic;
using System.Linq;

namespace Ventfreedom.Core
{
    /// <summary>
    /// Vigia se a temperatura lida merece confianca: observa a leitura junto com a
    /// carga do processador e marca o sensor como travado ou baixo demais quando ele
    /// nao acompanha o trabalho da maquina.
    /// </summary>
    public sealed class TrustWatch
    {
        /// <summary>Quantas leituras formam a janela de observacao.</summary>
        public const int Window = 15;
        /// <summary>Oscilacao de carga (em pontos) que deveria mexer na temperatura.</summary>
        public const double UsageSwing = 25.0;
        /// <summary>Abaixo disto, um processador ocupado nao esta sendo lido de verdade.</summary>
        public const double LowCeiling = 35.0;
        /// <summary>Carga a partir da qual a maquina conta como ocupada.</summary>
        public const double BusyUsage = 70.0;
        /// <summary>Temperatura abaixo da qual a leitura e absurda para um processador ligado.</summary>
        public const double AbsurdCeiling = 25.0;
        /// <summary>Leituras que bastam para recusar um valor absurdo.</summary>
        public const int Quick = 3;
        /// <summary>Oscilacao de carga que basta para flagrar uma temperatura parada.</summary>
        public const double IdleUsageSwing = 10.0;

        readonly List<double> _temp = new List<double>();
        readonly List<double> _uso = new List<double>();

        public SensorTrust State { get; private set; } = SensorTrust.Checking;

        public bool Trusted => State == SensorTrust.Checking || State == SensorTrust.Ok;

        public void Observe(double celsius, double cpuUsage)
        {
            _temp.Add(celsius);
            _uso.Add(cpuUsage);
            if (_temp.Count > Window)
            {
                _temp.RemoveAt(0);
                _uso.RemoveAt(0);
            }

            if (_temp.Count >= Quick && _temp.Max() < AbsurdCeiling)
            {
                State = SensorTrust.TooLow;
                return;
            }

            if (_temp.Count < Window) return;

            double tMin = _temp.Min(), tMax = _temp.Max();
            double uMin = _uso.Min(), uMax = _uso.Max();

            // Maquina ocupada e temperatura ainda baixa: o sensor nao le o nucleo.
            if (uMax >= BusyUsage && tMax < LowCeiling)
            {
                State = SensorTrust.TooLow;
                return;
            }
            if (tMax - tMin < 0.6 && uMax - uMin >= UsageSwing)
            {
                State = SensorTrust.Stuck;
                return;
            }
            // Temperatura parada ao centesimo enquanto a carga oscila: sensor travado.
            if (tMax - tMin <= 0.05 && uMax - uMin >= IdleUsageSwing)
            {
                State = SensorTrust.Stuck;
                return;
            }
            if (State == SensorTrust.Stuck || State == SensorTrust.TooLow)
            {
                if (tMax - tMin >= 3.0 && tMax >= LowCeiling)
                    State = SensorTrust.Ok;
            }
            else
            {
                State = SensorTrust.Ok;
            }
        }

        /// <summary>
        /// Descarte de uma observacao vencida: fonte trocada, reensaio pedido pelo usuario.
        /// </summary>
        public void Reset()
        {
            _temp.Clear();
            _uso.Clear();
            State = SensorTrust.Checking;
        }
    }
}
