/*
 * Starts the installer and can also package it. A static constructor registers an assembly
 * resolver that loads missing DLLs from embedded manifest resources. Startup splits the
 * command-line arguments into one command word and a list of name:value settings, and hands the
 * settings to InstallSettings. When the command is "buildpackage", the settings are written into
 * the executable's .config file next to the assembly. The whole assembly directory is then zipped
 * into a quiet self-extractor that runs the packaged CSInstaller.exe after it extracts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Ionic.Zip;
using System.IO;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;

namespace CSInstaller
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// The type initializer runs before the first App instance is built, so the resolve handler
        /// is in place before any startup code needs an embedded dependency such as the zip
        /// library.
        /// </summary>
        static App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnResolveAssembly);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Stays null when every argument has a colon; HandleCommand then only applies the
            // settings.
            string cmd = null;
            List<SettingValue> Settings = new List<SettingValue>();

            // Lets later ServicePointManager-based web requests use TLS 1.0, 1.1 or 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            InstallSettings.DecodeAppExeName(Assembly.GetExecutingAssembly().Location);

            if (e.Args.Length != 0)
            {
                foreach (var arg in e.Args)
                {
                    // Only the first colon splits, so "a:b:c" gives name "a" and value "b:c". An
                    // argument with no colon becomes the command, and if there are several, the
                    // last one wins.
                    int pos = arg.IndexOf(':');

                    if (pos == -1)
                    {
                        cmd = arg;
                    }
                    else
                    {
                        string name = arg.Substring(0, pos);
                        string val = arg.Substring(pos + 1);

                        Settings.Add(new SettingValue(name, val));
                    }
                }
            }

            HandleCommand(cmd, Settings);
        }

        void HandleCommand(string cmd, List<SettingValue> Settings)
        {
            // Settings are applied before the command is checked, so a plain launch with only
            // name:value arguments still configures the install.
            InstallSettings.ConfigureInstall(Settings);

            if (string.IsNullOrEmpty(cmd))
                return;

            // The comparison ignores case, so "BuildPackage" matches; any other command word is
            // silently ignored.
            if (string.Compare(cmd, "buildpackage", true) == 0)
            {
                BuildPackage(Settings);
            }
        }

        /// <summary>
        /// CodeBase is a file URI, so its path is unescaped before use; "%20" becomes a space.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        private void SaveConfigFile(List<SettingValue> Settings)
        {
            string strFile = AssemblyDirectory;

            // Ensures exactly one separator between the directory and the file name.
            if (!strFile.EndsWith("\\"))
                strFile += "\\";

            strFile += "CSInstaller.exe.config";

            if (File.Exists(strFile))
                File.Delete(strFile);

            using (StreamWriter file = new StreamWriter(strFile))
            {
                file.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                file.WriteLine("<configuration>");
                file.WriteLine("    <startup>");
                file.WriteLine("		<supportedRuntime version=\"v4.0\" sku=\".NETFramework,Version=v4.0\"/>");
                file.WriteLine("	</startup>");
                file.WriteLine("	<appSettings>");

                foreach (var setting in Settings)
                {
                    // Each setting becomes one appSettings entry. Escape turns quotes, ampersands
                    // and angle brackets into XML entities, so such values do not break the file.
                    file.WriteLine(string.Format("		<add key=\"{0}\" value=\"{1}\" />", System.Security.SecurityElement.Escape(setting.Name), System.Security.SecurityElement.Escape(setting.Value)));
                }

                file.WriteLine("	</appSettings>");
                file.WriteLine("</configuration>");
            }
        }

        private void BuildPackage(List<SettingValue> Settings)
        {
            // Must run before AddDirectory so that the archive carries the freshly written config,
            // and with it the command-line settings, into the packaged installer.
            SaveConfigFile(Settings);

            using (ZipFile zip = new ZipFile())
            {
                // Files go under a folder named after the package version; PostExtractCommandLine
                // uses that same folder to find CSInstaller.exe.
                zip.AddDirectory(AssemblyDirectory, InstallSettings.PackageVersion);
                zip.Comment = "This will be embedded into a self-extracting WinForms-based exe";

                SelfExtractorSaveOptions options = new SelfExtractorSaveOptions
                {
                    Flavor = SelfExtractorFlavor.ConsoleApplication,
                    DefaultExtractDirectory = "",
                    PostExtractCommandLine = InstallSettings.PackageVersion + "\\CSInstaller.exe",
                    SfxExeWindowTitle = InstallSettings.ProductName + " - " + InstallSettings.PackageVersion,
                    RemoveUnpackedFilesAfterExecute = true,
                    Quiet = true,
                    ProductName = InstallSettings.ProductName,
                    ProductVersion = InstallSettings.PackageVersion
                };

                // The relative name puts the output in the current working directory, which need
                // not be the assembly directory.
                zip.SaveSelfExtractor("CSSetup.exe", options);
            }

            // Build mode ends here without showing the wizard.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Returning null lets normal resolution fail as usual when no matching resource is
        /// embedded.
        /// </summary>
        static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            AssemblyName assemblyName = new AssemblyName(args.Name);

            string dllName = assemblyName.Name + ".dll";

            // Satellite assemblies are looked up under a culture prefix, e.g. "fr-FR\Name.dll"
            // instead of "Name.dll"; a name with no culture part has none.
            if (assemblyName.CultureInfo != null && !assemblyName.CultureInfo.Equals(System.Globalization.CultureInfo.InvariantCulture))
                dllName = string.Format("{0}\\{1}", assemblyName.CultureInfo, dllName);

            // Logs the resource name being looked up, which helps when a dependency fails to load.
            Trace.WriteLine("[assm]:" + dllName);

            using (var stream = thisAssembly.GetManifestResourceStream(dllName))
            {
                if (stream == null)
                    return null;

                // The buffer is sized to the resource length, and the assembly is loaded from
                // those bytes rather than from a file.
                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return Assembly.Load(assemblyData);
            }
        }
    }
}
