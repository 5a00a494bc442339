using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    /// <summary>
    /// O sensor de dentro do processador, lido pelo proprio Ventfreedom atraves do
    /// driver PawnIO (o que o DriverSetup instala).
    ///
    /// O PawnIO so executa modulos assinados: IntelMSR.bin para Intel e
    /// AMDFamily17.bin para AMD da familia 17h em diante. Eles ficam ao lado do
    /// Ventfreedom.exe; sem o arquivo nao ha leitura.
    /// </summary>
    public static class CoreDireto
    {
        public enum Situacao
        {
            /// <summary>Lendo o sensor.</summary>
            Pronto,
            SemAdministrador,
            SemDriver,
            /// <summary>Driver presente, mas sem leitura: modulo ausente ou processador sem suporte.</summary>
            SemLeitura
        }

        /// <summary>O que a ultima leitura encontrou.</summary>
        public static Situacao Estado { get; private set; } = Situacao.SemLeitura;

        static readonly string PastaDoPawnIO = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO");

        // Registradores publicos da Intel e da AMD.
        const uint IA32_PACKAGE_THERM_STATUS = 0x1B1;
        const uint MSR_TEMPERATURE_TARGET = 0x1A2;
        const uint AMD_THM_TCON_CUR_TMP = 0x00059800;

        static readonly object Trava = new object();
        static IntPtr _pawn;
        static bool _amd;

        public static bool DriverInstalado()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))
                    if (k != null) return true;
                return File.Exists(Path.Combine(PastaDoPawnIO, "PawnIOLib.dll"));
            }
            catch { return false; }
        }

        /// <summary>A temperatura do pacote, ou null. Nunca lanca: o CoreSensors nao protege a chamada.</summary>
        public static CoreReading Read()
        {
            lock (Trava)
            {
                try
                {
                    if (_pawn == IntPtr.Zero)
                    {
                        if (!SystemInfo.IsAdmin) { Estado = Situacao.SemAdministrador; return null; }
                        if (!DriverInstalado()) { Estado = Situacao.SemDriver; return null; }
                        Estado = Situacao.SemLeitura;
                        if (!Abrir()) return null;
                    }

                    double? c = _amd ? Amd() : Intel();
                    if (c == null || !CoreSensors.Plausivel(c.Value)) { Estado = Situacao.SemLeitura; return null; }

                    Estado = Situacao.Pronto;
                    return new CoreReading
                    {
                        Celsius = c.Value,
                        Name = CoreSensors.NomeDoNucleo(_amd ? "Tctl" : "Package"),
                        Source = Localization.T("sensor do próprio processador"),
                        Verified = true,
                    };
                }
                catch
                {
                    Estado = Situacao.SemLeitura;
                    return null;
                }
            }
        }

        /// <summary>Esquece o que achou e fecha o driver: a proxima leitura confere tudo de novo.</summary>
        public static void Esquecer()
        {
            lock (Trava) Fechar();
        }

        static bool Abrir()
        {
            string cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "";
            var familia = Regex.Match(cpu, @"Family (\d+)");
            _amd = cpu.Contains("AuthenticAMD");
            if (_amd && !(familia.Success && int.Parse(familia.Groups[1].Value) >= 0x17)) return false;
            if (!_amd && !cpu.Contains("GenuineIntel")) return false;

            string modulo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _amd ? "AMDFamily17.bin" : "IntelMSR.bin");
            if (!File.Exists(modulo)) return false;

            // Carregada pelo caminho, a DLL do PawnIO atende as chamadas abaixo pelo nome.
            if (LoadLibrary(Path.Combine(PastaDoPawnIO, "PawnIOLib.dll")) == IntPtr.Zero) return false;
            if (pawnio_open(out _pawn) != 0) { _pawn = IntPtr.Zero; return false; }
            byte[] blob = File.ReadAllBytes(modulo);
            if (pawnio_load(_pawn, blob, (UIntPtr)blob.Length) != 0) { Fechar(); return false; }
            return true;
        }

        static void Fechar()
        {
            if (_pawn != IntPtr.Zero)
                try { pawnio_close(_pawn); } catch { }
            _pawn = IntPtr.Zero;
        }

        static double? Intel()
        {
            ulong? alvo = Executar("ioctl_read_msr", MSR_TEMPERATURE_TARGET);
            ulong? estado = Executar("ioctl_read_msr", IA32_PACKAGE_THERM_STATUS);
            if (alvo == null || estado == null) return null;
            double tjMax = (alvo.Value >> 16) & 0xFF;
            return tjMax - ((estado.Value >> 16) & 0x7F);
        }

        static double? Amd()
        {
            ulong? v = Executar("ioctl_read_smn", AMD_THM_TCON_CUR_TMP);
            if (v == null) return null;
            double tctl = ((v.Value >> 21) & 0x7FF) * 0.125;
            return (v.Value & (1u << 19)) != 0 ? tctl - 49 : tctl;
        }

        static ulong? Executar(string funcao, ulong argumento)
        {
            var saida = new ulong[1];
            if (pawnio_execute(_pawn, funcao, new[] { argumento }, (UIntPtr)1, saida, (UIntPtr)1, out UIntPtr escritos) != 0
                || escritos == UIntPtr.Zero) return null;
            return saida[0];
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr LoadLibrary(string arquivo);

        [DllImport("PawnIOLib.dll")]
        static extern int pawnio_open(out IntPtr handle);

        [DllImport("PawnIOLib.dll")]
        static extern int pawnio_load(IntPtr handle, byte[] blob, UIntPtr size);

        [DllImport("PawnIOLib.dll", CharSet = CharSet.Ansi)]
        static extern int pawnio_execute(IntPtr handle, string name, ulong[] input, UIntPtr inSize,
            [Out] ulong[] output, UIntPtr outSize, out UIntPtr returnSize);

        [DllImport("PawnIOLib.dll")]
        static extern int pawnio_close(IntPtr handle);
    }
}
