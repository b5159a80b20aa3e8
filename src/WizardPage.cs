/*
 * Callbacks MainWindow uses to navigate the wizard pages, plus an enum naming three numbered site
 * choices.
 */
namespace CSInstaller
{
    public interface WizardPage
    {
        bool CanNext();
        bool CanPrevious();
        bool OnShow();
        bool OnHide();
        bool OnRetry();
    }

    public enum TallanorSite
    {
        DefaultWebSite = 0,
        Local8080 = 1,
        Quota8081 = 2
    }
}
