using System.Collections.Generic;
using LorveDor.Installer.Config;

namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Results holds only the requested targets. A missing key means that browser was not
    /// attempted.
    /// </summary>
    public sealed class ExtensionSideloadOutcome
    {
        public ExtensionSideloadOutcome(IReadOnlyDictionary<ExtensionTarget, ExtensionInstallResult> results, RegistryScope? edgeScope)
        {
            Results = results;
            EdgeScope = edgeScope;
        }

        public IReadOnlyDictionary<ExtensionTarget, ExtensionInstallResult> Results { get; }

        /// <summary>
        /// Resolved scope for the Edge policy, or null when Edge was not installed this run.
        /// </summary>
        public RegistryScope? EdgeScope { get; }
    }
}
