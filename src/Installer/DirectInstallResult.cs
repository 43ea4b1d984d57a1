namespace LorveDor.Installer.Installer
{
    public enum DirectInstallResult
    {
        /// <summary>
        /// The default value, meaning no outcome has been set. Per the member docs, only Failed
        /// leads to the MSIX fallback.
        /// </summary>
        None,

        /// <summary>Bundle downloaded, MSIX deployed, and attribution was applied. Installation already performed.</summary>
        Installed,

        /// <summary>Bundle downloaded and MSIX deployed, but attribution already processed — skipped.</summary>
        InstalledWithoutAttribution,

        /// <summary>Browser already installed or up-to-date.</summary>
        Skipped,

        /// <summary>Download failed or attribution PUT failed — fall back to MSIX install.</summary>
        Failed
    }
}
