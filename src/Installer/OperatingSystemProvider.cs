namespace LorveDor.Installer.Installer;

using System.Runtime.InteropServices;
using BITS;

public class OperatingSystemProvider : IOperatingSystemProvider
{
    public Version Version => Environment.OSVersion.Version;

    /// <summary>
    /// Read on every access. X86DeprecationGate catches any exception this throws.
    /// </summary>
    public Architecture Architecture => BITS.RuntimeInformationProvider.OSArchitecture;
}
