/*
 * Picks the splash title: the welcome title after an install, otherwise the general splash title.
 */
namespace LorveDor.Installer
{
    public class SplashView2ViewModel
    {
        public SplashView2ViewModel(bool postInstall)
        {
            WelcomeTitle = postInstall
                ? Properties.Strings.SplashWelcomeTitle
                : Properties.Strings.SplashTitle;
        }

        public string WelcomeTitle { get; }
    }
}
