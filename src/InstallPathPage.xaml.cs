/*
 * Wizard page that shows the install root and lets the user pick a different folder. A choice
 * updates InstallSettings.InstallRoot and at once creates the directory given by InstallTempRoot.
 * A second button opens the main window's proxy page. All navigation checks allow moving on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;


namespace CSInstaller
{
	/// <summary>
	/// InstallPathPage.xaml 的交互逻辑
	/// </summary>
	public partial class InstallPathPage : Page, WizardPage
	{
		MainWindow mMain;
		public InstallPathPage(MainWindow mw)
		{
			this.mMain = mw;
			this.InitializeComponent();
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
			// Reloads the label each time the page appears, so a root set elsewhere shows up.
			InstallPath.Content = InstallSettings.InstallRoot;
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

		private void BrowseTreeBtn_Click(object sender, RoutedEventArgs e)
		{
            System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.ShowNewFolderButton = false;
			System.Windows.Forms.DialogResult dialogResult = folderBrowserDialog.ShowDialog();
			if (dialogResult == System.Windows.Forms.DialogResult.OK)
			{
				InstallPath.Content = folderBrowserDialog.SelectedPath;
				// The label keeps the raw selection, while the stored root drops trailing
				// backslashes, so "D:\Apps\" is stored as "D:\Apps".
				InstallSettings.InstallRoot = folderBrowserDialog.SelectedPath.TrimEnd(new char[] { '\\' });
                // InstallTempRoot is read after InstallRoot is set; CreateDirectory does nothing
                // if the folder already exists.
                Directory.CreateDirectory(InstallSettings.InstallTempRoot);
			}

		}

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Hands control to MainWindow, which covers this page until CancelConfigProxy restores
            // it.
            mMain.ConfigProxy();
        }
	}
}
