/*
 * Reports one deployment's outcome: error text, the error as an exception, and whether
 * registration happened.
 */
using System;

namespace LorveDor.Installer.Installer
{
    public interface IDeploymentResult
    {
        string ErrorText { get; }
        Exception ExtendedErrorCode { get; }
        bool IsRegistered { get; }
    }
}
