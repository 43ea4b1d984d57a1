/*
 * Wraps command-line arguments and special-folder lookup so callers can be given other values.
 */
using System;

namespace LorveDor.Installer.Installer
{
    public interface IEnvironmentProvider
    {
        string[] GetCommandLineArgs();
        string GetFolderPath(Environment.SpecialFolder folder);
    }
}
