/*
 * Checks whether the current license has been revoked by querying a web endpoint, at most once per
 * 24 hours unless forced, and deactivates the license only on a revoked reply. ConferirAsync gates
 * on the license and on Venceu, which reads the last-check UTC timestamp from the current user's
 * registry. After any successful download, Marcar stores a new timestamp whatever the reply says.
 * A failed download returns false without storing one, so the next call retries.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ventfreedom.Core;

/// <summary>
/// Checagem diária de revogação: consulta o servidor no máximo uma vez a cada
/// 24 horas, e a licença só é desativada quando o servidor responde que foi revogada.
/// </summary>
public static class Revogacao
{
    const string Produto = "ventwin";
    const string Robo = "https://licencas.example/api/situacao";
    const string RegPath = @"Software\Ventfreedom";

    public static async Task<bool> ConferirAsync(bool forcar = false)
    {
        var chave = Licensing.Current;
        if (chave is null || chave.Type == "dono" || string.IsNullOrEmpty(chave.Id)) return false;
        // forcar skips only the 24-hour wait, not the license checks above.
        if (!forcar && !Venceu()) return false;

        string json;
        try
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using var cliente = new WebClient();
            cliente.Headers[HttpRequestHeader.UserAgent] = "Ventfreedom/" + typeof(Revogacao).Assembly.GetName().Version;
            // O ID vai em minúsculas na consulta.
            var url = Robo + "?produto=" + Produto + "&id=" + Uri.EscapeDataString(chave.Id.ToLowerInvariant());
            json = await cliente.DownloadStringTaskAsync(new Uri(url)).ConfigureAwait(false);
        }
        catch { return false; }
        Marcar();

        if (!Revogada(json)) return false;
        Licensing.Deactivate();
        return true;
    }

    /// <summary>
    /// Spaces are stripped before matching, so "situacao": "revogada" also counts; an empty reply
    /// never does.
    /// </summary>
    public static bool Revogada(string json) =>
        !string.IsNullOrEmpty(json) && json.Replace(" ", "").Contains("\"situacao\":\"revogada\"");

    static bool Venceu()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RegPath);
            // A missing key or value, or an unparseable timestamp, counts as due.
            return k?.GetValue("UltimaConferencia") is not string txt
                || !DateTime.TryParse(txt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var quando)
                || DateTime.UtcNow - quando >= TimeSpan.FromHours(24);
        }
        catch { return true; }
    }

    static void Marcar()
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RegPath);
            k.SetValue("UltimaConferencia", DateTime.UtcNow.ToString("o"));
        }
        catch { }
    }
}
