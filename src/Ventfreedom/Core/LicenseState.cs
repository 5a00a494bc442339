namespace Ventfreedom.Core
{
    /// <summary>Versão grátis ou licenciada, ver <see cref="Licensing.State"/>.</summary>
    public enum LicenseState { Free, Licensed }
}
