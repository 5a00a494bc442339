using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace Ventfreedom.Core
{
    /// <summary>
    /// Código estável para amarrar licença a MÁQUINA, não a perfil nem a
    /// e-mail: reinstalar o Windows e trocar de usuário dão o mesmo código,
    /// outro computador dá outro.
    /// </summary>
    public static class MachineId
    {
        private static string _code;
        public static string Code => _code ?? (_code = Compute());

        /// <summary>
        /// Alfabeto que lê bem em voz alta (sem 0/O/1/I) — o suporte dita o
        /// código pelo WhatsApp.
        /// </summary>
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        /// <summary>
        /// Normaliza o que a pessoa digitou antes de comparar: caixa, traço,
        /// espaço e símbolo não contam — `outro-put4r4tu3d0`, `OUTRO PUT4R4TU3D0`
        /// e `OUTROPUT4R4TU3D0` são o mesmo computador. Só caractere de fato
        /// errado reprova.
        /// </summary>
        public static bool Matches(string code) => Same(code, Code);

        public static bool Same(string a, string b)
            => !string.IsNullOrEmpty(Normalize(a)) && Normalize(a) == Normalize(b);

        private static string Normalize(string c)
            => new string((c ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

        private static string Compute()
        {
            var id = Wmi("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");

            // VM sem SMBIOS traz UUID lixo e sai igual em todas as que
            // clonaram a mesma imagem.
            if (!ValidUuid(id))
            {
                id = "fallback|"
                   + Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") + "|"
                   + Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber") + "|"
                   + Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
            }

            byte[] hash;
            using (var sha = SHA256.Create())
                hash = sha.ComputeHash(
                    Encoding.UTF8.GetBytes("ventfreedom-win-maquina|" + id.Trim().ToUpperInvariant()));

            var sb = new StringBuilder();
            for (int i = 0; i < 16; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(Alphabet[hash[i] % Alphabet.Length]);
            }
            return sb.ToString();
        }

        /// <summary>UUID com cara de hardware de verdade, não placeholder ou lote de fábrica.</summary>
        private static bool ValidUuid(string u)
        {
            if (string.IsNullOrWhiteSpace(u)) return false;
            var hex = new string(u.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (hex.Length != 32) return false;
            if (hex.Distinct().Count() <= 2) return false;        // 00000000-…-0001
            if (hex == "03000200040005000006000700080009") return false;
            return true;
        }

        private static string Wmi(string query, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher(query))
                    foreach (ManagementObject mo in s.Get())
                    {
                        var v = (mo[prop] as string)?.Trim();
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
            }
            catch
            {
                // WMI quebrado ou bloqueado: segue, e o hash sai vazio, mas estável.
            }
            return "";
        }
    }
}
