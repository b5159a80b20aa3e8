/*
 * Holds the installer's process-wide configuration as static properties, filled in a fixed order.
 * The static constructor sets defaults and resource values, then overwrites the package version
 * with a fixed string. It reads the previous install locations, creates the temporary folder, and
 * finally applies non-empty app.config values. ConfigureInstall and DecodeAppExeName can override
 * values again later, from name–value pairs and from the executable's name. Derived paths are
 * recomputed on each read, and GetProxy turns the proxy fields into a WebProxy for the two setter
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Windows;
using CSInstaller;

namespace CSInstaller
{
    public class InstallSettings
    {
        public static string ProductName { get; set;}
        public static string InstallProductName { get; set; }
        public static string PackageUrl { get; set; }
        public static string UpgradePackageUrl { get; set; }
        public static string PackageVersion { get; set; }
        public static string CopyRight { get; set; }
        /// <summary>
        /// Follows InstallPath, so on an upgrade the icon path points into the previous install
        /// folder.
        /// </summary>
        public static string ProductIcon { get {return InstallPath + @"\" + @"brand.ico"; } }
        public static string Publisher { get; set; }

        public static string PartnerId { get; set; }
        public static string BuildNo { get; set; }

        public static bool UseProxy { get; set; }
        public static string PorxyAddr { get; set; }
        public static string ProxyPort { get; set; }
        public static string ProxyUser { get; set; }
        public static string ProxyPwd  { get; set; }
        public static string ProxyByPass { get; set; }

        public static string InstallRoot { get; set; }
        public static string LastInstallPath { get; set; }
        public static string LastInstallRoot { get; set; }

        /// <summary>
        /// Fixed for the life of the process, so every path built from it names the same temporary
        /// folder.
        /// </summary>
        public static string InstallSesionId { get; set; }

        public static bool NewInstallation { get; set; }
        public static bool ReadyToStart { get; set; }

        public static bool SilentInstall { get; set; }
        public static bool AcceptEula { get; set; }
        public static bool Restart { get; set; }

        /// <summary>
        /// A new install goes under InstallRoot plus the product folder name: for example, root
        /// C:\Program Files (x86) with product X gives C:\Program Files (x86)\X. An upgrade reuses
        /// the stored previous path unchanged.
        /// </summary>
        public static string InstallPath
        {
            get
            {
                if (NewInstallation)
                    return InstallRoot + @"\" + InstallProductName;
                else
                    return LastInstallPath;
            }
        }

        /// <summary>
        /// The root is InstallRoot for a new install and LastInstallRoot for an upgrade, followed
        /// by "gl" and the session id; session id 12345 gives &lt;root&gt;\gl12345.
        /// </summary>
        public static string InstallTempRoot { get {
            if (NewInstallation)
                return InstallRoot + @"\" + "gl" + InstallSesionId;
            else
                return LastInstallRoot + @"\" + "gl" + InstallSesionId;
        } }
        /// <summary>
        /// Both package paths sit inside the temporary folder, so they move whenever
        /// NewInstallation or the roots change.
        /// </summary>
        public static string PackagePath { get {return InstallTempRoot + @"\" + @"gce.zip"; } }
        public static string UnzippedPackagePath { get { return InstallTempRoot + @"\" + @"build"; } }
        public static bool SystemReady { get; set; }

        static InstallSettings()
        {
            SilentInstall = false;
            AcceptEula = false;
            Restart = false;

            UseProxy = false;
            PorxyAddr = "";
            ProxyPort = "";
            ProxyUser = "";
            ProxyPwd = "";
            ProxyByPass = "";

            // Uses the 32-bit Program Files folder; see ProgramFilesx86 for how it is picked.
            InstallRoot = ProgramFilesx86();

            ProductName = CSInstaller.Properties.Resources.ProductName;
            InstallProductName = CSInstaller.Properties.Resources.InstallProductName;
            Publisher = CSInstaller.Properties.Resources.Publisher;
            PackageUrl = CSInstaller.Properties.Resources.PackageUrl;
            UpgradePackageUrl = CSInstaller.Properties.Resources.UpgradePackageUrl;
            PackageVersion = CSInstaller.Properties.Resources.PackageVersion;

            PartnerId = "";
            BuildNo = "";

            // GetHashCode returns a signed int, so the id can begin with a minus sign. For
            // example, -12345 gives a folder named gl-12345.
            InstallSesionId = Guid.NewGuid().ToString().GetHashCode().ToString();

            // Replaces the resource value read just above. Afterwards, only the config file,
            // ConfigureInstall or DecodeAppExeName can change it.
            PackageVersion = "10.9.7047.44873";
            CopyRight = "Tallanor, Inc. © " + System.DateTime.Now.Year;

            // Must run before the directory is created, because InstallTempRoot depends on
            // NewInstallation and on the roots this call fills in.
            NewInstallation = IsNewInstallation();
            // Any first access to a member of this class creates the temporary folder as a side
            // effect; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(InstallTempRoot);

            // Runs last in the constructor, so app.config keys override the resource values and
            // the fixed version, but only when a key is present and non-empty.
            LoadSettingsFromConfigFile();
        }

        

        private static void LoadSettingsFromConfigFile()
        {
            var setting = ConfigurationSettings.AppSettings["ProductName"];
            if (!String.IsNullOrEmpty(setting))
                ProductName = setting;
            setting = ConfigurationSettings.AppSettings["InstallProductName"];
            if (!String.IsNullOrEmpty(setting))
                InstallProductName = setting;
            setting = ConfigurationSettings.AppSettings["PackageUrl"];
            if (!String.IsNullOrEmpty(setting))
                PackageUrl = setting;
            setting = ConfigurationSettings.AppSettings["UpgradePackageUrl"];
            if (!String.IsNullOrEmpty(setting))
                UpgradePackageUrl = setting;
            setting = ConfigurationSettings.AppSettings["PackageVersion"];
            if (!String.IsNullOrEmpty(setting))
                PackageVersion = setting;

            setting = ConfigurationSettings.AppSettings["CopyRight"];
            if (!String.IsNullOrEmpty(setting))
                CopyRight = setting;
            setting = ConfigurationSettings.AppSettings["Publisher"];
            if (!String.IsNullOrEmpty(setting))
                Publisher = setting;
        }

        /// <summary>
        /// Names are matched case-insensitively and pairs are applied in list order, so a later
        /// duplicate wins and unknown names are ignored. The three silent flags become true only
        /// for the value "true" in any casing; "yes" or "1" sets them false.
        /// </summary>
        public static void ConfigureInstall(List<SettingValue> Settings)
        {
            foreach (SettingValue sv in Settings)
            {
                if (String.Compare(sv.Name, "ProductName", true) == 0)
                {
                    ProductName = sv.Value;
                }
                else if (String.Compare(sv.Name, "InstallProductName", true) == 0)
                {
                    InstallProductName = sv.Value;
                }
                else if (String.Compare(sv.Name, "PackageUrl", true) == 0)
                {
                    PackageUrl = sv.Value;
                }
                else if (String.Compare(sv.Name, "UpgradePackageUrl", true) == 0)
                {
                    UpgradePackageUrl = sv.Value;
                }

                //These are silent parameters

                else if (String.Compare(sv.Name, "SilentInstall", true) == 0)
                {
                    SilentInstall = (String.Compare(sv.Value, "true", true) == 0);
                }
                else if (String.Compare(sv.Name, "AcceptEula", true) == 0)
                {
                    AcceptEula = (String.Compare(sv.Value, "true", true) == 0);
                }
                else if (String.Compare(sv.Name, "Restart", true) == 0)
                {
                    Restart = (String.Compare(sv.Value, "true", true) == 0);
                }
                else if (String.Compare(sv.Name, "PackageVersion", true) == 0)
                {
                    PackageVersion = sv.Value;
                }
                
                else if (String.Compare(sv.Name, "CopyRight", true) == 0)
                {
                    CopyRight = sv.Value;
                }
                else if (String.Compare(sv.Name, "Publisher", true) == 0)
                {
                    Publisher = sv.Value;
                }
                else
                {

                }
            }
        }

        /// <summary>
        /// Reads the partner id and version from the executable's name. For
        /// C:\dl\(P1)_CSInstaller10.9.1(2).exe, splitting on '_' gives PartnerId P1. Removing the
        /// known prefix and .exe leaves 10.9.1(2), and cutting at '(' leaves 10.9.1 for BuildNo and
        /// PackageVersion. A name with no underscore or with several keeps the whole name and sets
        /// no partner id.
        /// </summary>
        public static void DecodeAppExeName(string Path)
        {
            String [] pathArray = Path.Split('\\');
            String ApplicationFile = pathArray[pathArray.Length - 1];

            String [] ftmp = ApplicationFile.Split('_');
            if (ftmp.Length == 2)
            {
                PartnerId = ftmp[0].Trim().Replace("(", "").Replace(")", "");
                ApplicationFile = ftmp[1];
            }

            // Anything after the first space is dropped, so CSInstaller10 (1).exe becomes
            // CSInstaller10.
            ApplicationFile = ApplicationFile.Split(' ')[0];
            String FileVersion = ApplicationFile.ToLower().Replace("csinstaller", "").Replace(".exe", "").Replace("installentgui", "");

            if (!String.IsNullOrEmpty(FileVersion))
            {
                int index = FileVersion.IndexOf('(');
                if (index != -1)
                    FileVersion = FileVersion.Substring(0, index);

                BuildNo = FileVersion;
                PackageVersion = FileVersion;
            }


            var selfVersion = Assembly.GetExecutingAssembly().GetName().Version;
            // When the name holds no version, the assembly version is used only if at least one
            // package URL is empty; otherwise the earlier PackageVersion stays.
            if(String.IsNullOrEmpty(FileVersion))
            {
                if(String.IsNullOrEmpty(PackageUrl) || String.IsNullOrEmpty(UpgradePackageUrl))
                {
                    BuildNo = selfVersion.ToString();
                    PackageVersion = BuildNo;
                }
            }
            else
            {
                
                // The full assembly version replaces the name's version only when the name
                // carries the assembly's revision.
                if (selfVersion.Revision.ToString() == FileVersion)
                {
                    // For assembly version 10.9.7047.44873 and file CSInstaller44873.exe, the
                    // name's version is 44873. That matches the revision, so BuildNo becomes
                    // 10.9.7047.44873.
                    BuildNo = selfVersion.ToString();
                    PackageVersion = BuildNo;
                }


            }

        }

        /// <summary>
        /// Returns null when proxies are off, or when building the proxy throws (for example,
        /// int.Parse on a non-numeric port). Without a port, the address is passed as a URI string.
        /// The bypass list is split on ';', and credentials are set only when a user name is given.
        /// </summary>
        static WebProxy GetProxy()
        {
            if (!UseProxy)
                return null;

            try
            {
                WebProxy proxy = null;
                if (!String.IsNullOrEmpty(ProxyPort))
                    proxy = new WebProxy(PorxyAddr, int.Parse(ProxyPort));
                else
                    proxy = new WebProxy(PorxyAddr);

                if (!String.IsNullOrEmpty(ProxyByPass))
                    proxy.BypassList = ProxyByPass.Split(';');

                if (!String.IsNullOrEmpty(ProxyUser))
                {
                    var cred = new NetworkCredential(ProxyUser, ProxyPwd);

                    proxy.UseDefaultCredentials = false;
                    proxy.Credentials = cred;
                }

                return proxy;
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Both setters leave the existing proxy in place when GetProxy yields null, and they
        /// swallow any exception from the assignment.
        /// </summary>
        public static void SetWebRequestProxy(WebRequest webRequest)
        {
            try
            {
                WebProxy proxy = GetProxy();
                if (proxy != null)
                    webRequest.Proxy = proxy;
            }
            catch (Exception)
            {

            }
            
        }

        public static void SetWebClientProxy(WebClient client)
        {
            try
            {
                WebProxy proxy = GetProxy();
                if (proxy != null)
                    client.Proxy = proxy;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Treats the run as an upgrade when either stored value is non-empty. Both values are also
        /// kept for InstallPath and InstallTempRoot.
        /// </summary>
        static bool IsNewInstallation()
        {
            LastInstallPath = InstallUtils.GetGladRegValue("InstallDir") as String;
            LastInstallRoot = InstallUtils.GetGladRegValue("LastInstallPath") as String;

            if (String.IsNullOrEmpty(LastInstallPath) && String.IsNullOrEmpty(LastInstallRoot))
                return true;
            return false;
            
        }

        /// <summary>
        /// A 64-bit process (pointer size 8), or a 32-bit process under WOW64
        /// (PROCESSOR_ARCHITEW6432 is set), uses ProgramFiles(x86). A 32-bit process on 32-bit
        /// Windows uses ProgramFiles.
        /// </summary>
        static string ProgramFilesx86()
        {
            if (8 == IntPtr.Size
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

    }
}
