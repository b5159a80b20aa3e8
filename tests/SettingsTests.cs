/*
 * Tests how InstallSettings takes values from the command line, the exe file name, saved proxy
 * fields and a discovery server. Test parallelization is turned off for the whole assembly because
 * the tests here and in the other classes change the same static InstallSettings and machine
 * state. The discovery test runs in a separate AppDomain so that a config file naming the local
 * server is read there. It passes its results back as a string array through AppDomain data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CSInstaller.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void CommandLineSettingsMatchAnyCaseAndTheLastWins()
        {
            // Names match in any case, a later entry overrides an earlier one, and unknown names
            // are ignored; "TRUE" reads as true while "1" and "yes" read as false.
            InstallSettings.ConfigureInstall(new List<SettingValue>
            {
                new SettingValue("packageurl", "http://first/gce.zip"),
                new SettingValue("PACKAGEURL", "http://second/gce.zip"),
                new SettingValue("SilentInstall", "TRUE"),
                new SettingValue("AcceptEula", "1"),
                new SettingValue("Restart", "yes"),
                new SettingValue("NoSuchSetting", "x")
            });

            Assert.Equal("http://second/gce.zip", InstallSettings.PackageUrl);
            Assert.True(InstallSettings.SilentInstall);
            Assert.False(InstallSettings.AcceptEula);
            Assert.False(InstallSettings.Restart);
        }

        [Fact]
        public void ExeNameGivesPartnerAndBuild()
        {
            // From "(P1)_csinstaller1234 (2).exe" the partner P1 comes from the parentheses before
            // '_', and the " (2)" copy suffix is dropped, leaving build 1234, which also becomes
            // PackageVersion.
            InstallSettings.DecodeAppExeName(@"C:\dl\(P1)_csinstaller1234 (2).exe");
            Assert.Equal("P1", InstallSettings.PartnerId);
            Assert.Equal("1234", InstallSettings.BuildNo);
            Assert.Equal("1234", InstallSettings.PackageVersion);

            // A "(n)" suffix with no space is dropped; two '_' leave the partner as it was.
            InstallSettings.DecodeAppExeName(@"C:\dl\(P2)_x_csinstaller5678(3).exe");
            Assert.Equal("P1", InstallSettings.PartnerId);
            InstallSettings.DecodeAppExeName(@"C:\dl\csinstaller5678(3).exe");
            Assert.Equal("5678", InstallSettings.BuildNo);

            // A name that carries the installer's own revision takes its full version.
            Version self = typeof(InstallSettings).Assembly.GetName().Version;
            // Only the revision goes into the name, yet the full four-part version is expected
            // back, e.g. revision 1234 of 1.2.3.1234 gives "1.2.3.1234".
            InstallSettings.DecodeAppExeName(@"C:\dl\csinstaller" + self.Revision + ".exe");
            Assert.Equal(self.ToString(), InstallSettings.BuildNo);
            Assert.Equal(self.ToString(), InstallSettings.PackageVersion);
        }

        [Fact]
        public void SavedProxyIsPutOnARequestAndABadPortLeavesItsProxy()
        {
            try
            {
                InstallSettings.UseProxy = true;
                InstallSettings.PorxyAddr = "proxy.example";
                InstallSettings.ProxyPort = "3128";
                InstallSettings.ProxyByPass = "localhost;.*\\.example";

                WebRequest request = WebRequest.Create("http://product.example/");
                InstallSettings.SetWebRequestProxy(request);
                WebProxy proxy = Assert.IsType<WebProxy>(request.Proxy);
                Assert.Equal(new Uri("http://proxy.example:3128/"), proxy.Address);
                Assert.Equal(2, proxy.BypassList.Length);

                // A port that is not a number makes SetWebRequestProxy leave the request's
                // existing proxy in place, checked by reference below.
                InstallSettings.ProxyPort = "port";
                WebRequest other = WebRequest.Create("http://product.example/");
                IWebProxy before = other.Proxy;
                InstallSettings.SetWebRequestProxy(other);
                Assert.Same(before, other.Proxy);
            }
            finally
            {
                InstallSettings.UseProxy = false;
            }
        }

        [Fact]
        public void DiscoveryAppliesTheServedLines()
        {
            // Keys are path plus query, as LocalServer matches them: branding by partner, package
            // by build. Build 1235 gets an empty reply and 1236 has no entry, so it gets a 404.
            Dictionary<string, byte[]> replies = new Dictionary<string, byte[]>
            {
                { "/branding?partner=P1", Encoding.UTF8.GetBytes("ProductName: Served Product\r\nPublisher:Served Inc.\r\n") },
                { "/package?build=1234", Encoding.UTF8.GetBytes("PackageUrl:http://packages.example/gce.zip\nUpgradePackageUrl:http://packages.example/upgrade.zip\n") },
                { "/package?build=1235", new byte[0] }
            };

            using (LocalServer server = new LocalServer(replies))
            {
                // The discovery address comes from the installer's config file, so discovery runs
                // in a domain of its own whose config file names the server.
                string config = Path.Combine(Scratch.NewFolder(), "CSInstaller.exe.config");
                File.WriteAllText(config, "<configuration><appSettings><add key=\"DiscoveryUrl\" value=\"" + server.Url + "\" /></appSettings></configuration>");

                // ApplicationBase is shared so the new domain loads the same assemblies, while
                // ConfigurationFile points it at the generated config.
                AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
                AppDomain domain = AppDomain.CreateDomain("discovery", null, setup);
                try
                {
                    // DoCallBack runs the static DiscoverInDomain inside the new domain, where
                    // InstallSettings has its own separate static state.
                    domain.DoCallBack(DiscoverInDomain);
                    string[] results = (string[])domain.GetData("results");

                    // Items 0 and 1 are the two discovery results, where null means success; items
                    // 2 to 5 are the settings filled in. A space after the colon is dropped, and
                    // lines ending in a bare \n also parse.
                    Assert.Equal(new[] { null, null, "Served Product", "Served Inc.", "http://packages.example/gce.zip", "http://packages.example/upgrade.zip" },
                        new ArraySegment<string>(results, 0, 6));
                    Assert.Contains("1235", results[6]);
                    Assert.Contains("404", results[7]);
                }
                finally
                {
                    // Unloading drops the domain's static state so it does not carry into later
                    // tests.
                    AppDomain.Unload(domain);
                }
            }

            // Back in the test's own domain, after the server is disposed, branding discovery is
            // expected to return an error message.
            Assert.False(String.IsNullOrEmpty(InstallUtils.DiscoverBrandingInfo(Scratch.Worker())));
        }

        static void DiscoverInDomain()
        {
            // These two set the partner P1 and build 1234 that the discovery requests carry,
            // matching the server's keys.
            InstallSettings.NewInstallation = true;
            InstallSettings.DecodeAppExeName(@"C:\dl\(P1)_csinstaller1234.exe");
            string branding = InstallUtils.DiscoverBrandingInfo(Scratch.Worker());
            string package = InstallUtils.DiscoverPackageInfo(Scratch.Worker());
            string[] found = { InstallSettings.ProductName, InstallSettings.Publisher, InstallSettings.PackageUrl, InstallSettings.UpgradePackageUrl };

            // A build the server answers without a package, then one it does not know.
            InstallSettings.PackageUrl = "";
            InstallSettings.BuildNo = "1235";
            // A null worker is passed here, so discovery must run without reporting progress.
            string noPackage = InstallUtils.DiscoverPackageInfo(null);
            InstallSettings.BuildNo = "1236";
            string notFound = InstallUtils.DiscoverPackageInfo(null);

            // Only strings cross the domain boundary, packed in the fixed order the caller unpacks
            // by index.
            AppDomain.CurrentDomain.SetData("results", new[] { branding, package, found[0], found[1], found[2], found[3], noPackage, notFound });
        }
    }
}
