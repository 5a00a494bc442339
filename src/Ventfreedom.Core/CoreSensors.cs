using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Management;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    /// <summary>
    /// A temperatura do nucleo do processador, a que a curva de resfriamento
    /// verdadeiramente acompanha: o sensor Package do conjunto, e se ele nao
    /// vier, o nucleo mais quente entre os que conseguirmos ler.
    ///
    /// A ordem das fontes e o que faz este programa enxergar qualquer maquina:
    /// direto do sensor embutido no processador; o LibreHardwareMonitor e o
    /// OpenHardwareMonitor; o HWiNFO; o Core Temp; o AIDA64; e por fim, quando
    /// nenhum deles esta aberto, a temperatura que cada fabricante pos no
    /// proprio firmware e que o Windows ja expoe de graca.
    /// </summary>
    public static class CoreSensors
    {
        /// <summary>
        /// Sources are tried in this order, and ?? stops at the first non-null reading. A source
        /// still in its pause returns null here without being queried, so the next one in the chain
        /// answers instead.
        /// </summary>
        public static CoreReading Read()
        {
            // Direto primeiro, sem nada aberto; depois os programas de
            // monitoramento; por ultimo o firmware do fabricante.
            return Tentar("direto", CoreDireto.Read)
                ?? Tentar("lhm", () => FromHardwareMonitor(@"root\LibreHardwareMonitor", "LibreHardwareMonitor"))
                ?? Tentar("ohm", () => FromHardwareMonitor(@"root\OpenHardwareMonitor", "OpenHardwareMonitor"))
                ?? Tentar("lhmweb", () => FromWebServer(8085))
                ?? Tentar("hwinfosm", FromHwInfoSharedMemory)
                ?? Tentar("hwinfo", FromHwInfo)
                ?? Tentar("coretemp", FromCoreTemp)
                ?? Tentar("aida64", FromAida64)
                ?? Tentar("bios", BiosSensors.Read);
        }

        /// <summary>
        /// Esquecer onde cada fonte respondia. O pedido do usuario volta a ler
        /// todas agora, em vez de seguir pulando a que falhou antes.
        /// </summary>
        public static void Forget()
        {
            // Clearing under the same lock as Tentar means no source stays paused after this
            // returns. A read already in progress may still record a new pause when it finishes.
            lock (Espera) Espera.Clear();
        }

        // Uma fonte que falha nao volta a cada giro: passada a pausa, ela pode
        // responder de novo.
        static readonly TimeSpan Descanso = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Keyed by the short source tags passed to Tentar. Every access happens under a lock on
        /// this dictionary.
        /// </summary>
        static readonly Dictionary<string, DateTime> Espera = new Dictionary<string, DateTime>();

        static CoreReading Tentar(string fonte, Func<CoreReading> ler)
        {
            lock (Espera)
            {
                DateTime fimDaEspera;
                // UtcNow keeps the pause immune to daylight-saving changes of local time.
                if (Espera.TryGetValue(fonte, out fimDaEspera) && DateTime.UtcNow < fimDaEspera) return null;
            }
            // The read runs outside the lock, so a slow source never blocks Forget or another
            // caller's check. Two callers can therefore query the same source at the same time.
            CoreReading r = ler();
            lock (Espera)
            {
                // Success clears the pause. A null result, including an exception the source
                // caught itself, skips the source until 30 s from now: a failure at time t is
                // retried only after t + 30 s.
                if (r != null) Espera.Remove(fonte);
                else Espera[fonte] = DateTime.UtcNow + Descanso;
            }
            return r;
        }

        /// <summary>
        /// O LibreHardwareMonitor e o OpenHardwareMonitor publicam cada sensor em um espaco WMI com a mesma forma:
        /// o nome, onde aquele circuito mora e o numero.
        /// </summary>
        static CoreReading FromHardwareMonitor(string espaco, string programa)
        {
            try
            {
                var leituras = new List<Tuple<string, string, double>>();
                using (var s = new ManagementObjectSearcher(espaco,
                    "SELECT Name, Identifier, Value FROM Sensor WHERE SensorType = 'Temperature'"))
                    foreach (var sensor in s.Get())
                    {
                        string id = ((sensor["Identifier"] as string) ?? "").ToLowerInvariant();
                        string nome = ((sensor["Name"] as string) ?? "").Trim();
                        double c;
                        // A null Value converts to 0, which Plausivel rejects. A value that cannot
                        // be converted throws, and only that sensor is skipped.
                        try { c = Convert.ToDouble(sensor["Value"], CultureInfo.InvariantCulture); }
                        catch { continue; }
                        if (EhDoProcessador(id) && Plausivel(c)) leituras.Add(Tuple.Create(id, nome, c));
                    }

                var escolhida = Escolher(leituras);
                if (escolhida == null) return null;
                // Verified is set for readings from monitoring programs; the firmware readings in
                // BiosSensors leave it unset.
                return new CoreReading { Celsius = escolhida.Item3, Name = NomeDoNucleo(escolhida.Item2), Source = programa, Verified = true };
            }
            catch { return null; }
        }

        /// <summary>
        /// A leitura de sensor mais simples que existe: o que o LHM mostra no
        /// navegador, pedido a pagina na porta local.
        /// </summary>
        static CoreReading FromWebServer(int porta)
        {
            try
            {
                var pedido = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + porta + "/data.json");
                // Timeout covers GetResponse and ReadWriteTimeout covers reading the body, so a
                // stalled local server costs about 1.2 s per step.
                pedido.Timeout = 1200;
                pedido.ReadWriteTimeout = 1200;
                pedido.Proxy = null;   // nao passa pelo proxy do usuario

                using (var resposta = pedido.GetResponse())
                using (var leitor = new StreamReader(resposta.GetResponseStream()))
                    return DoJson(leitor.ReadToEnd(), "LibreHardwareMonitor");
            }
            catch { return null; }
        }

        /// <summary>
        /// Interpreta a arvore do LHM e devolve a temperatura do processador.
        ///
        /// A busca e por texto, nao por um leitor de JSON: a arvore e chata (so
        /// texto, numero e aninhamento) e assim o programa nao depende de
        /// nenhuma biblioteca externa.
        /// Cada sensor tem um nome, um valor e um identificador, nessa ordem, e
        /// e isso que escutamos.
        /// </summary>
        public static CoreReading DoJson(string json, string programa)
        {
            if (string.IsNullOrEmpty(json)) return null;

            var leituras = new List<Tuple<string, string, double>>();
            // The lazy [^{}]* gaps stop at any brace, so Text, Value, SensorId and Type must all
            // sit inside one JSON object, in that order. Fields of neighbouring nodes are never
            // stitched together, and nodes of any other Type never match.
            foreach (Match m in NoDaArvore.Matches(json))
            {
                string id = m.Groups["s"].Value.ToLowerInvariant();
                double? c = Celsius(m.Groups["v"].Value);
                // No separate Plausivel check is needed: Celsius already returns null outside the
                // 5–130 range.
                if (c != null && EhDoProcessador(id))
                    leituras.Add(Tuple.Create(id, m.Groups["t"].Value.Trim(), c.Value));
            }

            var escolhida = Escolher(leituras);
            if (escolhida == null) return null;
            return new CoreReading { Celsius = escolhida.Item3, Name = NomeDoNucleo(escolhida.Item2), Source = programa, Verified = true };
        }

        // Um nó da árvore do LibreHardwareMonitor: o nome, a temperatura e o que
        // ela mede. Casa com os campos na ordem em que aparecem no JSON.
        static readonly Regex NoDaArvore = new Regex(
            @"""Text"":""(?<t>[^""]*)""[^{}]*?""Value"":""(?<v>[^""]*)""[^{}]*?""SensorId"":""(?<s>[^""]*)""[^{}]*?""Type"":""Temperature""",
            RegexOptions.Compiled);

        /// <summary>
        /// O HWiNFO publica as leituras em uma memória compartilhada.
        /// Seguro mesmo com o HWiNFO ABERTO: aqui so se le o que ja existe
        /// na memoria.
        /// </summary>
        static CoreReading FromHwInfoSharedMemory()
        {
            // O nome com o prefixo Global so e aceito rodando como administrador.
            foreach (var nome in new[] { @"Global\HWiNFO_SENS_SM2", "HWiNFO_SENS_SM2" })
                try
                {
                    // Tries the Global name first, then the session-local one. Any failure moves
                    // on to the next name, and null is returned only after both have failed.
                    using (var mapa = MemoryMappedFile.OpenExisting(nome, MemoryMappedFileRights.Read))
                    using (var view = mapa.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                    {
                        // Teto de 8 MB de proposito: memoria alheia nao vira conta sem limite.
                        var mem = new byte[Math.Min(view.Capacity, 8u * 1024 * 1024)];
                        // Reads a snapshot copy, so parsing never touches the live mapping while
                        // the writer updates it.
                        view.ReadArray(0, mem, 0, mem.Length);
                        var r = DoHwInfo(mem);
                        if (r != null) return r;
                    }
                }
                catch { }
            return null;
        }

        /// <summary>
        /// Lê o cabeçalho, percorre os registros das leituras e escuta os valores atuais.
        /// </summary>
        public static CoreReading DoHwInfo(byte[] mem)
        {
            const uint Assinatura = 0x48576953u;   // "HWiS": cabecalho do HWiNFO
            // 44 bytes is the smallest buffer that holds the header fields read below, the last
            // being 4 bytes at offset 40.
            if (mem == null || mem.Length < 44) return null;
            if (BitConverter.ToUInt32(mem, 0) != Assinatura) return null;

            long offElem = BitConverter.ToUInt32(mem, 32);   // primeiro registro de leitura
            long tamElem = BitConverter.ToUInt32(mem, 36);   // tamanho de cada registro
            long qtd = BitConverter.ToUInt32(mem, 40);       // quantos registros existem
            // Each record must reach byte 291, because the value is an 8-byte double at offset 284
            // (284 + 8 = 292). A zero count or more than 100000 records means the header is not
            // usable.
            if (tamElem < 292 || qtd <= 0 || qtd > 100000) return null;

            var leituras = new List<Tuple<string, string, double>>();
            for (long i = 0; i < qtd; i++)
            {
                // Computed in long so a large offset or count cannot overflow. The bounds check
                // below is what makes the int casts valid. Example: offset 1000, size 300, i = 2
                // gives p = 1600, and the record ends at 1900.
                long p = offElem + i * tamElem;
                // Records are laid out one after another, so once one runs past the buffer every
                // later one does too. Records beyond the 8 MB copy are dropped here.
                if (p < 0 || p + tamElem > mem.Length) break;
                // The record's type field sits at its first four bytes.
                if (BitConverter.ToUInt32(mem, (int)p) != 1) continue;   // 1 = temperatura

                // Both labels are 128-byte fields. The one at +140 is read first; the one at +12
                // is used only when that is empty.
                string rotulo = Texto(mem, (int)(p + 140), 128);
                if (rotulo.Length == 0) rotulo = Texto(mem, (int)(p + 12), 128);   // nome original
                double valor = BitConverter.ToDouble(mem, (int)(p + 284));

                // The id is a fixed "/cpu/" because Escolher looks only at the name and the value.
                if (EhRotuloDeProcessador(rotulo) && Plausivel(valor))
                    leituras.Add(Tuple.Create("/cpu/", rotulo, valor));
            }

            var escolhida = Escolher(leituras);
            if (escolhida == null) return null;
            return new CoreReading { Celsius = escolhida.Item3, Name = NomeDoNucleo(escolhida.Item2), Source = "HWiNFO", Verified = true };
        }

        /// <summary>Texto do registro: bytes ate o 00 ou o fim do espaco reservado.</summary>
        static string Texto(byte[] mem, int inicio, int maximo)
        {
            // A field that would run past the buffer yields "" rather than throwing. In DoHwInfo
            // that sends the label to its fallback or makes the record fail the name check.
            if (inicio < 0 || inicio + maximo > mem.Length) return "";
            int n = inicio;
            while (n < inicio + maximo && mem[n] != 0) n++;
            return Encoding.Default.GetString(mem, inicio, n - inicio).Trim();
        }

        /// <summary>
        /// De toda a arvore do LHM, aceitamos apenas as temperaturas do circuito do
        /// processador: CPU, a marca do circuito (INTELCPU ou AMDCPU).
        /// </summary>
        public static bool EhDoProcessador(string identificador)
        {
            string id = (identificador ?? "").ToLowerInvariant();
            // Matching whole path segments with slashes keeps "cpu" inside a longer word from
            // counting.
            return id.Contains("/intelcpu/") || id.Contains("/amdcpu/") || id.Contains("/cpu/");
        }

        /// <summary>
        /// O sensor do pacote (Package, Tctl/Tdie, Core Max, CPU Total) quando existe;
        /// senao, a leitura mais quente.
        /// </summary>
        public static Tuple<string, string, double> Escolher(List<Tuple<string, string, double>> sensores)
        {
            if (sensores == null || sensores.Count == 0) return null;
            // The first package-style sensor in list order wins even when a core is hotter.
            // Example: Core #1 62, CPU Package 58, Core #2 65 gives Package 58. Without the
            // package it would give 65.
            var pacote = sensores.FirstOrDefault(s => Pacote(s.Item2));
            if (pacote != null) return pacote;
            return sensores.OrderByDescending(s => s.Item3).First();
        }

        static bool Pacote(string nome)
        {
            string n = (nome ?? "").ToLowerInvariant();
            return n.Contains("package") || n.Contains("tctl") || n.Contains("tdie") ||
                   n.Contains("core max") || n.Contains("cpu total");
        }

        public static string NomeDoNucleo(string nome)
        {
            // A blank name gets a generic label instead of a bare "CPU · ".
            return string.IsNullOrWhiteSpace(nome) ? "CPU (núcleo)" : "CPU · " + nome;
        }

        /// <summary>
        /// O HWiNFO registra cada sensor (rotulo + valor formatado, em Celsius)
        /// no Registry do Windows.
        /// </summary>
        static CoreReading FromHwInfo()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\HWiNFO64\VSB"))
                {
                    if (k == null) return null;
                    // TODAS as temperaturas do circuito do processador, não só a primeira:
                    // a escolha fica com o pacote ou com o núcleo mais quente.
                    var leituras = new List<Tuple<string, string, double>>();
                    foreach (string nome in k.GetValueNames())
                    {
                        // Value names are compared without case. Substring(5) drops exactly the
                        // five letters of "Label".
                        if (!nome.StartsWith("Label", StringComparison.OrdinalIgnoreCase)) continue;
                        string sufixo = nome.Substring(5);            // "Label3" -> "3"
                        string rotulo = (k.GetValue(nome) as string) ?? "";
                        double? c = Celsius(k.GetValue("Value" + sufixo) as string);   // "Value3" -> "45.5 °C"
                        // A Label with no matching Value gives null from GetValue, so Celsius
                        // returns null and the pair is skipped.
                        if (c != null && EhRotuloDeProcessador(rotulo)) leituras.Add(Tuple.Create("/cpu/", rotulo, c.Value));
                    }

                    var escolhida = Escolher(leituras);
                    if (escolhida == null) return null;
                    return new CoreReading { Celsius = escolhida.Item3, Name = NomeDoNucleo(escolhida.Item2), Source = "HWiNFO", Verified = true };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// O Core Temp publica a temperatura de cada nucleo em uma memoria compartilhada com nome conhecido.
        /// </summary>
        static CoreReading FromCoreTemp()
        {
            // Session-local names are tried before the Global ones. The first mapping that gives a
            // plausible core wins.
            foreach (string nomeDaArea in new[]
                { "CoreTempMappingObjectEx", "CoreTempMappingObject", @"Global\CoreTempMappingObjectEx", @"Global\CoreTempMappingObject" })
            {
                var r = CoreTempNoNome(nomeDaArea);
                if (r != null) return r;
            }
            return null;
        }

        static CoreReading CoreTempNoNome(string nomeDaArea)
        {
            try
            {
                using (MemoryMappedFile mapa = MemoryMappedFile.OpenExisting(nomeDaArea))
                using (MemoryMappedViewAccessor view = mapa.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
                {
                    // O cabecalho do Core Temp: offsets 1536/1540 = nucleos e processadores,
                    // 2684 = Fahrenheit, 2685 = leitura como distancia do TjMax,
                    // 1544 = vetor com a temperatura de cada nucleo.
                    uint nucleos = view.ReadUInt32(1536);
                    uint proc = view.ReadUInt32(1540);
                    // At least 1 and at most 256 entries are read. A count of 0 for either field
                    // still reads one core. 256 × 4 bytes from 1544 end at 2568, before the flag
                    // bytes at 2684.
                    int total = (int)Math.Min(256, Math.Max(1, nucleos * Math.Max(1, proc)));
                    bool fahrenheit = view.ReadByte(2684) != 0;
                    bool assimetrico = view.ReadByte(2685) != 0;   // CT_TEMP_OFFSET_SYM

                    double melhor = double.MinValue;
                    for (int i = 0; i < total; i++)
                    {
                        double c = view.ReadSingle(1544 + i * 4);
                        // Example: 212 °F becomes (212 − 32) / 1.8 = 100 °C.
                        if (fahrenheit) c = (c - 32) / 1.8;
                        if (assimetrico)
                        {
                            // O vetor guarda a distancia ate o TjMax de cada processador.
                            double offset = view.ReadUInt32(1024 + (i / Math.Max(1, (int)nucleos)) * 4);
                            // The TjMax is picked per processor as i / cores: with 4 cores each,
                            // core 5 belongs to processor 1 and uses the value at 1028.
                            if (fahrenheit) offset = (offset - 32) / 1.8;
                            // Example: TjMax 100 and a stored distance of 35 give 65 °C.
                            c = offset - c;
                        }
                        if (Plausivel(c)) melhor = Math.Max(melhor, c);
                    }
                    // No plausible core at all returns null, so the chain moves to the next
                    // source.
                    if (melhor == double.MinValue) return null;

                    return new CoreReading { Celsius = melhor, Name = "CPU · núcleo mais quente", Source = "Core Temp", Verified = true };
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A AIDA64 expoe os sensores em WMI: cada leitura traz o nome do componente e um valor
        /// ja formatado.
        /// </summary>
        static CoreReading FromAida64()
        {
            try
            {
                // TODAS as leituras do processador, não só a primeira que surgir:
                // a escolha fica com o pacote ou com o núcleo mais quente.
                var leituras = new List<Tuple<string, string, double>>();
                using (var s = new ManagementObjectSearcher(@"root\WMI",
                    "SELECT ID, Label, Value, Type FROM AIDA64_SensorValues WHERE Type = 'Temperature'"))
                    foreach (var m in s.Get())
                    {
                        // Label and ID are joined so that a processor word in either one counts. A
                        // null side concatenates as empty.
                        string id = (m["Label"] as string) + " " + (m["ID"] as string);
                        // " C" is appended because Celsius rejects any text without an uppercase
                        // C.
                        double? c = Celsius(((m["Value"] as string) ?? "").Trim() + " C");
                        if (c != null && EhRotuloDeProcessador(id)) leituras.Add(Tuple.Create("/cpu/", id, c.Value));
                    }

                var escolhida = Escolher(leituras);
                if (escolhida == null) return null;
                return new CoreReading { Celsius = escolhida.Item3, Name = NomeDoNucleo(escolhida.Item2), Source = "AIDA64", Verified = true };
            }
            catch { return null; }
        }

        /// <summary>
        /// So aceitamos nomes com cara de processador: as temperaturas da placa-mae e do chipset tambem aparecem nas
        /// fontes, e atuar sobre elas seria olhar o componente errado.
        /// </summary>
        public static bool EhRotuloDeProcessador(string rotulo)
        {
            string r = (rotulo ?? "").ToLowerInvariant();
            // Exclusao explicita antes do "core"/"package" que tambem aparece
            // nos rotulos de disco, memoria e placa.
            if (r.Contains("gpu") || r.Contains("drive") || r.Contains("ssd") || r.Contains("nvme") ||
                r.Contains("disk") || r.Contains("chipset") || r.Contains("motherboard") ||
                r.Contains("ambient") || r.Contains("chassis") || r.Contains("vrm") ||
                r.Contains("memory") || r.Contains("dimm"))
                return false;
            // Example: "GPU Core" is rejected by the exclusions above, while "CPU Package" and
            // "Tctl/Tdie" pass.
            return r.Contains("cpu") || r.Contains("core") || r.Contains("tctl") || r.Contains("tdie") || r.Contains("package");
        }

        /// <summary>"53 °C", "45,5 °C" ou "98&deg;C" -> o numero em Celsius</summary>
        public static double? Celsius(string valor)
        {
            string bruto = (valor ?? "").Trim();
            if (bruto.Length == 0) return null;
            // Sem 'C' maiusculo nao e temperatura em Celsius: sem isso uma
            // leitura em Fahrenheit entrava como se fosse Celsius.
            if (bruto.IndexOf('C') < 0) return null;
            if (bruto.IndexOf('%') >= 0 || bruto.IndexOf('W') >= 0 || bruto.IndexOf("Hz", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;   // esta e a carga, a potencia ou o clock de outro componente
            // Only the leading numeric run is kept: "45,5 °C" gives "45,5", then 45.5. Text that
            // starts with a letter gives an empty string and fails the parse.
            string digitos = new string(bruto.TakeWhile(ch => char.IsDigit(ch) || ch == ',' || ch == '.' || ch == '-' || ch == '+').ToArray());
            if (!double.TryParse(digitos.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double c)) return null;
            if (!Plausivel(c)) return null;
            return c;
        }

        /// <summary>
        /// Both ends are exclusive, so exactly 5 or 130 is rejected. 128 still passes, which is why
        /// Lenovo checks it separately.
        /// </summary>
        public static bool Plausivel(double c) => c > 5 && c < 130;
    }

    /// <summary>
    /// Nenhum programa aberto e, ainda assim, a temperatura: a BIOS/UEFI ja traz um sensor, e cada fabricante
    /// tem o seu jeito proprio de entrega-lo ao Windows.
    /// </summary>
    public static class BiosSensors
    {
        public static CoreReading Read()
        {
            // Vendor interfaces come first. Smbios is last because it accepts any plausible probe,
            // whether or not it is named as a processor.
            return Lenovo() ?? Hp() ?? Dell() ?? Asus() ?? Padrao() ?? Smbios();
        }

        // A interface ATK da Asus, pelo WMI: pergunta o sensor pelo metodo DSTS.
        static CoreReading Asus()
        {
            // A Asus registrou a classe com nomes diferentes conforme o modelo.
            foreach (var classe in new[] { "AsusAtkWmiMethod", "ATKWMI" })
                try
                {
                    using (var s = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM " + classe))
                        foreach (ManagementObject alvo in s.Get())
                        {
                            // Two sensor codes are tried, and the first plausible answer wins.
                            double? c = AtkTemperatura(alvo, "DSTS", 0x00110011u) ?? AtkTemperatura(alvo, "DSTS", 0x00110013u);
                            if (c != null)
                                return new CoreReading { Celsius = c.Value, Name = "CPU (BIOS ASUS)", Source = "BIOS/UEFI do fabricante" };
                        }
                }
                catch { }
            return null;
        }
        static double? AtkTemperatura(ManagementObject alvo, string metodo, uint sensor)
        {
            try
            {
                ManagementBaseObject pedido = alvo.GetMethodParameters(metodo);
                // Only the first input parameter is set; the loop breaks after one.
                foreach (PropertyData p in pedido.Properties) { pedido[p.Name] = sensor; break; }
                // Every output property is tried, and the first one AtkValor accepts is returned.
                foreach (PropertyData p in alvo.InvokeMethod(metodo, pedido, null).Properties)
                {
                    var c = AtkValor(Numero(p.Value));
                    if (c != null) return c;
                }
                return null;
            }
            catch { return null; }   // firmware sem o metodo
        }

        /// <summary>
        /// O codigo bruto de uma sonda da Asus para temperatura em Celsius ou null se ilegivel.
        ///
        /// Quando a parte alta traz bits de estado, o valor mora nos 16 bits baixos.
        /// Valores entre 130 e 1300 vem em decimos de grau.
        /// </summary>
        public static double? AtkValor(double? bruto)
        {
            // The range check comes before the cast, so negative or oversized values never reach
            // the uint conversion.
            if (bruto == null || bruto.Value < 0 || bruto.Value > uint.MaxValue) return null;
            uint n = (uint)bruto.Value;
            if (n == 0 || n == 0xFFFFFFFFu) return null;   // vazio e nao respondido
            // Example: 0x0001002D has high bits set, so the low 16 bits give 45.
            double c = (n & 0xFFFF0000u) != 0 ? (n & 0xFFFFu) : n;
            // Example: 455 becomes 45.5. Exactly 130 or 1300 is left unscaled and then fails
            // Plausivel.
            if (c > 130 && c < 1300) c /= 10.0;
            return CoreSensors.Plausivel(c) ? (double?)c : null;
        }

        /// <summary>
        /// O padrao da DMTF para sensores de temperatura: a classe que vale para
        /// qualquer maquina cujo firmware a preencha.
        /// </summary>
        static CoreReading Padrao()
        {
            try
            {
                // So o sensor com nome de processador: a classe tambem traz os da placa e da caixa.
                using (var s = new ManagementObjectSearcher(
                    "SELECT ElementName, Name, CurrentReading, UnitModifier FROM CIM_TemperatureSensor"))
                    foreach (ManagementObject sensor in s.Get())
                    {
                        string nome = (sensor["ElementName"] as string) ?? (sensor["Name"] as string) ?? "";
                        if (!EhNomeDeProcessador(nome)) continue;
                        double? bruto = Numero(sensor["CurrentReading"]);
                        if (bruto == null) continue;
                        // A missing modifier counts as −1. Example: 3182 × 10^−1 = 318.2, which is
                        // above 200 and so becomes 45.05 °C.
                        double mod = Numero(sensor["UnitModifier"]) ?? -1;
                        double c = bruto.Value * Math.Pow(10, mod);
                        if (c > 200) c -= 273.15;   // tabela em Kelvin, como manda o padrao
                        if (CoreSensors.Plausivel(c))
                            return new CoreReading { Celsius = c, Name = "CPU (BIOS)", Source = "BIOS/UEFI do fabricante" };
                    }
            }
            catch { }
            return null;
        }

        static CoreReading Lenovo()
        {
            try
            {
                // O valor 128 marca "nao ha nada aqui".
                using (var s = new ManagementObjectSearcher(@"root\WMI",
                    "SELECT CurrentTemperatures FROM Lenovo_ThermalInformation"))
                    foreach (ManagementBaseObject bo in s.Get())
                    {
                        var todos = bo["CurrentTemperatures"] as Array;
                        if (todos == null || todos.Length == 0) continue;
                        double? c = Numero(todos.GetValue(0));   // o sensor 0 e o do processador
                        // 128 lies inside the plausible range, so it needs its own exclusion.
                        if (c != null && c != 128 && CoreSensors.Plausivel(c.Value))
                            return new CoreReading { Celsius = c.Value, Name = "CPU (BIOS Lenovo)", Source = "BIOS/UEFI do fabricante" };
                    }
            }
            catch { }
            return null;
        }

        static CoreReading Hp()
        {
            try
            {
                using (var s = new ManagementObjectSearcher(@"root\HP\InstrumentedBIOS",
                    "SELECT Name, CurrentReading, UnitModifier FROM HP_BIOSNumericSensor"))
                    foreach (ManagementObject sensor in s.Get())
                    {
                        if (!EhNomeDeProcessador((sensor["Name"] as string) ?? "")) continue;
                        var c = Graus(Numero(sensor["CurrentReading"]), Numero(sensor["UnitModifier"]));
                        if (c != null) return new CoreReading { Celsius = c.Value, Name = "CPU (BIOS HP)", Source = "BIOS/UEFI do fabricante" };
                    }
            }
            catch { }
            return null;
        }

        static CoreReading Dell()
        {
            try
            {
                // Tipo 2 = temperatura
                using (var s = new ManagementObjectSearcher(@"root\dcim\sysman",
                    "SELECT ElementName, CurrentReading, UnitModifier FROM DCIM_NumericSensor WHERE SensorType = 2"))
                    foreach (ManagementObject sensor in s.Get())
                    {
                        if (!EhNomeDeProcessador((sensor["ElementName"] as string) ?? "")) continue;
                        var c = Graus(Numero(sensor["CurrentReading"]), Numero(sensor["UnitModifier"]));
                        if (c != null) return new CoreReading { Celsius = c.Value, Name = "CPU (BIOS Dell)", Source = "BIOS/UEFI do fabricante" };
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// SMBIOS, o ultimo da lista antes de desistir.
        /// </summary>
        static CoreReading Smbios()
        {
            try
            {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Description, Name, CurrentReading FROM Win32_TemperatureProbe"))
                    foreach (ManagementObject sensor in s.Get())
                    {
                        // Decimos de kelvin.
                        var r = Numero(sensor["CurrentReading"]);
                        if (r == null) continue;
                        // Example: 3181 tenths of a kelvin gives 318.1 − 273.15 = 44.95 °C.
                        double c = r.Value / 10.0 - 273.15;
                        if (!CoreSensors.Plausivel(c)) continue;
                        string nome = (sensor["Description"] as string) ?? (sensor["Name"] as string) ?? "";
                        // The first plausible probe is returned even without a processor name;
                        // only its label shows that.
                        return new CoreReading
                        {
                            Celsius = c,
                            Name = EhNomeDeProcessador(nome) ? "CPU (SMBIOS)" : "Sensor do firmware (SMBIOS)",
                            Source = "BIOS/UEFI do fabricante",
                        };
                    }
            }
            catch { }
            return null;
        }

        public static bool EhNomeDeProcessador(string nome)
        {
            string n = (nome ?? "").ToLowerInvariant();
            if (n.Contains("gpu") || n.Contains("ambient") || n.Contains("chassis") || n.Contains("memory") || n.Contains("drive")) return false;
            return n.Contains("cpu") || n.Contains("processor") || n.Contains("core");
        }

        /// <summary>
        /// A leitura vezes 10 elevado ao expoente. Valores entre 130 e 1300 vem
        /// em decimos de grau (313 = 31,3 °C).
        /// </summary>
        public static double? Graus(double? leitura, double? expoente)
        {
            if (leitura == null) return null;
            // A missing exponent counts as 0. Example: 313 × 10^0 = 313, scaled to 31.3 °C.
            double v = leitura.Value * Math.Pow(10, expoente ?? 0);
            if (v > 130 && v < 1300) v /= 10.0;
            return CoreSensors.Plausivel(v) ? (double?)v : null;
        }

        static double? Numero(object v)
        {
            if (v == null) return null;
            // Convert accepts the many numeric types WMI returns. Anything it cannot convert
            // becomes null instead of throwing.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }
    }
}
