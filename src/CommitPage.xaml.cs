/*
 * Runs the installer's ordered task list on a background worker and shows its progress on this
 * wizard page. The constructor starts a BackgroundWorker whose DoWork blocks on mStartEvent until
 * OnShow sets it. It then walks MainWindow.mTaskList, skipping tasks already marked done and
 * successful, and hands each remaining one to HandleTask, which picks a step method by the task's
 * name. Step methods record their outcome in the task's Done, Success and LastReason fields and
 * report progress through ReportProgress, which worker_ProgressChanged applies on the UI thread. A
 * progress value of 101 carries the final "@success" or "@failed:" message, which either hands
 * control back to MainWindow or shows the error; OnRetry then starts a new worker that resumes at
 * the failed task.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Windows.Controls;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;

using Microsoft.Win32;
using System.ServiceProcess;


using Microsoft.Web.Administration;

namespace CSInstaller
{
    /// <summary>
    /// Interaction logic for CommitPage.xaml
    /// </summary>
    public partial class CommitPage : Page, WizardPage
    {
        /// <summary>
        /// Owning window; worker_ProgressChanged calls its OnInstallCompleted or OnInstallFailed
        /// when the final report arrives.
        /// </summary>
        MainWindow mMain;
        bool mShow = false;
        /// <summary>
        /// Gate for worker_DoWork. It is created unsignaled, so a worker started in the constructor
        /// waits until the page is shown; OnShow sets it and OnHide resets it.
        /// </summary>
        ManualResetEvent mStartEvent = new ManualResetEvent(false);
        /// <summary>
        /// Main status line ("Step n of m: description"). HandleTask writes it on the worker thread
        /// and worker_ProgressChanged copies it into ProgressLable on the UI thread at every
        /// progress report.
        /// </summary>
        string mStatusText = "";
        /// <summary>
        /// Last sub-status text shown under the progress bar. Only worker_ProgressChanged reads and
        /// writes it, so it stays on the UI thread and lets reports without a message keep the
        /// previous text.
        /// </summary>
        string mSubstatus = "";

        /// <summary>
        /// Stores the main window, builds the XAML controls and starts the worker at once. The
        /// worker does nothing until OnShow signals mStartEvent, so constructing the page never
        /// starts the installation by itself.
        /// </summary>
        public CommitPage(MainWindow mw)
        {
            mMain = mw;
            InitializeComponent();

            BackgroundWorker worker = new BackgroundWorker();
            // Must be true before ReportProgress is called, or BackgroundWorker throws
            // InvalidOperationException on the first report.
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            // ProgressChanged is raised through the synchronization context captured by
            // RunWorkerAsync, so starting the worker on the UI thread is what lets the handler
            // touch controls directly.
            worker.RunWorkerAsync();
        }


//------------------------
//BACKGROUND THREAD
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Blocks until OnShow sets the event. Each worker waits here only once, so a later
            // OnHide does not pause a worker that has already passed this point.
            mStartEvent.WaitOne();

            // Tasks run strictly in list order, and later tasks use what earlier ones left behind;
            // for example, InstallGCE unzips the file that DownloadGCE saved to the same
            // PackagePath.
            for (int i = 0; i < MainWindow.mTaskList.Count; i++ )
            {
                // Skipping tasks that already finished successfully is how a retry resumes. If
                // task 3 of 10 failed, the new worker passes over tasks 1 and 2 and restarts at
                // task 3.
                if (MainWindow.mTaskList[i].Done && MainWindow.mTaskList[i].Success)
                {
                    continue;
                }
                // Clears Done before the attempt, so a task left over from a failed run is not
                // seen as finished while it runs again.
                MainWindow.mTaskList[i].Done = false;

                // The first failing task ends the run. Its LastReason is reported, the remaining
                // tasks are not attempted, and DoWork returns so this worker finishes.
                if (HandleTask(sender, i, MainWindow.mTaskList[i]) == false)
                {
                    OnTaskFailed(sender, i, MainWindow.mTaskList[i]);
                    return;
                }
            }

            // Reached only when every task in the list either succeeded earlier or succeeded in
            // this run. An empty list comes straight here and reports success.
            OnTaskCompleted(sender);
        }

        void OnTaskFailed(object sender, int index, InstallTask it)
        {
            (sender as BackgroundWorker).ReportProgress(101, "@failed:" + it.LastReason);
        }

        /// <summary>
        /// Sets the step caption, then calls the step method named by it.TaskName and returns its
        /// result. Any exception thrown along the way is caught here and turned into a failed task
        /// whose LastReason is the exception message, so exceptions do not escape the worker.
        /// </summary>
        bool HandleTask(object sender, int index, InstallTask it)
        {

            try
            {

                // index is zero-based, so the fourth task of twelve shows "Step 4 of 12:  "
                // followed by its description.
                mStatusText = "Step " + (index + 1) + " of "+MainWindow.mTaskList.Count+":  " + it.TaskDesc;

                (sender as BackgroundWorker).ReportProgress(0, "");

                // These comparisons pass true for ignoreCase, so "InstallGCE" and "INSTALLGCE"
                // both match.
                if (String.Compare(it.TaskName, "INSTALLGCE", true) == 0)
                {
                    return this.InstallGCE(sender, it);
                }
                else if (String.Compare(it.TaskName, "DiscoverInfo", true) == 0)
                {
                    return this.DiscoverInfo(sender, it);
                }
                else if (String.Compare(it.TaskName, "DOWNLOADGCE", true) == 0)
                {
                    return this.DownloadGCE(sender, it);
                }
                else if (String.Compare(it.TaskName, "StartDismCmdProcessEx", true) == 0)
                {
                    // The feature name comes from TaskPara1. The value 240 is the total wait that
                    // StartDismCmdProcessEx divides into 100 slices.
                    return this.StartDismCmdProcessEx(sender, it, 240);
                }
                else if (String.Compare(it.TaskName, "FINALIZE", true) == 0)
                {
                    return this.Finalize(sender, it);
                }
                else if (String.Compare(it.TaskName, "PRECOMPILE", true) == 0)
                {
                    return this.PreCompile(sender, it);
                }
                else if (String.Compare(it.TaskName, "INITIIS", true) == 0)
                {
                    return this.InitIIS(sender, it);
                }
                else if (String.Compare(it.TaskName, "ConfigIIS2008R2", true) == 0)
                {
                    return this.ConfigIIS2008R2(sender, it);
                }
                else if (String.Compare(it.TaskName, "ConfigIIS2008", true) == 0)
                {
                    return this.ConfigIIS2008(sender, it);
                }
                else if (String.Compare(it.TaskName, "ConfigIIS2012", true) == 0)
                {
                    return this.ConfigIIS2012(sender, it);
                }
                else if (String.Compare(it.TaskName, "ConfigIISWin7", true) == 0)
                {
                    return this.ConfigIISWin7(sender, it);
                }
                else if (String.Compare(it.TaskName, "STOPSVC", true) == 0)
                {
                    return this.StopService(sender, it);
                }
                else if (String.Compare(it.TaskName, "STARTSVC", true) == 0)
                {
                    return this.StartService(sender, it);
                }
                else if (String.Compare(it.TaskName, "FINALIZEUPGRADE", true) == 0)
                {
                    return this.FinalizeUpgrade(sender, it);
                }
                else if (String.Compare(it.TaskName, "UNZIPPACKAGE") == 0)
                {
                    // From here on, the two-argument String.Compare is case-sensitive, so these
                    // task names must match exactly as written.
                    return this.UnzipPackage(sender, it);
                }
                else if (String.Compare(it.TaskName, "DOWNLOADPACKAGE") == 0)
                {
                    return this.DownloadUpgradePackage(sender, it);
                }
                else if (String.Compare(it.TaskName, "UPGRADEPACKAGE") == 0)
                {
                    return this.UpgradePackage(sender, it);
                }
                else if (String.Compare(it.TaskName, "STOPIIS") == 0)
                {
                    return this.StopIIS(sender, it);
                }
                else if ( String.Compare(it.TaskName, "STARTIIS") == 0)
                {
                    return this.StartIIS(sender, it);
                }

                // Reached only when no name matched. The task is marked finished and failed so
                // that the failure report names the cause.
                it.LastReason = "Unknown Command";
                it.Done = true;
                it.Success = false;

            }
            catch (Exception ex)
            {
                // Covers exceptions from the caption update and from any step method that does not
                // catch its own.
                it.LastReason = ex.Message;
                it.Done = true;
                it.Success = false;
            }
            // Shared by the unknown-name path and the exception path; each matched name returns
            // its step's own result above.
            return false;

        }


        void OnTaskCompleted(object sender)
        {

            (sender as BackgroundWorker).ReportProgress(101, "@success");

        }

//----------------------
// foreground thread

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Only the last report (101) carries the final status; reports queued before it show
            // progress.
            string finalStatus = e.ProgressPercentage == 101 ? (string)e.UserState : "";

            // Non-final reports leave finalStatus empty, so neither marker matches and they fall
            // through to the progress branch.
            if (finalStatus == "@success")
            {
                mMain.OnInstallCompleted();
            }
            else if (finalStatus.StartsWith("@failed:"))
            {
                // Hides the progress grid and sub-status and shows the error text instead; OnRetry
                // reverses these three visibility changes.
                ProGrid.Visibility = System.Windows.Visibility.Hidden;
                // Skips the eight-character "@failed:" prefix, so "@failed:timed out" displays
                // "timed out".
                ErrorReason.Text = finalStatus.Substring(8);
                ErrorReason.Visibility = System.Windows.Visibility.Visible;
                SubStatus.Visibility = System.Windows.Visibility.Hidden;

                mMain.OnInstallFailed();
            }
            else
            {
                InstallProgress.Value = e.ProgressPercentage;
                ProgressLable.Content = mStatusText;
                // Restores the last sub-status first. A report with no message, such as the plain
                // ReportProgress(i) calls in the wait loops, therefore keeps the previous text
                // under the bar.
                SubStatus.Text = mSubstatus;

                // An empty string counts as a message here. HandleTask's ReportProgress(0, "")
                // therefore clears the sub-status at the start of every task.
                if (e.UserState != null)
                {
                    SubStatus.Text = e.UserState.ToString();
                    mSubstatus = SubStatus.Text;
                }
            }
        }


        /// <summary>
        /// Example: SetStatusProgress(sender, "Configure WebDav", 80) moves the bar to 80 and shows
        /// that text until the next report that carries a message.
        /// </summary>
        void SetStatusProgress(object sender, string status, int progress)
        {
            // The status goes with the report: mSubstatus belongs to the UI thread.
            (sender as BackgroundWorker).ReportProgress(progress, status);
        }

        //--------------- DISM ------
        bool StartDismCmdProcessEx(object sender, InstallTask it, int WaitTime)
        {
            // A feature that is already enabled succeeds at once without starting DISM, so a
            // retried task does not run the command again.
            if (InstallUtils.IsFeatureInstalled(it.TaskPara1) == true)
            {
                it.Done = true;
                it.Success = true;
                return true;
            }
            
            StringBuilder output = new StringBuilder();
         
            // For a TaskPara1 of "IIS-ASPNET", the arguments become "/online /enable-feature
            // /featurename:IIS-ASPNET /a".
            string args = "/online /enable-feature /featurename:" + it.TaskPara1 + " /a";

            // A null result means the command could not be started. The text gathered in output is
            // later appended to the failure reason.
            Process process = InstallUtils.RunDismCmdWithOutput(args, output);
            if (process == null)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command";
                return false;
            }

            // Splits the total wait into 100 slices. WaitTime 240 gives 2400 ms per slice and at
            // most 240 seconds overall, and the loop index is reported as progress after each
            // slice in which the process has not exited.
            int wait = WaitTime * 10;
            for (int i = 0; i < 100; i++)
            {
                if (process.WaitForExit(wait) == true)
                {
                    break;
                }

                (sender as BackgroundWorker).ReportProgress(i);
            }

            // Runs whether the process exited or the wait ran out. CancelOutputRead needs an
            // asynchronous read to have been started on the process, which this code expects
            // RunDismCmdWithOutput to have done.
            process.CancelOutputRead();
            process.Dispose();

            // The outcome is judged by checking the feature again rather than by DISM's exit code.
            // A run that exceeds the wait but has already enabled the feature still succeeds.
            if (InstallUtils.IsFeatureInstalled(it.TaskPara1) == true)
            {
                it.Done = true;
                it.Success = true;
                return true;
            }

            it.Done = true;
            it.Success = false;
            // The captured DISM output is appended so the error page shows what the tool printed.
            it.LastReason = "failed to enable:" + output;
            return false;

        }

        //-------------------
        bool DownloadGCE(object sender, InstallTask it)
        {

            // Done is set first because every path below ends the attempt.
            it.Done = true;
            // DownloadFile returns an error message, with null or empty meaning success. The file
            // lands at PackagePath, which InstallGCE then unzips.
            it.LastReason = InstallUtils.DownloadFile(InstallSettings.PackageUrl, InstallSettings.PackagePath, sender);
            if (String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = true;
                return true;
            }

            it.Success = false;
            return false;

        }


        /// <summary>
        /// Unpacks the downloaded package and puts it in place as the install directory. The order
        /// matters: clear any leftover unzip folder, unzip into InstallTempRoot, rename any
        /// existing install directory out of the way, then move the unzipped folder into
        /// InstallPath and record the install root and directory in the registry. A failure at any
        /// stage stops there with the reason set.
        /// </summary>
        bool InstallGCE(object sender, InstallTask it)
        {

            // this is redundant becasue its deleted after install
            try
            {
                // Errors here are swallowed, so a folder that cannot be removed does not stop the
                // step.
                if (Directory.Exists(InstallSettings.UnzippedPackagePath))
                    Directory.Delete(InstallSettings.UnzippedPackagePath, true);
            }
            catch (Exception exIgnore)
            {
            }

            it.Done = true;
            // Extracts into InstallTempRoot. The move further down expects this extraction to have
            // produced UnzippedPackagePath.
            it.LastReason = InstallUtils.UnzipFile(InstallSettings.PackagePath, InstallSettings.InstallTempRoot, sender);

            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Success = false;
                return false;
            }


            // Directory.Move fails when the destination exists, so an existing install directory
            // is renamed first. The tick-count suffix gives each renamed copy a distinct name.
            try {
                // this is redundant becasue its deleted after install
                if (Directory.Exists(InstallSettings.InstallPath))
                    Directory.Move(InstallSettings.InstallPath, InstallSettings.InstallPath + "_" + DateTime.Now.Ticks);
            }
            catch (Exception ex)
            {
                it.LastReason = ex.Message;
                it.Success = false;
                return false;
            }

            try
            {
                // Runs only after InstallPath has been cleared. The registry writes come after the
                // move, so they are recorded only once the files are in place.
                Directory.Move(InstallSettings.UnzippedPackagePath, InstallSettings.InstallPath);
                InstallUtils.AddGladRegValue("LastInstallPath", InstallSettings.InstallRoot);
                InstallUtils.AddGladRegValue("InstallDir", InstallSettings.InstallPath);

                it.Success = true;
                return true;
            }
            catch (Exception ex)
            {
                it.LastReason = ex.Message;
                it.Success = false;
                return false;
            }
        }

        /// <summary>
        /// Creates internet shortcut files in a folder named after the product, under both the
        /// all-users Start menu programs folder and the all-users desktop. Each location gets one
        /// shortcut to the portal page and one to the cluster manager page on the local web server.
        /// </summary>
        void CreateShortCuts(object sender, InstallTask it)
        {
                                  
                // short cut

            String commonProgramsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);

            String urlLinkPath = commonProgramsPath;
            urlLinkPath += "\\";
            urlLinkPath += InstallSettings.ProductName;

            // CreateDirectory does not fail when the folder already exists, so the step can run
            // again on a machine that already has it.
            Directory.CreateDirectory(urlLinkPath);

            urlLinkPath += "\\Latest Release.URL";
            

            String tempPath1 = commonProgramsPath;
            tempPath1 += "\\";
            tempPath1 += InstallSettings.ProductName;
            tempPath1 += "\\Portal.URL";


            InstallUtils.CreateUrlLinkEx("http://localhost/portal/WebAppPage.aspx", tempPath1, "");

            String tempPath2 = commonProgramsPath;
            tempPath2 += "\\";
            tempPath2 += InstallSettings.ProductName;
            tempPath2 += "\\Cluster Manager.URL";

            InstallUtils.CreateUrlLinkEx("http://localhost/management/ClusterMgr.aspx", tempPath2, "");

            // DESKTOP 
            String desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

            String desktopFolder = desktopPath;
            desktopFolder += "\\";
            desktopFolder += InstallSettings.ProductName;

            Directory.CreateDirectory(desktopFolder);

            String url1 = desktopFolder;
            url1 += "\\CentreStack Portal.URL";
            InstallUtils.CreateUrlLinkEx("http://localhost/portal/WebAppPage.aspx", url1, "");

            String url2 = desktopFolder;
            url2 += "\\CentreStack Cluster Manager.URL";
            InstallUtils.CreateUrlLinkEx("http://localhost/management/ClusterMgr.aspx", url2, "");

        }

        /// <summary>
        /// Fills in the standard value names of a Windows uninstall entry: icon, display name,
        /// version, install date, location, the NoModify and NoRepair flags, publisher, and the
        /// command that uninstalls the product.
        /// </summary>
        void RegisterUninstallApp()
        {

            DateTime now = DateTime.Now;
            // Builds the install date in yyyyMMdd form: the year is padded to four digits and the
            // month and day to two, so month 3 and day 7 become "03" and "07".
            string ymd = string.Format("{0:0000}{1:00}{2:00}", now.Year, now.Month, now.Day);

            InstallUtils.AddUninstallRegVaue("DisplayIcon", InstallSettings.ProductIcon);
            InstallUtils.AddUninstallRegVaue("DisplayName", InstallSettings.ProductName);
            InstallUtils.AddUninstallRegVaue("DisplayVersion", InstallSettings.PackageVersion);
            InstallUtils.AddUninstallRegVaue("InstallDate", ymd);
            InstallUtils.AddUninstallRegVaue("InstallLocation", InstallSettings.InstallPath);
            // These two flags are written as the number 1, unlike the string values around them.
            InstallUtils.AddUninstallRegVaue("NoModify", 1);
            InstallUtils.AddUninstallRegVaue("NoRepair", 1);
            InstallUtils.AddUninstallRegVaue("Publisher", InstallSettings.Publisher);
            InstallUtils.AddUninstallRegVaue("Version", InstallSettings.PackageVersion);


            // The executable path is wrapped in quotes so a space in InstallPath does not split
            // the command; the "-u" argument follows outside the quotes.
            String uninstallCmd = "\"";
            uninstallCmd += InstallSettings.InstallPath;
            uninstallCmd += "\\InstallEntGui.exe\" -u";

            InstallUtils.AddUninstallRegVaue("UninstallString", uninstallCmd);

        }

        /// <summary>
        /// Returns at once. Finalize calls InstallUtils.ConfigureWebConfigProxy separately.
        /// </summary>
        void ConfigureWebConfigProxy()
        {
            return;
        }

        /// <summary>
        /// Precompiles the four web applications with both the 64-bit and 32-bit ASP.NET compilers,
        /// then requests two pages to confirm the site answers. Compiler failures are only traced,
        /// so the task returns success unless an exception escapes. The page checks only decide
        /// InstallSettings.ReadyToStart, which Finalize later folds into SystemReady.
        /// </summary>
        bool PreCompile(object sender, InstallTask it)
        {

            SetStatusProgress(sender, "Compile management console", 1);

            CompileWebApp64("management");
            CompileWebAppX86("management");

            SetStatusProgress(sender, "Compile file portal ", 25);
            CompileWebApp64("portal");
            CompileWebAppX86("portal");
  
            SetStatusProgress(sender, "Compile file portal ", 50);
            CompileWebApp64("namespace");
            CompileWebAppX86("namespace");

            SetStatusProgress(sender, "Compile storage proxy ", 75);  
            CompileWebApp64("storage");
            CompileWebAppX86("storage");

            DateTime start = DateTime.Now;
            // Set to true before the checks so that any failing VerifyPageLoad call can clear it;
            // both pages must load for it to stay true.
            InstallSettings.ReadyToStart = true;

            VerifyPageLoad("http://localhost/management/ClusterMgr.aspx");
            VerifyPageLoad("http://localhost/portal/loginpage.aspx");

            // Traces how many seconds the two page checks took together.
            Trace.WriteLine("[VerifyPageLoad]" + (DateTime.Now - start).TotalSeconds);

            it.Done = true;
            it.Success = true;
            return true;

        }

        /// <summary>
        /// Issues one GET and discards the response; only whether a response came back matters.
        /// HttpWebRequest throws WebException for error status codes and timeouts, and those clear
        /// ReadyToStart. Other exception types pass up to HandleTask.
        /// </summary>
        void VerifyPageLoad(string Url)
        {

            WebRequest req = WebRequest.Create(Url);
            req.Method = "GET";
            // The timeout is in milliseconds, so 240 * 1000 is 240 seconds.
            req.Timeout = (240 * 1000);

            try
            {
                // The using block releases the response at once; nothing is read from it.
                using (WebResponse response = req.GetResponse())
                {
                }
            }
            catch (System.Net.WebException ex)
            {
                InstallSettings.ReadyToStart = false;
                Trace.WriteLine("[VerifyPageLoad]failed: " + ex.Message + "," + Url);
            }
        }


        /// <summary>
        /// Runs the 64-bit aspnet_compiler on the virtual path named by AppName and waits, without
        /// a time limit, for it to exit. A launch failure is only traced, and the compiler's output
        /// goes to the trace rather than to the task, so compile errors do not fail the
        /// installation.
        /// </summary>
        void CompileWebApp64(string AppName)
        {

            Trace.WriteLine("compile app-64:" + AppName);

            StringBuilder output = new StringBuilder();
            // -v gives the application's virtual path, for example "-v portal".
            Process process = InstallUtils.RunCmdWithOutput(@"C:\Windows\Microsoft.NET\Framework64\v4.0.30319\aspnet_compiler.exe", "-v " + AppName, output);
            if (process == null)
            {
                Trace.WriteLine("failed to launch cpp:" + AppName);
                return;
            }

            // WaitForExit without an argument blocks until the compiler exits, however long that
            // takes.
            process.WaitForExit();
            // CancelOutputRead requires asynchronous output reading to have been started, which
            // this code expects RunCmdWithOutput to have done.
            process.CancelOutputRead();
            process.Dispose();

            Trace.WriteLine("compile app-64:" + AppName + ", done:" + output);
        }

        /// <summary>
        /// Same as CompileWebApp64 but uses the 32-bit framework's compiler, so each application is
        /// precompiled by both.
        /// </summary>
        void CompileWebAppX86(string AppName)
        {

            Trace.WriteLine("compile app-86:" + AppName);

            StringBuilder output = new StringBuilder();
            Process process = InstallUtils.RunCmdWithOutput(@"C:\Windows\Microsoft.NET\Framework\v4.0.30319\aspnet_compiler.exe", "-v " + AppName, output);
            if (process == null)
            {
                Trace.WriteLine("failed to launch app-86:" + AppName);
                return;
            }

            process.WaitForExit();
            process.CancelOutputRead();
            process.Dispose();

            Trace.WriteLine("compile app-86:" + AppName + ", done:" + output);
        }

        /// <summary>
        /// Post-install steps, in order: shortcuts; run launchent.exe from the install directory
        /// and wait for it; register the uninstall entry; set InstallState; configure the proxy;
        /// restart IIS; start the monitor service; compute SystemReady; delete the temp folder;
        /// store the partner id; request three pages. Only a failure to start launchent.exe fails
        /// the task, and the page requests ignore their errors.
        /// </summary>
        bool Finalize(object sender, InstallTask it)
        {

            // 1. shortcut (2 locations: common programs + desktop)
            SetStatusProgress(sender, "Create short cuts", 1);
            CreateShortCuts(sender, it);


            // 2. Launch the setup program and wait for it
            SetStatusProgress(sender, "Setup launch page", 20);

            StringBuilder output = new StringBuilder();
            string launchPath = InstallSettings.InstallPath;
            launchPath += "\\launchent.exe";

            // An empty argument string runs launchent.exe with no arguments.
            Process process = InstallUtils.RunCmdWithOutput(launchPath, "", output);
            if (process == null)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command";
                return false;
            }

            // Waits without a time limit, so the task stays on this step until launchent.exe
            // exits.
            process.WaitForExit();
            process.CancelOutputRead();
            process.Dispose();

            // 3. create add and remove entry
            SetStatusProgress(sender, "Register the installed program", 30);
            RegisterUninstallApp();

            // 4. proxy configuration and webconfig
             SetStatusProgress(sender, "Configure proxy settings", 40);
             ConfigureWebConfigProxy();

             // 5. Copy local setting to registry
             InstallUtils.AddGladRegValue("InstallState", 0);

             SetStatusProgress(sender, "Register the installed program", 50);
            InstallUtils.ConfigureWebConfigProxy();
          

            // restart iis. restart cloudmon
            SetStatusProgress(sender, "Restart IIS service", 55);
            InstallUtils.RestartIIS(sender);
           

            SetStatusProgress(sender, "Start cloud monitor service", 60);
            InstallUtils.StartGCMon(sender);

            // Both conditions must hold: IsSystemReady's own check, and the page checks that
            // PreCompile ran through VerifyPageLoad.
            InstallSettings.SystemReady = InstallUtils.IsSystemReady() && InstallSettings.ReadyToStart;


            // cleanup temp
            InstallUtils.DeleteFolderRecur(sender, InstallSettings.InstallTempRoot);

            // Written only when a partner id was supplied; otherwise no PartnerId value is
            // written.
            if (String.IsNullOrEmpty(InstallSettings.PartnerId) == false)
                InstallUtils.AddGladRegValue("PartnerId", InstallSettings.PartnerId);


            // Requests three pages in turn. Each request has its own try, so a failure in one does
            // not skip the others, and none of them affects the task's result.
            try
            {
                SetStatusProgress(sender, "Start web application", 65);

                string Url = "http://localhost/namespace/n.svc/helloworld";

                WebRequest req = WebRequest.Create(Url);
                req.Method = "GET";
                // The timeout is in milliseconds: 60 * 1000 is one minute per page.
                req.Timeout = (60 * 1000);

                using (WebResponse response = req.GetResponse())
                {

                }

            }
            catch (Exception ex)
            {
            }


            try
            {
                SetStatusProgress(sender, "Start web application", 80);

                string Url = "http://localhost/portal/loginpage.aspx";

                WebRequest req = WebRequest.Create(Url);
                req.Method = "GET";
                req.Timeout = (60 * 1000);

                using (WebResponse response = req.GetResponse())
                {

                }

            }
            catch (Exception ex)
            {
            }


            try
            {
                SetStatusProgress(sender, "Start web application", 90);

                string Url = "http://localhost/management/AdminDatabase.aspx";

                WebRequest req = WebRequest.Create(Url);
                req.Method = "GET";
                req.Timeout = (60 * 1000);

                using (WebResponse response = req.GetResponse())
                {

                }

            }
            catch (Exception ex)
            {
            }

            // Last progress update before the method returns.
            SetStatusProgress(sender, "Start web application", 100);
           

            return true;

        }


        /// <summary>
        /// Sets up the default web site in a fixed order: make sure the site exists, set its root
        /// folder, add five applications and one virtual directory, unlock modules, register WCF
        /// and the monitor service, adjust WebDAV, and set up the default certificate. The site is
        /// set up before the applications because each application is added to it. Any exception
        /// stops the remaining steps and fails the task with its message.
        /// </summary>
        bool InitIIS(object sender, InstallTask it)
        {
            try
            {
                SetStatusProgress(sender, "Initialize default web site", 0);
                InstallUtils.MakeSureHTTP80SiteExists();


                SetStatusProgress(sender, "Configuring root folder", 10);
                InstallUtils.ChangeRootDirDefaultWebSite();

                SetStatusProgress(sender, "Add web application: Portal", 20);
                InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "portal", "portal", "portal");

                SetStatusProgress(sender, "Add web application: management", 30);
                InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "management", "management", "management");

                SetStatusProgress(sender, "Add web application: namespace", 35);
                InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "namespace", "namespace", "namespace");

                SetStatusProgress(sender, "Add web application: storage", 49);
                // Unlike the other applications, the three string arguments here are not all the
                // same: the middle one is "storage".
                InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "UploadDownloadProxy", "storage", "UploadDownloadProxy");

                SetStatusProgress(sender, "Add web application: dav",45);
                InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "dav", "dav", "dav");

                SetStatusProgress(sender, "Add virtual directory: webui", 55);
                InstallUtils.AddVirtualDirectoryToRoot("webui", "webui");


                SetStatusProgress(sender, "Unlock Modules", 65);
                InstallUtils.UnlockModules();

                SetStatusProgress(sender, "Register WCF", 70);
                InstallUtils.RegisterWCF();


                SetStatusProgress(sender, "Register Cloud Monitor Service", 75);
                InstallUtils.RegisterCloudMonService();


                SetStatusProgress(sender, "Configure WebDav", 80);
                InstallUtils.CheckAndChangeWebDav();


                SetStatusProgress(sender, "Setup default certificate", 90);
                InstallUtils.ConfigureDefaultCert();

                SetStatusProgress(sender, "Setup default certificate", 100);

                it.Done = true;
                it.Success = true;
                return true;

            }
            catch (Exception ex)
            {

                // The exception message becomes the reason shown on the error page. Steps that
                // already ran are not undone, so a retry runs them again from the first one.
                it.LastReason = ex.Message;
                it.Done = true;
                it.Success = false;
                return false;
            }
        }


        /// <summary>
        /// Runs two discovery calls in order. Each returns an error message, with null or empty
        /// meaning success, and package discovery runs only after branding discovery succeeded.
        /// </summary>
        bool DiscoverInfo(object sender, InstallTask it)
        {
            // step 1
            SetStatusProgress(sender, "Retrieve branding info", 0);
            it.LastReason = InstallUtils.DiscoverBrandingInfo(sender);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // step 2
            SetStatusProgress(sender, "Discover package info", 40);
            it.LastReason = InstallUtils.DiscoverPackageInfo(sender);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            it.Done = true;
            it.Success = true;
            return true;
        }

        /// <summary>
        /// Enables the listed Windows features one at a time through CheckAndInstallDismFeature,
        /// passing 120 to each. Each call returns an error message that is empty on success. The
        /// first non-empty message stops the task, so later features are not attempted until a
        /// retry, which starts again from the first feature. Progress rises from 0 to 98 across the
        /// list.
        /// </summary>
        bool ConfigIIS2008R2(object sender, InstallTask it)
        {
            // Enable IIS-WebServerRole
            SetStatusProgress(sender, "Enabling IIS-WebServerRole", 0);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-WebServerRole", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-WebServer
            SetStatusProgress(sender, "Enabling IIS-WebServer", 8);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-WebServer", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-ManagementConsole
            SetStatusProgress(sender, "Enabling IIS-ManagementConsole", 16);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-ManagementConsole", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-ISAPIFilter
            SetStatusProgress(sender, "Enabling IIS-ISAPIFilter", 26);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-ISAPIFilter", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-ISAPIExtensions
            SetStatusProgress(sender, "Enabling IIS-ISAPIExtensions", 32);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-ISAPIExtensions", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }


            // Enable IIS-NetFxExtensibility
            SetStatusProgress(sender, "Enabling IIS -NetFxExtensibility", 40);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-NetFxExtensibility", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }


            // Enable IIS-DefaultDocument
            SetStatusProgress(sender, "Enabling IIS-DefaultDocument", 45);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-DefaultDocument", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-ASPNET
            SetStatusProgress(sender, "Enabling IIS-ASPNET", 48);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-ASPNET", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }


            // Enable NetFx3
            SetStatusProgress(sender, "Enabling NetFx3", 56);
            // NetFx3 goes through the same DISM helper as the IIS and WAS features around it.
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("NetFx3", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable WAS-WindowsActivationService
            SetStatusProgress(sender, "Enabling WAS-WindowsActivationService", 64);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("WAS-WindowsActivationService", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable WAS-ProcessMode
            SetStatusProgress(sender, "Enabling WAS-ProcessMode", 72);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("WAS-ProcessMode", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable WAS-NetFxEnvironment
            SetStatusProgress(sender, "Enabling WAS-NetFxEnvironment", 80);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("WAS-NetFxEnvironment", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable WAS-ConfigurationAPI
            SetStatusProgress(sender, "Enabling WAS-ConfigurationAPI", 88);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("WAS-ConfigurationAPI", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable WCF-HTTP-Activation
            SetStatusProgress(sender, "Enabling WCF-HTTP-Activation", 96);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("WCF-HTTP-Activation", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }


            // Enable IIS-StaticContent
            SetStatusProgress(sender, "Enabling  IIS-StaticContent", 97);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-StaticContent", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-HttpRedirect
            SetStatusProgress(sender, "Enabling  IIS-HttpRedirect", 98);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-HttpRedirect", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            it.Done = true;
            it.Success = true;
            return true;

        }

        /// <summary>
        /// Uses CheckAndInstallSvrCmdFeature with role-service names instead of DISM feature names.
        /// It handles four features, with progress 0, 25, 50 and 75, and stops the task on the
        /// first error message.
        /// </summary>
        bool ConfigIIS2008(object sender, InstallTask it)
        {
            // Enable Web-Server Windows Server Manager: Server Roles

            SetStatusProgress(sender, "Enabling Web-Server", 0);
            it.LastReason = InstallUtils.CheckAndInstallSvrCmdFeature("Web-Server", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Web-Mgmt-Console
            SetStatusProgress(sender, "Web-Mgmt-Console", 25);
            it.LastReason = InstallUtils.CheckAndInstallSvrCmdFeature("Web-Mgmt-Console", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Web-Asp-Net
            SetStatusProgress(sender, "Web-Asp-Net", 50);
            it.LastReason = InstallUtils.CheckAndInstallSvrCmdFeature("Web-Asp-Net", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // NET-HTTP-Activation
            SetStatusProgress(sender, "NET-HTTP-Activation", 75);
            it.LastReason = InstallUtils.CheckAndInstallSvrCmdFeature("NET-HTTP-Activation", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            it.Done = true;
            it.Success = true;
            return true;

        }

        /// <summary>
        /// Follows the same pattern as ConfigIIS2008R2 through DISM, but with a shorter list that
        /// includes the ASP.NET 4.5 and WCF HTTP activation 4.5 feature names.
        /// </summary>
        bool ConfigIIS2012(object sender, InstallTask it)
        {
            
            SetStatusProgress(sender, "Enabling IIS-WebServerRole", 0);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-WebServerRole", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

     
            SetStatusProgress(sender, "Enabling IIS-WebServer", 20);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-WebServer", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling IIS-ManagementConsole", 40);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-ManagementConsole", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // IIS-ASPNET45
            SetStatusProgress(sender, "Enabling IIS-ASPNET45", 60);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-ASPNET45", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // WCF-HTTP-Activation45
            SetStatusProgress(sender, "Enabling WCF-HTTP-Activation45", 80);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("WCF-HTTP-Activation45", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-StaticContent
            SetStatusProgress(sender, "Enabling  IIS-StaticContent", 90);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-StaticContent", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-HttpRedirect
            SetStatusProgress(sender, "Enabling  IIS-HttpRedirect", 95);
            it.LastReason = InstallUtils.CheckAndInstallDismFeature("IIS-HttpRedirect", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            it.Done = true;
            it.Success = true;
            return true;
        }


        /// <summary>
        /// Uses CheckAndInstallPkgMgrFeature. Its feature arguments are backslash-separated paths
        /// that spell out the chain from the role down to the feature. As in the other variants,
        /// the first error message stops the task.
        /// </summary>
        bool ConfigIISWin7(object sender, InstallTask it)
        {
            // Enable IIS-WebServerRole
            SetStatusProgress(sender, "Enabling IIS-WebServerRole", 0);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-WebServer
            SetStatusProgress(sender, "Enabling IIS-WebServer", 8);
            // The string's value is IIS-WebServerRole\IIS-WebServer, naming the web server beneath
            // the role.
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-ASPNET
            SetStatusProgress(sender, "Enabling IIS-ManagementConsole", 16);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-ApplicationDevelopment\\IIS-ASPNET", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-ISAPIFilter
            SetStatusProgress(sender, "Enabling IIS-ISAPIFilter", 26);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-ApplicationDevelopment\\IIS-ISAPIFilter", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling IIS-ISAPIExtensions", 32);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-ApplicationDevelopment\\IIS-ISAPIFilter\\IIS-ASPNET", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }


            // Enable IIS-NetFxExtensibility
            SetStatusProgress(sender, "Enabling IIS-NetFxExtensibility", 40);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-ApplicationDevelopment\\IIS-NetFxExtensibility", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling IIS-NetFxExtensibility", 42);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-ApplicationDevelopment\\IIS-NetFxExtensibility\\IIS-ASPNET", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

         
            // Enable WCF-HTTP-Activation
            SetStatusProgress(sender, "Enabling WCF-HTTP-Activation", 45);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-ApplicationDevelopment\\IIS-NetFxExtensibility\\WCF-HTTP-Activation", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

       
            // Enable IIS-CommonHttpFeatures
            SetStatusProgress(sender, "Enabling IIS-CommonHttpFeatures", 48);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-CommonHttpFeatures", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-DefaultDocument
            SetStatusProgress(sender, "Enabling IIS-DefaultDocument", 56);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-CommonHttpFeatures\\IIS-DefaultDocument", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling DOC-IIS-ASPNET", 64);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-CommonHttpFeatures\\IIS-DefaultDocument\\IIS-ASPNET", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            // Enable IIS-HttpErrors
            SetStatusProgress(sender, "Enabling IIS-HttpErrors", 72);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-CommonHttpFeatures\\IIS-HttpErrors", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling IIS-HttpRedirect", 80);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-CommonHttpFeatures\\IIS-HttpRedirect", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }


            // Enable IIS-StaticContent
            SetStatusProgress(sender, "Enabling IIS-StaticContent", 88);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServer\\IIS-CommonHttpFeatures\\IIS-StaticContent", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling IIS-WebServerManagementTools", 96);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServerManagementTools", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling IIS-ManagementConsole", 97);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServerManagementTools\\IIS-ManagementConsole", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling  IIS-ManagementScriptingTools", 98);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServerManagementTools\\IIS-ManagementScriptingTools", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            SetStatusProgress(sender, "Enabling  IIS-ManagementService", 99);
            it.LastReason = InstallUtils.CheckAndInstallPkgMgrFeature("IIS-WebServerRole\\IIS-WebServerManagementTools\\IIS-ManagementService", 120);
            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Done = true;
                it.Success = false;
                return false;
            }

            it.Done = true;
            it.Success = true;
            return true;
        }

        /// <summary>
        /// Stops the Windows service named by TaskPara1 and waits for it. A service that is already
        /// stopped succeeds at once. Otherwise Stop is issued and the state is checked after each
        /// of up to 100 one-second waits, about 100 seconds in all, with the slice count reported
        /// as progress.
        /// </summary>
        bool StopService(object sender, InstallTask it)
        {
            // Created outside the try, so an exception from the constructor goes to HandleTask's
            // catch; the finally below covers the controller only once it exists.
            ServiceController sc = new ServiceController(it.TaskPara1);

            try
            {
                // Reading Status for a service that does not exist throws, and the catch below
                // turns that into the task's reason.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                sc.Stop();

                for (int i = 0; i < 100; i++ )
                {
                    try
                    {
                        // WaitForStatus throws when the one-second timeout passes. That exception
                        // is expected and swallowed so the loop can report progress and wait
                        // again.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    }
                    catch (Exception)
                    {
                    }

                    if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        it.Done = true;
                        it.Success = true;
                        return true;
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1);

                }

                // Final check after the last wait slice.
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                it.Done = true;
                it.Success = false;
                it.LastReason = "timed out";
                    
            }
            catch (Exception ex)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = ex.Message;
            }
            finally
            {
                // Runs on every return path above, including the early returns inside the try.
                sc.Dispose();
            }

            return false;
        }

        /// <summary>
        /// Mirrors StopService for starting. A service that is already running succeeds at once.
        /// Otherwise Start is issued and the state is polled in up to 100 one-second slices, and
        /// exceptions such as an unknown service name become the reason.
        /// </summary>
        bool StartService(object sender, InstallTask it)
        {

            ServiceController sc = new ServiceController(it.TaskPara1);

            try
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                TimeSpan timeout = TimeSpan.FromMilliseconds(1000);
                sc.Start();

                for (int i = 0; i < 100; i++)
                {
                    try
                    {
                        sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    }
                    catch (Exception)
                    {
                    }

                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        it.Done = true;
                        it.Success = true;
                        return true;
                    }

                    (sender as BackgroundWorker).ReportProgress(i + 1);

                }

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    it.Done = true;
                    it.Success = true;
                    return true;
                }

                it.Done = true;
                it.Success = false;
                it.LastReason = "timed out";
            }
            catch (Exception ex)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = ex.Message;
            }
            finally
            {
                sc.Dispose();
            }


            return false;
        }

        /// <summary>
        /// Runs IISReset.exe /stop and waits in up to 100 slices of 20 seconds, reporting the slice
        /// index as progress. Exit code 0 succeeds. Exit codes 86 and 87 fail with a message asking
        /// the user to check the site and press Retry. Any other exit code breaks out to the same
        /// failure as running out of slices.
        /// </summary>
        bool StopIIS(object sender, InstallTask it)
        {

                string args = "/stop";

                StringBuilder output = new StringBuilder();
                // %windir% is expanded so the path points at the Windows folder on this machine.
                string iisExePath = Environment.ExpandEnvironmentVariables(@"%windir%\System32\IISReset.exe");
                Process process = InstallUtils.RunCmdWithOutput(iisExePath, args, output);
                if (process == null)
                {
                    it.Done = true;
                    it.Success = false;
                    it.LastReason = "failed to invoke command";
                    return false;
                }

                // 20000 ms per slice, so 100 slices allow up to 2000 seconds before giving up.
                int wait = 20000;
                for (int i = 0; i < 100; i++)
                {
                    if (process.WaitForExit(wait) == true)
                    {
                        if (process.ExitCode == 0)
                        {
                            process.CancelOutputRead();
                            process.Dispose();

                            it.Done = true;
                            it.Success = true;
                            return true;
                        }

                        // reset time out. 
                        if (process.ExitCode == 86 || process.ExitCode == 87)
                        {
                            process.Dispose();
                            it.Done = true;
                            it.Success = false;
                            it.LastReason = "IIS Web Server Not Ready. Please check http://localhost with a web browser and make sure the web page comes up normally. Once IIS web server is ready, please click the 'Retry' button below to continue the installation.";
                            return false;
                        }

                        break;
                    }

                    (sender as BackgroundWorker).ReportProgress(i);
                }

                // Reached when the slices run out or when the process exits with a code other than
                // 0, 86 or 87. The captured output follows "timed out:" in the reason.
                process.CancelOutputRead();
                process.Dispose();

                it.Done = true;
                it.Success = false;
                it.LastReason = "timed out:" + output;
                return false;
        }

        /// <summary>
        /// Same sequence as StopIIS but with the /start argument; exit codes and waits are handled
        /// the same way.
        /// </summary>
        bool StartIIS(object sender, InstallTask it)
        {

            string args = "/start";

            StringBuilder output = new StringBuilder();
            string iisExePath = Environment.ExpandEnvironmentVariables(@"%windir%\System32\IISReset.exe");
            Process process = InstallUtils.RunCmdWithOutput(iisExePath, args, output);
            if (process == null)
            {
                it.Done = true;
                it.Success = false;
                it.LastReason = "failed to invoke command";
                return false;
            }

            int wait = 20000;
            for (int i = 0; i < 100; i++)
            {
                if (process.WaitForExit(wait) == true)
                {
                    if (process.ExitCode == 0)
                    {
                        process.CancelOutputRead();
                        process.Dispose();

                        it.Done = true;
                        it.Success = true;
                        return true;
                    }

                    // reset time out. 
                    if (process.ExitCode == 86 || process.ExitCode == 87)
                    {
                        process.Dispose();
                        it.Done = true;
                        it.Success = false;
                        it.LastReason = "IIS Web Server Not Ready. Please check http://localhost with a web browser and make sure the web page comes up normally. Once IIS web server is ready, please click the 'Retry' button below to continue the installation.";
                        return false;
                    }

                    break;
                }

                (sender as BackgroundWorker).ReportProgress(i);
            }

            process.CancelOutputRead();
            process.Dispose();

            it.Done = true;
            it.Success = false;
            it.LastReason = "timed out:" + output;
            return false;
        }

        /// <summary>
        /// Upgrade counterpart of the registry part of Finalize. It refreshes only the version and
        /// install-date values of the uninstall entry, deletes the temp folder and calls
        /// DeleteUnusedPage, then reports success without checking these calls.
        /// </summary>
        bool FinalizeUpgrade(object sender, InstallTask it)
        {

            DateTime now = DateTime.Now;
            // Same yyyyMMdd format as RegisterUninstallApp.
            string ymd = string.Format("{0:0000}{1:00}{2:00}", now.Year, now.Month, now.Day);

            InstallUtils.AddUninstallRegVaue("DisplayVersion", InstallSettings.PackageVersion);
            InstallUtils.AddUninstallRegVaue("Version", InstallSettings.PackageVersion);
            InstallUtils.AddUninstallRegVaue("InstallDate", ymd);

            // cleanup temp
            InstallUtils.DeleteFolderRecur(sender, InstallSettings.InstallTempRoot);

            InstallUtils.DeleteUnusedPage();

            it.Success = true;
            return true;
        }

        /// <summary>
        /// Like DownloadGCE but reads UpgradePackageUrl. The file goes to the same PackagePath that
        /// UnzipPackage extracts.
        /// </summary>
        bool DownloadUpgradePackage(object sender, InstallTask it)
        {

            it.Done = true;
            it.LastReason = InstallUtils.DownloadFile(InstallSettings.UpgradePackageUrl, InstallSettings.PackagePath, sender);
            if (String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = true;
                return true;
            }

            it.Success = false;
            return false;

        }

        /// <summary>
        /// Performs the first half of InstallGCE on its own: clear the leftover unzip folder,
        /// ignoring errors, then extract PackagePath into InstallTempRoot. UpgradePackage later
        /// copies from UnzippedPackagePath.
        /// </summary>
        bool UnzipPackage(object sender, InstallTask it)
        {
            // Clear previous unrolled package
            try
            {
                if (Directory.Exists(InstallSettings.UnzippedPackagePath))
                    Directory.Delete(InstallSettings.UnzippedPackagePath, true);
            }
            catch (Exception exIgnore)
            {
            }

            it.Done = true;
            it.LastReason = InstallUtils.UnzipFile(InstallSettings.PackagePath, InstallSettings.InstallTempRoot, sender);

            if (String.IsNullOrEmpty(it.LastReason) == false)
            {
                it.Success = false;
                return false;
            }

            it.Success = true;
            return true;

        }

        /// <summary>
        /// Ends the monitor process by image name, then copies the unzipped package over
        /// LastInstallPath. The copy returns an error message, empty meaning success, and that
        /// alone decides the task.
        /// </summary>
        bool UpgradePackage(object sender, InstallTask it)
        {

            // 1. Stop Cloudmon to release the lock
            InstallUtils.KillProcess("TallanorCloudMonitor.exe");

            // 2. Copy the unzipped package over the last install
                it.LastReason = InstallUtils.UpgradeCopyFolderRecur(sender, InstallSettings.UnzippedPackagePath, InstallSettings.LastInstallPath);

            // Set after the copy so the task counts as finished on both outcomes.
            it.Done = true;
            if (String.IsNullOrEmpty(it.LastReason))
            {
                it.Success = true;
                return true;
            }

            it.Success = false;
            return false;
        }



        #region WizardPage Members

        /// <summary>
        /// Always allows moving on; CanPrevious below likewise always allows going back.
        /// </summary>
        public bool CanNext()
        {
            return true;
        }

        public bool CanPrevious()
        {
            return true;
        }

        


        /// <summary>
        /// Releases the worker waiting in worker_DoWork, whether it was started by the constructor
        /// or by OnRetry. It then switches the heading to the upgrade wording when this is not a
        /// new installation.
        /// </summary>
        public bool OnShow()
        {
            mStartEvent.Set();
            mShow = true;


            if (InstallSettings.NewInstallation == false)
                MainLabel.Content = "Upgrading, it may take a while ...";

            return true;
        }

        public bool OnHide()
        {
            // Resets the gate so a worker that has not yet reached WaitOne blocks until the page
            // is shown again; a worker already past that point keeps running.
            mStartEvent.Reset();
            mShow = false;

            return true;
        }

        /// <summary>
        /// Restores the progress view hidden on failure and starts a new worker with the same
        /// handlers. The earlier worker already returned after reporting the failure, and the new
        /// one skips tasks that completed successfully, so the run resumes at the failed task. It
        /// proceeds only while mStartEvent is set.
        /// </summary>
        public bool OnRetry()
        {

            // Undoes the visibility changes made by the failure branch of worker_ProgressChanged.
            ProGrid.Visibility = System.Windows.Visibility.Visible;
            ErrorReason.Visibility = System.Windows.Visibility.Hidden;
            SubStatus.Visibility = System.Windows.Visibility.Visible;
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerAsync();

            return true;
        }
        #endregion
    }
}
