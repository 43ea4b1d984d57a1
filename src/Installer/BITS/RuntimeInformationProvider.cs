using System.Runtime.InteropServices;

namespace LorveDor.Installer.Installer.BITS
{
    public static class RuntimeInformationProvider
    {
        /// <summary>
        /// The native OS architecture, also when the process runs under WOW64 or ARM64 emulation.
        /// </summary>
        public static Architecture OSArchitecture => RuntimeInformation.OSArchitecture;
    }
}
