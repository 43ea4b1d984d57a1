/*
 * Defines a splash view with show, error and close calls, a factory with an optional post-install
 * flag, and the pill animation states.
 */
using LorveDor.Installer.Pixels;

namespace LorveDor.Installer
{
    public interface ISplashView
    {
        void Show();
        void ShowError();
        void Close();
    }

    public interface ISplashViewFactory
    {
        ISplashView Create(bool postInstall = false);
    }

    public enum PillAnimationState
    {
        Default,
        Idle,
        Active,
        Complete
    }
}
