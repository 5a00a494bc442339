using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Ventfreedom.Core
{
    // § Idiomas.
    //
    // O português é a língua de origem: é o texto no código, a chave da
    // tabela e o que um idioma inexistente mostra. Então não há tabela do
    // português — e não pode haver.
    public static class Localization
    {
        public static readonly string[] Codes = { "pt", "en" };
        public static readonly Dictionary<string, string> Names =
            new Dictionary<string, string>
            {
                { "pt", "Português" },
                { "en", "English" },
            };

        public const string RegistryPath = @"Software\Ventfreedom";
        private const string ValueName = "Idioma";

        private static string _current;

        // O idioma gravado, a variável de ambiente ou o do Windows; fora dos
        // idiomas conhecidos, inglês.
        public static string Current
        {
            get
            {
                if (_current != null) return _current;
                _current = Saved() ??
                           Environment.GetEnvironmentVariable("VENTFREEDOM_LANG") ??
                           FromSystem();
                if (Array.IndexOf(Codes, _current) < 0) _current = "en";
                return _current;
            }
        }

        private static string Saved()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    string v = key?.GetValue(ValueName) as string;
                    return Array.IndexOf(Codes, v) >= 0 ? v : null;
                }
            }
            catch { return null; }
        }

        public static string FromSystem()
        {
            string lang;
            try
            {
                lang = System.Globalization.CultureInfo.CurrentUICulture
                           .TwoLetterISOLanguageName
                           .ToLowerInvariant();
            }
            catch { return "en"; }
            return Array.IndexOf(Codes, lang) >= 0 ? lang : "en";
        }

        // O formato dos números — “14,3 °C” em português, “14.3 °C” em
        // inglês. Aplica as duas culturas: a da thread atual e a padrão das
        // threads que nascem depois.
        public static void ApplyNumberFormat()
        {
            try
            {
                var cultura = SystemCulture.TwoLetterISOLanguageName == Current
                              ? SystemCulture
                              : new System.Globalization.CultureInfo(CultureOf[Current]);
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultura;
                System.Threading.Thread.CurrentThread.CurrentCulture = cultura;
            }
            catch { }
        }

        public static void Set(string code)
        {
            if (Array.IndexOf(Codes, code) < 0) return;
            _current = code;
            ApplyNumberFormat();
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                    key?.SetValue(ValueName, code, RegistryValueKind.String);
            }
            catch { }
        }

        // Muda o idioma sem gravar no registro.
        public static void UseForTests(string code)
        {
            if (Array.IndexOf(Codes, code) >= 0)
            {
                _current = code;
                ApplyNumberFormat();
            }
        }

        // Traduz uma frase em português. Sem tradução é ela mesma: o que
        // falta volta em português.
        public static string T(string pt)
        {
            if (string.IsNullOrEmpty(pt)) return pt;
            int i = Array.IndexOf(Codes, Current) - 1;
            if (i < 0) return pt;                       // português
            string[] outros;
            if (!Strings.Table.TryGetValue(pt, out outros) ||
                i >= outros.Length) return pt;
            return string.IsNullOrEmpty(outros[i]) ? pt : outros[i];
        }

        public static string T(string pt, params object[] args)
        {
            return string.Format(T(pt), args);
        }

        private static readonly System.Globalization.CultureInfo SystemCulture =
            System.Globalization.CultureInfo.CurrentCulture;

        private static readonly Dictionary<string, string> CultureOf =
            new Dictionary<string, string> { { "pt", "pt-BR" }, { "en", "en-US" } };
    }
}
