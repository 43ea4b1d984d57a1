/*
 * Supplies the texts of the x86 deprecation message and an action that opens its help page.
 */
namespace LorveDor.Installer
{
    public interface IX86DeprecationViewModel
    {
        string TitleText { get; }
        string MessageText { get; }
        string DismissText { get; }
        void OpenHelpPage();
    }
}
