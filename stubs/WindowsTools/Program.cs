// Stand-in for the parts of Windows and of the OpenVPN package that FrmStart starts: Windows
// Installer (msiexec.exe), the service manager (sc.exe), openvpn.exe and its service binaries, and
// the TAP driver tools (tap-driver-setup.exe, tapinstall.exe, tapctl.exe). One program, copied under
// each of those names, acts by the name it was started under. Services and drivers live as small
// files in a state folder (IXLELIA_WINDOWS_STATE, else "windows-stand-in" under the local
// application data folder); the product's Uninstall key goes to the registry that Mono keeps in files.
// Windows exit codes above 255 are cut to 8 bits by Unix; where FrmStart acts on one, see below.
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace WindowsTools
{
    internal static class Program
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        internal static readonly string State = Environment.GetEnvironmentVariable("IXLELIA_WINDOWS_STATE")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "windows-stand-in");

        private static int Main(string[] args)
        {
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            switch (name)
            {
                case "sc": return ServiceControl(verb, args);
                case "msiexec": return Installer(args);
                case "openvpn":
                    // openvpn answers only --version, with a fixed line, and fails with 1 for
                    // anything else, where the real program would start a tunnel.
                    if (verb != "--version") return 1;
                    Console.WriteLine("OpenVPN 2.7.7 x86_64-w64-mingw32 [SSL (OpenSSL)] [LZO] [LZ4] [PKCS11] [AEAD] [DCO] (Windows stand-in)");
                    return 0;
                case "tapinstall":
                    if (verb == "remove") { Services.Remove(args.Last()); return 0; }
                    if (verb != "install" || args.Length < 3 || !File.Exists(args[1])) return 1;
                    Services.Driver(args[2]);
                    return 0;
                case "tapctl":
                    if (verb == "create") { Services.Driver("tap0901"); Console.WriteLine("{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}"); return 0; }
                    if (verb != "list") return 1;
                    // list prints one fixed line once the tap0901 file exists. It does not print
                    // the GUID that create printed, and it never lists more than one adapter.
                    if (Services.Exists("tap0901")) Console.WriteLine("{00000000-0000-0000-0000-000000000901}\tIxleLia");
                    return 0;
                default:
                    if (!name.StartsWith("tap-driver-setup")) return 0;
                    Services.Driver("tap0901");
                    return 0;
            }
        }

        /// <summary>sc.exe: query, stop, start, config and create, with Windows' exit codes.</summary>
        private static int ServiceControl(string verb, string[] args)
        {
            // Without a service name even query fails with 1639 here, while Windows' sc query
            // lists all services.
            if (args.Length < 2) { Console.WriteLine("[SC] Geçersiz komut"); return 1639; }
            string service = args[1];
            Dictionary<string, string> values = Services.Read(service);
            if (verb == "create")
            {
                if (values != null) { Console.WriteLine("[SC] CreateService FAILED 1073"); return 1073; }
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "state", "STOPPED" } };
            }
            else if (values == null && verb == "config")
            {
                // Unix exit statuses keep 8 bits, so 1060, on which FrmStart goes on to "create",
                // cannot reach it: config registers the unknown service as create would.
                Console.WriteLine("[SC] OpenService FAILED 1060; create ile kaydediliyor");
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "state", "STOPPED" } };
            }
            else if (values == null) { Console.WriteLine("[SC] OpenService FAILED 1060"); return 1060; }
            switch (verb)
            {
                case "query":
                    // query prints only the name and state lines of Windows' output.
                    Console.WriteLine("SERVICE_NAME: " + service + Environment.NewLine + "        STATE              : " + (values["state"] == "RUNNING" ? "4  RUNNING" : "1  STOPPED"));
                    return 0;
                case "stop":
                case "start":
                    string wanted = verb == "start" ? "RUNNING" : "STOPPED";
                    if (values["state"] == wanted) { Console.WriteLine("[SC] FAILED " + (verb == "start" ? 1056 : 1062)); return verb == "start" ? 1056 : 1062; }
                    values["state"] = wanted;
                    break;
                case "config":
                case "create":
                    for (int i = 2; i + 1 < args.Length; i += 2) values[args[i].TrimEnd('=')] = args[i + 1];
                    break;
                default:
                    // Other verbs, delete among them, are refused here with 1639.
                    Console.WriteLine("[SC] Geçersiz komut"); return 1639;
            }
            Services.Write(service, values);
            Console.WriteLine("[SC] " + verb + " SUCCESS");
            return 0;
        }

        /// <summary>msiexec.exe: /i lays a stand-in package (a ZIP with product.ini) into INSTALLDIR; /x removes it.</summary>
        private static int Installer(string[] args)
        {
            var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string install = null, remove = null, log = null;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.Equals("/i", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) install = args[++i];
                else if (arg.StartsWith("/x", StringComparison.OrdinalIgnoreCase)) remove = arg.Length > 2 ? arg.Substring(2) : i + 1 < args.Length ? args[++i] : "";
                else if (arg.StartsWith("/L", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) log = args[++i];
                else if (arg.Contains("=")) properties[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            }
            var lines = new List<string> { "Windows Installer stand-in: " + string.Join(" ", args) };
            int code = install != null ? Install(install, properties, lines) : remove != null ? Remove(remove.Trim(), lines) : 1639;
            lines.Add("Çıkış kodu: " + code);
            if (log != null) File.AppendAllLines(log, lines);
            return code;
        }

        private static int Install(string package, Dictionary<string, string> properties, List<string> log)
        {
            Dictionary<string, string> product;
            try
            {
                using (ZipArchive archive = ZipFile.OpenRead(package))
                {
                    ZipArchiveEntry ini = archive.GetEntry("product.ini");
                    if (ini == null) return 1620;
                    using (var reader = new StreamReader(ini.Open()))
                        product = reader.ReadToEnd().Split('\n').Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
                    string forced = Environment.GetEnvironmentVariable("IXLELIA_MSIEXEC_EXIT");
                    // A set IXLELIA_MSIEXEC_EXIT ends the install with that code once product.ini
                    // is read, before any file, driver or registry key is written.
                    if (!string.IsNullOrEmpty(forced)) { log.Add("IXLELIA_MSIEXEC_EXIT ile sonlandırıldı."); return int.Parse(forced); }
                    string target;
                    // Without INSTALLDIR this fails with 1639, where Windows Installer would use
                    // the package's default folder.
                    if (!properties.TryGetValue("INSTALLDIR", out target)) return 1639;
                    // An install takes a moment, as a real one does, so that its progress can be seen.
                    System.Threading.Thread.Sleep(2000);
                    var files = new List<string>();
                    foreach (ZipArchiveEntry entry in archive.Entries.Where(e => e.Name.Length > 0 && e.FullName != "product.ini"))
                    {
                        string destination = Path.GetFullPath(Path.Combine(target, entry.FullName));
                        if (!destination.StartsWith(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase)) return 1620;
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        entry.ExtractToFile(destination, true);
                        files.Add(destination);
                        log.Add("Dosya: " + destination);
                    }
                    foreach (string folder in new[] { "CONFIG", "CONFIGAUTO", "LOG" })
                        if (properties.ContainsKey(folder)) Directory.CreateDirectory(properties[folder]);
                    // Drivers come only from ADDLOCAL, so without it none are registered, where
                    // Windows Installer would install the package's default features. Quiet and UI
                    // switches such as /qn are ignored.
                    string features = properties.ContainsKey("ADDLOCAL") ? properties["ADDLOCAL"] : "";
                    var drivers = new List<string>();
                    if (features.Contains("Drivers.TAPWindows6")) drivers.Add("tap0901");
                    if (features.Contains("Drivers.OvpnDco")) drivers.Add("ovpn-dco");
                    foreach (string driver in drivers) { Services.Driver(driver); log.Add("Sürücü: " + driver); }
                    string code = product["ProductCode"];
                    Directory.CreateDirectory(Path.Combine(State, "products"));
                    File.WriteAllLines(Path.Combine(State, "products", code + ".txt"), files.Concat(drivers.Select(d => "driver:" + d)));
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey + code))
                    {
                        key.SetValue("DisplayName", product["ProductName"]);
                        key.SetValue("DisplayVersion", product["ProductVersion"]);
                        key.SetValue("Publisher", product["Publisher"]);
                        key.SetValue("InstallLocation", target);
                        key.SetValue("UninstallString", "MsiExec.exe /X" + code);
                        key.SetValue("QuietUninstallString", "MsiExec.exe /X" + code + " /qn");
                    }
                    log.Add("Ürün kaydedildi: " + code);
                    return 0;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException || ex is KeyNotFoundException)
            {
                log.Add("Paket açılamadı: " + ex.Message);
                return 1620;
            }
        }

        private static int Remove(string code, List<string> log)
        {
            string record = Path.Combine(State, "products", code + ".txt");
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + code, false);
            // 1605 (unknown product) counts as a removal for FrmStart, but does not fit an 8-bit
            // Unix exit status, so it is logged and the call ends with 0.
            if (!File.Exists(record)) { log.Add("1605: ürün kurulu değil"); return 0; }
            foreach (string line in File.ReadAllLines(record))
            {
                if (line.StartsWith("driver:")) Services.Remove(line.Substring(7));
                else if (File.Exists(line)) File.Delete(line);
                log.Add("Kaldırıldı: " + line);
            }
            File.Delete(record);
            return 0;
        }
    }

    /// <summary>Services and drivers, one "key=value" file each in the state folder.</summary>
    internal static class Services
    {
        private static string PathOf(string name)
        {
            return Path.Combine(Program.State, "services", name.ToLowerInvariant() + ".txt");
        }
        internal static bool Exists(string name) { return File.Exists(PathOf(name)); }
        internal static Dictionary<string, string> Read(string name)
        {
            if (!Exists(name)) return null;
            return File.ReadAllLines(PathOf(name)).Where(l => l.Contains("=")).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1), StringComparer.OrdinalIgnoreCase);
        }
        internal static void Write(string name, Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            File.WriteAllLines(PathOf(name), values.Select(v => v.Key + "=" + v.Value));
        }
        internal static void Driver(string name)
        {
            Write(name, new Dictionary<string, string> { { "type", "kernel" }, { "state", "RUNNING" } });
        }
        internal static void Remove(string name) { if (Exists(name)) File.Delete(PathOf(name)); }
    }
}
