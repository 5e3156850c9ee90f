/*
 * Sends form-encoded POST requests to a list of HTTPS API addresses with failover, and downloads a
 * ZIP configuration file with an MD5 check. PostAsync and DownloadAsync both order candidates
 * through OrderedAddresses, send through cached RestClients from GetClient, and can switch between
 * a direct route and an HTTP proxy route supplied by the xray callback. Failed direct addresses
 * get a 30-second cooldown, and the route of the last success is shared through
 * xrayRouteConfirmed. Both pools, the cooldowns and the cached proxy are guarded by clientLock.
 * ConfigureTlsMode sets process-wide TLS state and must run before an instance is constructed,
 * because each instance copies the TLS setting when it is created.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
namespace OpenVPNManager
{
    internal sealed class ApiTransport : IDisposable
    {
        /// <summary>
        /// ConfigureTlsMode looks for this command-line argument, matching it in any letter case.
        /// </summary>
        internal const string Tls12Argument = "--api-tls12";
        /// <summary>
        /// Used both as the ServicePoint connection lease and as the DNS refresh timeout, which is
        /// 60 seconds.
        /// </summary>
        internal const int ConnectionLeaseMilliseconds = 60000;
        /// <summary>
        /// Process-wide setting. SslProtocols.None means the handler's SslProtocols is left
        /// unchanged.
        /// </summary>
        private static SslProtocols processTlsProtocols = SslProtocols.None;
        /// <summary>
        /// Called on every ordering and labelling, so the address list may change between calls.
        /// </summary>
        private readonly Func<string[]> addresses;
        /// <summary>
        /// Receives the address that produced the accepted response or download.
        /// </summary>
        private readonly Action<string> selectAddress;
        private readonly string username;
        private readonly string password;
        /// <summary>
        /// Sends requests on the direct route only. Requests on the xray route always go through
        /// GetClient.
        /// </summary>
        private readonly Sender sender;
        private readonly Func<System.Net.Http.HttpMessageHandler, System.Net.Http.HttpMessageHandler> configureHandler;
        /// <summary>
        /// When this is null, username and password are used for every address. When it returns
        /// null for an address, no authenticator is attached.
        /// </summary>
        private readonly Func<string, System.Net.NetworkCredential> credentials;
        /// <summary>
        /// An address reported as blocked fails at once on the direct route with
        /// NetworkUnreachable, without any network call. Blocking is ignored on the xray route.
        /// </summary>
        private readonly Func<string, bool> blocked;
        /// <summary>
        /// Last-resort addresses are sorted to the end and get at least 13 seconds per attempt.
        /// </summary>
        private readonly Func<string, bool> lastResort;
        /// <summary>
        /// Returns the proxy URI for the xray route, or null when none is available.
        /// </summary>
        private readonly Func<CancellationToken, Task<Uri>> xrayProxy;
        private readonly Action<ApiAttemptInfo> observer;
        /// <summary>
        /// The proxy that built the clients in xrayClients. A different proxy causes those clients
        /// to be disposed.
        /// </summary>
        private Uri cachedProxy;
        /// <summary>
        /// Set to true when the last success went through xray and to false when it was direct.
        /// Written and read with Volatile.
        /// </summary>
        private bool xrayRouteConfirmed;
        private bool disposed;
        /// <summary>
        /// Minimum per-attempt time for the getsv and getupdate2 operations.
        /// </summary>
        private const int StartupReadTimeoutMilliseconds = 8000;
        /// <summary>
        /// Minimum per-attempt time for login.
        /// </summary>
        private const int LoginTimeoutMilliseconds = 15000;
        /// <summary>
        /// Copied from the static value at construction, so a later ConfigureTlsMode call does not
        /// affect this instance.
        /// </summary>
        private readonly SslProtocols tlsProtocols = processTlsProtocols;
        private readonly object clientLock = new object();
        private readonly Dictionary<string, RestClient> clients = new Dictionary<string, RestClient>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RestClient> xrayClients = new Dictionary<string, RestClient>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps an address to the UTC time until which it is sorted behind the other addresses.
        /// Accessed only under clientLock.
        /// </summary>
        private readonly Dictionary<string, DateTime> cooldowns = new Dictionary<string, DateTime>();
        /// <summary>
        /// Operations in this set may be resent to other addresses after any failure. Every other
        /// operation stops once its outcome is uncertain.
        /// </summary>
        private readonly HashSet<string> readOperations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "getsv",
            "getupdate2",
            "getpacket",
            "getblocked",
            "getnotice",
            "checkban",
            "checklicense",
            "checkhwid",
            "freetoken",
            "tokentime",
            "getsupport"
        };
        /// <summary>
        /// Base per-address time limit. It is raised for last-resort addresses, login and the
        /// startup reads.
        /// </summary>
        internal int AttemptTimeoutMilliseconds { get; set; } = 5500;
        /// <summary>
        /// Covers every attempt of one PostAsync call, including the extra pass.
        /// </summary>
        internal int TotalTimeoutMilliseconds { get; set; } = 75000;
        internal ApiTransport(
            Func<string[]> addresses,
            Action<string> selectAddress,
            string username,
            string password,
            Sender sender = null,
            Func<System.Net.Http.HttpMessageHandler, System.Net.Http.HttpMessageHandler> configureHandler = null,
            Func<string, System.Net.NetworkCredential> credentials = null,
            Func<string, bool> blocked = null,
            Action<ApiAttemptInfo> observer = null,
            Func<string, bool> lastResort = null,
            Func<CancellationToken, Task<Uri>> xrayProxy = null)
        {
            this.addresses = addresses;
            this.selectAddress = selectAddress;
            this.username = username;
            this.password = password;
            this.sender = sender ?? SendCoreAsync;
            this.configureHandler = configureHandler;
            this.credentials = credentials;
            this.blocked = blocked;
            // By default no address is treated as a last resort.
            this.lastResort = lastResort ?? (_ => false);
            this.xrayProxy = xrayProxy;
            this.observer = observer;
        }

        private string Label(string address)
        {
            // The label is written to logs and diagnostics in place of the raw address.
            return ApiPrivacy.Label(address, addresses());
        }

        private bool IsBlocked(string address)
        {
            // The comparison with true also makes a null delegate count as not blocked.
            return blocked?.Invoke(address) == true;
        }

        private void Observe(string address, string operation, int code,
            long duration, string failure, bool success)
        {
            // Observer exceptions are swallowed so that reporting never interrupts the attempt
            // loop.
            try
            {
                observer?.Invoke(new ApiAttemptInfo
                {
                    Api = Label(address),
                    Operation = operation,
                    HttpCode = code,
                    DurationMilliseconds = duration,
                    Failure = ApiPrivacy.Redact(failure ?? ""),
                    Success = success,
                    Blocked = IsBlocked(address)
                });
            }
            catch { }
        }

        internal async Task<RestResponse> PostAsync(RestRequest template, CancellationToken cancellationToken)
        {
            // The operation name comes from the template's "process" parameter. Without it, an
            // ArgumentException is thrown before any network call.
            string operation = Convert.ToString(template.Parameters.FirstOrDefault(p => p.Name == "process")?.Value);
            if (string.IsNullOrWhiteSpace(operation)) throw new ArgumentException("API işlemi belirtilmedi.");
            bool readOnly = readOperations.Contains(operation);
            bool login = string.Equals(operation, "login", StringComparison.OrdinalIgnoreCase);
            bool startup = string.Equals(operation,
                "getsv", StringComparison.OrdinalIgnoreCase)
                || string.Equals(operation, "getupdate2", StringComparison.OrdinalIgnoreCase);
            // Twelve hex characters that tie together this call's log lines and its final
            // exception.
            string sessionId = Guid.NewGuid().ToString("N").Substring(0, 12);
            List<string> failures = new List<string>();
            string[] order = OrderedAddresses();
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                deadline.CancelAfter(TotalTimeoutMilliseconds);
                // A mutable copy of the order, which the extra pass may extend once by appending
                // the whole order again.
                List<string> candidates = order.ToList();
                bool apiOutageConfirmed = false, outageRetryUsed = false;
                Uri xrayRoute = null;
                // Non-read operations start on xray only if the last success used xray. Read
                // operations always start direct.
                if (!readOnly && xrayProxy != null && Volatile.Read(ref xrayRouteConfirmed) && order.Length > 0)
                {
                    try { xrayRoute = await xrayProxy(deadline.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { cancellationToken.ThrowIfCancellationRequested(); }
                }
                for (int i = 0; i < candidates.Count; i++)
                {
                    string address = candidates[i];
                    string route = xrayRoute == null ? "doğrudan" : "xray";
                    cancellationToken.ThrowIfCancellationRequested();
                    // Running out of total time ends the loop and leads to ApiConnectionException
                    // with the failures gathered so far.
                    if (deadline.IsCancellationRequested) break;
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    RestResponse response = null; Exception error = null;
                    string failure = null; int effectiveTimeout;
                    using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token))
                    {
                        // For example, with the default of 5500 ms a last-resort address gets
                        // 13000. Login raises that to at least 15000, and getsv or getupdate2
                        // raise a normal address to 8000.
                        effectiveTimeout = lastResort(address)
                            ? Math.Max(AttemptTimeoutMilliseconds, 13000)
                            : AttemptTimeoutMilliseconds;
                        if (login) effectiveTimeout = Math.Max(effectiveTimeout, LoginTimeoutMilliseconds);
                        if (startup) effectiveTimeout = Math.Max(effectiveTimeout,
                            StartupReadTimeoutMilliseconds);
                        attempt.CancelAfter(effectiveTimeout);
                        try
                        {
                            // A fresh request is built for each attempt, so the template itself is
                            // never sent or changed.
                            RestRequest request = new RestRequest(template.Resource, Method.Post);
                            foreach (Parameter parameter in template.Parameters) request.AddParameter(parameter);
                            // The simulated socket error counts as a pre-connect failure further
                            // down, so even non-read operations move on to the next address.
                            if (xrayRoute == null && IsBlocked(address)) throw new SocketException((int)SocketError.NetworkUnreachable);
                            response = xrayRoute == null
                                ? await sender(address, request, attempt.Token).ConfigureAwait(false)
                                : await GetClient(address, xrayRoute).ExecutePostAsync(request, attempt.Token).ConfigureAwait(false);
                            // On success, the address's cooldown is cleared (direct route only),
                            // the route is recorded, the address is selected and the response is
                            // returned.
                            if (IsUsable(response, operation, out failure))
                            {
                                if (xrayRoute == null) lock (clientLock) { cooldowns.Remove(address); }
                                Volatile.Write(ref xrayRouteConfirmed, xrayRoute != null);
                                selectAddress(address);
                                Logger.Log(string.Format(
                                    "API id={0} op={1} host={2} route={3} http={4} ms={5} result=ok",
                                    sessionId, operation, Label(address), route,
                                    (int)response.StatusCode, stopwatch.ElapsedMilliseconds));
                                Observe(address, operation, (int)response.StatusCode,
                                    stopwatch.ElapsedMilliseconds, null, true);
                                return response;
                            }
                            // The exception carried by an unusable response is kept for the
                            // diagnostics below.
                            error = response?.ErrorException;
                        }
                        catch (OperationCanceledException ex)
                        {
                            // Separates caller cancellation, which propagates, from attempt or
                            // deadline expiry, which is recorded as a timeout.
                            cancellationToken.ThrowIfCancellationRequested();
                            error = ex;
                            failure = "Zaman aşımı";
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                            failure = Classify(ex);
                        }
                    }
                    int code = response == null ? 0 : (int)response.StatusCode;
                    // No response, 408, 500, 502, 503 or 504 marks an outage. An outage allows
                    // read operations a delayed direct retry in the extra pass.
                    if (code == 0 || code == 408 || code == 500 || code == 502 || code == 503 || code == 504)
                        apiOutageConfirmed = true;
                    Observe(address, operation, code, stopwatch.ElapsedMilliseconds, failure, false);
                    failures.Add(string.Format("{0} ({1}): {2}{3}", Label(address),
                 route, failure, code == 0 ? "" : " [HTTP " + code + "]")
                 + " [" + stopwatch.ElapsedMilliseconds + " ms]" + Environment.NewLine + "  "
                 + ConnectionDiagnostics.AttemptDetails(response, error, effectiveTimeout,
                     deadline.IsCancellationRequested, xrayRoute == null && IsBlocked(address),
                     xrayRoute != null));
                    Logger.Log(string.Format(
                        "API id={0} op={1} host={2} route={3} http={4} state={5} ms={6} failure={7} exception={8}",
                        sessionId, operation, Label(address), route, code,
                        response?.ResponseStatus.ToString() ?? "exception",
                        stopwatch.ElapsedMilliseconds, failure, Describe(error)));
                    // A failed direct address is pushed back for 30 seconds in later calls to
                    // OrderedAddresses.
                    if (xrayRoute == null) lock (clientLock) { cooldowns[address] = DateTime.UtcNow.AddSeconds(30); }
                    // A non-read operation continues only after 401, 403 or 404, or after a code-0
                    // failure where no connection was made. For example, a write that times out
                    // with code 0 stops here, because the server may already have processed it.
                    if (!readOnly && !IsRejectedBeforeProcessing(code)
                        && !(code == 0 && IsPreconnectFailure(error)))
                    {
                        failures.Add("İşlem sonucu belirsiz olduğundan aynı işlem otomatik tekrarlanmadı.");
                        break;
                    }
                    // A rate-limit reply stops all further attempts.
                    if (code == 429) break;
                    // After the last candidate, one extra pass is allowed. From xray it switches
                    // to direct. From direct it tries to obtain xray, and if none is available
                    // only a read operation during an outage retries directly after a delay. Any
                    // other case ends the loop.
                    if (i == candidates.Count - 1 && !outageRetryUsed && !deadline.IsCancellationRequested)
                    {
                        outageRetryUsed = true;
                        try
                        {
                            if (xrayRoute != null) xrayRoute = null;
                            else
                            {
                                if (xrayProxy != null) xrayRoute = await xrayProxy(deadline.Token).ConfigureAwait(false);
                                if (xrayRoute == null)
                                {
                                    if (!readOnly || !apiOutageConfirmed) break;
                                    // The random mask adds 0–255 ms, so the delay falls between
                                    // 350 and 605 ms.
                                    await Task.Delay(350 + (Guid.NewGuid().GetHashCode() & 255), deadline.Token).ConfigureAwait(false);
                                }
                            }
                        }
                        catch (OperationCanceledException) { cancellationToken.ThrowIfCancellationRequested(); break; }
                        candidates.AddRange(order);
                    }
                }
            }
            // Caller cancellation takes precedence over reporting the collected failures.
            cancellationToken.ThrowIfCancellationRequested();
            throw new ApiConnectionException("API işlemi tamamlanamadı. Kayıt: " + sessionId
                + Environment.NewLine + string.Join(Environment.NewLine, failures), sessionId, order);
        }

        internal string[] OrderedAddresses()
        {
            // Keeps only absolute https URIs and drops case-insensitive duplicates, keeping the
            // first occurrence.
            string[] ordered = addresses().Where(a => { Uri u; return Uri.TryCreate(a, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps; })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // The sort is stable: normal addresses come before last-resort ones, and within each
            // group addresses not cooling down come first. For example, [A last-resort, B cooling
            // down, C] becomes C, B, A.
            lock (clientLock) return ordered.OrderBy(a => lastResort(a) ? 1 : 0)
                .ThenBy(a => cooldowns.ContainsKey(a) && cooldowns[a] > DateTime.UtcNow ? 1 : 0).ToArray();
        }

        private Task<RestResponse> SendCoreAsync(string address, RestRequest request, CancellationToken token)
        {
            // Default sender, which uses the direct client pool for the address.
            return GetClient(address).ExecutePostAsync(request, token);
        }

        /// <summary>
        /// Returns the cached client for the address and route, creating it on first use, all under
        /// clientLock. Throws after Dispose.
        /// </summary>
        private RestClient GetClient(string address, Uri proxy = null)
        {
            lock (clientLock)
            {
                if (disposed) throw new ObjectDisposedException("ApiTransport");
                var pool = proxy == null ? clients : xrayClients;
                // Uri equality decides whether the proxy has changed. A change disposes and
                // forgets every xray client.
                if (proxy != null && proxy != cachedProxy)
                {
                    foreach (var xray in xrayClients.Values) xray.Dispose();
                    xrayClients.Clear();
                    cachedProxy = proxy;
                }
                RestClient client;
                if (!pool.TryGetValue(address, out client))
                {
                    // Only an http proxy scheme is accepted. Any other scheme throws, and
                    // PostAsync or DownloadAsync records that as a failed attempt.
                    if (proxy != null && proxy.Scheme != Uri.UriSchemeHttp)
                        throw new NotSupportedException(
                            "NET481 API yedeği HTTP proxy gerektirir; SOCKS şeması desteklenmez.");
                    System.Net.WebProxy networkProxy = proxy == null
                        ? null : new System.Net.WebProxy(proxy);
                    // Limits how long a pooled connection to the address, through this proxy, is
                    // reused.
                    ServicePointManager.FindServicePoint(
                        new Uri(address), networkProxy).ConnectionLeaseTimeout =
                        ConnectionLeaseMilliseconds;
                    System.Net.NetworkCredential credential = credentials == null
                        ? new System.Net.NetworkCredential(username, password) : credentials(address);
                    // Redirects are not followed and errors are not thrown, so 3xx and other
                    // statuses come back to IsUsable as failed responses.
                    var options = new RestClientOptions(address)
                    {
                        Authenticator = credential == null ? null
                            : new HttpBasicAuthenticator(credential.UserName, credential.Password),
                        Timeout = TimeSpan.FromSeconds(15),
                        FollowRedirects = false,
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                        ThrowOnAnyError = false,
                        ConfigureMessageHandler = handler =>
                        {
                            // The cast requires the handler that RestSharp supplies to be an
                            // HttpClientHandler.
                            var native = (HttpClientHandler)handler;
                            native.UseProxy = proxy != null;
                            if (networkProxy != null) native.Proxy = networkProxy;
                            // SslProtocols is set only in TLS 1.2 mode. Otherwise the handler
                            // default stays.
                            if (tlsProtocols != SslProtocols.None) native.SslProtocols = tlsProtocols;
                            native.CheckCertificateRevocationList = false;
                            string peer = Label(address)
                                + (proxy == null ? " (doğrudan)" : " (xray)");
                            // Each handler checks certificates through ValidatePeerCertificate,
                            // labelled with the address and route for logging.
                            native.ServerCertificateCustomValidationCallback =
                                (_, certificate, chain, errors) =>
                                    ValidatePeerCertificate(peer, certificate, chain, errors);
                            // The optional hook may replace or wrap the handler after these
                            // settings are applied.
                            return configureHandler == null ? handler : configureHandler(handler);
                        }
                    };
                    client = new RestClient(options);
                    pool.Add(address, client);
                }
                return client;
            }
        }
        internal static SslProtocols EnabledTlsProtocols
        {
            get { return processTlsProtocols; }
        }

        internal static string TlsModeName
        {
            get { return processTlsProtocols == SslProtocols.Tls12 ? "TLS 1.2 (test)" : "Windows varsayılanı (SystemDefault)"; }
        }

        /// <summary>
        /// Both the AppContext switches and the ServicePointManager settings are process-wide. Any
        /// failure is only logged, so the static TLS value is still set.
        /// </summary>
        internal static void ConfigureTlsMode(string[] arguments)
        {
            processTlsProtocols = arguments.Contains(Tls12Argument, StringComparer.OrdinalIgnoreCase)
                ? SslProtocols.Tls12 : SslProtocols.None;
            try
            {
                AppContext.SetSwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
                AppContext.SetSwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
                ServicePointManager.SecurityProtocol =
                    processTlsProtocols == SslProtocols.Tls12
                        ? SecurityProtocolType.Tls12 : SecurityProtocolType.SystemDefault;
                ServicePointManager.DnsRefreshTimeout = ConnectionLeaseMilliseconds;
                ServicePointManager.CheckCertificateRevocationList = false;
                // The global callback accepts a certificate only when there are no policy errors.
                ServicePointManager.ServerCertificateValidationCallback =
                    (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
            }
            catch (Exception ex)
            {
                Logger.Log("ConfigureTlsMode Hatası: " + ex.Message);
            }
        }
        /// <summary>
        /// Every certificate is recorded for diagnostics, and only one with no policy errors is
        /// accepted. A rejection is logged with chain status, subject, issuer and SHA-256
        /// fingerprint. Logging failures are swallowed, so the result is still false.
        /// </summary>
        internal static bool ValidatePeerCertificate(string peer,
            X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            ConnectionDiagnostics.RecordCertificate(peer, certificate, chain, errors);
            if (errors == SslPolicyErrors.None) return true;
            try
            {
                string chainStatus = chain?.ChainStatus == null ? ""
                    : string.Join(", ", chain.ChainStatus.Select(s => s.Status.ToString()));
                string details = " / sertifika alınmadı";
                if (certificate != null)
                {
                    try
                    {
                        using (X509Certificate2 certificate2 = new X509Certificate2(certificate))
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            // Upper-case hex of the SHA-256 hash over the certificate's raw DER
                            // bytes, without separators.
                            string fingerprint = BitConverter.ToString(sha256.ComputeHash(certificate2.RawData)).Replace("-", "");
                            details = " / konu: " + CertificateNameForLog(certificate2.GetNameInfo(X509NameType.SimpleName, false))
                                + " / veren: " + CertificateNameForLog(certificate2.GetNameInfo(X509NameType.SimpleName, true))
                                + " / SHA256: " + fingerprint;
                        }
                    }
                    catch { details = " / sertifika ayrıntıları okunamadı"; }
                }
                Logger.Log("TLS sertifika uyarısı (reddedildi): "
                    + peer + " / " + errors + (string.IsNullOrEmpty(chainStatus) ? ""
                    : " / zincir: " + chainStatus) + details);
            }
            catch { }
            return false;
        }

        private static string CertificateNameForLog(string name)
        {
            // Strips control characters, keeps at most 160 characters and masks anything shaped
            // like an email address before the general redaction.
            string text = new string((name ?? "").Where(c => !char.IsControl(c)).Take(160).ToArray()).Trim();
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[^\s@]+@[^\s@]+", "[gizli]");
            return string.IsNullOrEmpty(text) ? "belirtilmemiş" : ApiPrivacy.Redact(text);
        }

        /// <summary>
        /// Each entry in the getsv list must have every one of these fields, each a non-null
        /// string, integer or boolean.
        /// </summary>
        internal static readonly string[] ServerFields = new string[]
        {
            "sira", "svname", "ipadr", "country", "pre", "udp_config",
            "tcp_config", "game", "torrent", "svprivate", "online", "fastsv"
        };
        /// <summary>
        /// Checks run in this order: null response, a 2xx status, completed transport, content that
        /// is non-blank and at most 8 MiB (8388608 bytes), a JSON object or array, then the schema
        /// for the operation. The per-operation comparisons here match the operation name with
        /// exact case.
        /// </summary>
        internal static bool IsUsable(RestResponse response, string operation, out string reason)
        {
            if (response == null) { reason = "Yanıt alınamadı"; return false; }
            int code = (int)response.StatusCode;
            if (code < 200 || code >= 300)
            {
                reason = code == 0 ? Classify(response.ErrorException) : HttpFailure(code);
                return false;
            }
            if (response.ResponseStatus != ResponseStatus.Completed)
            {
                reason = response.ResponseStatus == ResponseStatus.TimedOut
                    ? "Zaman aşımı" : Classify(response.ErrorException);
                return false;
            }
            try
            {
                if (string.IsNullOrWhiteSpace(response.Content) || response.Content.Length > 8388608)
                    throw new JsonException("Empty or oversized reply");
                JToken token = JToken.Parse(response.Content);
                if (!(token is JObject) && !(token is JArray)) throw new JsonException("Unexpected JSON type");
                if (operation == "getsv")
                {
                    JArray servers = token as JArray;
                    // The server list must be a non-empty array of objects with all required
                    // fields and with non-blank svname and ipadr.
                    if (servers == null || servers.Count == 0 || servers.Any(s => !(s is JObject)
                        || ServerFields.Any(f => s[f] == null || s[f].Type == JTokenType.Null
                            || (s[f].Type != JTokenType.String && s[f].Type != JTokenType.Integer
                                && s[f].Type != JTokenType.Boolean))
                        || string.IsNullOrWhiteSpace((string)s["svname"]) || string.IsNullOrWhiteSpace((string)s["ipadr"])))
                        throw new JsonException("Invalid server list");
                }
                else if (operation == "getupdate2" || operation == "getpacket" || operation == "getblocked")
                {
                    if (!(token is JArray)) throw new JsonException("Expected list");
                    // Only the presence of these fields is checked, not their types. getpacket and
                    // getblocked lists may be empty, but getupdate2 may not.
                    string[] fields = operation == "getupdate2" ? new[] { "appv", "fileurl", "changelog", "md5" }
                        : operation == "getpacket" ? new[] { "duration", "amount" } : new[] { "title" };
                    if (((JArray)token).Any(row => !(row is JObject) || fields.Any(f => row[f] == null)))
                        throw new JsonException("Invalid list fields");
                    if (operation == "getupdate2" && !token.HasValues) throw new JsonException("Empty metadata");
                }
                else if (operation == "getnotice") { if (!(token is JArray) && token["response"] == null) throw new JsonException("Unexpected notice"); }
                else if (!(token is JObject) || token["response"] == null) throw new JsonException("Missing response field");
                reason = null; return true;
            }
            catch (JsonException) { reason = "Geçersiz API yanıtı (JSON/şema); giriş veya engel sayfası olabilir"; return false; }
            catch (InvalidCastException) { reason = "Geçersiz API alanı"; return false; }
        }

        private static string HttpFailure(int code)
        {
            switch (code)
            {
                case 401: return "API kimlik doğrulaması reddedildi";
                case 403: return "Erişim veya güvenlik filtresi reddi";
                case 404: return "API yolu bulunamadı";
                case 429: return "İstek sınırı; daha sonra tekrar deneyin";
                // Any 3xx status reports a redirect that was not followed. Every other code falls
                // back to a generic server error.
                default: return code >= 300 && code < 400
                    ? "API başka adrese yönlendiriyor; yönlendirme güvenlik için izlenmedi"
                    : "HTTP sunucu hatası";
            }
        }

        /// <summary>
        /// These statuses are treated as refused before the operation ran, so a non-read operation
        /// may safely move on to another address.
        /// </summary>
        private static bool IsRejectedBeforeProcessing(int code)
        {
            return code == 401 || code == 403 || code == 404;
        }

        private static bool IsPreconnectFailure(Exception error)
        {
            // Walks the inner-exception chain. DNS, refused or unreachable socket errors, and
            // WebException name-resolution, connect or trust failures, count as pre-connect.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                SocketException socket = current as SocketException;
                if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound
                    || socket.SocketErrorCode == SocketError.NoData
                    || socket.SocketErrorCode == SocketError.ConnectionRefused
                    || socket.SocketErrorCode == SocketError.NetworkUnreachable
                    || socket.SocketErrorCode == SocketError.HostUnreachable)) return true;
                System.Net.WebException web = current as System.Net.WebException;
                if (web != null && (web.Status == System.Net.WebExceptionStatus.NameResolutionFailure
                    || web.Status == System.Net.WebExceptionStatus.ConnectFailure
                    || web.Status == System.Net.WebExceptionStatus.TrustFailure)) return true;
            }
            return false;
        }

        internal static string Classify(Exception error)
        {
            string fallback = null;
            // The first decisive exception in the chain wins. A WebException with another status
            // is kept only as a fallback while deeper exceptions are examined.
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is AuthenticationException) return "TLS el sıkışması hatası";
                if (current is OperationCanceledException || current is TimeoutException) return "Zaman aşımı";
                SocketException socket = current as SocketException;
                if (socket != null) return (socket.SocketErrorCode == SocketError.HostNotFound
                        || socket.SocketErrorCode == SocketError.NoData
                        || socket.SocketErrorCode == SocketError.TryAgain ? "DNS hatası: " : "Ağ soket hatası: ")
                    + socket.SocketErrorCode;
                System.Net.WebException web = current as System.Net.WebException;
                if (web != null)
                {
                    if (web.Status == System.Net.WebExceptionStatus.TrustFailure
                        || web.Status == System.Net.WebExceptionStatus.SecureChannelFailure)
                        return "TLS/sertifika hatası: " + web.Status;
                    fallback = "Ağ hatası: " + web.Status;
                }
                // Messages from FetchZipAsync's InvalidDataException are passed through as the
                // failure text.
                if (current is InvalidDataException) return current.Message;
            }
            return fallback ?? "Bağlantı veya yanıt hatası";
        }
        private static string Describe(Exception error)
        { return ConnectionDiagnostics.ExceptionCodes(error); }

        internal async Task DownloadAsync(string resource, string destination, string expectedMd5,
            CancellationToken cancellationToken)
        {
            List<string> failures = new List<string>();
            using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // A fixed 110-second limit covers both passes over all addresses.
                deadline.CancelAfter(110000);
                string[] candidates = OrderedAddresses();
                // Pass 0 is direct. Pass 1 runs only when the xray callback returns a proxy. No
                // cooldown or outage handling applies to downloads.
                for (int pass = 0; pass < 2 && candidates.Length > 0 && !deadline.IsCancellationRequested; pass++)
                {
                    Uri proxy = null;
                    if (pass == 1)
                    {
                        if (xrayProxy == null) break;
                        try { proxy = await xrayProxy(deadline.Token).ConfigureAwait(false); }
                        catch (OperationCanceledException) { cancellationToken.ThrowIfCancellationRequested(); break; }
                        if (proxy == null) break;
                    }
                    string route = proxy == null ? "doğrudan" : "xray";
                    foreach (string address in candidates)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (deadline.IsCancellationRequested) break;
                    byte[] bytes;
                    try
                    {
                        // A blocked address fails immediately on the direct route, as in
                        // PostAsync.
                        if (proxy == null && IsBlocked(address)) throw new SocketException((int)SocketError.NetworkUnreachable);
                        bytes = await FetchZipAsync(address, proxy, resource, expectedMd5, deadline.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Only caller cancellation propagates. Timeouts and invalid or mismatched
                        // ZIPs are recorded, and the next address is tried.
                        cancellationToken.ThrowIfCancellationRequested();
                        string failure = Classify(ex);
                        failures.Add(Label(address) + " (" + route + "): "
                            + failure + " / " + Describe(ex));
                        Logger.Log("Config download failed host=" + Label(address)
                            + " route=" + route + " failure=" + failure
                            + " exception=" + Describe(ex));
                        continue;
                    }
                    // This write is outside the try, so a file error escapes instead of moving on
                    // to the next address.
                    File.WriteAllBytes(destination, bytes);
                    // A successful download also sets the preferred route for later non-read
                    // PostAsync calls.
                    Volatile.Write(ref xrayRouteConfirmed, proxy != null);
                    selectAddress(address);
                    Logger.Log("Config download host=" + Label(address)
                        + " route=" + route + " bytes=" + bytes.Length
                        + " integrity=ok");
                    return;
                }
                }
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Raised when every address on every pass fails, or time runs out, listing each
            // failure.
            throw new IOException("Yapılandırma indirilemedi: " + string.Join("; ", failures));
        }

        private async Task<byte[]> FetchZipAsync(string address, Uri proxy, string resource,
            string expectedMd5, CancellationToken cancellationToken)
        {
            using (CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // 13 seconds for last-resort addresses and 10 seconds otherwise, within the
                // overall download deadline.
                attempt.CancelAfter(lastResort(address) ? 13000 : 10000);
                RestResponse response = await GetClient(address, proxy).ExecuteGetAsync(new RestRequest(resource), attempt.Token).ConfigureAwait(false);
                byte[] bytes = response.RawBytes;
                // Accepts 4 bytes to 32 MiB starting with the ZIP signature bytes "PK". Anything
                // else becomes an InvalidDataException with diagnostics.
                if (!response.IsSuccessful || bytes == null || bytes.Length < 4 || bytes.Length > 33554432
                    || bytes[0] != 0x50 || bytes[1] != 0x4B)
                    throw new InvalidDataException("ZIP yanıtı geçersiz. HTTP "
                        + ((int)response.StatusCode) + " / "
                        + ConnectionDiagnostics.AttemptDetails(response, response.ErrorException,
                            lastResort(address) ? 13000 : 10000,
                            cancellationToken.IsCancellationRequested,
                            false, proxy != null));
                using (MD5 md5 = MD5.Create())
                {
                    // Upper-case hex MD5 of the whole body, compared with the expected value in
                    // any letter case.
                    string actual = BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", "");
                    if (!string.Equals(actual, expectedMd5, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Yapılandırma dosyasının MD5 özeti eşleşmiyor.");
                }
                return bytes;
            }
        }

        /// <summary>
        /// Signature of the replaceable direct sender, given the address, the prepared request and
        /// the attempt token.
        /// </summary>
        internal delegate Task<RestResponse> Sender(string address, RestRequest request, CancellationToken token);

        public void Dispose()
        {
            // Marks the instance disposed so that later GetClient calls throw, then disposes both
            // client pools. Cooldowns are kept.
            lock (clientLock)
            {
                disposed = true;
                foreach (RestClient client in clients.Values) client.Dispose();
                foreach (RestClient client in xrayClients.Values) client.Dispose();
                clients.Clear(); xrayClients.Clear();
            }
        }
    }
}
