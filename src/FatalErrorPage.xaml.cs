/*
 * Error page that shows a subject and message passed in through ShowError. Every navigation and
 * lifecycle check returns true, so it never holds the wizard back.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for FatalErrorPage.xaml
    /// </summary>
    public partial class FatalErrorPage : Page, WizardPage
    {
        public FatalErrorPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each call replaces both texts, so a caller must pass the subject again even when only
        /// the message changes.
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
