using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    [DataContract]
    public class License
    {
        [DataMember(Name = "n")]  public string Name { get; set; }
        [DataMember(Name = "e")]  public string Email { get; set; }
        [DataMember(Name = "t")]  public string Type { get; set; }   // "dono" | "vitalicia"
        [DataMember(Name = "d")]  public string Date { get; set; }
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "m")]  public string Machine { get; set; } // código do computador

        public string TypeLabel => Type == "dono" ? "Vitalícia (dono)" : "Vitalícia";
    }

    /// <summary>
    /// Licença assinada com Ed25519, guardada no registro do usuário.
    /// </summary>
    public static class Licensing
    {
        /// <summary>Chave com que o autor assina as licenças de venda.</summary>
        private const string AuthorKey = "yyF4VjNVGx/9x8PnWN5wE6yFfMZeDowLCGFtQI0+0+8=";

        /// <summary>Chave com que o sistema automático de compras do site assina.</summary>
        private const string StoreKey = "InUp4viavDJhEOUSWvNZgMhg3ZPfgKEOXU+2NAjxiig=";

        public const string Price = "R$ 29,90";

        public const string Prefix = "VENTFREEDOM-WIN-";

        /// <summary>Onde comprar — a página da versão para Windows.</summary>
        public const string BuyUrl = "https://loja-vento.example/ventfreedom/?os=win&utm_source=app#preco";
        public const string SiteUrl = "https://loja-vento.example/ventfreedom/?os=win";
        /// <summary>
        /// Página "Minha licença" com produto preenchido — cobre quem já
        /// comprou e perdeu o arquivo, em vez de mandar encarar o suporte.
        /// </summary>
        public const string LicensePageUrl =
            "https://loja-vento.example/ventfreedom/licenca/?produto=ventwin";
        public const string WhatsAppUrl =
            "https://wa.me/5500000000000?text=Ol%C3%A1!%20Preciso%20de%20ajuda%20com%20a%20licen%C3%A7a%20do%20Ventfreedom%20para%20Windows.";

        private const string RegPath = @"Software\Ventfreedom";

        /// <summary>Licenças canceladas: IDs que entram aqui param de ser aceitas.</summary>
        private static readonly string[] Revoked = new string[0];

        /// <summary>Chaves aceitas: a do autor e a do sistema automático do site.</summary>
        private static readonly string[] PublicKeys = new[]
        {
            AuthorKey,
            StoreKey,
        };

        public static LicenseState State
            => Current != null ? LicenseState.Licensed : LicenseState.Free;

        /// <summary>Licença válida, ou null.</summary>
        public static License Current
        {
            get
            {
                // Simulação de versão gratuita, usada em teste.
                if (Environment.GetEnvironmentVariable("VENTFREEDOM_FORCE_FREE") == "1")
                    return null;

                using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    var raw = key?.GetValue("License") as string;
                    return raw == null ? null : Verify(raw);
                }
            }
        }

        /// <summary>Disparado ao ativar ou remover.</summary>
        public static event Action Changed;

        /// <summary>Registra se for válida, devolve a licença ou null.</summary>
        public static License Activate(string raw)
        {
            var normalized = Normalize(raw);
            var lic = Verify(normalized);
            if (lic == null) return null;

            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                key.SetValue("License", normalized);

            Changed?.Invoke();
            return lic;
        }

        public static void Deactivate()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                key.DeleteValue("License", false);
            Changed?.Invoke();
        }

        /// <summary>
        /// Tira espaços e quebras de linha que vieram junto sem querer na cópia.
        /// </summary>
        public static string Normalize(string raw)
        {
            return new string((raw ?? "")
                .Where(c => !char.IsWhiteSpace(c))
                .ToArray());
        }

        /// <summary>A licença vale neste computador? Ver <see cref="Accepts"/>.</summary>
        public static License Verify(string raw)
        {
            var normalized = Normalize(raw);
            if (!normalized.StartsWith(Prefix, StringComparison.Ordinal)) return null;

            var parts = normalized.Substring(Prefix.Length).Split('.');
            if (parts.Length != 2) return null;

            var payload = Base64UrlDecode(parts[0]);
            var signature = Base64UrlDecode(parts[1]);
            if (payload == null || signature == null) return null;

            // Bate com qualquer chave conhecida — e guarda se veio da do autor,
            // a única que vale para licença de dono.
            bool byAuthor = false;
            bool valid = false;
            foreach (var b64 in PublicKeys)
            {
                if (!Ed25519.Verify(Convert.FromBase64String(b64), payload, signature))
                    continue;
                valid = true;
                byAuthor = b64 == AuthorKey;
                break;
            }
            if (!valid) return null;

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(License));
                using (var ms = new MemoryStream(payload))
                {
                    var lic = (License)serializer.ReadObject(ms);
                    if (lic == null) return null;                      // JSON "null"
                    if (string.IsNullOrEmpty(lic.Name)) return null;
                    if (lic.Id != null && Revoked.Contains(lic.Id)) return null;
                    return Accepts(lic, byAuthor, MachineId.Code) ? lic : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Vale neste computador? A de dono só vale se assinada pela chave do
        /// autor. As outras, quando trazem o código do computador no payload
        /// assinado (campo <c>m</c>), só valem nele.
        /// </summary>
        public static bool Accepts(License lic, bool byAuthor, string machineCode)
        {
            if (lic == null) return false;
            if (lic.Type == "dono") return byAuthor;
            // Sem código guardado = licença antes da amarração: não trava a
            // quem já tem. Com código, tem que ser este computador.
            return string.IsNullOrEmpty(lic.Machine)
                || MachineId.Same(lic.Machine, machineCode);
        }

        /// <summary>A assinatura CONFERE com alguma chave da casa (independe de amarração).</summary>
        public static bool SignatureValid(string raw)
        {
            var normalized = Normalize(raw);
            if (!normalized.StartsWith(Prefix, StringComparison.Ordinal)) return false;

            var parts = normalized.Substring(Prefix.Length).Split('.');
            if (parts.Length != 2) return false;

            var payload = Base64UrlDecode(parts[0]);
            var signature = Base64UrlDecode(parts[1]);
            if (payload == null || signature == null) return false;

            return PublicKeys.Any(k => Ed25519.Verify(Convert.FromBase64String(k), payload, signature));
        }

        public static byte[] Base64UrlDecode(string s)
        {
            try
            {
                var padded = s.Replace('-', '+').Replace('_', '/');
                while (padded.Length % 4 != 0) padded += "=";
                return Convert.FromBase64String(padded);
            }
            catch
            {
                return null;
            }
        }

        public static string Utf8(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        /// <summary>Explica por que uma chave foi recusada, na linguagem da tela.</summary>
        public static string Explain(string raw)
        {
            var n = Normalize(raw);

            // Licença de outro app colada aqui: explica o problema de verdade,
            // no lugar de um "inválida".
            if (!n.StartsWith(Prefix, StringComparison.Ordinal))
            {
                if (n.StartsWith("VENTFREEDOM-")) return "Esta é a licença do Ventfreedom para Mac. A versão para Windows tem licença própria.";
                if (n.StartsWith("MACLIMPO-") || n.StartsWith("PCLIMPO-")) return "Esta licença é de outro app. O Ventfreedom para Windows tem licença própria.";
                return "Licença inválida. Confira se copiou inteira.";
            }

            var parts = n.Substring(Prefix.Length).Split('.');

            // Licença antiga amarrada a outro computador: diz o que fazer, em
            // vez de um "inválida" seco.
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(License));
                using (var ms = new MemoryStream(Base64UrlDecode(parts[0])))
                {
                    var lic = (License)serializer.ReadObject(ms);
                    if (lic != null && lic.Type != "dono"
                        && !string.IsNullOrEmpty(lic.Machine) && !MachineId.Matches(lic.Machine))
                    {
                        return Localization.T(
                            "Esta licença antiga é de outro computador ({0}). Fale com a gente pelo WhatsApp que trocamos por uma licença nova, que vale em todos os seus computadores.",
                            lic.Machine);
                    }
                }
            }
            catch { }

            return "Licença inválida. Confira se copiou inteira.";
        }
    }
}
