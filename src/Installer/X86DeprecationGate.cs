using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer.Installer;

/// <summary>
/// Blocks installs on x86 for OS builds at or above 19041, and reports failures of the architecture
/// check.
/// </summary>
public class X86DeprecationGate : IX86DeprecationGate
{
    private const string ClassName = nameof(X86DeprecationGate);

    private readonly IOperatingSystemProvider operatingSystemProvider;
    private readonly IPixelService pixelService;

    public X86DeprecationGate(IOperatingSystemProvider operatingSystemProvider, IPixelService pixelService)
    {
        this.operatingSystemProvider = operatingSystemProvider;
        this.pixelService = pixelService;
    }

    /// <summary>
    /// Returns whether the installer run should refuse the install: on Windows
    /// 10.0.19041 or later, the install is refused when the OS architecture is x86.
    /// Only x86 on Windows 10 build 19041 or later is refused. Older builds, x64 and Arm64 always
    /// continue.
    /// </summary>
    public bool ShouldRefuseInstall()
    {
        // Builds below 10.0.19041 are never refused, whatever their architecture.
        if (operatingSystemProvider.Version < new Version("10.0.19041.0")) return false;

        try
        {
            // Roslyn will complain about this check, when building for both ARM64 and x64 - unless we suppress the warning:
#pragma warning disable CA1416 // Validate platform compatibility (check done above)
            return operatingSystemProvider.Architecture == Architecture.X86;
#pragma warning restore CA1416 // Validate platform compatibility
        }
        catch (Exception e)
        {
            // Fail open: report the failure and continue with the install.
            Trace.WriteLine(
                $"Architecture check failed, continuing to the installer: {e}",
                $"{ProgressFile.ClassName}-{ClassName}");
            pixelService.SendPixelAsync(ProgressPixel.WithException(e, AppState.ArchitectureCheckFailed, 0))
                .FireAndForgetSafe();
            return false;
        }
    }
}
