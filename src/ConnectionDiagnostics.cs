/*
 * Builds privacy-filtered diagnostic text about failed API connections. It covers exception
 * chains, HTTP responses, TLS certificates, Xray process output, the local network and registry
 * state, and fresh DNS/TCP/TLS probes. Shared state is kept in two bounded queues plus the Xray
 * target and config hash, all guarded by one lock. Transport code feeds that state through
 * RecordCertificate, ConfigureXray and RecordXrayOutput/RecordXray. Snapshot, RecentXraySummary
 * and CollectAsync read it back into reports. CollectAsync runs its probes at most once at a time
 * and bounds each stage with WithinAsync timeouts.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace OpenVPNManager
{
    internal static class ConnectionDiagnostics
    {
        /// <summary>
        /// Single lock guarding XrayEvents, Certificates, xrayTarget and xrayConfigHash; AddBounded
        /// relies on callers already holding it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds at most 20 timestamped Xray event lines, trimmed by RecordXray; oldest entries are
        /// dropped first.
        /// </summary>
        private static readonly Queue<string> XrayEvents = new Queue<string>();
        /// <summary>
        /// Holds at most 12 certificate-problem lines, trimmed by RecordCertificate; only
        /// handshakes with policy errors are added.
        /// </summary>
        private static readonly Queue<string> Certificates = new Queue<string>();
        /// <summary>
        /// First 12 hex digits of a fresh GUID, fixed for the life of the process so reports from
        /// one run can be matched.
        /// </summary>
        private static readonly string Session = Guid.NewGuid().ToString("N").Substring(0, 12);
        private static readonly DateTimeOffset Started = DateTimeOffset.Now;
        /// <summary>
        /// Placeholder text shown by Snapshot until ConfigureXray stores a real hash prefix.
        /// </summary>
        private static string xrayConfigHash = "henüz okunmadı";
        /// <summary>
        /// Walks the exception tree breadth-first, stopping after 12 entries so deep or wide
        /// aggregates stay bounded. Each entry gives the type, the HResult as 8 hex digits, and
        /// socket, native or web status codes where the type has them. Example: a WebException
        /// wrapping a SocketException yields "WebException HResult=0x... WebStatus=... &gt;
        /// SocketException HResult=0x... Socket=...". A null error returns the fixed "no code"
        /// text.
        /// </summary>
        internal static string ExceptionCodes(Exception error)
        {
            List<string> values = new List<string>();
            Queue<Exception> queue = new Queue<Exception>();
            if (error != null) queue.Enqueue(error);
            while (queue.Count > 0 && values.Count < 12)
            {
                Exception current = queue.Dequeue();
                string value = current.GetType().Name + " HResult=0x" + current.HResult.ToString("X8");
                SocketException socket = current as SocketException;
                if (socket != null) value += " Socket=" + socket.SocketErrorCode.ToString();
                Win32Exception native = current as Win32Exception;
                if (native != null) value += " Native=" + native.NativeErrorCode.ToString() + " (0x" + native.NativeErrorCode.ToString("X8") + ")";
                WebException web = current as WebException;
                if (web != null) value += " WebStatus=" + web.Status.ToString();
                values.Add(value);
                // An AggregateException contributes all of its InnerExceptions; any other
                // exception contributes only its single InnerException.
                AggregateException aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    foreach (Exception child in aggregate.InnerExceptions) queue.Enqueue(child);
                }
                else if (current.InnerException != null) queue.Enqueue(current.InnerException);
            }
            return values.Count == 0 ? "istisna kodu yok" : string.Join(" > ", values);
        }
        /// <summary>
        /// Classifies one API attempt into a single report line: failure stage, timeout and block
        /// flags, HTTP status, sanitized content type, body length and shape, and whether a
        /// Location header exists. When viaXray is set, the recent Xray summary is appended on a
        /// new line.
        /// </summary>
        internal static string AttemptDetails(RestResponse response, Exception error, int timeout, bool totalExpired, bool testBlocked, bool viaXray = false)
        {
            // StatusCode is cast to int; a missing response reports 0, which also chooses the "no
            // HTTP response" default phase.
            int status = response == null ? 0 : (int)response.StatusCode;
            string phase = status > 0 ? "HTTP yanıtı alındı" : "HTTP yanıtı alınmadı; DNS/TCP/TLS aşaması bu istisnadan kesin ayrılamıyor";
            // Only the InnerException chain is followed here, not AggregateException children. A
            // later, deeper match overwrites an earlier phase. Within one exception the TLS test
            // runs after the DNS test, so TLS wins.
            for (Exception walker = error; walker != null; walker = walker.InnerException)
            {
                SocketException socket = walker as SocketException;
                if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData || socket.SocketErrorCode == SocketError.TryAgain)) phase = "DNS çözümleme";
                if (walker is AuthenticationException || (walker is WebException && (((WebException)walker).Status == WebExceptionStatus.TrustFailure || ((WebException)walker).Status == WebExceptionStatus.SecureChannelFailure))) phase = "TLS el sıkışması/sertifika";
            }
            // Keeps only letters, digits and a few punctuation characters from the header, then
            // cuts it to 80 characters so odd header text cannot distort the report.
            string type = Regex.Replace(response?.ContentType ?? "yok", "[^a-zA-Z0-9/;+._ -]", "");
            if (type.Length > 80) type = type.Substring(0, 80);
            string shape = "yok";
            if (!string.IsNullOrWhiteSpace(response?.Content))
            {
                // IsNullOrWhiteSpace guarantees a non-whitespace character exists, so indexing
                // after TrimStart cannot fail. Only this first character picks the shape, e.g. "
                // <html" gives the HTML/XML label.
                char first = response.Content.TrimStart()[0];
                shape = first == '<' ? "HTML/XML başlangıcı (portal olasılığı; kanıt değil)" : (first == '{' || first == '[') ? "JSON benzeri; şema sonucu hata satırında" : "diğer";
            }
            // Comparing the nullable result with true turns a missing response or header list into
            // false. Only the presence of Location is reported, never its value.
            bool redirect = response?.Headers?.Any(h => string.Equals(h.Name, "Location", StringComparison.OrdinalIgnoreCase)) == true;
            return "Aşama: " + phase + "; deneme sınırı=" + timeout + " ms; toplam süre doldu=" + (totalExpired ? "evet" : "hayır") + "; test engeli=" + (testBlocked ? "evet" : "hayır") + "; HTTP=" + status + "; Content-Type=" + type + "; gövde karakteri=" + (response?.Content?.Length ?? 0) + "; içerik türü=" + shape + "; yönlendirme başlığı=" + (redirect ? "var (adres gizli)" : "yok") + "; " + ExceptionCodes(error) + (viaXray ? Environment.NewLine + RecentXraySummary() : "");
        }
        /// <summary>
        /// Describes a peer certificate by subject, issuer, UTC validity dates and SHA-256
        /// fingerprint, plus the policy errors and every chain status. A null chain or certificate
        /// still yields a line, and any failure while reading the certificate falls back to the
        /// policy errors alone.
        /// </summary>
        internal static string CertificateDetails(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            string status = chain == null ? "alınmadı" : string.Join(",", chain.ChainStatus.Select(s => s.Status.ToString()));
            if (certificate == null) return "Sertifika alınmadı; politika=" + errors + "; zincir=" + status;
            // The copy into X509Certificate2 and the hash object are both disposed. The
            // fingerprint is the hash of the raw DER bytes as uppercase hex with the dashes
            // removed.
            try { using (var cert = new X509Certificate2(certificate)) using (SHA256 sha = SHA256.Create()) return "Subject=" + SafeName(cert.GetNameInfo(X509NameType.SimpleName, false)) + "; Issuer=" + SafeName(cert.GetNameInfo(X509NameType.SimpleName, true)) + "; geçerlilik=" + cert.NotBefore.ToUniversalTime().ToString("yyyy-MM-dd") + ".." + cert.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd") + "; SHA256=" + BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace("-", "") + "; politika=" + errors + "; zincir=" + status; }
            catch { return "Sertifika ayrıntısı okunamadı; politika=" + errors; }
        }
        /// <summary>
        /// Removes control characters, keeps at most 160 characters and masks any token containing
        /// "@" before the final ApiPrivacy.Redact pass.
        /// </summary>
        private static string SafeName(string value)
        {
            return ApiPrivacy.Redact(Regex.Replace(new string((value ?? "").Where(c => !char.IsControl(c)).Take(160).ToArray()), @"\S+@\S+", "[gizli]"));
        }
        /// <summary>
        /// Stores a certificate line only when the handshake had policy errors. Any failure while
        /// formatting or storing is swallowed so recording never breaks the caller's validation
        /// callback.
        /// </summary>
        internal static void RecordCertificate(string peer, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return;
            try { lock (Sync) AddBounded(Certificates, DateTimeOffset.Now.ToString("HH:mm:ss.fff zzz") + " " + peer + " " + CertificateDetails(certificate, chain, errors), 12); } catch { }
        }
        /// <summary>
        /// Sets the Xray probe target and a fingerprint of its configuration together under the
        /// lock, so readers never see a target paired with another config's hash. The fingerprint
        /// is the first 16 hex characters of the SHA-256 (8 bytes).
        /// </summary>
        internal static void ConfigureXray(Uri target, byte[] configuration)
        {
            using (SHA256 sha = SHA256.Create()) { string hash = BitConverter.ToString(sha.ComputeHash(configuration)).Replace("-", "").Substring(0, 16); lock (Sync) { xrayTarget = target; xrayConfigHash = hash; } }
        }
        /// <summary>
        /// Maps one line of Xray output onto a fixed category label; the raw text itself is never
        /// stored. The tests run in order and the first match wins. For example, "connection
        /// refused after timeout" is reported as refused, not as a timeout. Lines that match
        /// nothing are dropped.
        /// </summary>
        internal static void RecordXrayOutput(string value, string stream = null)
        {
            if (string.IsNullOrEmpty(value)) return;
            string lower = value.ToLowerInvariant();
            string detail = lower.Contains("invalid user") || lower.Contains("authentication failed") ? "Kimlik doğrulama reddi bildirildi" :
                lower.Contains("connection refused") || lower.Contains("actively refused") ? "TCP bağlantısı reddedildi" :
                lower.Contains("connection reset") || lower.Contains("forcibly closed") ? "Bağlantı sıfırlandı" :
                lower.Contains("timeout") || lower.Contains("deadline exceeded") ? "Bağlantı zaman aşımı" :
                lower.Contains("no such host") || lower.Contains("name resolution") ? "DNS çözümleme hatası" :
                lower.Contains("network is unreachable") || lower.Contains("no route to host") ? "Ağ yolu bulunamadı" :
                lower.Contains("permission denied") || lower.Contains("access is denied") || lower.Contains("access permissions") ? "Soket/işlem erişimi reddi bildirildi" :
                lower.Contains("reality") && (lower.Contains("invalid") || lower.Contains("failed") || lower.Contains("verification")) ? "Reality işlemi/doğrulama hatası bildirildi" :
                Regex.IsMatch(lower, @"\beof\b") ? "Karşı uç yanıt tamamlanmadan kapandı (EOF)" :
                lower.Contains("failed to dial") || lower.Contains("failed to connect") ? "Uzak bağlantı kurulamadı" :
                lower.Contains("failed to start") || lower.Contains("failed to load config") ? "Xray yapılandırma/başlatma hatası" :
                lower.Contains("[error]") || lower.Contains("[warning]") ? "Sınıflandırılamayan Xray uyarısı/hatası (ham çıktı gizli)" :
                null;
            // A prefix is added only for the exact stream names "stderr" and "stdout"; any other
            // value gets none.
            if (detail != null) RecordXray((stream == "stderr" ? "stderr: " : stream == "stdout" ? "stdout: " : "") + detail);
        }
        /// <summary>
        /// Returns at most the last 3 of the stored events, oldest first, and says plainly that
        /// they may not belong to the current attempt.
        /// </summary>
        internal static string RecentXraySummary()
        {
            lock (Sync) return XrayEvents.Count == 0 ? "Xray bağlamı: henüz kayıt yok; uzak bağlantının başarılı olduğunu kanıtlamaz." : "Xray bağlamı (bu süreçte son 3 olay; bu denemeye ait olduğu kesin değildir):" + Environment.NewLine + string.Join(Environment.NewLine, XrayEvents.Skip(Math.Max(0, XrayEvents.Count - 3)));
        }
        internal static void RecordXray(string value)
        {
            lock (Sync) AddBounded(XrayEvents, DateTimeOffset.Now.ToString("HH:mm:ss.fff zzz") + " Xray1: " + value, 20);
        }
        /// <summary>
        /// Caller must hold Sync. Enqueues first and then trims from the front until the queue is
        /// no larger than capacity.
        /// </summary>
        private static void AddBounded(Queue<string> queue, string value, int capacity)
        {
            queue.Enqueue(value); while (queue.Count > capacity) queue.Dequeue();
        }
        /// <summary>
        /// Assembles a point-in-time report. It covers process identity, active non-loopback
        /// adapters, Schannel client registry values for TLS 1.2/1.3, .NET transport settings, and
        /// the stored Xray and certificate entries. The whole text is redacted once at the end.
        /// </summary>
        internal static string Snapshot()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SÜREÇ VE AĞ DURUMU");
            sb.AppendLine("Oturum: " + Session + "; başlangıç=" + Started.ToString("yyyy-MM-dd HH:mm:ss zzz") + "; süreç=" + Process.GetCurrentProcess().Id);
            sb.AppendLine("Gerçek API yolu: doğrudan veya Xray; Windows sistem proxy'si doğrudan isteklerde kullanılmaz.");
            try
            {
                // The count printed next covers all active adapters, but only the first 6 are
                // listed in detail.
                var active = NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToArray();
                sb.AppendLine("Windows ağ kullanılabilir=" + NetworkInterface.GetIsNetworkAvailable() + "; etkin bağdaştırıcı=" + active.Length + " (internet erişimini tek başına kanıtlamaz)");
                foreach (var item in active.Take(6))
                {
                    IPInterfaceProperties properties = item.GetIPProperties();
                    sb.AppendLine("Bağdaştırıcı türü=" + item.NetworkInterfaceType + "; IPv4=" + properties.UnicastAddresses.Count(a => a.Address.AddressFamily == AddressFamily.InterNetwork) + "; IPv6=" + properties.UnicastAddresses.Count(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6) + "; DNS sunucusu=" + properties.DnsAddresses.Count + "; ağ geçidi=" + properties.GatewayAddresses.Count);
                }
            }
            catch { sb.AppendLine("Bağdaştırıcı bilgisi okunamadı."); }
            foreach (string protocol in new[] { "TLS 1.2", "TLS 1.3" })
            {
                // A missing registry key or value prints the Windows-default wording rather than
                // failing. A read error prints a per-protocol message so the other protocol is
                // still reported.
                try { using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\" + protocol + @"\Client")) sb.AppendLine("Schannel " + protocol + " Client: Enabled=" + (key?.GetValue("Enabled") ?? "Windows varsayılanı") + "; DisabledByDefault=" + (key?.GetValue("DisabledByDefault") ?? "Windows varsayılanı")); }
                catch { sb.AppendLine("Schannel " + protocol + " ayarları okunamadı."); }
            }
            sb.AppendLine("ServicePointManager protokolleri=" + ServicePointManager.SecurityProtocol + "; HTTP istemcisi=" + ApiTransport.TlsModeName);
            sb.AppendLine("HTTP bağlantı ömrü=" + ApiTransport.ConnectionLeaseMilliseconds + " ms; .NET DNS yenileme aralığı=" + ServicePointManager.DnsRefreshTimeout + " ms (işletim sistemi/proxy DNS önbellekleri ayrıca geçerlidir)");
            // Both queues and the hash are read under one lock so the listing is consistent with
            // concurrent Record calls.
            lock (Sync)
            {
                sb.AppendLine("Xray config SHA256=" + xrayConfigHash + " (içerik ve adres gizli)");
                sb.AppendLine("XRAY DURUMU (bu süreç)"); foreach (string item in XrayEvents) sb.AppendLine(item);
                if (XrayEvents.Count == 0) sb.AppendLine("Xray olayı henüz kaydedilmedi.");
                sb.AppendLine("SERTİFİKA UYARILARI (bu süreç; izin verildi)"); foreach (string item in Certificates) sb.AppendLine(item);
                if (Certificates.Count == 0) sb.AppendLine("Kaydedilen sertifika uyarısı yok; TLS el sıkışmasının tamamlandığını tek başına kanıtlamaz.");
            }
            sb.AppendLine("ConnectionReset: bağlantı sıfırlandı; bunu yapan cihaz veya neden yalnızca bu kodla belirlenemez.");
            return ApiPrivacy.Redact(sb.ToString());
        }
        /// <summary>
        /// Runs fresh probes against up to 5 distinct HTTPS endpoints with TLS, plus the Xray
        /// target with TCP only, all within a shared 8-second deadline. A second concurrent call
        /// returns at once with a "test already running" message instead of waiting.
        /// </summary>
        internal static async Task<string> CollectAsync(Uri[] endpoints, CancellationToken token)
        {
            // A zero wait makes this a try-acquire. Returning here happens before the try, so the
            // finally only releases a slot this call actually took.
            if (!await ProbeGate.WaitAsync(0, token).ConfigureAwait(false)) return "Ayrıntılı ağ testi zaten çalışıyor.";
            try
            {
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    deadline.CancelAfter(8000);
                    List<Uri> list = endpoints.Where(u => u != null && u.Scheme == "https").Distinct().Take(5).ToList();
                    // The target is copied under the lock; a null target means ConfigureXray never
                    // ran and the Xray probe is skipped.
                    Uri xray; lock (Sync) xray = xrayTarget;
                    var tasks = list.Select(uri => ProbeAsync(ApiPrivacy.Label(uri.AbsoluteUri), uri, true, deadline.Token)).ToList();
                    if (xray != null) tasks.Add(ProbeAsync("Xray1", xray, false, deadline.Token));
                    string[] results = await Task.WhenAll(tasks).ConfigureAwait(false);
                    // Deadline expiry shows up inside each probe result as a caught cancellation.
                    // Only cancellation by the caller's own token throws from here.
                    token.ThrowIfCancellationRequested();
                    return "HATA SONRASI ÖLÇÜMLER (" + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz") + ")" + Environment.NewLine + "Bu testler hata sonrasında ve doğrudan yolda yapılır; önceki istek anını veya Xray içindeki DNS'i birebir göstermez. API işlemi/POST tekrarlanmaz." + Environment.NewLine + string.Join(Environment.NewLine, results) + Environment.NewLine + "Xray TCP erişimi, Reality kimlik doğrulamasının başarılı olduğunu kanıtlamaz. DNS/TCP/TLS başarısı da API/DB işleminin başarısını kanıtlamaz.";
                }
            }
            finally { ProbeGate.Release(); }
        }
        /// <summary>
        /// Resolves the host within 2000 ms, then tries at most one address per family (the first
        /// of each, so at most 2). Each address gets a TCP connect within 1800 ms and, when testTls
        /// is set, a TLS handshake within 2200 ms. The stopwatch is restarted before each stage, so
        /// every figure is that stage's own time.
        /// </summary>
        private static async Task<string> ProbeAsync(string label, Uri uri, bool testTls, CancellationToken token)
        {
            StringBuilder text = new StringBuilder(label + ": ");
            Stopwatch watch = Stopwatch.StartNew();
            try
            {
                IPAddress[] all = await WithinAsync(Dns.GetHostAddressesAsync(uri.DnsSafeHost), 2000, token).ConfigureAwait(false);
                text.Append("DNS=" + watch.ElapsedMilliseconds + " ms; IPv4=" + all.Count(a => a.AddressFamily == AddressFamily.InterNetwork) + "; IPv6=" + all.Count(a => a.AddressFamily == AddressFamily.InterNetworkV6));
                // GroupBy keeps the DNS order of first appearance, so e.g. results [v6a, v4a, v6b]
                // give candidates [v6a, v4a].
                IPAddress[] candidates = all
                    .GroupBy(a => a.AddressFamily)
                    .Select(g => g.First())
                    .Take(2)
                    .ToArray();
                if (candidates.Length == 0) return text + "; DNS adres döndürmedi.";
                foreach (IPAddress address in candidates)
                {
                    string family = address.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
                    // Loopback or unspecified answers are reported rather than dialed.
                    if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
                    {
                        text.Append("; " + family + " sonucu yerel/boş adres: hosts/DNS yönlendirmesi var; bağlantı denenmedi");
                        continue;
                    }
                    try
                    {
                        using (TcpClient client = new TcpClient(address.AddressFamily))
                        {
                            watch.Restart(); await WithinAsync(client.ConnectAsync(address, uri.Port), 1800, token).ConfigureAwait(false);
                            text.Append("; " + family + " TCP=" + watch.ElapsedMilliseconds + " ms başarılı");
                            // Continuing still disposes the TcpClient, so the TCP-only Xray probe
                            // closes each connection straight away.
                            if (!testTls) continue;
                            string certificate = "sertifika alınmadı";
                            // The callback records the certificate details and accepts the
                            // certificate, so the handshake result and the certificate issues are
                            // both reported.
                            using (SslStream ssl = new SslStream(client.GetStream(), false, (_, cert, chain, errors) => { certificate = CertificateDetails(cert, chain, errors); return true; }))
                            {
                                watch.Restart();
                                try
                                {
                                    await WithinAsync(ssl.AuthenticateAsClientAsync(uri.DnsSafeHost, null, ApiTransport.EnabledTlsProtocols, false), 2200, token).ConfigureAwait(false);
                                    text.Append("; TLS=" + ssl.SslProtocol + " " + watch.ElapsedMilliseconds + " ms; şifre=" + ssl.CipherAlgorithm + "/" + ssl.CipherStrength);
                                }
                                finally { text.Append("; " + certificate); }
                            }
                        }
                    }
                    catch (Exception error) when (error is SocketException || error is IOException || error is AuthenticationException || error is TimeoutException || error is OperationCanceledException) { text.Append("; " + family + " test sonucu=" + ExceptionCodes(error)); }
                }
            }
            catch (Exception error) when (error is SocketException || error is TimeoutException || error is OperationCanceledException || error is ArgumentException) { text.Append("DNS/test sonucu=" + ExceptionCodes(error)); }
            // The label and all gathered text are redacted before leaving the method.
            return ApiPrivacy.Redact(text.ToString());
        }
        private static Uri xrayTarget;
        /// <summary>
        /// Allows one CollectAsync run at a time.
        /// </summary>
        private static readonly SemaphoreSlim ProbeGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Races the task against a delay linked to the caller's token. Caller cancellation
        /// completes the delay early and is rethrown as cancellation; otherwise losing the race
        /// throws TimeoutException. The abandoned task keeps running, and the continuation reads
        /// its Exception so a later fault is observed.
        /// </summary>
        private static async Task WithinAsync(Task task, int milliseconds, CancellationToken token)
        {
            using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                Task delay = Task.Delay(milliseconds, timeout.Token);
                if (await Task.WhenAny(task, delay).ConfigureAwait(false) != task)
                {
                    task.ContinueWith(failed => { var ignored = failed.Exception; }, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);
                    token.ThrowIfCancellationRequested();
                    throw new TimeoutException();
                }
                // Cancels the pending delay timer after the task won. The task is then awaited to
                // pass on its own result or exception.
                timeout.Cancel();
                await task.ConfigureAwait(false);
            }
        }
        /// <summary>
        /// The task has already finished when the first await returns, so awaiting it again just
        /// yields its result or rethrows its fault.
        /// </summary>
        private static async Task<T> WithinAsync<T>(Task<T> task, int milliseconds, CancellationToken token)
        {
            await WithinAsync((Task)task, milliseconds, token).ConfigureAwait(false);
            return await task.ConfigureAwait(false);
        }
    }
}
