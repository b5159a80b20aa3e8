/*
 * Covers package handling on disk: download from the local server, unpacking, the upgrade copy,
 * the URL shortcut and the web.config proxy edit. The helpers read their paths from the static
 * InstallSettings, so each test first sets NewInstallation and a root folder. The package is built
 * in memory with DotNetZip, so no fixture files are needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using Xunit;

namespace CSInstaller.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// Entries sit under build/, so unpacking into InstallTempRoot is expected to yield
        /// UnzippedPackagePath with portal\web.config and a 300000-byte all-zero executable whose
        /// full length must survive.
        /// </summary>
        static byte[] Package()
        {
            using (ZipFile zip = new ZipFile())
            using (MemoryStream stream = new MemoryStream())
            {
                zip.AddEntry("build/portal/web.config", "<configuration />");
                zip.AddEntry("build/TallanorCloudMonitor.exe", new byte[300000]);
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        static void NewInstallUnder(string root)
        {
            InstallSettings.NewInstallation = true;
            InstallSettings.InstallRoot = root;
            // Creates the folder UnzipFile extracts into before any step writes there.
            Directory.CreateDirectory(InstallSettings.InstallTempRoot);
        }

        [Fact]
        public void NewInstallPackageDownloadsAndUnpacksIntoBuild()
        {
            NewInstallUnder(Scratch.NewFolder());
            Dictionary<string, byte[]> replies = new Dictionary<string, byte[]> { { "/gce.zip", Package() }, { "/broken.zip", Encoding.ASCII.GetBytes("not a zip") } };

            using (LocalServer server = new LocalServer(replies))
            {
                List<int> progress = new List<int>();
                BackgroundWorker worker = Scratch.Worker();
                // BackgroundWorker may raise ProgressChanged on another thread, so the list is
                // locked on both write and read.
                worker.ProgressChanged += (s, e) => { lock (progress) progress.Add(e.ProgressPercentage); };

                InstallSettings.ConfigureInstall(new List<SettingValue> { new SettingValue("PackageUrl", server.Url + "gce.zip") });
                // DownloadFile and UnzipFile return null on success and a message otherwise; a 100
                // report shows the download reached the end.
                Assert.Null(InstallUtils.DownloadFile(InstallSettings.PackageUrl, InstallSettings.PackagePath, worker));
                lock (progress)
                    Assert.Contains(100, progress);
                Assert.Null(InstallUtils.UnzipFile(InstallSettings.PackagePath, InstallSettings.InstallTempRoot, worker));
                Assert.Equal("<configuration />", File.ReadAllText(InstallSettings.UnzippedPackagePath + @"\portal\web.config"));
                Assert.Equal(300000, new FileInfo(InstallSettings.UnzippedPackagePath + @"\TallanorCloudMonitor.exe").Length);

                // A path missing from the server's table gives a message containing the 404
                // status.
                Assert.Contains("404", InstallUtils.DownloadFile(server.Url + "missing.zip", InstallSettings.PackagePath, worker));
                // Bytes that are not a zip still download without error; the failure only shows
                // when unzipping, which returns a non-empty message.
                Assert.Null(InstallUtils.DownloadFile(server.Url + "broken.zip", InstallSettings.PackagePath, worker));
                Assert.False(String.IsNullOrEmpty(InstallUtils.UnzipFile(InstallSettings.PackagePath, InstallSettings.InstallTempRoot, worker)));
            }
        }

        [Fact]
        public void UpgradeCopiesOverTheLastInstallAndCleansUp()
        {
            // The last install holds a file the package replaces, a setup page that
            // DeleteUnusedPage is expected to remove, and a local file the package lacks.
            string last = Scratch.NewFolder();
            Directory.CreateDirectory(last + @"\management");
            File.WriteAllText(last + @"\management\web.config", "old");
            File.WriteAllText(last + @"\management\AdminDatabase.aspx", "setup");
            File.WriteAllText(last + @"\local.txt", "kept");

            InstallSettings.NewInstallation = false;
            InstallSettings.LastInstallPath = last;
            InstallSettings.LastInstallRoot = Scratch.NewFolder();
            Directory.CreateDirectory(InstallSettings.UnzippedPackagePath + @"\management");
            Directory.CreateDirectory(InstallSettings.UnzippedPackagePath + @"\portal\bin");
            File.WriteAllText(InstallSettings.UnzippedPackagePath + @"\management\web.config", "new");
            File.WriteAllText(InstallSettings.UnzippedPackagePath + @"\portal\bin\portal.dll", "dll");
            // A read-only file in the unpacked tree must still be copied, and later removed by
            // DeleteFolderRecur.
            File.SetAttributes(InstallSettings.UnzippedPackagePath + @"\portal\bin\portal.dll", FileAttributes.ReadOnly);

            BackgroundWorker worker = Scratch.Worker();
            // The copy merges into the target: matching files are overwritten, new folders are
            // created, and files found only in the target are kept.
            Assert.Null(InstallUtils.UpgradeCopyFolderRecur(worker, InstallSettings.UnzippedPackagePath, InstallSettings.LastInstallPath));
            Assert.Equal("new", File.ReadAllText(last + @"\management\web.config"));
            Assert.Equal("dll", File.ReadAllText(last + @"\portal\bin\portal.dll"));
            Assert.Equal("kept", File.ReadAllText(last + @"\local.txt"));

            InstallUtils.DeleteUnusedPage();
            Assert.False(File.Exists(last + @"\management\AdminDatabase.aspx"));

            InstallUtils.DeleteFolderRecur(worker, InstallSettings.InstallTempRoot);
            Assert.False(Directory.Exists(InstallSettings.InstallTempRoot));

            // With the temp root deleted the source folder is gone, so the copy is expected to
            // report an error instead of returning null.
            Assert.False(String.IsNullOrEmpty(InstallUtils.UpgradeCopyFolderRecur(worker, InstallSettings.UnzippedPackagePath, last)));
        }

        [Fact]
        public void ShortcutOpensTheAddress()
        {
            string link = Path.Combine(Scratch.NewFolder(), "Portal.URL");
            // The third argument is empty; the file is checked only for the [InternetShortcut]
            // header and its URL line.
            InstallUtils.CreateUrlLinkEx("http://localhost/portal/WebAppPage.aspx", link, "");

            string[] lines = File.ReadAllLines(link);
            Assert.Equal("[InternetShortcut]", lines[0]);
            Assert.Contains("URL=http://localhost/portal/WebAppPage.aspx", lines);
        }

        [Fact]
        public void WebConfigGetsTheProxyOnlyWhenItIsOn()
        {
            NewInstallUnder(Scratch.NewFolder());
            string webConfig = InstallSettings.InstallPath + @"\portal\web.config";
            Directory.CreateDirectory(InstallSettings.InstallPath + @"\portal");
            // The proxy is off by default, so the first call must leave the disabled defaultProxy
            // as it is.
            File.WriteAllText(webConfig, "<configuration><system.net><defaultProxy enabled=\"false\" /></system.net></configuration>");

            InstallUtils.ConfigureWebConfigProxy();
            Assert.Contains("enabled=\"false\"", File.ReadAllText(webConfig));

            // UseProxy is reset in finally because InstallSettings is static and later tests would
            // otherwise run with the proxy on.
            try
            {
                InstallSettings.UseProxy = true;
                InstallSettings.PorxyAddr = "proxy.example";
                InstallSettings.ProxyPort = "8080";
                // The bypass string is split on ';' into two entries, localhost and the
                // .*\.example pattern.
                InstallSettings.ProxyByPass = "localhost;.*\\.example";
                InstallUtils.ConfigureWebConfigProxy();
            }
            finally
            {
                InstallSettings.UseProxy = false;
            }

            // Single() also checks that defaultProxy was rewritten in place rather than a second
            // element added.
            XElement defaultProxy = XDocument.Load(webConfig).Root.Element("system.net").Elements("defaultProxy").Single();
            Assert.Equal("http://proxy.example:8080", (string)defaultProxy.Element("proxy").Attribute("proxyaddress"));
            Assert.Equal(new[] { "localhost", ".*\\.example" }, defaultProxy.Element("bypasslist").Elements("add").Select(a => (string)a.Attribute("address")));
        }
    }
}
