/*
 * Completion page that shows a subject and message and never blocks the wizard, since every
 * navigation and lifecycle check returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for CompletePage.xaml
    /// </summary>
    public partial class CompletePage : Page , WizardPage
    {

        public CompletePage() 
        {
            InitializeComponent();
            // SystemReady is read only once, when the page is built, so setting it afterwards
            // leaves the layout's text in place. A later ShowError call overwrites this message.
            if (InstallSettings.SystemReady)
            {
                ErrorText.Text = "Click 'Launch' button below to continue configure. If the page does not show properly, restart the computer.";
            }
        }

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
