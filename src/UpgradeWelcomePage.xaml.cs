using System.Windows;
using System.Windows.Controls;

namespace CSInstaller
{
	/// <summary>
	/// UpgradeWelcomePage.xaml 的交互逻辑
	/// </summary>
	public partial class UpgradeWelcomePage : Page, WizardPage
	{
		public UpgradeWelcomePage()
		{
			this.InitializeComponent();

			// Read once, at construction. A later change to the settings is not reflected on this
			// page.
			BuildNo.Text = "Build: " + InstallSettings.PackageVersion;
			Copyright.Text = InstallSettings.CopyRight;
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
