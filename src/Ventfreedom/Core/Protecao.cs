using System;
using System.IO;
using System.Linq;

namespace Ventfreedom.Core;

/// <summary>
/// Recupera espaço apagando lixo do próprio usuário. Tudo que chega à lixeira
/// passa por CanRemove, e a lista de permissões é quem manda: o que não estiver
/// nela, fica.
/// </summary>
public static class Protection
{
    /// <summary>
    /// Trailing separator removed so the "\\" appended below never doubles it.
    /// </summary>
    static string Env(Environment.SpecialFolder f) => Environment.GetFolderPath(f).TrimEnd(Path.DirectorySeparatorChar);

    public static readonly string Windows = Env(Environment.SpecialFolder.Windows);
    public static readonly string ProgramFiles = Env(Environment.SpecialFolder.ProgramFiles);
    public static readonly string ProgramFilesX86 = Env(Environment.SpecialFolder.ProgramFilesX86);
    public static readonly string ProgramData = Env(Environment.SpecialFolder.CommonApplicationData);
    public static readonly string AppData = Env(Environment.SpecialFolder.ApplicationData);
    public static readonly string LocalAppData = Env(Environment.SpecialFolder.LocalApplicationData);
    public static readonly string UserProfile = Env(Environment.SpecialFolder.UserProfile);
    public static readonly string LocalLow = Path.Combine(UserProfile, @"AppData\LocalLow");
    /// <summary>
    /// Drive letter only, e.g. "C:\" becomes "C:".
    /// </summary>
    public static readonly string SystemDrive = Path.GetPathRoot(Windows)!.TrimEnd(Path.DirectorySeparatorChar);
    static readonly string OwnDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

    /// <summary>Raízes do Windows: tudo dentro é do sistema, sem exceção.</summary>
    static readonly string[] ForbiddenPrefixes =
    {
        Windows + "\\",
        SystemDrive + @"\Recovery",
        SystemDrive + @"\System Volume Information",
        SystemDrive + @"\$Recycle.Bin",
        SystemDrive + @"\Boot",
        SystemDrive + @"\EFI",
        ProgramFiles + @"\WindowsApps",
        ProgramFiles + @"\Windows Defender",
        ProgramFiles + @"\Windows Security",
        ProgramFiles + @"\Common Files\microsoft shared",
        ProgramData + @"\Microsoft\Windows\",
        ProgramData + @"\Microsoft\Windows Defender",
        LocalAppData + @"\Microsoft\Windows\",
        AppData + @"\Microsoft\Windows\",
        LocalAppData + @"\Packages\Microsoft.",
    };

    /// <summary>
    /// Estes caminhos exatos NÃO entram, mas subpastas e arquivos dentro deles
    /// entram normalmente.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> ForbiddenExact = new(StringComparer.OrdinalIgnoreCase)
    {
        SystemDrive, SystemDrive + "\\", Windows, ProgramFiles, ProgramFilesX86, ProgramData,
        UserProfile, AppData, LocalAppData, LocalLow,
        Path.Combine(LocalAppData, "Programs"),
        Path.Combine(LocalAppData, "Temp"),
        Path.Combine(ProgramFiles, "Common Files"),
        Path.Combine(ProgramFilesX86, "Common Files"),
        Path.Combine(UserProfile, "Desktop"), Path.Combine(UserProfile, "Documents"),
        Path.Combine(UserProfile, "Downloads"), Path.Combine(UserProfile, "AppData"),
        Path.Combine(AppData, "Microsoft"), Path.Combine(LocalAppData, "Microsoft"), Path.Combine(ProgramData, "Microsoft"),
        Path.Combine(LocalAppData, "Packages"),
        Path.Combine(AppData, @"Microsoft\Windows\Start Menu\Programs"),
        Path.Combine(ProgramData, @"Microsoft\Windows\Start Menu\Programs"),
    };

    /// <summary>
    /// Pais cujo conteúdo direto pode sair mesmo dentro de áreas protegidas:
    /// Temp e Prefetch do Windows, Recentes e os relatórios do WER.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> AllowedParents = new(StringComparer.OrdinalIgnoreCase)
    {
        Path.Combine(Windows, "Temp"),
        Path.Combine(Windows, "Prefetch"),
        Path.Combine(AppData, @"Microsoft\Windows\Recent"),
        Path.Combine(AppData, @"Microsoft\Windows\Recent\AutomaticDestinations"),
        Path.Combine(AppData, @"Microsoft\Windows\Recent\CustomDestinations"),
        Path.Combine(LocalAppData, @"Microsoft\Windows\WER\ReportArchive"),
        Path.Combine(LocalAppData, @"Microsoft\Windows\WER\ReportQueue"),
    };

    /// <summary>
    /// Nestes pais só arquivos saem; as pastas dentro deles são do sistema.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> FilesOnlyParents = new(StringComparer.OrdinalIgnoreCase)
    {
        Path.Combine(Windows, "Prefetch"),
        Path.Combine(AppData, @"Microsoft\Windows\Recent"),
        Path.Combine(AppData, @"Microsoft\Windows\Recent\AutomaticDestinations"),
        Path.Combine(AppData, @"Microsoft\Windows\Recent\CustomDestinations"),
    };

    public static (bool ok, string why) CanRemove(string? rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath)) return (false, "Caminho inválido");
        // Caminhos com aspas, pipe, menor ou maior ficam de fora.
        if (rawPath.Any(c => char.IsControl(c) || c is '"' or '|' or '<' or '>')) return (false, "Nome com caracteres inválidos");
        // Forward slashes are normalised first so "//server" is caught like "\\server", along with
        // device paths such as "\\?\".
        if (rawPath.Replace('/', '\\').StartsWith(@"\\")) return (false, "Caminhos de rede não são removidos");

        string path;
        // Resolved before any list lookup, so ".." segments cannot step from an allowed folder
        // into a protected one.
        try { path = Path.GetFullPath(rawPath).TrimEnd(Path.DirectorySeparatorChar); }
        catch { return (false, "Caminho inválido"); }

        // Nunca a raiz inteira de unidade nem algo só um ponto perto dela.
        if (path.Length < 4 || path.Count(c => c == '\\') < 2) return (false, "Caminho inválido");

        string parent = Path.GetDirectoryName(path) ?? "";
        // Checked before the forbidden prefixes, which would otherwise block Windows\Temp and the
        // rest. Only direct children qualify; deeper items fall through to the normal checks.
        if (AllowedParents.Contains(parent) && !ForbiddenExact.Contains(path))
        {
            // No Prefetch e em Recentes, pasta é objeto do sistema, não lixo.
            if (FilesOnlyParents.Contains(parent) && Directory.Exists(path)) return (false, "Pasta do sistema");
            return (true, null);
        }

        if (ForbiddenExact.Contains(path)) return (false, "Pasta do sistema");
        // The appended separator lets a prefix ending in "\" also match the folder itself, e.g.
        // ProgramData\Microsoft\Windows.
        if (ForbiddenPrefixes.Any(p => (path + "\\").StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return (false, "Área protegida do Windows");
        // A própria pasta do programa, qualquer pasta acima dela ou qualquer
        // caminho com o nome dele.
        if (path.Equals(OwnDir, StringComparison.OrdinalIgnoreCase)
            || OwnDir.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)
            || path.IndexOf("Ventfreedom", StringComparison.OrdinalIgnoreCase) >= 0)
            return (false, "O próprio Ventfreedom");

        // Arquivo de sistema ou link (pode levar a outra pasta) também ficam.
        try
        {
            var attrs = File.GetAttributes(path);
            // Only system files are refused; a directory with the System attribute goes on to the
            // reparse check.
            if ((attrs & FileAttributes.System) != 0 && (attrs & FileAttributes.Directory) == 0) return (false, "Arquivo de sistema");
            // Applies to files and directories alike, so a junction is never removed or followed
            // from here.
            if ((attrs & FileAttributes.ReparsePoint) != 0) return (false, "Link simbólico (ignorado)");
        }
        catch { } // inacessível agora: segue adiante.

        return (true, null);
    }

    static readonly string[] ForbiddenRegistryPrefixes =
    {
        @"HKLM\SOFTWARE\Microsoft", @"HKLM\SOFTWARE\WOW6432Node\Microsoft",
        @"HKLM\SOFTWARE\Classes", @"HKLM\SOFTWARE\Policies", @"HKLM\SYSTEM",
        @"HKCU\Software\Microsoft", @"HKCU\Software\Classes", @"HKCU\Software\Policies",
        @"HKLM\SOFTWARE\WOW6432Node\Classes", @"HKLM\SOFTWARE\WOW6432Node\Policies",
    };

    static readonly string[] AllowedUninstallRoots =
    {
        @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\",
        @"HKLM\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\",
        @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\",
    };

    /// <summary>
    /// Uma chave de registro pode sair se for filha de uma raiz de desinstalação;
    /// fora delas, nunca raízes, áreas protegidas do Windows nem o próprio programa.
    /// </summary>
    public static (bool ok, string why) CanRemoveRegistry(string key)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Any(c => char.IsControl(c) || c == '"'))
            return (false, "Chave inválida");

        // Must run before the forbidden prefixes, since these roots lie under
        // HKLM\SOFTWARE\Microsoft. The length test accepts only subkeys; a root itself falls
        // through and is refused as protected.
        foreach (var root in AllowedUninstallRoots)
            if (key.StartsWith(root, StringComparison.OrdinalIgnoreCase) && key.Length > root.Length)
                return (true, null);

        // Refuses hive-level keys such as "HKCU\Software", which has only one separator.
        if (key.Count(c => c == '\\') < 2) return (false, "Chave raiz do registro");
        if (ForbiddenRegistryPrefixes.Any(p => key.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            return (false, "Chave protegida do Windows");
        if (key.IndexOf("Ventfreedom", StringComparison.OrdinalIgnoreCase) >= 0) return (false, "O próprio Ventfreedom");
        return (true, null);
    }
}
