namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// A browser the search extension can be installed into. The lower-cased name is what the
    /// pixels carry, e.g. "chrome".
    /// </summary>
    public enum ExtensionTarget
    {
        Chrome,
        Edge,
        Firefox,
    }

    /// <summary>
    /// Why an extension install was skipped rather than attempted or failed.
    /// </summary>
    public enum SkipReason
    {
        UserDeclinedElevation,
        FirefoxExecutableNotFound,
    }

    /// <summary>
    /// Where a browser policy key is written: AllUsers is HKLM, CurrentUser is HKCU.
    /// </summary>
    public enum RegistryScope
    {
        AllUsers,
        CurrentUser,
    }

    public static class RegistryScopeExtensions
    {
        /// <summary>
        /// The root name that reg.exe accepts, e.g. "HKLM".
        /// </summary>
        public static string ToRootKeyName(this RegistryScope scope)
            => scope == RegistryScope.CurrentUser ? "HKCU" : "HKLM";
    }
}
