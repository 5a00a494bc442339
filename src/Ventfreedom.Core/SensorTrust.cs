namespace Ventfreedom.Core
{
    /// <summary>O quanto a leitura de temperatura merece confianca.</summary>
    public enum SensorTrust
    {
        /// <summary>Ainda observando.</summary>
        Checking,
        Ok,
        /// <summary>Baixa demais para um processador ligado.</summary>
        TooLow,
        /// <summary>Parada enquanto a carga oscila.</summary>
        Stuck,
        /// <summary>Sensor de dentro do processador.</summary>
        Verified,
        /// <summary>Sensor do firmware, sem como conferir.</summary>
        Unverified,
    }
}
