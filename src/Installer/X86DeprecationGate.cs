namespace LorveDor.Installer.Installer;

using System.Diagnostics;
using System.Runtime.InteropServices;
using Pixels;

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
    /// Only x86 on Windows 10 build 19041 or later is refused. Older builds, x64 and Arm64 always
    /// continue.
    /// </summary>
    public bool ShouldRefuseInstall()
    {
        // Only relevant on Windows 10 build 19041 and later.
        if (this.operatingSystemProvider.Version < new Version(10, 0, 19041, 0))
            return false;

        try
        {
            return this.operatingSystemProvider.Architecture == Architecture.X86;
        }
        catch (Exception ex)
        {
            Trace.WriteLine($"Architecture check failed, continuing to the installer: {ex}", "LorveDor-Installer-LorveDor.exe-X86DeprecationGate");
            this.pixelService.SendPixelAsync(ProgressPixel.WithException(ex, AppState.ArchitectureCheckFailed, 0u)).FireAndForgetSafe();
            return false;
        }
    }
}
