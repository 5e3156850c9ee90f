/*
 * Entry point: sets the TLS mode from the arguments, then takes a named mutex and returns at once
 * if another instance created it first. It then runs one form. --api-test-auto or --api-test opens
 * ApiDiagnosticsForm, and --reinstall or a missing openvpn.exe under
 * LocalApplicationData\ixlelia\bin opens FrmStart. Otherwise it opens FrmGlobalStatus.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace OpenVPNManager
{
    internal static class Program
    {
        internal const string ApiTestArgument = "--api-test";
        internal const string ApiTestAutoArgument = "--api-test-auto";
        internal const string ReinstallArgument = "--reinstall";
        internal const string MutexName = "IxleLia.SingleInstance";
        /// <summary>
        /// Kept in a static field so that the owned mutex stays reachable for the life of the
        /// process.
        /// </summary>
        internal static Mutex mutex;

        [STAThread]
        private static void Main(string[] args)
        {
            ApiTransport.ConfigureTlsMode(args);
            bool created;
            mutex = new Mutex(true, MutexName, out created);
            if (!created)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ApplicationExit += (s, e) => ApiFailurePolicy.BeginShutdown();

            bool reinstall = args.Contains(ReinstallArgument, StringComparer.OrdinalIgnoreCase);
            string openVpn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixlelia", "bin", "openvpn.exe");
            // Arguments match ignoring case. --api-test-auto is checked first, so it wins when
            // both are given.
            if (args.Contains(ApiTestAutoArgument, StringComparer.OrdinalIgnoreCase)) Application.Run(new ApiDiagnosticsForm(true));
            else if (args.Contains(ApiTestArgument, StringComparer.OrdinalIgnoreCase)) Application.Run(new ApiDiagnosticsForm(false));
            else if (reinstall || !File.Exists(openVpn)) Application.Run(new FrmStart(reinstall));
            else Application.Run(new FrmGlobalStatus(args));
        }
    }
}
