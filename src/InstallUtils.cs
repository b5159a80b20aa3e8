/*
 * Carries out the installer's changes to the machine: registry values, Windows features, services,
 * files, downloads, IIS configuration and discovery queries. Command-line tools run hidden through
 * RunCmdWithOutput, and RunToEnd and CheckAndInstallFeature build on it to wait for a tool and to
 * check a feature's state before and after installing it. Long steps such as downloads,
 * extraction, copying and restarts take a BackgroundWorker as sender and report percent and status
 * through Report. Each IIS step opens its own ServerManager, finds sites by the http port they
 * bind, and changes nothing until CommitChanges. Paths, proxy, build and partner values come from
 * the static InstallSettings, and Discover hands reply settings back to it through
 * ConfigureInstall.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace CSInstaller
{
    /// <summary>
    /// The machine-level work of the install tasks: registry, programs, Windows features, services,
    /// files, downloads, IIS and discovery. Members that return a string give null on success and
    /// otherwise the reason the wizard shows.
    /// </summary>
    public static class InstallUtils
    {
        /// <summary>
        /// Read and written through Registry.LocalMachine, so a 32-bit process on 64-bit Windows
        /// lands under WOW6432Node.
        /// </summary>
        const string GladRegKey = @"SOFTWARE\Tallanor";
        /// <summary>
        /// AddUninstallRegVaue appends InstallSettings.InstallProductName to this path, so the
        /// trailing backslash must stay; Windows lists installed programs from the subkeys under
        /// this key.
        /// </summary>
        const string UninstallRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        /// <summary>
        /// The same name is used to detect, create, start and report the service, so sc create and
        /// ServiceController always refer to one service.
        /// </summary>
        const string CloudMonService = "GCMon";

        //--------------- registry and machine state ------

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public static object GetGladRegValue(string name)
        {
            // OpenSubKey opens read-only and gives null instead of throwing when the key is
            // absent, hence the null check.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(GladRegKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        public static void AddGladRegValue(string name, object value)
        {
            SetRegValue(GladRegKey, name, value);
        }

        public static void AddUninstallRegVaue(string name, object value)
        {
            SetRegValue(UninstallRegKey + InstallSettings.InstallProductName, name, value);
        }

        // An int is stored as a DWORD, a string as a string.
        static void SetRegValue(string keyPath, string name, object value)
        {
            // CreateSubKey opens the key for writing and creates it and any missing parent keys
            // first; writing under HKLM throws unless the process runs elevated.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        /// <summary>
        /// Release 378389 is .NET Framework 4.5; later versions have larger numbers.
        /// </summary>
        public static bool IsDotNet45Installed()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                object release = key == null ? null : key.GetValue("Release");
                // Release is a DWORD and so boxes as int; a missing key, a missing value or a
                // value of any other type all give false.
                return release is int && (int)release >= 378389;
            }
        }

        /// <summary>
        /// False while Windows waits for a restart: servicing or Windows Update asked for one, or
        /// files are queued to be renamed at boot.
        /// </summary>
        public static bool IsSystemReady()
        {
            // Only the presence of either key matters; their values are never read.
            string[] rebootKeys =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
            };

            foreach (string keyPath in rebootKeys)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    if (key != null)
                        return false;
                }
            }

            // PendingFileRenameOperations is a REG_MULTI_SZ, which GetValue returns as string[]; a
            // value of any other type becomes null through as and counts as ready.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
            {
                string[] renames = key == null ? null : key.GetValue("PendingFileRenameOperations") as string[];
                // A list holding only empty strings counts as ready; a single non-empty entry
                // gives false.
                return renames == null || renames.All(String.IsNullOrEmpty);
            }
        }

        public static void Rebooting()
        {
            // /r /t 0 restarts at once; the Process is not waited for, so the call returns while
            // shutdown runs, and its output goes into a builder nobody reads.
            RunCmdWithOutput(SystemTool("shutdown.exe"), "/r /t 0", new StringBuilder());
        }

        //--------------- processes and Windows features ------

        /// <summary>
        /// Starts the program hidden and collects its output lines into output as they come. The
        /// caller waits for it and then calls CancelOutputRead. Null when it cannot be started.
        /// </summary>
        public static Process RunCmdWithOutput(string exe, string args, StringBuilder output)
        {
            try
            {
                Process process = new Process();
                process.StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true
                };
                // The handler runs on a pool thread once per line, and the lock serialises the
                // appends; e.Data is null when the output stream ends, and that call adds nothing.
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                        lock (output)
                            output.AppendLine(e.Data);
                };

                // Start throws, e.g. a Win32Exception for a missing program, which the catch turns
                // into null; only standard output is redirected, so text written to standard error
                // is not collected.
                process.Start();
                // Asynchronous reading must start after Start; it keeps a full pipe from blocking
                // the child while the caller waits.
                process.BeginOutputReadLine();
                return process;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[RunCmdWithOutput]failed: " + exe + ", " + ex.Message);
                return null;
            }
        }

        public static Process RunDismCmdWithOutput(string args, StringBuilder output)
        {
            return RunCmdWithOutput(SystemTool("dism.exe"), args, output);
        }

        /// <summary>
        /// A program of System32. A 32-bit process on 64-bit Windows reaches the 64-bit one through
        /// Sysnative.
        /// </summary>
        static string SystemTool(string exe)
        {
            // Example: a 32-bit installer on 64-bit Windows gets C:\Windows\Sysnative\dism.exe;
            // through System32, WOW64 file redirection would give it the 32-bit copy from
            // SysWOW64.
            string folder = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess ? "Sysnative" : "System32";
            return Path.Combine(Environment.GetEnvironmentVariable("windir") ?? @"C:\Windows", folder, exe);
        }

        // Runs the program to its end and gives all it printed; empty when it cannot be started.
        static string RunToEnd(string exe, string args)
        {
            StringBuilder output = new StringBuilder();
            Process process = RunCmdWithOutput(exe, args, output);
            if (process == null)
                return "";

            // WaitForExit without a timeout also waits until the redirected output is drained, so
            // output is complete before CancelOutputRead stops the reading.
            process.WaitForExit();
            process.CancelOutputRead();
            process.Dispose();
            return output.ToString();
        }

        public static bool IsFeatureInstalled(string feature)
        {
            string info = RunToEnd(SystemTool("dism.exe"), "/online /get-featureinfo /featurename:" + feature);
            // A plain text match on dism's report; a feature dism does not know, or a dism that
            // could not start, gives other or empty text and so false.
            return info.Contains("State : Enabled");
        }

        public static string CheckAndInstallDismFeature(string feature, int waitSeconds)
        {
            // /all enables the feature's parent features too, and /norestart stops dism from
            // restarting the machine itself.
            return CheckAndInstallFeature(feature, () => IsFeatureInstalled(feature), SystemTool("dism.exe"),
                "/online /enable-feature /featurename:" + feature + " /all /norestart", waitSeconds);
        }

        /// <summary>
        /// ServerManagerCmd -query marks an installed role or feature as "[X] ... [Name]".
        /// </summary>
        public static string CheckAndInstallSvrCmdFeature(string feature, int waitSeconds)
        {
            string exe = SystemTool("ServerManagerCmd.exe");
            // The query runs again on each call of installed, i.e. before and after the install; a
            // line such as "[X] Web Server (IIS)  [Web-Server]" matches feature Web-Server.
            Func<bool> installed = () => RunToEnd(exe, "-query").Split('\n')
                .Any(line => line.Contains("[X]") && line.Contains("[" + feature + "]"));

            return CheckAndInstallFeature(feature, installed, exe, "-install " + feature, waitSeconds);
        }

        /// <summary>
        /// The path names the feature with its parents, e.g. "IIS-WebServerRole\IIS-WebServer";
        /// pkgmgr installs them all, and the last one is checked.
        /// </summary>
        public static string CheckAndInstallPkgMgrFeature(string featurePath, int waitSeconds)
        {
            // Example: "IIS-WebServerRole\IIS-WebServer" gives args
            // "/iu:IIS-WebServerRole;IIS-WebServer" and feature IIS-WebServer for the dism check;
            // a path without a backslash installs just that feature.
            string[] parts = featurePath.Split('\\');
            string feature = parts[parts.Length - 1];

            return CheckAndInstallFeature(feature, () => IsFeatureInstalled(feature), SystemTool("pkgmgr.exe"),
                "/iu:" + String.Join(";", parts), waitSeconds);
        }

        /// <summary>
        /// Check, install, check again: a feature already present never starts the tool, and the
        /// result rests on the second check rather than the tool's exit code, so success depends
        /// only on the feature's state after the wait.
        /// </summary>
        static string CheckAndInstallFeature(string feature, Func<bool> isInstalled, string exe, string args, int waitSeconds)
        {
            if (isInstalled())
                return null;

            StringBuilder output = new StringBuilder();
            Process process = RunCmdWithOutput(exe, args, output);
            if (process == null)
                return "failed to invoke command";

            using (process)
            {
                // A false return on timeout does not stop the tool, which may still run after the
                // using block disposes the Process; a waitSeconds above 2147483 overflows the int
                // product.
                process.WaitForExit(waitSeconds * 1000);

                if (isInstalled())
                    return null;

                // output holds whatever the tool printed up to this point, since reading has not
                // been cancelled.
                return "failed to enable " + feature + ": " + output;
            }
        }

        /// <summary>
        /// Registers WCF's HTTP activation with IIS through the .NET 4 framework's ServiceModelReg.
        /// </summary>
        public static void RegisterWCF()
        {
            // Framework64 is chosen on 64-bit Windows whatever the bitness of this process.
            string framework = Environment.Is64BitOperatingSystem ? "Framework64" : "Framework";
            string tool = Environment.ExpandEnvironmentVariables(@"%windir%\Microsoft.NET\" + framework + @"\v4.0.30319\ServiceModelReg.exe");
            // Without the tool, the step does nothing and reports nothing.
            if (!File.Exists(tool))
                return;

            // The exit code and output are ignored; only the run itself matters.
            RunToEnd(tool, "-ia -q");
        }

        public static void RegisterCloudMonService()
        {
            // A case-insensitive match on any installed service name makes the step a no-op, so a
            // second run does not reach sc create.
            if (ServiceController.GetServices().Any(s => String.Compare(s.ServiceName, CloudMonService, true) == 0))
                return;

            // sc.exe takes the quoted path, e.g. binPath= "\"C:\Program Files\X\TallanorCloudMonitor.exe\"".
            string binPath = "\\\"" + InstallSettings.InstallPath + "\\TallanorCloudMonitor.exe\\\"";
            StringBuilder output = new StringBuilder();
            // sc.exe needs the space after binPath= and start=, and start= auto makes the service
            // start at boot; unlike most steps, failure here throws, with the tool's output in the
            // message when the exit code is nonzero.
            Process process = RunCmdWithOutput(SystemTool("sc.exe"), "create " + CloudMonService + " binPath= \"" + binPath + "\" start= auto", output);
            if (process == null)
                throw new Exception("failed to register " + CloudMonService + " service");

            using (process)
            {
                process.WaitForExit();
                process.CancelOutputRead();
                if (process.ExitCode != 0)
                    throw new Exception("failed to register " + CloudMonService + " service: " + output);
            }
        }

        public static void RestartIIS(object sender)
        {
            try
            {
                StringBuilder output = new StringBuilder();
                Process process = RunCmdWithOutput(SystemTool("iisreset.exe"), "/restart", output);
                if (process == null)
                    return;

                // Each wait lasts 1.2 s and reports i as percent, so the bar climbs from 0 to 99
                // and watching stops after about 120 s; iisreset is not stopped then.
                for (int i = 0; i < 100 && !process.WaitForExit(1200); i++)
                    Report(sender, i, "Restarting IIS");

                Trace.WriteLine("[RestartIIS]" + output);
                process.Dispose();
            }
            catch (Exception ex)
            {
                // Errors only reach the trace; the caller gets no sign that the restart failed.
                Trace.WriteLine("[RestartIIS]failed: " + ex.Message);
            }
        }

        public static void StartGCMon(object sender)
        {
            try
            {
                // The constructor does not look the service up; a missing service throws when
                // Status is read, and the catch turns that into a trace line.
                using (ServiceController sc = new ServiceController(CloudMonService))
                {
                    if (sc.Status != ServiceControllerStatus.Running)
                        sc.Start();

                    // Up to 100 one-second waits, each reporting i as percent; WaitForStatus
                    // refreshes the cached Status this test reads, and its timeout exception only
                    // ends one round, so the loop stops on Running or after about 100 s.
                    for (int i = 0; i < 100 && sc.Status != ServiceControllerStatus.Running; i++)
                    {
                        try
                        {
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(1));
                        }
                        catch (System.ServiceProcess.TimeoutException)
                        {
                        }
                        Report(sender, i, "Starting " + CloudMonService);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[StartGCMon]failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ends every process of that image name, e.g. "TallanorCloudMonitor.exe".
        /// </summary>
        public static void KillProcess(string exeName)
        {
            // GetProcessesByName wants the name without extension, so "x.exe" becomes "x"; a
            // process that Kill cannot end, e.g. one already gone or denied, is traced and the
            // rest are still tried.
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[KillProcess]failed: " + exeName + ", " + ex.Message);
                }
            }
        }

        static void Report(object sender, int percent, string status)
        {
            // Any sender that is not a BackgroundWorker, null included, drops the report;
            // ReportProgress throws unless the worker has WorkerReportsProgress set.
            BackgroundWorker worker = sender as BackgroundWorker;
            if (worker != null)
                worker.ReportProgress(percent, status);
        }

        //--------------- files and downloads ------

        public static string DownloadFile(string url, string path, object sender)
        {
            try
            {
                // The scheme picks the request type, and an unknown one throws into the catch;
                // GetResponse throws on an HTTP error status before File.Create runs, so no file
                // is made then.
                WebRequest request = WebRequest.Create(url);
                InstallSettings.SetWebRequestProxy(request);

                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(path))
                {
                    // ContentLength is -1 when the server sends no length; the percent then stays
                    // 0 and the status leaves out the total.
                    long total = response.ContentLength;
                    long done = 0;
                    int shown = -1;
                    byte[] buffer = new byte[65536];
                    int read;

                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;

                        // Example: 3,000,000 of 12,000,000 bytes gives 25; done and total are
                        // long, so done * 100 does not overflow on large files.
                        int percent = total > 0 ? (int)(done * 100 / total) : 0;
                        // Reports only when the whole percent changes, at most 101 times, instead
                        // of once per 64 KB block.
                        if (percent != shown)
                        {
                            shown = percent;
                            Report(sender, percent, "Downloaded " + done / 1024 + " KB" + (total > 0 ? " of " + total / 1024 + " KB" : ""));
                        }
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return "failed to download " + url + ": " + ex.Message;
            }
        }

        public static string UnzipFile(string zipPath, string folder, object sender)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(zipPath))
                {
                    int done = 0;
                    foreach (ZipEntry entry in zip)
                    {
                        // Entries keep their stored relative paths under folder and replace
                        // existing files without asking; a failure leaves the entries extracted so
                        // far in place.
                        entry.Extract(folder, ExtractExistingFileAction.OverwriteSilently);
                        // Example: the third of 12 entries reports 3 * 100 / 12 = 25; folder
                        // entries are counted in zip.Count too, so they also take steps of the
                        // bar.
                        Report(sender, ++done * 100 / zip.Count, "Extracting " + entry.FileName);
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                return "failed to extract " + zipPath + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Copies every folder and file under from into to, replacing files that are there.
        /// </summary>
        public static string UpgradeCopyFolderRecur(object sender, string from, string to)
        {
            try
            {
                Directory.CreateDirectory(to);
                foreach (string folder in Directory.GetDirectories(from))
                {
                    // Subfolders are copied first, depth first; the first failure ends the whole
                    // walk and its reason, naming the deepest target, returns unchanged through
                    // every level.
                    string reason = UpgradeCopyFolderRecur(sender, folder, Path.Combine(to, Path.GetFileName(folder)));
                    if (!String.IsNullOrEmpty(reason))
                        return reason;
                }

                // Overwrite replaces existing files but throws on a read-only target, which ends
                // the copy with a reason; files in to that from lacks are left alone.
                foreach (string file in Directory.GetFiles(from))
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);

                // Each folder reports a fixed 50, so the bar shows the latest folder name rather
                // than progress.
                Report(sender, 50, "Copied " + from);
                return null;
            }
            catch (Exception ex)
            {
                return "failed to upgrade " + to + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Removes the folder with all it holds, read-only files included. What cannot be removed
        /// is left in place.
        /// </summary>
        public static void DeleteFolderRecur(object sender, string folder)
        {
            try
            {
                // Children are removed first so each folder is empty by the time the non-recursive
                // Directory.Delete below runs; a missing folder throws here and is only traced.
                foreach (string child in Directory.GetDirectories(folder))
                    DeleteFolderRecur(sender, child);

                foreach (string file in Directory.GetFiles(folder))
                {
                    try
                    {
                        // Clearing ReadOnly comes first because File.Delete refuses read-only
                        // files; a file that still cannot go, e.g. one in use, is traced and kept.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[DeleteFolderRecur]kept: " + file + ", " + ex.Message);
                    }
                }

                Report(sender, 99, "Removing " + folder);
                // Throws when anything beneath was kept; the catch leaves this folder, and the
                // parent's own Directory.Delete then fails the same way.
                Directory.Delete(folder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[DeleteFolderRecur]kept: " + folder + ", " + ex.Message);
            }
        }

        /// <summary>
        /// Writes an Internet shortcut (.URL) file.
        /// </summary>
        public static void CreateUrlLinkEx(string url, string linkPath, string icon)
        {
            StringBuilder link = new StringBuilder();
            // A .URL file is an INI file with one [InternetShortcut] section; IconIndex=0 picks
            // the first icon inside IconFile.
            link.AppendLine("[InternetShortcut]");
            link.AppendLine("URL=" + url);
            if (!String.IsNullOrEmpty(icon))
            {
                link.AppendLine("IconFile=" + icon);
                link.AppendLine("IconIndex=0");
            }

            // WriteAllText replaces any existing file at linkPath and writes UTF-8 without a byte
            // order mark.
            File.WriteAllText(linkPath, link.ToString());
        }

        /// <summary>
        /// The database setup page serves only a new install's first setup.
        /// </summary>
        public static void DeleteUnusedPage()
        {
            string page = InstallSettings.InstallPath + @"\management\AdminDatabase.aspx";
            // File.Delete already ignores a missing file but throws when the management folder
            // itself is missing, which the Exists check avoids.
            if (File.Exists(page))
                File.Delete(page);
        }

        /// <summary>
        /// Writes the proxy saved on the proxy page as system.net/defaultProxy into the web.config
        /// of each installed web application. Nothing changes while the proxy is off.
        /// </summary>
        public static void ConfigureWebConfigProxy()
        {
            if (!InstallSettings.UseProxy)
                return;

            string address = InstallSettings.PorxyAddr;
            if (!address.Contains("://"))
                address = "http://" + address;
            // The port is appended even when the address already ends in one.
            if (!String.IsNullOrEmpty(InstallSettings.ProxyPort))
                address += ":" + InstallSettings.ProxyPort;

            // usesystemdefault False makes .NET use this proxy instead of the machine's Internet
            // settings, and bypassonlocal True sends local addresses direct.
            XElement proxy = new XElement("defaultProxy",
                new XElement("proxy", new XAttribute("usesystemdefault", "False"), new XAttribute("proxyaddress", address), new XAttribute("bypassonlocal", "True")));
            if (!String.IsNullOrEmpty(InstallSettings.ProxyByPass))
                proxy.Add(new XElement("bypasslist", InstallSettings.ProxyByPass.Split(';').Select(b => new XElement("add", new XAttribute("address", b)))));

            // Applications without a web.config are skipped, so the rest are still configured.
            foreach (string app in new[] { "portal", "management", "namespace", "UploadDownloadProxy", "dav" })
            {
                string webConfig = InstallSettings.InstallPath + "\\" + app + "\\web.config";
                if (!File.Exists(webConfig))
                    continue;

                XDocument doc = XDocument.Load(webConfig);
                // system.net is looked for only directly under the root element and added there
                // when absent.
                XElement net = doc.Root.Element("system.net");
                if (net == null)
                {
                    net = new XElement("system.net");
                    doc.Root.Add(net);
                }
                // Removing an earlier defaultProxy first keeps a second run from leaving two,
                // which the config system rejects as a duplicate section.
                net.Elements("defaultProxy").Remove();
                net.Add(new XElement(proxy));
                // The file is loaded without preserving whitespace, so saving re-indents the whole
                // file.
                doc.Save(webConfig);
            }
        }

        //--------------- IIS ------

        static int SitePort(TallanorSite site)
        {
            // Each site value maps to the http port its IIS site is found by; any value other than
            // the two listed, DefaultWebSite included, means 80.
            switch (site)
            {
                case TallanorSite.Local8080: return 8080;
                case TallanorSite.Quota8081: return 8081;
                default: return 80;
            }
        }

        // A binding such as "*:80:" holds the port between its first two colons.
        static bool Binds(Site site, string protocol, int port)
        {
            // Example: "*:8080:" splits into "*", "8080" and "" and matches port 8080; only the
            // port is compared, so host-name bindings match too, and the protocol is compared
            // ignoring case.
            return site.Bindings.Any(b => String.Compare(b.Protocol, protocol, true) == 0 && b.BindingInformation.Split(':')[1] == port.ToString());
        }

        static Site FindSite(ServerManager manager, int port)
        {
            // The first site in configuration order with a matching http binding wins; https
            // bindings are never considered.
            return manager.Sites.FirstOrDefault(site => Binds(site, "http", port));
        }

        static Site GetSite(ServerManager manager, TallanorSite site)
        {
            Site found = FindSite(manager, SitePort(site));
            // Throwing instead of returning null makes each step that calls this fail when, e.g.,
            // no site binds http 8081.
            if (found == null)
                throw new Exception("No web site is bound to http port " + SitePort(site));
            return found;
        }

        public static void MakeSureHTTP80SiteExists()
        {
            using (ServerManager manager = new ServerManager())
            {
                if (FindSite(manager, 80) != null)
                    return;

                // The new site binds all addresses on port 80 and serves the standard wwwroot
                // folder, so the steps that look for port 80 then find it.
                manager.Sites.Add("Default Web Site", "http", "*:80:", Environment.ExpandEnvironmentVariables(@"%SystemDrive%\inetpub\wwwroot"));
                manager.CommitChanges();
            }
        }

        public static void ChangeRootDirDefaultWebSite()
        {
            using (ServerManager manager = new ServerManager())
            {
                Site site = GetSite(manager, TallanorSite.DefaultWebSite);
                // Only the root directory of the root application moves; the site's other
                // applications and virtual directories keep their paths.
                site.Applications["/"].VirtualDirectories["/"].PhysicalPath = InstallSettings.InstallPath + @"\root";
                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Application /name of the site at InstallPath\folder, run by the .NET 4 pool of that name.
        /// An existing application is pointed at the folder and the pool again.
        /// </summary>
        public static void AddApplication(TallanorSite site, string pool, string name, string folder)
        {
            using (ServerManager manager = new ServerManager())
            {
                // A missing pool is created, and an existing one is switched to v4.0 as well,
                // which applies to every application already in it.
                ApplicationPool appPool = manager.ApplicationPools[pool] ?? manager.ApplicationPools.Add(pool);
                appPool.ManagedRuntimeVersion = "v4.0";

                // Example: InstallPath C:\App and folder "portal" give C:\App\portal, served at
                // the URL path /name.
                string path = InstallSettings.InstallPath + "\\" + folder;
                Site iisSite = GetSite(manager, site);
                Application application = iisSite.Applications["/" + name];
                if (application == null)
                    application = iisSite.Applications.Add("/" + name, path);
                else
                    application.VirtualDirectories["/"].PhysicalPath = path;

                // Set in both branches, so a rerun also moves an existing application into the
                // pool.
                application.ApplicationPoolName = pool;
                manager.CommitChanges();
            }
        }

        public static void AddVirtualDirectoryToRoot(string name, string folder)
        {
            using (ServerManager manager = new ServerManager())
            {
                string path = InstallSettings.InstallPath + "\\" + folder;
                Application root = GetSite(manager, TallanorSite.DefaultWebSite).Applications["/"];
                // The directory hangs off the default site's root application, so it is served at
                // /name; an existing one is pointed at the new folder.
                VirtualDirectory directory = root.VirtualDirectories["/" + name];
                if (directory == null)
                    root.VirtualDirectories.Add("/" + name, path);
                else
                    directory.PhysicalPath = path;

                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Lets the applications' web.config files set their own modules and handlers.
        /// </summary>
        public static void UnlockModules()
        {
            using (ServerManager manager = new ServerManager())
            {
                Configuration config = manager.GetApplicationHostConfiguration();
                // The mode is set on the server-wide sections, so it applies to every site and
                // application on the server.
                config.GetSection("system.webServer/modules").OverrideMode = OverrideMode.Allow;
                config.GetSection("system.webServer/handlers").OverrideMode = OverrideMode.Allow;
                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Turns IIS's own WebDAV authoring off for the default site, so that the product's dav
        /// application answers WebDAV requests. Nothing to do where IIS has no WebDAV.
        /// </summary>
        public static void CheckAndChangeWebDav()
        {
            using (ServerManager manager = new ServerManager())
            {
                Site site = GetSite(manager, TallanorSite.DefaultWebSite);
                ConfigurationSection authoring;
                try
                {
                    // The section is read for the site's location; IIS throws when WebDAV is not
                    // installed, and the catch treats that as nothing to do.
                    authoring = manager.GetApplicationHostConfiguration().GetSection("system.webServer/webdav/authoring", site.Name);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[CheckAndChangeWebDav]no WebDAV: " + ex.Message);
                    return;
                }

                // Only a bool false skips the write; a missing or non-bool value counts as on and
                // is set to false.
                if (false.Equals(authoring["enabled"]))
                    return;

                authoring["enabled"] = false;
                manager.CommitChanges();
            }
        }

        /// <summary>
        /// Binds https on 443 of the default site to a certificate for this machine's name from
        /// LocalMachine\My, made self-signed when there is none.
        /// </summary>
        public static void ConfigureDefaultCert()
        {
            using (ServerManager manager = new ServerManager())
            {
                Site site = GetSite(manager, TallanorSite.DefaultWebSite);
                // Any existing https binding on 443 is kept as it is, whatever certificate it
                // uses.
                if (Binds(site, "https", 443))
                    return;

                X509Certificate2 cert;
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // FindBySubjectName matches any subject that contains the machine name, and
                    // validOnly false admits untrusted certificates; the first one in store order
                    // with a private key and not yet expired is taken.
                    cert = store.Certificates.Find(X509FindType.FindBySubjectName, Environment.MachineName, false)
                        .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now);

                    if (cert == null)
                    {
                        using (RSA key = RSA.Create(2048))
                        {
                            // A 2048-bit RSA key signed with SHA-256 and PKCS#1 padding; valid
                            // from a day back, it is already valid on a clock running up to a day
                            // behind, and it lasts ten years.
                            CertificateRequest request = new CertificateRequest("CN=" + Environment.MachineName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                            using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                            {
                                // Through PFX, so that the private key is kept in the machine's store.
                                cert = new X509Certificate2(made.Export(X509ContentType.Pfx), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                            }
                        }
                        // The certificate goes into LocalMachine\My with its persisted key, where
                        // the binding below finds it by hash through the store name My.
                        store.Add(cert);
                    }
                }

                // Binds all addresses on 443; GetCertHash gives the SHA-1 thumbprint by which IIS
                // finds the certificate.
                site.Bindings.Add("*:443:", cert.GetCertHash(), "My");
                manager.CommitChanges();
            }
        }

        //--------------- discovery ------

        public static string DiscoverBrandingInfo(object sender)
        {
            // Escaping keeps the partner id from breaking the query, e.g. a space becomes %20; a
            // null PartnerId throws here, outside Discover's catch.
            return Discover(sender, "branding?partner=" + Uri.EscapeDataString(InstallSettings.PartnerId));
        }

        /// <summary>
        /// Fails when the package URL that this kind of install needs is still empty afterwards.
        /// </summary>
        public static string DiscoverPackageInfo(object sender)
        {
            string reason = Discover(sender, "package?build=" + Uri.EscapeDataString(InstallSettings.BuildNo));
            if (!String.IsNullOrEmpty(reason))
                return reason;

            // The reply's settings have already gone through ConfigureInstall, so the URL checked
            // here may come from the reply.
            string url = InstallSettings.NewInstallation ? InstallSettings.PackageUrl : InstallSettings.UpgradePackageUrl;
            if (String.IsNullOrEmpty(url))
                return "no package was found for build " + InstallSettings.BuildNo;

            return null;
        }

        /// <summary>
        /// Asks the DiscoveryUrl of the config file and applies the "Name:Value" lines of the reply
        /// as command-line settings are applied.
        /// </summary>
        static string Discover(object sender, string query)
        {
            // DiscoveryUrl is read from appSettings in the program's .config file.
            string discoveryUrl = System.Configuration.ConfigurationManager.AppSettings["DiscoveryUrl"];
            if (String.IsNullOrEmpty(discoveryUrl))
                return "no discovery address is set";

            string url = discoveryUrl.TrimEnd('/') + "/" + query;
            try
            {
                WebRequest request = WebRequest.Create(url);
                InstallSettings.SetWebRequestProxy(request);

                List<SettingValue> settings = new List<SettingValue>();
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int pos = line.IndexOf(':');
                        if (pos > 0)
                            settings.Add(new SettingValue(line.Substring(0, pos).Trim(), line.Substring(pos + 1).Trim()));
                    }
                }

                // Settings are applied only after the whole reply is read, so a failure while
                // reading applies none of them.
                InstallSettings.ConfigureInstall(settings);
                Report(sender, 100, "Retrieved " + url);
                return null;
            }
            catch (Exception ex)
            {
                return "failed to retrieve " + url + ": " + ex.Message;
            }
        }
    }
}
