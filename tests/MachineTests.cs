/*
 * Exercises the installer's machine-level helpers against the real registry, the process table and
 * IIS configuration. The registry tests write values through InstallUtils and read them back
 * directly, or plant marker keys and expect the readiness and .NET checks to change their answers.
 * The IIS tests set APPHOST_CONFIG to a file in a fresh scratch folder and run the setup steps in
 * install order. They then open a ServerManager to inspect the resulting sites, applications and
 * pools. InstallSettings is static and shared, so each test first sets the fields it relies on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Xunit;

namespace CSInstaller.Tests
{
    public class MachineTests
    {
        [Fact]
        public void ProductAndUninstallValuesAreRegistered()
        {
            // A value that does not exist is expected to come back as null rather than throw.
            Assert.Null(InstallUtils.GetGladRegValue("NoSuchValue"));

            InstallUtils.AddGladRegValue("PartnerId", "P1");
            // An int argument is expected to be stored as a DWORD, which the GetValueKind check
            // below confirms; it reads back as a boxed int, so it compares equal to 0.
            InstallUtils.AddGladRegValue("InstallState", 0);
            Assert.Equal("P1", InstallUtils.GetGladRegValue("PartnerId"));
            Assert.Equal(0, InstallUtils.GetGladRegValue("InstallState"));
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Tallanor"))
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("InstallState"));

            // The uninstall entry is read under a subkey named by InstallProductName, while the
            // DisplayName inside it is ProductName, so the two settings are checked separately.
            InstallUtils.AddUninstallRegVaue("DisplayName", InstallSettings.ProductName);
            InstallUtils.AddUninstallRegVaue("NoModify", 1);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallSettings.InstallProductName))
            {
                Assert.Equal(InstallSettings.ProductName, key.GetValue("DisplayName"));
                Assert.Equal(1, key.GetValue("NoModify"));
            }
        }

        [Fact]
        public void PendingRebootMakesTheSystemNotReady()
        {
            const string sessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
            const string servicing = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending";
            // The test starts from a machine with no pending reboot; each marker is planted,
            // checked and removed in turn, so only one is present at a time.
            Assert.True(InstallUtils.IsSystemReady());

            // Only the key's existence matters here; CreateSubKey returns an open handle that is
            // closed immediately.
            Registry.LocalMachine.CreateSubKey(servicing).Close();
            Assert.False(InstallUtils.IsSystemReady());
            Registry.LocalMachine.DeleteSubKey(servicing);

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sessionManager))
                key.SetValue("PendingFileRenameOperations", new[] { @"\??\C:\old.dll", "" }, RegistryValueKind.MultiString);
            Assert.False(InstallUtils.IsSystemReady());
            // Only the value is removed so the final check sees a ready system; the Session
            // Manager key itself stays.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(sessionManager))
                key.DeleteValue("PendingFileRenameOperations");
            Assert.True(InstallUtils.IsSystemReady());
        }

        [Fact]
        public void DotNet45IsRelease378389OrLater()
        {
            // CreateSubKey opens the key if it already exists, so the last write leaves Release at
            // 378389.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                // 378388 and 378389 bracket the threshold: one below it fails and the threshold
                // itself passes.
                key.SetValue("Release", 378388);
                Assert.False(InstallUtils.IsDotNet45Installed());
                key.SetValue("Release", 378389);
                Assert.True(InstallUtils.IsDotNet45Installed());
            }
        }

        [Fact]
        public void ProgramsRunWithTheirOutputAndAreEndedByName()
        {
            StringBuilder output = new StringBuilder();
            // Output is gathered asynchronously into the StringBuilder; the untimed WaitForExit
            // also waits for redirected output to drain, and CancelOutputRead stops further
            // appends before the text is read.
            Process echo = InstallUtils.RunCmdWithOutput("echo", "hello installer", output);
            echo.WaitForExit();
            echo.CancelOutputRead();
            // Trim drops the line break that echo adds.
            Assert.Equal("hello installer", output.ToString().Trim());

            // A program path that does not exist is expected to give null instead of throwing.
            Assert.Null(InstallUtils.RunCmdWithOutput(Path.Combine(Scratch.NewFolder(), "missing.exe"), "", output));

            // A random name such as gcm1a2b3c4d keeps KillProcess from matching any other process;
            // it is passed with a .exe suffix that the copied file does not have.
            string name = "gcm" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string program = Path.Combine(Scratch.NewFolder(), name);
            File.Copy("/bin/sleep", program);
            Process sleeper = InstallUtils.RunCmdWithOutput(program, "60", output);
            InstallUtils.KillProcess(name + ".exe");
            // The 10-second wait shows the sleeper was ended early; left alone it would run for 60
            // seconds.
            Assert.True(sleeper.WaitForExit(10000));
        }

        [Fact]
        public void WebApplicationsAreSetUpAsInitIISDoes()
        {
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", Path.Combine(Scratch.NewFolder(), "applicationHost.config"));
            InstallSettings.NewInstallation = true;
            InstallSettings.InstallRoot = Scratch.NewFolder();

            // The calls follow install order: the port-80 site must exist before its root is moved
            // and applications are added under it.
            InstallUtils.MakeSureHTTP80SiteExists();
            InstallUtils.ChangeRootDirDefaultWebSite();
            InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "portal", "portal", "portal");
            InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "management", "management", "management");
            InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "namespace", "namespace", "namespace");
            // Here the URL segment is storage, while the pool and folder take the name
            // UploadDownloadProxy, which the asserts below check separately.
            InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "UploadDownloadProxy", "storage", "UploadDownloadProxy");
            InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "dav", "dav", "dav");
            InstallUtils.AddVirtualDirectoryToRoot("webui", "webui");
            InstallUtils.UnlockModules();
            InstallUtils.RegisterWCF();
            InstallUtils.CheckAndChangeWebDav();

            using (ServerManager manager = new ServerManager())
            {
                // Single() requires exactly one site, bound to all addresses on port 80 with no
                // host name.
                Site site = manager.Sites.Single();
                Assert.Equal("*:80:", site.Bindings.Single().BindingInformation);

                Application root = site.Applications["/"];
                Assert.Equal(InstallSettings.InstallPath + @"\root", root.VirtualDirectories["/"].PhysicalPath);
                Assert.Equal(InstallSettings.InstallPath + @"\webui", root.VirtualDirectories["/webui"].PhysicalPath);

                Application storage = site.Applications["/storage"];
                Assert.Equal("UploadDownloadProxy", storage.ApplicationPoolName);
                Assert.Equal(InstallSettings.InstallPath + @"\UploadDownloadProxy", storage.VirtualDirectories["/"].PhysicalPath);
                foreach (string name in new[] { "portal", "management", "namespace", "dav" })
                {
                    Assert.Equal(name, site.Applications["/" + name].ApplicationPoolName);
                    Assert.Equal(InstallSettings.InstallPath + @"\" + name, site.Applications["/" + name].VirtualDirectories["/"].PhysicalPath);
                }
                Assert.All(manager.ApplicationPools, pool => Assert.Equal("v4.0", pool.ManagedRuntimeVersion));
                // Five pools, one per application added; the root and the webui virtual directory
                // add none.
                Assert.Equal(5, manager.ApplicationPools.Count());

                Configuration config = manager.GetApplicationHostConfiguration();
                Assert.Equal(OverrideMode.Allow, config.GetSection("system.webServer/modules").OverrideMode);
                Assert.Equal(OverrideMode.Allow, config.GetSection("system.webServer/handlers").OverrideMode);
                // WebDAV authoring is read at the site's location path, so it is expected to be
                // disabled for this site.
                Assert.Equal(false, config.GetSection("system.webServer/webdav/authoring", site.Name)["enabled"]);
            }
        }

        [Fact]
        public void ExistingSiteAndApplicationAreReusedAndAMissingSiteIsAnError()
        {
            Environment.SetEnvironmentVariable("APPHOST_CONFIG", Path.Combine(Scratch.NewFolder(), "applicationHost.config"));
            InstallSettings.NewInstallation = true;
            InstallSettings.InstallRoot = Scratch.NewFolder();
            using (ServerManager manager = new ServerManager())
            {
                // A site named Intranet already holds port 80 and has its own /portal application
                // at another path.
                manager.Sites.Add("Intranet", "http", "*:80:intranet", @"C:\inetpub\intranet");
                manager.Sites.Single().Applications.Add("/portal", @"C:\old\portal");
                manager.CommitChanges();
            }

            // The existing port-80 site is expected to be adopted rather than a second one added,
            // since Single() below still finds exactly one site.
            InstallUtils.MakeSureHTTP80SiteExists();
            // Adding portal again is expected to reuse the existing application, pointing it at
            // the install folder and the portal pool.
            InstallUtils.AddApplication(TallanorSite.DefaultWebSite, "portal", "portal", "portal");
            // No site listens on 8080, so this call must fail with a message naming the port.
            Exception error = Assert.ThrowsAny<Exception>(() => InstallUtils.AddApplication(TallanorSite.Local8080, "portal", "portal", "portal"));
            Assert.Contains("8080", error.Message);

            using (ServerManager manager = new ServerManager())
            {
                Application portal = manager.Sites.Single().Applications["/portal"];
                Assert.Equal(InstallSettings.InstallPath + @"\portal", portal.VirtualDirectories["/"].PhysicalPath);
                Assert.Equal("portal", portal.ApplicationPoolName);
            }
        }
    }
}
