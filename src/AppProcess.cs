/*
 * Holds the API settings read from appSettings. These are a username, a password handed to
 * ApiPrivacy.RegisterSecret as it loads, and an address list with a built-in default.
 * CredentialsFor gives the credentials only to an address found in that list.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;

namespace OpenVPNManager
{
    internal static class AppProcess
    {
        private const string DefaultApiAddresses = "https://api1.example/,https://api2.example/,https://api3.example/";
        internal static readonly string apiUsername = ConfigurationManager.AppSettings["ApiUsername"] ?? "";
        internal static readonly string apiPassword = Secret(ConfigurationManager.AppSettings["ApiPassword"] ?? "");

        private static string Secret(string value)
        {
            ApiPrivacy.RegisterSecret(value);
            return value;
        }

        internal static string[] ConfiguredApiAddresses()
        {
            string configured = ConfigurationManager.AppSettings["ApiAddresses"];
            // A blank ApiAddresses falls back to the default. A value of "a, ,b" gives ["a","b"],
            // since blank pieces are dropped after Trim.
            return (string.IsNullOrWhiteSpace(configured) ? DefaultApiAddresses : configured)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
        }

        internal static NetworkCredential CredentialsFor(string address)
        {
            // The match ignores case but nothing else, so an address that differs only by a
            // trailing slash gets null.
            return ConfiguredApiAddresses().Contains(address, StringComparer.OrdinalIgnoreCase) ? new NetworkCredential(apiUsername, apiPassword) : null;
        }
    }
}
