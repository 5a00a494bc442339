namespace Ventfreedom.Core
{
    // Tamanhos como a pessoa lê: "512 MB", "1,5 GB", no formato de número do idioma.
    public static class Format
    {
        public static string Memory(ulong bytes)
        {
            double mb = bytes / 1048576.0;
            return mb < 1024 ? mb.ToString("0") + " MB" : (mb / 1024).ToString("0.0") + " GB";
        }
    }
}
