/*
 * Tests the rules that hold no matter how a request ends: redaction of secrets, hosts and
 * addresses, labels for API addresses, when failures notify the user, checks that protect the
 * configuration folder, diagnostic text built from exceptions and Xray output, and the log file's
 * format and rotation. Most checks call one static method and compare its exact output, and
 * ApiPrivacy's registered secrets are what later redaction and snapshot checks rely on.
 * BeginShutdown and the environment variable are process-wide; the variable is restored in a
 * finally block.
 */
using RestSharp;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using Xunit;

namespace OpenVPNManager.Tests
{
    /// <summary>Redaction, labels, notification, configuration archives, diagnostics and the log file.</summary>
    public class RulesTests
    {
        [Fact]
        public void RedactionHidesSecretsHostsAddressesAndCredentials()
        {
            ApiPrivacy.RegisterSecret("");
            ApiPrivacy.RegisterSecret("s3cr3t-value");
            string safe = ApiPrivacy.Redact("API2.EXAMPLE 203.0.113.52 https://x.example/a?b=1 s3cr3t-value Authorization: Basic dXNlcjpwYXNz token: abc, pass=xyz;");
            Assert.Equal("API2 API3 [API bağlantısı] [gizli] authorization=[gizli] token=[gizli], pass=[gizli];", safe);
            // Null redacts to an empty string, not null.
            Assert.Equal("", ApiPrivacy.Redact(null));
        }

        [Fact]
        public void LabelsPreferKnownHostsThenTheCandidateListThenTheBareName()
        {
            string[] candidates = { "https://api3.example/", "https://mirror.example/" };
            // Known hosts match without regard to case and win over the candidate list.
            Assert.Equal("API3", ApiPrivacy.Label("https://API3.example/x", candidates));
            // A host found only in the candidates is named by its one-based position: mirror is
            // second, so API2.
            Assert.Equal("API2", ApiPrivacy.Label("https://MIRROR.example/", candidates));
            Assert.Equal("API", ApiPrivacy.Label("https://other.example/", candidates));
            // Unknown hosts and text that is not a URL both become the bare "API".
            Assert.Equal("API", ApiPrivacy.Label("kein adres"));
        }

        [Fact]
        public void LoginAndLogCallsNeverNotifyAndNothingNotifiesDuringShutdown()
        {
            Assert.True(ApiFailurePolicy.ShouldNotify("getsv"));
            // Login and log operations never notify, whatever their case.
            Assert.All(new[] { "LOGIN", "logwrite", "UserLast" }, operation => Assert.False(ApiFailurePolicy.ShouldNotify(operation)));
            // Shutdown mode is process-wide and is not reset, so it is entered only at the end of
            // this test.
            ApiFailurePolicy.BeginShutdown();
            Assert.False(ApiFailurePolicy.ShouldNotify("getsv"));
        }

        [Fact]
        public void ConfigArchivesAreRefusedWhenUnsafeOrWithoutVpnFiles()
        {
            string folder = TestSupport.NewFolder(), target = Path.Combine(folder, "config");
            // One entry points outside the target folder and the other archive holds no .ovpn
            // file; both must be refused.
            Assert.Throws<InvalidDataException>(() => ConfigArchive.Install(TestSupport.Archive(folder, "a.ovpn|a", "../b.ovpn|b"), target, CancellationToken.None));
            Assert.Throws<InvalidDataException>(() => ConfigArchive.Install(TestSupport.Archive(folder, "readme.txt|x"), target, CancellationToken.None));
            // A refused install must leave no folder at all, not even the target.
            Assert.Empty(Directory.GetDirectories(folder));
        }

        [Fact]
        public void ConfigInstallCountsChangesAndRollsBackWhenAFileCannotBePlaced()
        {
            string folder = TestSupport.NewFolder(), target = Path.Combine(folder, "config");
            ConfigArchive.Install(TestSupport.Archive(folder, "a.ovpn|old", "c.ovpn|same"), target, CancellationToken.None);
            // Only a.ovpn changes content, so one file is updated and one unchanged.
            ConfigInstallResult changed = ConfigArchive.Install(TestSupport.Archive(folder, "a.ovpn|new", "c.ovpn|same"), target, CancellationToken.None);
            Assert.Equal(new[] { 1, 1 }, new[] { changed.Updated, changed.Unchanged });
            // A folder named b.ovpn in the target stops that file from being placed.
            Directory.CreateDirectory(Path.Combine(target, "b.ovpn"));
            var error = Assert.Throws<ConfigInstallException>(() => ConfigArchive.Install(TestSupport.Archive(folder, "a.ovpn|newer", "b.ovpn|b"), target, CancellationToken.None));
            Assert.True(error.PreviousFilesRestored);
            Assert.Equal("b.ovpn", error.FileName);
            // The failed install must restore the previous a.ovpn ("new"), not leave "newer".
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "a.ovpn")));
            // No config-* working folder may be left behind after the rollback.
            Assert.Empty(Directory.GetDirectories(folder, "config-*"));
        }

        [Fact]
        public void OnlyAnArchiveWithTheExpectedMd5IsCached()
        {
            string folder = TestSupport.NewFolder(), temporary = TestSupport.Archive(folder, "a.ovpn|a"), cache = Path.Combine(folder, "configs2.zip");
            // The cache does not exist yet, so the check is false rather than an error.
            Assert.False(ConfigArchive.HasExpectedMd5(cache, "00"));
            Assert.Throws<InvalidDataException>(() => ConfigArchive.CacheVerified(temporary, cache, "0123456789abcdef0123456789abcdef", CancellationToken.None));
            Assert.False(File.Exists(cache));
        }

        [Fact]
        public void ExceptionCodesWalkAggregatesAndInnerExceptionsUpToTwelve()
        {
            var error = new AggregateException(new SocketException(10061), new IOException("x", new WebException("w", WebExceptionStatus.ConnectFailure)));
            string codes = ConnectionDiagnostics.ExceptionCodes(error);
            // Entries are joined by " > " and each begins with its type name; the aggregate's
            // inner exceptions come before the IOException's own inner WebException.
            Assert.Equal(new[] { "AggregateException", "SocketException", "IOException", "WebException" }, codes.Split(new[] { " > " }, StringSplitOptions.None).Select(c => c.Split(' ')[0]));
            Assert.Contains("Socket=ConnectionRefused", codes);
            Assert.Contains("WebStatus=ConnectFailure", codes);
            Exception deep = new Exception("0");
            for (int i = 0; i < 20; i++) deep = new Exception(i.ToString(), deep);
            // Twenty wraps plus the innermost make 21 exceptions, and the list is expected to stop
            // at 12 entries.
            Assert.Equal(12, ConnectionDiagnostics.ExceptionCodes(deep).Split('>').Length);
            Assert.Equal("istisna kodu yok", ConnectionDiagnostics.ExceptionCodes(null));
        }

        [Fact]
        public void AttemptDetailsNameThePhaseTheInnermostCauseShows()
        {
            // The phase is taken from the innermost cause: socket error 11001 is expected to name
            // DNS resolution, and an authentication error the TLS handshake.
            Assert.Contains("Aşama: DNS çözümleme", ConnectionDiagnostics.AttemptDetails(null, new WebException("w", new SocketException(11001)), 5500, false, false));
            Assert.Contains("Aşama: TLS el sıkışması/sertifika", ConnectionDiagnostics.AttemptDetails(null, new IOException("x", new AuthenticationException("t")), 5500, true, false));
            // The control character in the content type and the leading spaces before <html> test
            // that the header is cleaned and the HTML start is still found.
            var page = new RestResponse(new RestRequest()) { StatusCode = HttpStatusCode.OK, Content = "  <html>", ContentType = "text/html\u0001" };
            string details = ConnectionDiagnostics.AttemptDetails(page, null, 5500, false, true);
            Assert.Contains("Aşama: HTTP yanıtı alındı", details);
            Assert.Contains("Content-Type=text/html;", details);
            Assert.Contains("içerik türü=HTML/XML başlangıcı", details);
            Assert.Contains("test engeli=evet", details);
        }

        [Fact]
        public void XrayOutputIsStoredOnlyAsItsClassAndTheSnapshotIsRedacted()
        {
            ApiPrivacy.RegisterSecret("xray-secret-7");
            ConnectionDiagnostics.RecordXrayOutput("dial tcp: connection refused; timeout xray-secret-7", "stderr");
            // Lines without a recognised problem or a warning marker are expected to be dropped.
            ConnectionDiagnostics.RecordXrayOutput("plain info line");
            ConnectionDiagnostics.RecordXrayOutput("[Warning] something odd");
            string summary = ConnectionDiagnostics.RecentXraySummary();
            Assert.Contains("stderr: TCP bağlantısı reddedildi", summary);
            Assert.Contains("Sınıflandırılamayan Xray uyarısı", summary);
            Assert.DoesNotContain("plain info line", summary);
            for (int i = 0; i < 5; i++) ConnectionDiagnostics.RecordXray("olay " + i + " api1.example xray-secret-7");
            // Five events are recorded, but the summary is expected to keep only three of them.
            Assert.Equal(3, ConnectionDiagnostics.RecentXraySummary().Split('\n').Count(l => l.Contains("Xray1: olay")));
            string snapshot = ConnectionDiagnostics.Snapshot();
            // The snapshot keeps the newest event with the host shown as its label and the secret
            // hidden.
            Assert.Contains("Xray1: olay 4 API1 [gizli]", snapshot);
            Assert.DoesNotContain("xray-secret-7", snapshot);
        }

        [Fact]
        public void TheLogIsRedactedOneLinePerEntryAndRotatesAtTwoMebibytes()
        {
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestSupport.NewFolder());
            try
            {
                ApiPrivacy.RegisterSecret("log-secret-9");
                // Carriage return and line feed each become a space, so the entry stays on one
                // line and is redacted before writing.
                Logger.Log("satır1\r\nsatır2 log-secret-9 https://api1.example/api.php");
                string[] lines = File.ReadAllLines(Logger.FilePath);
                Assert.Single(lines);
                Assert.EndsWith(" satır1  satır2 [gizli] [API bağlantısı]", lines[0]);
                // 2097152 bytes is 2 × 1024 × 1024, a file already at the 2 MiB limit.
                File.WriteAllBytes(Logger.FilePath, new byte[2097152]);
                Logger.Log(new string('x', 5000));
                // The full file is moved to ".1" before the new entry is written.
                Assert.Equal(2097152, new FileInfo(Logger.FilePath + ".1").Length);
                // The 5000-character message is expected to be cut to 2048 characters in the new
                // file's single line.
                Assert.Equal(2048, File.ReadAllLines(Logger.FilePath).Single().Split(' ')[1].Length);
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved); }
        }
    }
}
