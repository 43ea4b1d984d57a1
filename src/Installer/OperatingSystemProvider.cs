/*
 * Supplies the OS version from Environment.OSVersion and the architecture from
 * RuntimeInformationProvider, which X86DeprecationGate reads to refuse x86 installs.
 */
using System;
using System.Runtime.InteropServices;
using LorveDor.Installer.Installer.BITS;

namespace LorveDor.Installer.Installer;

public class OperatingSystemProvider : IOperatingSystemProvider
{
    /// <inheritdoc/>
    public Version Version => Environment.OSVersion.Version;

    public Architecture Architecture => RuntimeInformationProvider.OSArchitecture;
}
