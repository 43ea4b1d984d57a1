using System.Windows;
using LorveDor.Installer.Pixels;
using Application = System.Windows.Application;

namespace LorveDor.Installer
{
    /// <summary>
    /// Factory interface that creates a fully-wired X86DeprecationWindow with all dependencies.
    /// </summary>
    public interface IX86DeprecationViewFactory
    {
        /// <summary>
        /// Returns a plain WPF Window, so callers need no reference to the concrete window type.
        /// </summary>
        Window Create();
    }
}
