/*
 * Tracks API call attempts, masks API endpoints and credentials in text, decides which failures to
 * report, and carries connection failures as an exception. Secrets passed to RegisterSecret go
 * into a shared set guarded by a lock, and Redact replaces them before it rewrites hosts, URLs and
 * credential pairs. Label turns an address into a numbered API label, first by host and then by
 * its position in a caller list. ShouldNotify stays false once BeginShutdown has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace OpenVPNManager {
    internal sealed class ApiAttemptInfo {
        public string Api;
        public string Operation;
        public string Failure;
        public int HttpCode;
        public long DurationMilliseconds;
        public bool Success;
        public bool Blocked;
    }
    internal static class ApiPrivacy {
        private static readonly object SecretLock = new object();
        private static readonly HashSet<string> Secrets = new HashSet<string>();
        private static readonly string[] Hosts = { "api1.example", "api2.example", "api3.example" };

        internal static void RegisterSecret(string secret) {
            // Null or empty values are ignored, and the set collapses duplicates.
            if (!string.IsNullOrEmpty(secret)) lock (SecretLock) Secrets.Add(secret);
        }
        internal static string Label(string address, string[] candidates = null) {
            // An absolute URL whose host matches the second entry, in any letter case, gives
            // "API2". An address that does not parse as an absolute URI gives -1.
            int host = !Uri.TryCreate(address, UriKind.Absolute, out var u) ? -1 : Array.FindIndex(Hosts, h => string.Equals(h, u.Host, StringComparison.OrdinalIgnoreCase));
            if (host >= 0) return "API" + (host + 1);
            // The fallback compares the whole address, ignoring case, and with no match the label
            // is plain "API".
            int index = candidates == null ? -1 : Array.FindIndex(candidates, a => string.Equals(a, address, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? "API" + (index + 1) : "API";
        }
        internal static string Redact(string text) {
            string safe = text ?? "";
            // Secrets are replaced first, with a case-sensitive match, so a secret inside a URL is
            // masked before that URL is collapsed.
            lock (SecretLock) foreach (string secret in Secrets) safe = safe.Replace(secret, "[gizli]");
            for (int i = 0; i < Hosts.Length; i++) safe = Regex.Replace(safe, Regex.Escape(Hosts[i]), "API" + (i + 1), RegexOptions.IgnoreCase);
            safe = safe.Replace("203.0.113.16", "API2").Replace("203.0.113.52", "API3").Replace("203.0.113.181", "Proxy1");
            // Each http or https URL left in the text is replaced up to whitespace, a quote or an
            // angle bracket.
            safe = Regex.Replace(safe, @"https?://[^\s\""<>]+", "[API bağlantısı]", RegexOptions.IgnoreCase);
            safe = Regex.Replace(safe, @"(?i)authorization\s*[:=]\s*(?:Basic|Bearer)\s+[^\s,;]+", "authorization=[gizli]");
            // The key name is kept through $1, and only the value up to whitespace, a comma or a
            // semicolon is masked.
            return Regex.Replace(safe, @"(?i)(password|pass|token|secret)\s*[:=]\s*[^\s,;]+", "$1=[gizli]");
        }
    }
    internal static class ApiFailurePolicy {
        private static int shuttingDown;
        internal static bool IsShuttingDown => System.Threading.Volatile.Read(ref shuttingDown) != 0;
        /// <summary>
        /// Nothing shown here ever clears the flag.
        /// </summary>
        internal static void BeginShutdown() => System.Threading.Interlocked.Exchange(ref shuttingDown, 1);
        /// <summary>
        /// Failures of the three named operations are never reported.
        /// </summary>
        internal static bool ShouldNotify(string operation) => !IsShuttingDown && !string.Equals(operation, "login", StringComparison.OrdinalIgnoreCase) && !string.Equals(operation, "logwrite", StringComparison.OrdinalIgnoreCase) && !string.Equals(operation, "userlast", StringComparison.OrdinalIgnoreCase);
    }
    internal sealed class ApiConnectionException : Exception {
        internal string CorrelationId { get; }
        internal Uri[] DiagnosticEndpoints { get; }
        internal ApiConnectionException(string message, string correlationId, string[] endpoints = null) : base(message) {
            CorrelationId = correlationId;
            // Only absolute https addresses are kept, and null endpoints give an empty array.
            DiagnosticEndpoints = (endpoints ?? new string[0]).Where(a => Uri.TryCreate(a, UriKind.Absolute, out var u) && u.Scheme == "https").Select(a => new Uri(a)).ToArray();
        }
    }
}
