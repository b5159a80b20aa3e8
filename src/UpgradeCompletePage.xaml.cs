/*
 * Upgrade completion page whose subject and message are set through ShowError; every navigation
 * and lifecycle check returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for UpgradeCompletePage.xaml
    /// </summary>
    public partial class UpgradeCompletePage : Page , WizardPage
    {
        public UpgradeCompletePage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each call replaces both texts, so the last call wins.
        /// </summary>
        public void ShowError(string Subject, string Text)
        {
            ErrorSubject.Text = Subject;
            ErrorText.Text = Text;
        }

        public bool CanNext()
        {
            return true;
        }

        public bool CanPrevious()
        {
            return true;
        }

        public bool OnShow()
        {
            return true;
        }

        public bool OnHide()
        {
            return true;
        }

        public bool OnRetry()
        {
            return true;
        }
    }
}
