using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace Ventfreedom.Core
{
    /// <summary>
    /// Instalando o driver que da acesso direto ao sensor do processador.
    ///
    /// Dois caminhos, o segundo so quando o primeiro nao resolve:
    ///
    /// 1. winget, o instalador do proprio Windows. Roda sem abrir janela,
    ///    usando o pacote 'namazso.PawnIO'.
    ///
    /// 2. O instalador oficial: PawnIO_setup.exe, baixado do repositorio do
    ///    PawnIO no GitHub. Baixa, roda e apaga.
    /// </summary>
    public static class DriverSetup
    {
        public const string PaginaOficial = "https://pawnio.eu/";
        public const string EnderecoDoInstalador = "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";
        public const string PacoteNoWinget = "namazso.PawnIO";

        public enum Resultado
        {
            Instalado,
            /// <summary>Sem ser administrador nao adianta tentar.</summary>
            SemAdministrador,
            /// <summary>O instalador nao terminou ou o driver nao apareceu depois dele.</summary>
            NaoTerminou,
            /// <summary>Nao deu para baixar o instalador.</summary>
            Falhou
        }

        /// <summary>Onde esta o winget, ou null se ele nao existe nesta maquina.</summary>
        public static string Winget()
        {
            try
            {
                string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                            @"Microsoft\WindowsApps\winget.exe");
                // The per-user alias is checked before the packaged app folders.
                if (File.Exists(local)) return local;

                string pastaDosApps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
                if (Directory.Exists(pastaDosApps))
                {
                    // The highest-sorting folder name is tried first. Only a folder that actually
                    // contains winget.exe is accepted, and any exception ends the search with
                    // null.
                    string achado = Directory.GetDirectories(pastaDosApps, "Microsoft.DesktopAppInstaller_*")
                                             .OrderByDescending(d => d)
                                             .Select(d => Path.Combine(d, "winget.exe"))
                                             .FirstOrDefault(File.Exists);
                    if (achado != null) return achado;
                }
            }
            catch { }
            return null;
        }

        // Do mais discreto ao mais pesado: o winget e depois o instalador oficial
        // baixado do repositorio.
        public static Resultado Instalar(out string detalhe)
        {
            detalhe = "";

            // The driver install needs elevation, so nothing is tried without it.
            if (!SystemInfo.IsAdmin) return Resultado.SemAdministrador;
            if (CoreDireto.DriverInstalado())
            {
                detalhe = "já estava instalado";
                return Resultado.Instalado;
            }

            string winget = Winget();
            if (winget != null)
            {
                detalhe = "winget";
                // A failed or timed-out winget run, or a driver that never appears, falls through
                // to the download. detalhe is then overwritten.
                if (Rodar(winget, "install -e --id " + PacoteNoWinget +
                          " --accept-package-agreements --accept-source-agreements --disable-interactivity", 300)
                    && Conferir()) return Resultado.Instalado;
            }

            string exe = Baixar();
            if (exe == null)
            {
                detalhe = "não deu para baixar o instalador";
                return Resultado.Falhou;
            }
            detalhe = "instalador oficial";
            // No arguments means Rodar shell-executes it with a normal window, so the installer's
            // own interface is shown. It has up to 900 s.
            bool terminou = Rodar(exe, "", 900);
            // If a timed-out installer is still running, the file stays locked and the delete
            // fails silently.
            try { File.Delete(exe); } catch { }
            if (!terminou)
                return Resultado.NaoTerminou;   // o usuario cancelou ou o instalador falhou

            if (!Conferir()) return Resultado.NaoTerminou;
            return Resultado.Instalado;
        }

        /// <summary>
        /// O servico do driver pode aparecer alguns segundos depois do instalador terminar.
        /// </summary>
        static bool Conferir()
        {
            // At most 10 checks 600 ms apart, about 6 s of waiting.
            for (int n = 0; n < 10; n++)
            {
                if (CoreDireto.DriverInstalado()) return true;
                System.Threading.Thread.Sleep(600);
            }
            return false;
        }

        /// <summary>Sem argumentos o programa abre pelo shell; com argumentos roda sem janela.</summary>
        static bool Rodar(string programa, string argumentos, int segundos)
        {
            try
            {
                var pinf = new ProcessStartInfo(programa, argumentos)
                {
                    UseShellExecute = string.IsNullOrEmpty(argumentos),
                    CreateNoWindow = !string.IsNullOrEmpty(argumentos),
                    WindowStyle = string.IsNullOrEmpty(argumentos) ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden,
                };

                // On timeout the process is not killed; the call only reports false. Only exit
                // code 0 counts as success.
                using (Process p = Process.Start(pinf))
                {
                    if (p == null) return false;
                    if (!p.WaitForExit(segundos * 1000)) return false;   // travou: segue a diante
                    return p.ExitCode == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Baixa o instalador oficial para a pasta temporaria. So aceita HTTPS e o
        /// proprio github.com.
        /// </summary>
        static string Baixar()
        {
            try
            {
                var endereco = new Uri(EnderecoDoInstalador);
                // Checks the constant, so changing it to a non-HTTPS or non-github.com address
                // makes the download refuse.
                if (endereco.Scheme != Uri.UriSchemeHttps || endereco.Host != "github.com") return null;

                string destino = Path.Combine(Path.GetTempPath(), "PawnIO_setup.exe");
                // This replaces the process-wide setting, so later connections made through
                // ServicePointManager also use TLS 1.2 only.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var c = new WebClient())
                    c.DownloadFile(endereco, destino);

                // The fixed temp name means an older download is overwritten. The size floor is
                // 200 × 1024 = 204,800 bytes.
                var arq = new FileInfo(destino);
                return arq.Exists && arq.Length > 200 * 1024 ? destino : null;   // pequeno demais nao e o instalador
            }
            catch { return null; }
        }
    }
}
