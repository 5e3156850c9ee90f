/*
 * Runs each job of the program once through its real entry points. Startup is driven through Main
 * by reflection while a named mutex is already held, setup through the form's install method, API
 * failover through an injected sender, and configuration updates through ConfigArchive. The two
 * window tests start a WinForms timer before the form opens, because showing the form blocks; the
 * timer then finds the open form, reads its controls and presses its buttons. Static state changed
 * along the way, such as the TLS mode, is set back at the end.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace OpenVPNManager.Tests
{
    /// <summary>One test for each job of the program, through its own code.</summary>
    public class JobTests
    {
        [Fact]
        public void StartSetsTheTlsModeFirstAndEndsWhenAnotherInstanceRuns()
        {
            // Holding the program's mutex makes Main see another running instance.
            using (new Mutex(true, Program.MutexName))
            {
                // Main is private and static, so it is found by reflection and given the TLS 1.2
                // argument.
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { ApiTransport.Tls12Argument } });
                Assert.Equal("TLS 1.2 (test)", ApiTransport.TlsModeName);
                // No form may stay open, which shows Main returned without opening its window.
                Assert.Empty(Application.OpenForms.Cast<Form>());
            }
            // TLS mode is static, so it is reset with no arguments to keep other tests unaffected.
            ApiTransport.ConfigureTlsMode(new string[0]);
        }

        [Fact]
        public void SetupInstallsOpenVpnWithWindowsInstallerAndFindsTheDriver()
        {
            string folder = TestSupport.NewFolder();
            using (TestSupport.Windows(folder))
            using (var form = new FrmStart(false))
            {
                // ExecuteInstallation is not public and is reached through TestSupport.Call.
                object result = TestSupport.Call(form, "ExecuteInstallation", false);
                Assert.False(TestSupport.Property<bool>(result, "ManualFallbackUsed"));
                foreach (string path in new[] { "bin/openvpn.exe", "config", "config-auto", "log" })
                    Assert.True(File.Exists(Path.Combine(form.program_yol, path)) || Directory.Exists(Path.Combine(form.program_yol, path)), path);
                // Single() requires exactly one setup log to have been written.
                string log = File.ReadAllText(Directory.GetFiles(Path.Combine(form.program_yol, "logs"), "openvpn-setup-*.log").Single());
                Assert.Contains("MSI kurulumu başarıyla tamamlandı. Çıkış kodu: 0", log);
            }
        }

        [Fact]
        public async Task FailOverAnswersFromTheFirstOpenApiAndFailsSafelyWhenAllAreBlocked()
        {
            string[] all = { "https://api1.example/", "https://api2.example/", "https://api3.example/" };
            var attempts = new List<ApiAttemptInfo>();
            string selected = null;
            string[] blocked = all.Take(2).ToArray();
            // Every address answers with a valid server list, so only the blocked predicate
            // decides which address is used.
            ApiTransport.Sender sender = (address, request, token) => TestSupport.Reply(request, HttpStatusCode.OK, TestSupport.ServerList);
            using (var client = new ApiTransport(() => all, a => selected = ApiPrivacy.Label(a), "user", "secret", sender, credentials: a => new NetworkCredential("user", "secret"), blocked: a => blocked.Contains(a), observer: attempts.Add))
            {
                RestResponse response = await client.PostAsync(TestSupport.Request("getsv"), CancellationToken.None);
                // The first two addresses are blocked, so the third answers and the selection
                // callback receives its label.
                Assert.Equal("API3", selected);
                Assert.Equal(new[] { true, true, false }, attempts.Select(a => a.Blocked));
                blocked = all;
                // Once all three are blocked, the error's message must quote its correlation id
                // and list all three endpoints.
                var error = await Assert.ThrowsAsync<ApiConnectionException>(() => client.PostAsync(TestSupport.Request("getsv"), CancellationToken.None));
                Assert.Contains("Kayıt: " + error.CorrelationId, error.Message);
                Assert.Equal(3, error.DiagnosticEndpoints.Length);
            }
        }

        [Fact]
        public void AutoRunTestRunsOnceWhenStartIsPressedDuringItsDelay()
        {
            int rows = -1;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            using (var form = new ApiDiagnosticsForm(true))
            {
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                // Each tick closes an error window after counting the list rows behind it, and
                // closes the form once rows are counted or a minute has passed.
                timer.Tick += (s, e) =>
                {
                    Form error = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is ApiErrorForm);
                    if (error != null) { rows = Descendants(form).OfType<ListView>().Single().Items.Count; error.Close(); }
                    else if (rows >= 0 || watch.Elapsed > TimeSpan.FromMinutes(1)) { timer.Stop(); form.Close(); }
                };
                // Start is pressed as soon as the form is shown, while auto-run is still waiting;
                // the timer starts only then.
                form.Shown += (s, e) => { Descendants(form).OfType<Button>().First(b => b.Text == "Testleri başlat").PerformClick(); timer.Start(); };
                form.ShowDialog();
            }
            // Seven rows are what a single run is expected to leave.
            Assert.Equal(7, rows);
        }

        [Fact]
        public void ErrorWindowShowsTheRecordAndReturnsTrueWhenRetryIsChosen()
        {
            var error = new ApiConnectionException("API işlemi tamamlanamadı. Kayıt: abc123def456", "abc123def456", new[] { "https://api1.example/" });
            string shown = null;
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            // ShowError blocks until its window closes, so this timer, started before it, finds
            // the window, records every control's text and presses retry.
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is ApiErrorForm);
                if (form == null) return;
                timer.Stop();
                shown = string.Join("|", Descendants(form).Select(c => c.Text));
                Descendants(form).OfType<Button>().First(b => b.Text == "Tekrar dene").PerformClick();
            };
            timer.Start();
            Assert.True(ApiErrorForm.ShowError(null, "Deneme", error, true, false));
            Assert.Contains("Kayıt: abc123def456", shown);
        }

        /// <summary>
        /// Walks the control tree depth-first, yielding each parent before its children.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in Descendants(child)) yield return inner;
            }
        }

        [Fact]
        public void ConfigurationUpdateCachesTheVerifiedArchiveAndInstallsIt()
        {
            string folder = TestSupport.NewFolder();
            // Each archive argument is an entry name and its content separated by '|'.
            string temporary = TestSupport.Archive(folder, "tr1-udp.ovpn|client", "de1-tcp.ovpn|client"), cache = Path.Combine(folder, "configs2.zip"), target = Path.Combine(folder, "config");
            string md5;
            // This hash is uppercase hex, unlike the lowercase one in the download test, yet it is
            // expected to match.
            using (var hash = MD5.Create()) md5 = BitConverter.ToString(hash.ComputeHash(File.ReadAllBytes(temporary))).Replace("-", "");
            Assert.Equal(cache, ConfigArchive.CacheVerified(temporary, cache, md5, CancellationToken.None));
            Assert.True(ConfigArchive.HasExpectedMd5(cache, md5));
            ConfigInstallResult first = ConfigArchive.Install(cache, target, CancellationToken.None);
            ConfigInstallResult second = ConfigArchive.Install(cache, target, CancellationToken.None);
            // The first install writes both files; the second finds both identical and changes
            // nothing.
            Assert.Equal(new[] { 2, 0, 0, 2 }, new[] { first.Updated, first.Unchanged, second.Updated, second.Unchanged });
            Assert.True(File.Exists(Path.Combine(target, "tr1-udp.ovpn")));
        }
    }
}
