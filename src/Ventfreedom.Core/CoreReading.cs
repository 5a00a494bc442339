namespace Ventfreedom.Core
{
    /// <summary>
    /// Uma leitura da temperatura do processador: o valor, o sensor, quem o
    /// publicou e se ele vem mesmo de dentro do processador.
    /// </summary>
    public class CoreReading
    {
        public double Celsius { get; set; }
        public string Name { get; set; }
        public string Source { get; set; }
        public bool Verified { get; set; }
    }
}
