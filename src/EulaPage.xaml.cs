/*
 * Shows the license text from the embedded Eula resource in a read-only rich text box. Forward
 * navigation is blocked until the consent box is checked: a refused attempt colours the box red,
 * and an accepted one turns it grey.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for EulaPage.xaml
    /// </summary>
    public partial class EulaPage : Page , WizardPage
    {

        public EulaPage()
        {
            InitializeComponent();
            // The resource string is turned into bytes using the default code page, then loaded as
            // RTF into the selection of the newly built box.
            MemoryStream stream = new MemoryStream(Encoding.Default.GetBytes(CSInstaller.Properties.Resources.Eula));
            richTextBox.Selection.Load(stream, DataFormats.Rtf);
            richTextBox.IsReadOnly = true;

        }

        public bool CanNext()
        {
            // CanNext is the only check on this page that can refuse, so the wizard cannot move
            // past it without consent.
            if (consentCheckbox.IsChecked.Value)
            {
                consentCheckbox.Foreground = new SolidColorBrush(Colors.DarkGray);
                return true;
            }
            else
            {
                consentCheckbox.Foreground = new SolidColorBrush(Colors.Red);
                return false;
            }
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

        private void consentCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the box resets the red warning to black at once. Unchecking it leaves the
            // current colour as it is.
            if (consentCheckbox.IsChecked.Value)
            {
                consentCheckbox.Foreground = new SolidColorBrush(Colors.Black);
            }
        }

        public bool OnRetry()
        {
            return true;
        }
    }
}
