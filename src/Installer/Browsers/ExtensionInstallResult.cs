namespace LorveDor.Installer.Installer.Browsers
{
    /// <summary>
    /// Deferred means commands were queued and the real outcome waits on the elevation flush.
    /// </summary>
    public abstract class ExtensionInstallResult
    {
        public sealed class Succeeded : ExtensionInstallResult { }

        public sealed class Skipped : ExtensionInstallResult
        {
            public Skipped(SkipReason reason) => Reason = reason;
            public SkipReason Reason { get; }
        }

        public sealed class Deferred : ExtensionInstallResult { }

        public sealed class Failed : ExtensionInstallResult
        {
            public Failed(string errorMessage, int errorCode)
            {
                ErrorMessage = errorMessage;
                ErrorCode = errorCode;
            }

            public string ErrorMessage { get; }
            /// <summary>
            /// 0 when no system error code applies, as with an invalid extension ID.
            /// </summary>
            public int ErrorCode { get; }
        }
    }
}
