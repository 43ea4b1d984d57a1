namespace LorveDor.Installer;

/// <summary>
/// Prefix of the trace categories, e.g. "LorveDor-Installer-LorveDor.exe-X86DeprecationGate".
/// </summary>
internal static class ProgressFile
{
    public const string ClassName = App.Name;
}
