/*
 * Drives FrmStart's install method through reflection inside a TestSupport.Windows scope that
 * records installer runs, services and logs under a temporary folder. The tests cover a failed
 * installer falling back to manual files and services, reinstall removing the package first, and
 * Windows 7 being refused before any file is written. They also check that SetupPlatform reads a
 * binary's machine type and that SetupAssets refuses a zip entry outside the target.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace OpenVPNManager.Tests
{
    /// <summary>The setup window's install flow below its click handler, with the Windows stand-in.</summary>
    public class SetupTests
    {
        private static string SetupLog(FrmStart form)
        {
            // Takes the last setup log in sorted name order, since a form may leave more than one.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(form.program_yol, "logs"), "openvpn-setup-*.log").OrderBy(f => f).Last());
        }

        [Fact]
        public void FailedWindowsInstallerFallsBackToManualFilesServicesAndDriver()
        {
            string folder = TestSupport.NewFolder();
            // With "1603" given to TestSupport.Windows, the installer step fails, which these
            // assertions treat as the trigger for the manual fallback.
            using (TestSupport.Windows(folder, "1603"))
            using (var form = new FrmStart(false))
            {
                object result = TestSupport.Call(form, "ExecuteInstallation", false);
                Assert.True(TestSupport.Property<bool>(result, "ManualFallbackUsed"));
                Assert.Contains("manuel yedek kurulum başlatılıyor", SetupLog(form));
                foreach (string service in new[] { "openvpnserviceinteractive", "openvpnservice", "tap0901" })
                    Assert.True(File.Exists(Path.Combine(folder, "state", "services", service + ".txt")), service);
            }
        }

        [Fact]
        public void ReinstallRemovesTheInstalledPackageBeforeInstallingAgain()
        {
            string folder = TestSupport.NewFolder();
            using (TestSupport.Windows(folder))
            {
                // A first install leaves a package installed for the reinstall to find.
                using (var form = new FrmStart(false)) TestSupport.Call(form, "ExecuteInstallation", false);
                using (var form = new FrmStart(true))
                {
                    object result = TestSupport.Call(form, "ExecuteInstallation", true);
                    Assert.False(TestSupport.Property<bool>(result, "ManualFallbackUsed"));
                    Assert.Contains("Kurulu OpenVPN bulundu", SetupLog(form));
                    // The uninstall log must show the /x removal of the installed product code.
                    Assert.Contains("/x {94991384-92E2-41D4-B467-B45C47C31CD3}", File.ReadAllText(Directory.GetFiles(Path.Combine(form.program_yol, "logs"), "msi-uninstall-*.log").First()));
                    Assert.True(File.Exists(Path.Combine(form.bin_yol, "openvpn.exe")));
                }
            }
        }

        [Fact]
        public void WindowsSevenIsRefusedBeforeAnythingIsInstalled()
        {
            string folder = TestSupport.NewFolder();
            // The environment variable reports Windows 7 and is cleared in finally so later tests
            // see the real version.
            Environment.SetEnvironmentVariable("IXLELIA_WINDOWS_VERSION", "Windows7");
            try
            {
                using (TestSupport.Windows(folder))
                using (var form = new FrmStart(false))
                {
                    Assert.Throws<PlatformNotSupportedException>(() => TestSupport.Call(form, "ExecuteInstallation", false));
                    // The refusal must come before bin_yol is created.
                    Assert.False(Directory.Exists(form.bin_yol));
                }
            }
            finally { Environment.SetEnvironmentVariable("IXLELIA_WINDOWS_VERSION", null); }
        }

        [Fact]
        public void NativeBinaryCheckReadsThePeMachine()
        {
            string tool = Path.Combine(TestSupport.WindowsToolsFolder, "WindowsTools.exe");
            // The opposite architecture is chosen so the tool is known to be native for one and
            // foreign for the other.
            NativeCpu own = SetupPlatform.Architecture, other = own == NativeCpu.Arm64 ? NativeCpu.X64 : NativeCpu.Arm64;
            Assert.True(SetupPlatform.IsNativeBinary(tool, own));
            Assert.False(SetupPlatform.IsNativeBinary(tool, other));
            // The test assembly itself is expected not to count as a native X64 binary.
            Assert.False(SetupPlatform.IsNativeBinary(typeof(SetupTests).Assembly.Location, NativeCpu.X64));
            // A missing file returns false instead of throwing.
            Assert.False(SetupPlatform.IsNativeBinary(Path.Combine(TestSupport.NewFolder(), "missing.exe"), own));
        }

        [Fact]
        public void PayloadExtractionRefusesEntriesOutsideTheTarget()
        {
            var buffer = new MemoryStream();
            using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true)) zip.CreateEntry("../escape.txt");
            string target = Path.Combine(TestSupport.NewFolder(), "target");
            Assert.Throws<InvalidDataException>(() => SetupAssets.Extract(buffer.ToArray(), target));
            // The entry must not have been written above the target before the refusal.
            Assert.False(File.Exists(Path.Combine(target, "..", "escape.txt")));
        }
    }
}
