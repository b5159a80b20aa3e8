/*
 * Proxy settings form that copies the InstallSettings proxy fields into its controls when built
 * and writes them back on Save. Both Save and Cancel return control through
 * MainWindow.CancelConfigProxy. Nothing is validated here; the values are used only when GetProxy
 * builds a proxy.
 */
using System.Windows;
using System.Windows.Controls;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for ProxyPage.xaml
    /// </summary>
    public partial class ProxyPage : Page , WizardPage
    {
        private MainWindow mMain;

        /// <summary>
        /// The settings are read only once, at construction, so changes made elsewhere afterwards
        /// appear only on a newly built page.
        /// </summary>
        public ProxyPage(MainWindow mw)
        {
            InitializeComponent();
            this.mMain = mw;

            UseProxy.IsChecked = InstallSettings.UseProxy;
            Addr.Text = InstallSettings.PorxyAddr;
            Port.Text = InstallSettings.ProxyPort;

            UserName.Text = InstallSettings.ProxyUser;
            Password.Text = InstallSettings.ProxyPwd;

            ByPassList.Text = InstallSettings.ProxyByPass;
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

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            mMain.CancelConfigProxy();
        }

        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            // The port is stored as typed text. A non-numeric port surfaces later, when GetProxy
            // swallows the parse failure and returns no proxy.
            InstallSettings.UseProxy = UseProxy.IsChecked.Value;
            InstallSettings.PorxyAddr = Addr.Text;
            InstallSettings.ProxyPort = Port.Text;

            InstallSettings.ProxyUser = UserName.Text;
            InstallSettings.ProxyPwd = Password.Text;

            InstallSettings.ProxyByPass = ByPassList.Text;


            mMain.CancelConfigProxy();

        }

       
    }
}
