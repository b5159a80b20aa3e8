/*
 * Hosts the installer wizard. On construction it checks the Windows version, queues named install
 * or upgrade steps into the shared static task list, and builds the page sequence. That sequence
 * depends on whether this is a new installation, a silent install, or one whose EULA is already
 * accepted. Back and Next move an index through the pages; each move asks the current page through
 * WizardPage whether it may leave, and calls OnHide and OnShow around it. Public callbacks such as
 * OnInstallCompleted, OnInstallFailed and ConfigProxy change the buttons and the shown page
 * outside that sequence.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Diagnostics;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;

namespace CSInstaller
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static and public, so other classes can reach the queue; tasks keep the order in which
        /// the Prepare methods add them.
        /// </summary>
        public static List<InstallTask> mTaskList = new List<InstallTask>();

        /// <summary>
        /// Index into mPages of the page on screen; only SetPage assigns it.
        /// </summary>
        int mPageIndex = 0;
        List<Page> mPages = new List<Page>();

        /// <summary>
        /// OS flags set by CheckOSVersion and read by PrepareNewInstallationTasks to choose the IIS
        /// step.
        /// </summary>
        bool Server2012AndAbove = false;
        bool Windows8AndAbove = false;
        bool Server2008 = false;
        bool Server2008R2 = false;
        bool Windows7 = false;
        bool Windows8 = false;
        bool Windows81 = false;
        bool Windows10 = false;
        /// <summary>
        /// Once set, Cancel closes the window without asking for confirmation.
        /// </summary>
        bool InstallCompleted = false;

        public MainWindow()
        {
            InitializeComponent();

            // Tasks are queued before any page is built. If the OS check fails, no tasks are
            // queued and no page is built, so its error page stays.
            if (!PrepareTask())
                return;

            // For a new, non-silent install with the EULA not yet accepted, the pages are Welcome,
            // Eula, InstallPath, TaskList and Commit: five in all.
            if (InstallSettings.NewInstallation)
            {
                if (!InstallSettings.SilentInstall)
                    mPages.Add(new WelcomePage());

                if (!InstallSettings.AcceptEula)
                    mPages.Add(new EulaPage());

                if (!InstallSettings.SilentInstall)
                {
                    mPages.Add(new InstallPathPage(this));
                    mPages.Add(new TaskList());
                }

                CommitPage cp = new CommitPage(this);
                mPages.Add(cp);

                // The commit page is alone only when the install is silent and the EULA is
                // accepted. No Next click will ever reach it, so its OnShow is called here, and
                // silent mode hides the window.
                if (mPages.Count == 1)
                {
                    cp.OnShow();

                    if (InstallSettings.SilentInstall)
                    {
                        Hide();
                    }
                } 
            }
            else
            {
                if (!InstallSettings.SilentInstall)
                    mPages.Add(new UpgradeWelcomePage());

                if (!InstallSettings.AcceptEula)
                    mPages.Add(new EulaPage());

                if (!InstallSettings.SilentInstall)
                {
                    mPages.Add(new TaskList());
                }

                CommitPage cp = new CommitPage(this);
                mPages.Add(cp);

                if (mPages.Count == 1)
                {
                    cp.OnShow();

                    if (InstallSettings.SilentInstall)
                    {
                        Hide();
                    }
                }
            }

            SetPage(0);
        }

        /// <summary>
        /// Passed to the shlwapi IsOS call to ask whether the system is any server edition.
        /// </summary>
        const int OS_ANYSERVER = 29;

        [DllImport("shlwapi.dll")]
        static extern bool IsOS(int os);

        private bool CheckOSVersion()
        {
            Version v = System.Environment.OSVersion.Version;

            // Major versions below 6 and version 6.0 are rejected before any flag is set.
            if (v.Major < 6)//not win seven and above
            {
                ShowError("OS NOT SUPPORTED", "This version of operating system is not currently supported");
                return false;
            }
            else if (v.Major == 6 &&
                v.Minor == 0) //vista
            {
                ShowError("OS NOT SUPPORTED", "This version of operating system is not currently supported");
                return false;
            }

            // Server and client editions share version numbers; the product type tells them apart.
            bool server = IsOS(OS_ANYSERVER);

            //server start here

            if (v.Major == 6 && v.Minor >= 2 && server)
            {
                Server2012AndAbove = true;
            }

            if (v.Major >= 10 && server)
            {
                Server2012AndAbove = true;
            }

            // Version 6.1 on a server sets its flag and then fails the check.
            if (v.Major == 6 && v.Minor == 1 && server)
            {
                Server2008R2 = true;

                ShowError("OS NOT SUPPORTED", "This version of operating system is not currently supported");
                return false;
            }

            if (v.Major == 6 && v.Minor == 0 && server)
            {
                Server2008 = true;

                ShowError("OS NOT SUPPORTED", "This version of operating system is not currently supported");
                return false;
            }

            //client start here

            if (v.Major == 6 && v.Minor == 1 && !server)
            {
                Windows7 = true;
            }

            if (v.Major == 6 && v.Minor == 2 && !server)
            {
                Windows8 = true;
            }

            if (v.Major == 6 && v.Minor == 3 && !server)
            {
                Windows81 = true;
            }

            if (v.Major >= 10 && !server)
            {
                Windows10 = true;
            }

            // For clients, any version from 6.2 upward counts as Windows 8 or later.
            if (!server)
            {
                if (v.Major > 6)
                {
                    Windows8AndAbove = true;
                }

                if (v.Major == 6 && v.Minor >= 2)
                {
                    Windows8AndAbove = true;
                }
            }

            return true;
        }

        /// <summary>
        /// Replaces the current page with an error page and hides Back and Next, leaving Cancel as
        /// the way out; CheckOSVersion calls it before any wizard page exists.
        /// </summary>
        public void ShowError(string Subject, string Text)
        {
            FatalErrorPage fep = new FatalErrorPage();
            fep.ShowError(Subject, Text);

            ButtonBack.Visibility = Visibility.Hidden;
            ButtonNext.Visibility = Visibility.Hidden;
            WizardFrame.Navigate(fep);
        }

        private bool PrepareTask()
        {
            if (!CheckOSVersion())
                return false;

            // If either URL is missing, the discovery task is queued first, ahead of the download
            // steps that need those URLs.
            if (string.IsNullOrEmpty(InstallSettings.PackageUrl) ||
                string.IsNullOrEmpty(InstallSettings.UpgradePackageUrl))
                AddTask("DiscoverInfo", "Retrieve configuration information", "");

            if (InstallSettings.NewInstallation)
                PrepareNewInstallationTasks();
            else
                PrepareUpgradeTasks();
            return true;
        }

        void PrepareNewInstallationTasks()
        {
            // The .NET step is queued only when the check reports .NET 4.5 absent; "NETFx4" goes
            // in as its parameter.
            if (!InstallUtils.IsDotNet45Installed())
                AddTask("StartDismCmdProcessEx", "Install .Net 4.5", "NETFx4");

            // At most one IIS step is queued, chosen in this order. A server on 2012 or later gets
            // ConfigIIS2012, and a Windows 7 client gets ConfigIISWin7; with no flag set, no IIS
            // step is added.
            if (Server2008)
            {
                AddTask("ConfigIIS2008", "Check and install IIS web server", "");
            }
            else if (Server2008R2)
            {
                AddTask("ConfigIIS2008R2", "Check and install IIS web server", "");
            }
            else if (Server2012AndAbove || Windows8AndAbove)
            {
                AddTask("ConfigIIS2012", "Check and install IIS web server", "");
            }
            else if (Windows7)
            {
                AddTask("ConfigIISWin7", "Check and install IIS web server", "");
            }

            AddTask("DOWNLOADGCE", "Download " + InstallSettings.ProductName + " package", "");
            AddTask("INSTALLGCE", "Install " + InstallSettings.ProductName + " package", "");
            AddTask("INITIIS", "Configure web applications", "");
            AddTask("PRECOMPILE", "Compile web applications", "");
            AddTask("FINALIZE", "Finalize the installation", "");            
        }

        void PrepareUpgradeTasks()
        {
            // The service is stopped before any files are replaced and restarted only after the
            // web server is started again; precompiling and finalizing follow.
            AddTask("STOPSVC", "Stop Cloud Monitor", "GCMon");

            AddTask("DOWNLOADPACKAGE", "Download upgrade package", "");
            AddTask("UNZIPPACKAGE", "Extract upgrade package", "");
            AddTask("STOPIIS", "Stop web server", "");
            AddTask("UPGRADEPACKAGE", "Upgrade the product", "");
            AddTask("STARTIIS", "Start web server", "");
            AddTask("STARTSVC", "Start Cloud Monitor", "GCMon");

            AddTask("PRECOMPILE", "Compile web applications", "");
            AddTask("FINALIZEUPGRADE", "Finalize the upgrade", "GCMon");
        }

        void AddTask(string Name, string Desc, string Para1)
        {
            mTaskList.Add(new InstallTask(Name, Desc, Para1));
        }

        /// <summary>
        /// Button rules: page 0 hides Back. The second-to-last page labels Next as Install or
        /// Upgrade, because Next there moves to the commit page. The last page hides Back and Next.
        /// With five pages, index 3 shows "Install" and index 4 hides both.
        /// </summary>
        void SetPage(int index)
        {
            mPageIndex = index;

            if (mPageIndex == 0)
            {
                ButtonBack.Visibility = System.Windows.Visibility.Hidden;
                ButtonNext.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ButtonBack.Visibility = System.Windows.Visibility.Visible;
            }

            ButtonNext.Content = "Next";

            if (mPageIndex == mPages.Count - 2)
            {
                if (InstallSettings.NewInstallation)
                    ButtonNext.Content = "Install";
                else
                    ButtonNext.Content = "Upgrade";
            }
            if (mPageIndex == mPages.Count - 1)
            {
                ButtonBack.Visibility = System.Windows.Visibility.Hidden;
                ButtonNext.Visibility = System.Windows.Visibility.Hidden;
            }

            WizardFrame.Navigate(mPages[index]);
        }

        private void ButtonNext_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Order: the current page may veto, then gets OnHide, then the index moves, and only
            // then does the new page get OnShow, so it can refresh after navigation. OnHide and
            // OnShow results are ignored.
            WizardPage wpNext = (WizardPage)(mPages[mPageIndex + 1]);
            WizardPage wpCurrent = (WizardPage)(mPages[mPageIndex]);

            if (!wpCurrent.CanNext())
                return;

            wpCurrent.OnHide();
            SetPage(mPageIndex + 1);
            wpNext.OnShow();
        }

        private void ButtonBack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Mirrors Next: the current page may veto, and the previous page gets OnShow after the
            // index moves.
            WizardPage wpPrevious = (WizardPage)(mPages[mPageIndex - 1]);
            WizardPage wpCurrent = (WizardPage)(mPages[mPageIndex]);

            if (!wpCurrent.CanPrevious())
                return;

            wpCurrent.OnHide();
            SetPage(mPageIndex - 1);
            wpPrevious.OnShow();
        }

        private void ButtonCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // After completion, Cancel reads "Close" and exits without prompting.
            if (InstallCompleted)
            {
                this.Close();
                return;
            }

            System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show("Are you sure to cancel existing installation?", "Exit Confirmation", System.Windows.MessageBoxButton.YesNo);
            if (result == System.Windows.MessageBoxResult.Yes)
                this.Close();
        }

        private void ButtonRestart_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // When the system is ready, the button opens the web application in the browser (an
            // admin page for a new install, a login page otherwise) and shuts down; if not, it
            // triggers a reboot.
            if (InstallSettings.SystemReady)
            {
                if (InstallSettings.NewInstallation)
                    Process.Start("http://localhost/management/AdminDatabase.aspx");
                else
                    Process.Start("http://localhost/portal/loginpage.aspx");

                Application.Current.Shutdown();
                return;
            }

            InstallUtils.Rebooting();
        }

        private void ButtonRetry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Retry is hidden before the page retries, so another failure needs OnInstallFailed to
            // show it again.
            ButtonRetry.Visibility = Visibility.Hidden;
            WizardPage wpCurrent = (WizardPage)(mPages[mPageIndex]);
            wpCurrent.OnRetry();
        }

        /// <summary>
        /// Upgrades show a completion page, or exit with code 0 when silent. A silent new install
        /// opens the login page and exits if the system is ready; otherwise it reboots when Restart
        /// is set, then exits. An interactive new install shows the completion page with the
        /// Restart button. If the system is ready, that button is relabelled Launch, the browser
        /// opens and the process exits at once; if not, Cancel is hidden, leaving Restart as the
        /// only action.
        /// </summary>
        public void OnInstallCompleted()
        {
            InstallCompleted = true;

            ButtonCancel.Content = "Close";

            if (!InstallSettings.NewInstallation)
            {
                if (!InstallSettings.SilentInstall)
                {
                    WizardFrame.Navigate(new UpgradeCompletePage());
                }
                else
                {
                    System.Environment.Exit(0);
                }

                return;
            }

            if (InstallSettings.SilentInstall)
            {
                if (InstallSettings.SystemReady)
                {
                    Process.Start("http://localhost/portal/loginpage.aspx");
                    System.Environment.Exit(0);
                }
                else
                {
                    if (InstallSettings.Restart)                    
                        InstallUtils.Rebooting();
                    
                    System.Environment.Exit(0);
                }
                return;
            }

            ButtonRestart.Visibility = System.Windows.Visibility.Visible;
            WizardFrame.Navigate(new CompletePage());

            if (InstallSettings.SystemReady)
            {
                ButtonRestart.Content = "Launch";

                if (InstallSettings.NewInstallation)
                    Process.Start("http://localhost/management/AdminDatabase.aspx");
                else
                    Process.Start("http://localhost/portal/loginpage.aspx");

                System.Environment.Exit(0);
            }
            else
                ButtonCancel.Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// The proxy page covers the wizard with every button hidden, so leaving it depends on
        /// CancelConfigProxy, which brings back the current page and its buttons.
        /// </summary>
        public void ConfigProxy()
        {
            WizardFrame.Navigate(new ProxyPage(this));

            ButtonCancel.Visibility = System.Windows.Visibility.Hidden;
            ButtonBack.Visibility = System.Windows.Visibility.Hidden;
            ButtonNext.Visibility = System.Windows.Visibility.Hidden;
        }

        public void CancelConfigProxy()
        {
            WizardFrame.Navigate(mPages[mPageIndex]);

            ButtonCancel.Visibility = System.Windows.Visibility.Visible;
            ButtonBack.Visibility = System.Windows.Visibility.Visible;
            ButtonNext.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// A silent install's hidden window reappears so the user can see the failure and press
        /// Retry.
        /// </summary>
        public void OnInstallFailed()
        {
            ButtonRetry.Visibility = System.Windows.Visibility.Visible;

            if (InstallSettings.SilentInstall)
                this.Show();
        }
    }
}
