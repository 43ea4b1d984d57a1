/*
 * Abstracts the source of unhandled-exception notifications behind an interface.
 */
using System;
using System.Windows.Threading;

namespace LorveDor.Installer.CrashReporting
{
    public interface IAppDomain
    {
        event UnhandledExceptionEventHandler UnhandledException;
    }
}
