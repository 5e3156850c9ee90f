/*
 * Drives a borderless Windows Forms setup window that installs, repairs or reinstalls OpenVPN and
 * a TAP or DCO network driver into the folder held in program_yol. On load it checks the operating
 * system and unpacks the embedded installer assets, and the button click then runs
 * ExecuteInstallation on a worker thread while UpdateStatus posts progress text back to the UI
 * thread. The worker takes a machine-wide mutex, finds and removes conflicting OpenVPN packages
 * from the Uninstall registry keys, and runs the target MSI through msiexec. If the MSI fails it
 * falls back to extracting files, writing registry values and registering services by hand. Every
 * external tool goes through RunProcess, and every step is appended to a per-run log file under
 * LogDirectory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Bunifu.Framework.UI;
using Guna.UI2.WinForms;
using Microsoft.Win32;
using OSVersionExt;

namespace OpenVPNManager
{
    public class FrmStart : Form
    {
        /// <summary>
        /// Matched case-insensitively in IsTargetPackage against codes that ExtractProductCode has
        /// already upper-cased.
        /// </summary>
        private const string TargetProductCode = "{94991384-92E2-41D4-B467-B45C47C31CD3}";
        private const string TargetOpenVpnVersion = "2.7.7";
        /// <summary>
        /// ExplainMsiExitCode treats 1641 and 3010 as success with a restart needed, so
        /// ExecuteInstallation accepts them and also raises its reboot flag for them.
        /// </summary>
        private static readonly int[] SuccessfulMsiExitCodes = { 0, 1641, 3010 };
        /// <summary>
        /// Extends the install set with 1605, which ExplainMsiExitCode reports as "product not
        /// installed", and with 1614, so removing a package that is already gone does not abort the
        /// run.
        /// </summary>
        private static readonly int[] SuccessfulUninstallExitCodes = { 0, 1605, 1614, 1641, 3010 };
        /// <summary>
        /// Static, so every FrmStart instance and thread serialises its appends to the log file
        /// through one lock.
        /// </summary>
        private static readonly object LogSync = new object();
        /// <summary>
        /// The Global\ prefix puts the mutex in the machine-wide kernel namespace, so setup runs in
        /// other sessions see it as well.
        /// </summary>
        private const string SetupMutexName = @"Global\IxleLia.OpenVPN.Setup";
        /// <summary>
        /// Eight minutes, used for msiexec and the old uninstallers. ToolTimeoutMilliseconds is two
        /// minutes, used for sc.exe, tapctl, tapinstall and the driver setup program.
        /// </summary>
        private const int MsiTimeoutMilliseconds = 480000;
        private const int ToolTimeoutMilliseconds = 120000;

        /// <summary>
        /// Always ends with a directory separator. It serves as the MSI INSTALLDIR, the manual
        /// extraction target, the root of the logs folder and the root passed to
        /// SetupAssets.NewRunDirectory.
        /// </summary>
        public readonly string program_yol;
        /// <summary>
        /// Built separately but points at the bin subfolder of program_yol. ValidateOpenVpnFiles
        /// and the driver checks look for openvpn.exe and tapctl.exe here.
        /// </summary>
        public readonly string bin_yol;

        /// <summary>
        /// Fixed at construction. It changes the button caption in Load and is passed to
        /// ExecuteInstallation as forceReinstall on every click.
        /// </summary>
        private readonly bool initialReinstallRequest;
        /// <summary>
        /// Timestamp with one-second resolution, in the form yyyyMMdd-HHmmss. The application log,
        /// the MSI install log and the uninstall logs all share it, so files from one run can be
        /// matched by name.
        /// </summary>
        private readonly string setupRunId;
        /// <summary>
        /// Holds the result of OSVersionExtension as a string, or empty when detection threw. It is
        /// compared only against literal names such as "Windows10".
        /// </summary>
        private string osv;
        /// <summary>
        /// Touched only on the UI thread: set before the await and cleared after it. It blocks a
        /// second click and the close button while a run is in progress.
        /// </summary>
        private bool setupRunning;
        /// <summary>
        /// Guards assetsPrepared and the file writes in PrepareInstallerAssets. That method is
        /// reached both from Load on the UI thread and from the worker thread.
        /// </summary>
        private readonly object assetsLock = new object();
        private bool assetsPrepared;
        /// <summary>
        /// Null until SetupCacheDirectory is first read. After that it fixes the single cache
        /// directory used for the rest of this form's life.
        /// </summary>
        private string setupCacheDirectory;

        private IContainer components;
        private BunifuElipse bunifuElipse1;
        private BunifuCustomLabel bunifuCustomLabel1;
        private BunifuCircleProgressbar bunifuCircleProgressbar1;
        private BunifuSeparator bunifuSeparator2;
        private BunifuSeparator bunifuSeparator1;
        private BunifuFlatButton kurulumBtn;
        private BunifuImageButton bunifuImageButton1;
        private BunifuDragControl bunifuDragControl1;
        private LinkLabel kullanimLabel;
        private PictureBox pictureBox1;
        private BunifuCustomLabel bunifuCustomLabel3;
        private Guna2ComboBox isletimSistemi;

        /// <summary>
        /// Lazily asks SetupAssets.NewRunDirectory for a directory under program_yol and caches it.
        /// The MSI, driver folder, driver setup copy and manual-install marker therefore all land
        /// in the same directory. The first read happens inside PrepareInstallerAssets during Load,
        /// before any worker thread exists.
        /// </summary>
        private string SetupCacheDirectory
        {
            get
            {
                return setupCacheDirectory ?? (setupCacheDirectory = SetupAssets.NewRunDirectory(program_yol));
            }
        }

        /// <summary>
        /// Path where PrepareInstallerAssets writes the architecture-specific MSI. InstallTargetMsi
        /// passes it to msiexec /i.
        /// </summary>
        private string SetupMsiPath
        {
            get { return Path.Combine(SetupCacheDirectory, "openvpn.msi"); }
        }

        /// <summary>
        /// Extraction target for the drivernew zip. The INF fallback in EnsureOpenVpnDriver looks
        /// under tapnew\x64 or tapnew\x86 here.
        /// </summary>
        private string DriverDirectory
        {
            get { return Path.Combine(SetupCacheDirectory, "drivers"); }
        }

        /// <summary>
        /// Rooted at program_yol rather than at the per-run cache directory, so every run writes
        /// its logs into the same folder.
        /// </summary>
        private string LogDirectory
        {
            get { return Path.Combine(program_yol, "logs"); }
        }

        /// <summary>
        /// One application log per run, named with setupRunId. It is shown to the user in error
        /// dialogs.
        /// </summary>
        private string ApplicationLogPath
        {
            get { return Path.Combine(LogDirectory, "openvpn-setup-" + setupRunId + ".log"); }
        }

        /// <summary>
        /// Paths and setupRunId are fixed before InitializeComponent. If OS detection throws, osv
        /// stays empty. EnsureSupportedOperatingSystem then lets the run through, and
        /// IsModernWindows falls back to Environment.OSVersion.
        /// </summary>
        public FrmStart(bool reinstall)
        {
            program_yol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixlelia") + Path.DirectorySeparatorChar;
            bin_yol = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ixlelia", "bin") + Path.DirectorySeparatorChar;
            setupRunId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            osv = string.Empty;

            InitializeComponent();
            initialReinstallRequest = reinstall;

            try
            {
                // Any exception from the detection library is swallowed below, so the form always
                // constructs.
                osv = OSVersionExtension.OSVersion.GetOperatingSystem().ToString();
            }
            catch
            {
                osv = string.Empty;
            }
        }

        /// <summary>
        /// Preselects the combo box from osv. Any other osv value, including empty, leaves the
        /// designer's StartIndex of 0 in place. It then decides whether kurulumBtn may be enabled.
        /// </summary>
        private void FrmStart_Load(object sender, EventArgs e)
        {
            CenterProgressControls();

            if (osv == "Windows10" || osv == "Windows11")
            {
                isletimSistemi.SelectedIndex = 0;
            }
            else if (osv == "Windows7" || osv == "Windows8" || osv == "Windows81")
            {
                isletimSistemi.SelectedIndex = 1;
            }

            if (initialReinstallRequest)
            {
                // The leading spaces push the caption to the right of the button icon, matching
                // the designer's original caption.
                kurulumBtn.Text = "                   YENİDEN KUR";
            }

            // The designer creates kurulumBtn disabled. It becomes enabled only if both the OS
            // check and asset extraction succeed. On failure it stays disabled, and the dialog
            // shows the log path.
            try
            {
                EnsureSupportedOperatingSystem();
                PrepareInstallerAssets();
                kurulumBtn.Enabled = true;
            }
            catch (Exception ex)
            {
                Log("Kurulum dosyaları hazırlanamadı.", ex);
                kurulumBtn.Enabled = false;
                MessageBox.Show(this, "Kurulum dosyaları hazırlanamadı.\r\n\r\n" + ex.Message + "\r\n\r\nLog: " + ApplicationLogPath, "Kurulum Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Task.Run moves the blocking installation to a pool thread, and
        /// the continuation after the await returns to the UI thread, so the MessageBox and
        /// Application calls below run there. Exceptions from the worker are rethrown at the await
        /// and caught here.
        /// </summary>
        private async void kurulumBtn_Click(object sender, EventArgs e)
        {
            if (setupRunning)
            {
                return;
            }

            setupRunning = true;
            SetInstallationUi(true);

            try
            {
                // The whole installation, including mutex acquire and release, runs on this single
                // pool thread.
                InstallationResult result = await Task.Run(() => ExecuteInstallation(initialReinstallRequest));
                UpdateStatus("Kurulum tamamlandı.");

                if (result.ManualFallbackUsed)
                {
                    Log("Dosyalar ve sürücü manuel yedek kurulum yöntemiyle kuruldu.");
                }

                // When a reboot is needed the application only exits. Otherwise it disposes
                // Program.mutex, ignoring any error, before Application.Restart launches a new
                // instance and this UI thread ends.
                if (result.RebootRequired)
                {
                    MessageBox.Show(this, "Kurulum tamamlandı. Sürücü değişikliğinin etkinleşmesi için bilgisayarı yeniden başlatın.", "Yeniden Başlatma Gerekli", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Application.Exit();
                }
                else
                {
                    try { Program.mutex?.Dispose(); } catch { }
                    Application.Restart();
                    Application.ExitThread();
                }
            }
            catch (Exception ex)
            {
                // The failure path shows the original exception message and restores the selection
                // UI so the user can try again. setupRunning is cleared in finally on both paths.
                Log("Kurulum tamamlanamadı.", ex);
                MessageBox.Show(this, "Kurulum tamamlanamadı. Sistem üzerinde yarım kurulum bırakmamak için işlem durduruldu.\r\n\r\n" + ex.Message + "\r\n\r\nAyrıntılı log: " + ApplicationLogPath, "Kurulum Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetInstallationUi(false);
            }
            finally
            {
                setupRunning = false;
            }
        }

        /// <summary>
        /// Decides between doing nothing, removing and installing, or the manual fallback. Example:
        /// forceReinstall false, target code present in the 64-bit view and files valid gives
        /// needsInstallation false, so no package is removed and only the driver is checked. Same
        /// case with invalid files: the target package itself is uninstalled and the MSI is run
        /// again. Any thrown exception leaves the mutex released by the finally below.
        /// </summary>
        private InstallationResult ExecuteInstallation(bool forceReinstall)
        {
            EnsureAdministrator();
            EnsureSupportedOperatingSystem();

            bool hasSetupMutex = false;
            using (Mutex setupMutex = new Mutex(false, SetupMutexName))
            {
                try
                {
                    try
                    {
                        // Zero timeout, so a concurrent run fails at once instead of waiting. An
                        // AbandonedMutexException still grants ownership in .NET, so it is treated
                        // as acquired.
                        hasSetupMutex = setupMutex.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        hasSetupMutex = true;
                    }

                    if (!hasSetupMutex)
                    {
                        throw new InvalidOperationException("Başka bir kurulum işlemi halen çalışıyor.");
                    }

                    Log("Kurulum başladı. Zorunlu yeniden kurulum: " + forceReinstall);
                    UpdateStatus("Kurulu sürümler denetleniyor...");
                    // Services and processes are stopped before inspecting and uninstalling, so
                    // the removal and file checks below do not run against a live OpenVPN.
                    StopOpenVpnComponents();

                    List<InstalledPackage> installedPackages = FindInstalledOpenVpnPackages();
                    bool installedFilesValid = ValidateOpenVpnFiles();
                    bool hasTargetPackage = installedPackages.Any(IsTargetPackage);
                    // Install when forced, when no 64-bit-view target entry exists, or when
                    // openvpn.exe fails validation.
                    bool needsInstallation = forceReinstall || !hasTargetPackage || !installedFilesValid;
                    bool rebootRequired = false;

                    // Skips only the valid target entry when not forcing. Older versions,
                    // unrelated-code packages and a 32-bit-view copy of the target are all
                    // removed. The first failed removal throws and stops the run.
                    foreach (InstalledPackage package in installedPackages)
                    {
                        if (!forceReinstall && IsTargetPackage(package) && installedFilesValid)
                        {
                            continue;
                        }

                        UpdateStatus("Eski sürüm kaldırılıyor...");
                        rebootRequired |= UninstallPackage(package);
                    }

                    // The legacy uninstaller can start OpenVPN parts again or remove files, so
                    // components are stopped again. Assets are re-checked, which rewrites the MSI
                    // only if its file has disappeared.
                    if (needsInstallation)
                    {
                        rebootRequired |= RunLegacyUninstallerIfPresent();
                        StopOpenVpnComponents();
                        PrepareInstallerAssets();
                    }

                    // Already-correct installation: nothing is installed, but a missing driver is
                    // still repaired and its reboot flag is combined.
                    if (!needsInstallation && installedFilesValid)
                    {
                        DriverInstallResult currentDriverResult = EnsureOpenVpnDriver();
                        Log("Hedef sürüm zaten kurulu ve doğrulandı.");
                        return new InstallationResult(rebootRequired || currentDriverResult.RebootRequired, false);
                    }

                    UpdateStatus("IxleLia 2.7.7 kuruluyor...");
                    ProcessResult installResult = InstallTargetMsi();
                    // Reboot codes are folded in before the timeout and busy checks, although both
                    // of those checks throw.
                    rebootRequired = rebootRequired || installResult.ExitCode == 1641 || installResult.ExitCode == 3010;

                    if (installResult.TimedOut)
                    {
                        throw new TimeoutException("Windows Installer zaman aşımına uğradı. Arka planda kurulum sürüyor olabileceği için bilgisayarı yeniden başlatıp tekrar deneyin.");
                    }

                    // Reached only after RunMsiWithRetry has spent all its retries on exit code
                    // 1618.
                    if (installResult.ExitCode == 1618)
                    {
                        throw new InvalidOperationException("Windows Installer başka bir kurulum tarafından kullanılıyor. Diğer kurulumu tamamladıktan sonra tekrar deneyin.");
                    }

                    // An accepted exit code alone is not enough. openvpn.exe must also report the
                    // target version, otherwise the run drops into the manual fallback.
                    if (SuccessfulMsiExitCodes.Contains(installResult.ExitCode) && ValidateOpenVpnFiles())
                    {
                        UpdateStatus("Sürücü doğrulanıyor...");
                        DriverInstallResult driverResult = EnsureOpenVpnDriver();
                        rebootRequired = rebootRequired || driverResult.RebootRequired;
                        Log("MSI kurulumu başarıyla tamamlandı. Çıkış kodu: " + installResult.ExitCode);
                        return new InstallationResult(rebootRequired, false);
                    }

                    // Any other exit code, or a success code with failed validation, ends here.
                    // The previously gathered reboot flag is carried into InstallManually.
                    Log("MSI kurulumu başarısız oldu; manuel yedek kurulum başlatılıyor. Çıkış kodu: " + installResult.ExitCode + ". " + ExplainMsiExitCode(installResult.ExitCode));
                    UpdateStatus("MSI kurulamadı, dosyalar elle çıkarılıyor...");
                    return InstallManually(rebootRequired);
                }
                finally
                {
                    // A Mutex can only be released by the thread that owns it. This finally runs
                    // on the same pool thread that called WaitOne.
                    if (hasSetupMutex)
                    {
                        setupMutex.ReleaseMutex();
                    }
                }
            }
        }

        /// <summary>
        /// Checks the current token for the built-in Administrator role. Under UAC a non-elevated
        /// token fails this check even for an admin account.
        /// </summary>
        private void EnsureAdministrator()
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new InvalidOperationException("OpenVPN ve ağ sürücüsünü kurabilmek için IxleLia'i yönetici olarak çalıştırın.");
            }
        }

        /// <summary>
        /// Rejects only the three old Windows names. An empty osv passes. The native CPU
        /// architecture is logged for diagnosing which MSI and driver path was used.
        /// </summary>
        private void EnsureSupportedOperatingSystem()
        {
            if (osv == "Windows7" || osv == "Windows8" || osv == "Windows81")
            {
                throw new PlatformNotSupportedException("OpenVPN 2.7.7 yalnızca Windows 10 ve daha yeni Windows sürümlerini destekler.");
            }

            NativeCpu architecture = SetupPlatform.Architecture;
            Log("Windows native architecture=" + architecture + "; process64=" + Environment.Is64BitProcess);
        }

        /// <summary>
        /// Idempotent under assetsLock. It returns early only if preparation already ran and the
        /// MSI file still exists, otherwise it writes everything again. Arm64 skips the driver zip
        /// because EnsureOpenVpnDriver uses tapctl there and InstallManually refuses Arm64.
        /// </summary>
        private void PrepareInstallerAssets()
        {
            lock (assetsLock)
            {
                if (assetsPrepared && File.Exists(SetupMsiPath))
                {
                    return;
                }

                Directory.CreateDirectory(program_yol);
                Directory.CreateDirectory(SetupCacheDirectory);
                Directory.CreateDirectory(LogDirectory);

                NativeCpu architecture = SetupPlatform.Architecture;
                byte[] msiBytes = GetRequiredResourceBytes(SetupPlatform.MsiResource(architecture));
                WriteBytesAtomically(SetupMsiPath, msiBytes);

                if (architecture != NativeCpu.Arm64)
                {
                    ExtractZipSafely(Properties.Resources.drivernew, DriverDirectory);
                }

                assetsPrepared = true;
                Log("Kurulum kaynakları hazırlandı: " + SetupMsiPath + "; mimari=" + architecture);
            }
        }

        /// <summary>
        /// sc stop results are only logged, so absent or already stopped services never fail the
        /// run. Each named process is killed and given up to ten seconds to exit. Errors are logged
        /// per process, and every Process object is disposed.
        /// </summary>
        private void StopOpenVpnComponents()
        {
            string sc = SetupPlatform.SystemTool("sc.exe");

            foreach (string serviceName in new[] { "OpenVPNServiceInteractive", "OpenVPNService", "ovpnagent" })
            {
                ProcessResult result = RunProcess(sc, "stop " + QuoteArgument(serviceName), 30000);
                LogProcess("Servis durdurma: " + serviceName, result);
            }

            foreach (string processName in new[] { "openvpn", "openvpn-gui", "openvpnserv", "openvpnserv2" })
            {
                Process[] processes = Process.GetProcessesByName(processName);
                for (int i = 0; i < processes.Length; i++)
                {
                    using (Process process = processes[i])
                    {
                        try
                        {
                            Log("Çalışan süreç kapatılıyor: " + process.ProcessName + " (PID " + process.Id + ")");
                            process.Kill();
                            process.WaitForExit(10000);
                        }
                        catch (Exception ex)
                        {
                            Log("Süreç kapatılamadı: " + processName, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans HKLM and HKCU in both registry views on a 64-bit OS, or only the 32-bit view
        /// otherwise. The same key seen twice is then collapsed.
        /// </summary>
        private List<InstalledPackage> FindInstalledOpenVpnPackages()
        {
            List<InstalledPackage> packages = new List<InstalledPackage>();
            RegistryView[] views = Environment.Is64BitOperatingSystem
                ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
                : new[] { RegistryView.Registry32 };

            foreach (RegistryView view in views)
            {
                ReadUninstallRegistry(RegistryHive.LocalMachine, view, packages);
                ReadUninstallRegistry(RegistryHive.CurrentUser, view, packages);
            }

            // Packages with a product code are keyed by code plus view, so one code listed in both
            // the 64-bit and 32-bit views stays as two entries. Without a code the key is
            // name|version|uninstall string. Grouping ignores case, and the first hit wins.
            List<InstalledPackage> unique = packages
                .GroupBy(p => string.IsNullOrWhiteSpace(p.ProductCode) ? p.DisplayName + "|" + p.DisplayVersion + "|" + p.UninstallString : p.ProductCode + "|" + p.View, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            foreach (InstalledPackage package in unique)
            {
                Log("Kurulu OpenVPN bulundu: " + package.DisplayName + " " + package.DisplayVersion + " (" + package.ProductCode + ", " + package.View + ")");
            }

            return unique;
        }

        /// <summary>
        /// Adds one InstalledPackage per matching subkey. Any registry error skips the whole hive
        /// and view pair and is only logged. QuietUninstallString is preferred over UninstallString
        /// when present.
        /// </summary>
        private void ReadUninstallRegistry(RegistryHive hive, RegistryView view, ICollection<InstalledPackage> packages)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstallKey == null)
                    {
                        return;
                    }

                    foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            if (subKey == null)
                            {
                                continue;
                            }

                            string displayName = Convert.ToString(subKey.GetValue("DisplayName"));
                            string publisher = Convert.ToString(subKey.GetValue("Publisher"));
                            if (!LooksLikeOpenVpnCommunityPackage(displayName, publisher))
                            {
                                continue;
                            }

                            string quietUninstall = Convert.ToString(subKey.GetValue("QuietUninstallString"));
                            string uninstallString = string.IsNullOrWhiteSpace(quietUninstall)
                                ? Convert.ToString(subKey.GetValue("UninstallString"))
                                : quietUninstall;

                            packages.Add(new InstalledPackage
                            {
                                DisplayName = displayName,
                                DisplayVersion = Convert.ToString(subKey.GetValue("DisplayVersion")),
                                ProductCode = ExtractProductCode(subKeyName, uninstallString),
                                UninstallString = uninstallString,
                                View = view
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Kurulu yazılım kayıtları okunamadı: " + hive + "/" + view, ex);
            }
        }

        /// <summary>
        /// A name such as "OpenVPN 2..." or exactly "OpenVPN" matches, while "OpenVPN GUI" or
        /// anything containing "OpenVPN Connect" does not. The publisher must be blank or contain
        /// "OpenVPN". Both tests ignore case.
        /// </summary>
        private static bool LooksLikeOpenVpnCommunityPackage(string displayName, string publisher)
        {
            if (string.IsNullOrWhiteSpace(displayName) || displayName.IndexOf("OpenVPN Connect", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            bool openVpnName = displayName.Equals("OpenVPN", StringComparison.OrdinalIgnoreCase) ||
                               Regex.IsMatch(displayName, @"^OpenVPN\s+\d", RegexOptions.IgnoreCase);
            bool publisherMatches = string.IsNullOrWhiteSpace(publisher) ||
                                    publisher.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) >= 0;
            return openVpnName && publisherMatches;
        }

        /// <summary>
        /// On a 64-bit OS only the entry read through Registry64 counts as the target. A
        /// 32-bit-view entry with the same code therefore gets uninstalled by ExecuteInstallation.
        /// </summary>
        private bool IsTargetPackage(InstalledPackage package)
        {
            if (!string.Equals(package.ProductCode, TargetProductCode, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return !Environment.Is64BitOperatingSystem || package.View == RegistryView.Registry64;
        }

        /// <summary>
        /// Prefers a key name that is exactly a braced 36-character GUID. Otherwise it takes the
        /// first braced GUID inside the uninstall command. Results are upper-cased. An empty result
        /// makes UninstallPackage run the command line instead of msiexec /x.
        /// </summary>
        private static string ExtractProductCode(string registryKeyName, string uninstallString)
        {
            Match keyMatch = Regex.Match(registryKeyName ?? string.Empty, @"^\{[0-9A-Fa-f-]{36}\}$", RegexOptions.CultureInvariant);
            if (keyMatch.Success)
            {
                return keyMatch.Value.ToUpperInvariant();
            }

            Match uninstallMatch = Regex.Match(uninstallString ?? string.Empty, @"\{[0-9A-Fa-f-]{36}\}", RegexOptions.CultureInvariant);
            return uninstallMatch.Success ? uninstallMatch.Value.ToUpperInvariant() : string.Empty;
        }

        /// <summary>
        /// Returns true when the uninstall asked for a restart. A timeout or an exit code outside
        /// SuccessfulUninstallExitCodes throws, which aborts ExecuteInstallation before any install
        /// is attempted.
        /// </summary>
        private bool UninstallPackage(InstalledPackage package)
        {
            ProcessResult result;

            if (!string.IsNullOrWhiteSpace(package.ProductCode))
            {
                // The version goes through SanitizeFileName because registry text can contain
                // characters not allowed in file names, and a blank version becomes "unknown".
                string logPath = Path.Combine(LogDirectory, "msi-uninstall-" + SanitizeFileName(package.DisplayVersion) + "-" + setupRunId + ".log");
                string arguments = "/x " + package.ProductCode + " /qn /norestart REBOOT=ReallySuppress /L*v " + QuoteArgument(logPath);
                result = RunMsiWithRetry(arguments, MsiTimeoutMilliseconds, "OpenVPN kaldırma");
            }
            else
            {
                string executable;
                string arguments;
                if (!TrySplitCommandLine(package.UninstallString, out executable, out arguments))
                {
                    throw new InvalidOperationException(package.DisplayName + " için geçerli kaldırma komutu bulunamadı.");
                }

                // An argument string containing "/S", "/quiet" or "/qn" anywhere, ignoring case,
                // is assumed to be silent already. Otherwise " /S" is appended so the uninstaller
                // runs unattended.
                if (arguments.IndexOf("/S", StringComparison.OrdinalIgnoreCase) < 0 &&
                    arguments.IndexOf("/quiet", StringComparison.OrdinalIgnoreCase) < 0 &&
                    arguments.IndexOf("/qn", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    arguments = (arguments + " /S").Trim();
                }

                result = RunProcess(executable, arguments, MsiTimeoutMilliseconds);
                LogProcess("Eski OpenVPN kaldırıcı", result);
            }

            if (result.TimedOut)
            {
                throw new TimeoutException(package.DisplayName + " kaldırma işlemi zaman aşımına uğradı.");
            }

            if (!SuccessfulUninstallExitCodes.Contains(result.ExitCode))
            {
                throw new InvalidOperationException(package.DisplayName + " kaldırılamadı. Çıkış kodu: " + result.ExitCode + " (" + ExplainMsiExitCode(result.ExitCode) + ")");
            }

            return result.ExitCode == 3010 || result.ExitCode == 1641;
        }

        /// <summary>
        /// Runs an Uninstall.exe found in program_yol with /S and returns its reboot flag. Unlike
        /// UninstallPackage it accepts only 0, 3010 and 1641.
        /// </summary>
        private bool RunLegacyUninstallerIfPresent()
        {
            string legacyUninstaller = Path.Combine(program_yol, "Uninstall.exe");
            if (!File.Exists(legacyUninstaller))
            {
                return false;
            }

            UpdateStatus("Eski OpenVPN kurulumu kaldırılıyor...");
            ProcessResult result = RunProcess(legacyUninstaller, "/S", MsiTimeoutMilliseconds);
            LogProcess("Eski Uninstall.exe", result);

            if (result.TimedOut)
            {
                throw new TimeoutException("Eski OpenVPN kaldırıcı zaman aşımına uğradı.");
            }

            if (result.ExitCode != 0 && result.ExitCode != 3010 && result.ExitCode != 1641)
            {
                throw new InvalidOperationException("Eski OpenVPN kurulumu kaldırılamadı. Çıkış kodu: " + result.ExitCode);
            }

            return result.ExitCode == 3010 || result.ExitCode == 1641;
        }

        /// <summary>
        /// Trailing separators are trimmed so that no quoted value ends in a backslash right before
        /// its closing quote, which Windows command-line parsing would read as an escaped quote.
        /// /qn with /norestart and REBOOT=ReallySuppress keeps msiexec silent and leaves reboot
        /// requests to surface as exit codes 3010 or 1641.
        /// </summary>
        private ProcessResult InstallTargetMsi()
        {
            PrepareInstallerAssets();

            string trimmedInstallDir = program_yol.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string installLog = Path.Combine(LogDirectory, "msi-install-" + setupRunId + ".log");

            string arguments = "/i " + QuoteArgument(SetupMsiPath) +
                               " INSTALLDIR=" + QuoteArgument(trimmedInstallDir) +
                               " PRODUCTDIR=" + QuoteArgument(trimmedInstallDir) +
                               " CONFIG=" + QuoteArgument(Path.Combine(trimmedInstallDir, "config")) +
                               " CONFIGAUTO=" + QuoteArgument(Path.Combine(trimmedInstallDir, "config-auto")) +
                               " LOG=" + QuoteArgument(Path.Combine(trimmedInstallDir, "log")) +
                               " ADDLOCAL=OpenVPN,OpenVPN.Service,Drivers,Drivers.TAPWindows6,Drivers.OvpnDco" +
                               " /qn /norestart REBOOT=ReallySuppress /L*v " + QuoteArgument(installLog);

            ProcessResult result = RunMsiWithRetry(arguments, MsiTimeoutMilliseconds, "OpenVPN kurulum");
            LogProcess("OpenVPN MSI kurulumu", result);
            return result;
        }

        /// <summary>
        /// Fallback when the MSI fails. Arm64 throws at once. Otherwise it extracts the 64- or
        /// 32-bit file zip over program_yol, validates openvpn.exe, writes registry and service
        /// settings, ensures the driver, and writes a marker into the cache directory. The returned
        /// result has ManualFallbackUsed set.
        /// </summary>
        private InstallationResult InstallManually(bool rebootAlreadyRequired)
        {
            if (SetupPlatform.Architecture == NativeCpu.Arm64)
            {
                throw new InvalidOperationException("ARM64 OpenVPN MSI kurulumu tamamlanamadı. x64 sürücü yedeği bu sistemde kullanılmaz. Ayrıntılar MSI kurulum günlüğündedir.");
            }

            StopOpenVpnComponents();
            PrepareInstallerAssets();
            ExtractZipSafely(GetRequiredResourceBytes(Environment.Is64BitOperatingSystem ? "openvpnfiles64" : "openvpnfiles32"), program_yol);
            Directory.CreateDirectory(Path.Combine(program_yol, "config"));
            Directory.CreateDirectory(Path.Combine(program_yol, "config-auto"));
            Directory.CreateDirectory(Path.Combine(program_yol, "log"));

            if (!ValidateOpenVpnFiles())
            {
                throw new InvalidDataException("Manuel paket çıkarıldı ancak openvpn.exe doğrulanamadı.");
            }

            ConfigureManualOpenVpnInstallation();
            DriverInstallResult driverResult = EnsureOpenVpnDriver();
            File.WriteAllText(Path.Combine(SetupCacheDirectory, "manual-install.version"), "2.7.7-I001");
            Log("Manuel dosya ve sürücü kurulumu tamamlandı.");
            return new InstallationResult(rebootAlreadyRequired || driverResult.RebootRequired, true);
        }

        /// <summary>
        /// Writes the settings under HKLM\SOFTWARE\OpenVPN in the native registry view. The empty
        /// value name sets the key's default value, and every directory value ends with a
        /// separator. The interactive service must be registered first, because OpenVPNService
        /// names it as a dependency.
        /// </summary>
        private void ConfigureManualOpenVpnInstallation()
        {
            string normalizedInstallDir = program_yol.TrimEnd(Path.DirectorySeparatorChar);
            string binDir = Path.Combine(normalizedInstallDir, "bin");
            string configDir = Path.Combine(normalizedInstallDir, "config");
            string autoConfigDir = Path.Combine(normalizedInstallDir, "config-auto");
            string openVpnExe = Path.Combine(binDir, "openvpn.exe");

            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
            using (RegistryKey openVpnKey = hklm.CreateSubKey(@"SOFTWARE\OpenVPN"))
            {
                if (openVpnKey != null)
                {
                    openVpnKey.SetValue(string.Empty, normalizedInstallDir + Path.DirectorySeparatorChar, RegistryValueKind.String);
                    openVpnKey.SetValue("bin_dir", binDir + Path.DirectorySeparatorChar, RegistryValueKind.String);
                    openVpnKey.SetValue("config_dir", configDir + Path.DirectorySeparatorChar, RegistryValueKind.String);
                    openVpnKey.SetValue("autostart_config_dir", autoConfigDir + Path.DirectorySeparatorChar, RegistryValueKind.String);
                    openVpnKey.SetValue("config_ext", "ovpn", RegistryValueKind.String);
                    openVpnKey.SetValue("exe_path", openVpnExe, RegistryValueKind.String);
                    openVpnKey.SetValue("log_dir", Path.Combine(normalizedInstallDir, "log") + Path.DirectorySeparatorChar, RegistryValueKind.String);
                }
            }

            // The interactive service is shared, starts automatically and depends on Dhcp.
            // OpenVPNService runs in its own process, is left disabled, and runs under the NT
            // SERVICE\OpenVPNService account.
            RegisterOrUpdateService("OpenVPNServiceInteractive", Path.Combine(binDir, "openvpnserv.exe"), "share", "auto", "Dhcp", null, "OpenVPN Interactive Service");
            RegisterOrUpdateService("OpenVPNService", Path.Combine(binDir, "openvpnserv2.exe"), "own", "disabled", "OpenVPNServiceInteractive", "NT SERVICE\\OpenVPNService", "OpenVPNService");
        }

        /// <summary>
        /// Tries sc config first. Exit code 1060 is treated as "not registered" and triggers sc
        /// create with the same settings. binPath is quoted twice: a path C:\a b\x.exe becomes
        /// "\"C:\a b\x.exe\"", so sc keeps the inner quotes around a path with spaces. A null
        /// dependency or account becomes "" or is left out.
        /// </summary>
        private void RegisterOrUpdateService(string serviceName, string executablePath, string serviceType, string startMode, string dependency, string serviceAccount, string displayName)
        {
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException("OpenVPN servis dosyası bulunamadı.", executablePath);
            }

            string sc = SetupPlatform.SystemTool("sc.exe");
            string binPath = QuoteArgument(QuoteArgument(executablePath));
            string accountArgument = string.IsNullOrWhiteSpace(serviceAccount) ? string.Empty : " obj= " + QuoteArgument(serviceAccount);
            string configArguments = "config " + QuoteArgument(serviceName) + " binPath= " + binPath + " type= " + serviceType + " start= " + startMode + " depend= " + QuoteArgument(dependency) + accountArgument + " DisplayName= " + QuoteArgument(displayName);

            ProcessResult result = RunProcess(sc, configArguments, ToolTimeoutMilliseconds);
            if (result.ExitCode == 1060)
            {
                string createArguments = "create " + QuoteArgument(serviceName) + " binPath= " + binPath + " type= " + serviceType + " start= " + startMode + " depend= " + QuoteArgument(dependency) + accountArgument + " DisplayName= " + QuoteArgument(displayName);
                result = RunProcess(sc, createArguments, ToolTimeoutMilliseconds);
            }

            LogProcess("Servis yapılandırma: " + serviceName, result);

            if (result.TimedOut || result.ExitCode != 0)
            {
                throw new InvalidOperationException(serviceName + " servisi oluşturulamadı. Çıkış kodu: " + result.ExitCode);
            }

            // Only auto-start services are started. Exit code 1056 is accepted next to 0, and any
            // other start failure is logged but not thrown.
            if (string.Equals(startMode, "auto", StringComparison.OrdinalIgnoreCase))
            {
                ProcessResult start = RunProcess(sc, "start " + QuoteArgument(serviceName), ToolTimeoutMilliseconds);
                LogProcess("Servis başlatma: " + serviceName, start);
                if (start.ExitCode != 0 && start.ExitCode != 1056)
                {
                    Log(serviceName + " servisi kaydedildi ancak hemen başlatılamadı.");
                }
            }
        }

        /// <summary>
        /// Returns at once if any driver or adapter is already present. On Arm64 it only tries
        /// tapctl. Elsewhere it runs the embedded signed setup, waits up to 30 polls, then removes
        /// tap0901 and reinstalls it from the INF, waiting 20 more. A still-missing driver throws
        /// unless a reboot is already flagged, in which case the reboot is reported instead.
        /// </summary>
        private DriverInstallResult EnsureOpenVpnDriver()
        {
            if (HasOpenVpnDriverOrAdapter())
            {
                return new DriverInstallResult(false);
            }

            PrepareInstallerAssets();

            if (SetupPlatform.Architecture == NativeCpu.Arm64)
            {
                UpdateStatus("ARM64 ağ adaptörü hazırlanıyor...");
                string tapCtl = Path.Combine(bin_yol, "tapctl.exe");
                // tapctl is run only when it is a native Arm64 binary. Otherwise the method falls
                // straight through to the throw.
                if (SetupPlatform.IsNativeBinary(tapCtl, NativeCpu.Arm64))
                {
                    ProcessResult createResult = RunProcess(tapCtl, "create --name " + QuoteArgument("IxleLia"), ToolTimeoutMilliseconds);
                    LogProcess("ARM64 TAP adaptörü oluşturma", createResult);
                    if (WaitForOpenVpnDriver(10))
                    {
                        return new DriverInstallResult(false);
                    }
                }

                throw new InvalidOperationException("ARM64 ağ sürücüsü doğrulanamadı. Yalnızca yerel ARM64 OpenVPN MSI paketi kullanıldı; MSI ve kurulum günlüklerini destek ile paylaşın.");
            }

            UpdateStatus("TAP ağ sürücüsü kuruluyor...");
            // The setup program is chosen by IsModernWindows and written into the cache directory
            // before it is run with /S.
            byte[] driverBytes = IsModernWindows() ? Properties.Resources.tap10new : Properties.Resources.tap7new;
            string driverSetup = Path.Combine(SetupCacheDirectory, "tap-driver-setup.exe");
            WriteBytesAtomically(driverSetup, driverBytes);

            ProcessResult setupResult = RunProcess(driverSetup, "/S", ToolTimeoutMilliseconds);
            LogProcess("İmzalı TAP sürücü paketi", setupResult);
            bool rebootRequired = setupResult.ExitCode == 3010 || setupResult.ExitCode == 1641;

            if (WaitForOpenVpnDriver(30))
            {
                return new DriverInstallResult(rebootRequired);
            }

            Log("İmzalı TAP paketi sürücüyü oluşturmadı; INF ile manuel kurulum deneniyor.");
            string driverFolder = Path.Combine(DriverDirectory, "tapnew", Environment.Is64BitOperatingSystem ? "x64" : "x86");
            string tapInstall = Path.Combine(driverFolder, "tapinstall.exe");
            string preferredInf = Path.Combine(driverFolder, "win10", "OemVista.inf");
            // The win10 INF is used only on modern Windows and only when that file exists.
            // Otherwise the generic OemVista.inf in the same architecture folder is used.
            string inf = IsModernWindows() && File.Exists(preferredInf) ? preferredInf : Path.Combine(driverFolder, "OemVista.inf");

            if (!File.Exists(tapInstall) || !File.Exists(inf))
            {
                throw new FileNotFoundException("Gömülü TAP sürücü paketi eksik.", inf);
            }

            ProcessResult removeResult = RunProcess(tapInstall, "remove tap0901", ToolTimeoutMilliseconds);
            LogProcess("Eski TAP aygıtını temizleme", removeResult);

            ProcessResult installResult = RunProcess(tapInstall, "install " + QuoteArgument(inf) + " tap0901", ToolTimeoutMilliseconds);
            LogProcess("TAP sürücüsünü INF ile kurma", installResult);
            rebootRequired = rebootRequired || installResult.ExitCode == 3010 || installResult.ExitCode == 1641;

            if (WaitForOpenVpnDriver(20))
            {
                return new DriverInstallResult(rebootRequired);
            }

            if (!rebootRequired)
            {
                throw new InvalidOperationException("TAP sürücüsü kurulamadı. INF çıkış kodu: " + installResult.ExitCode + ", paket çıkış kodu: " + setupResult.ExitCode);
            }

            return new DriverInstallResult(rebootRequired);
        }

        /// <summary>
        /// Requires openvpn.exe under bin_yol, a config folder, and a binary built for the native
        /// CPU. It then runs --version and looks for "OpenVPN " plus TargetOpenVpnVersion in
        /// combined stdout and stderr. A timeout or non-zero exit fails the check.
        /// </summary>
        private bool ValidateOpenVpnFiles()
        {
            string openVpnExe = Path.Combine(bin_yol, "openvpn.exe");
            if (!File.Exists(openVpnExe) ||
                !Directory.Exists(Path.Combine(program_yol, "config")) ||
                !SetupPlatform.IsNativeBinary(openVpnExe, SetupPlatform.Architecture))
            {
                return false;
            }

            ProcessResult result = RunProcess(openVpnExe, "--version", 15000);
            bool valid = !result.TimedOut && result.ExitCode == 0 &&
                         (result.StandardOutput + result.StandardError).IndexOf("OpenVPN " + TargetOpenVpnVersion, StringComparison.OrdinalIgnoreCase) >= 0;
            LogProcess("OpenVPN dosya/sürüm doğrulaması", result);
            return valid;
        }

        /// <summary>
        /// Any of three probes is enough: sc query succeeding for ovpn-dco or tap0901, an adapter
        /// whose description names TAP-Windows or Data Channel Offload, or tapctl list exiting 0
        /// with non-blank output. An error enumerating adapters only skips the second probe.
        /// </summary>
        private bool HasOpenVpnDriverOrAdapter()
        {
            string sc = SetupPlatform.SystemTool("sc.exe");
            foreach (string driverName in new[] { "ovpn-dco", "tap0901" })
            {
                if (RunProcess(sc, "query " + QuoteArgument(driverName), 15000).ExitCode == 0)
                {
                    return true;
                }
            }

            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    string description = adapter.Description ?? string.Empty;
                    if (description.IndexOf("TAP-Windows Adapter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        description.IndexOf("OpenVPN Data Channel Offload", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("Ağ adaptörleri okunamadı.", ex);
            }

            string tapCtl = Path.Combine(bin_yol, "tapctl.exe");
            if (!File.Exists(tapCtl))
            {
                return false;
            }

            ProcessResult result = RunProcess(tapCtl, "list", 15000);
            LogProcess("TAP adaptörü doğrulaması", result);
            return result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.StandardOutput);
        }

        /// <summary>
        /// Polls once, then sleeps a second, up to the given count. Each poll can itself run sc and
        /// tapctl, so the real wait is longer than the count in seconds. A count of 0 or less
        /// returns false without polling.
        /// </summary>
        private bool WaitForOpenVpnDriver(int seconds)
        {
            for (int i = 0; i < seconds; i++)
            {
                if (HasOpenVpnDriverOrAdapter())
                {
                    return true;
                }

                Thread.Sleep(1000);
            }

            return false;
        }

        /// <summary>
        /// Retries only exit code 1618, up to 12 attempts with a 5-second pause after each one,
        /// including the last. A timeout or any other code returns immediately. After all attempts
        /// it returns the last 1618 result, which callers turn into an error.
        /// </summary>
        private ProcessResult RunMsiWithRetry(string arguments, int timeoutMilliseconds, string operationName)
        {
            string msiexec = SetupPlatform.SystemTool("msiexec.exe");
            ProcessResult last = null;
            for (int attempt = 1; attempt <= 12; attempt++)
            {
                last = RunProcess(msiexec, arguments, timeoutMilliseconds);
                LogProcess(operationName + " (deneme " + attempt + ")", last);
                if (last.TimedOut || last.ExitCode != 1618)
                {
                    return last;
                }

                UpdateStatus("Windows Installer meşgul, bekleniyor... (" + attempt + "/12)");
                Thread.Sleep(5000);
            }

            return last;
        }

        /// <summary>
        /// Never throws. A start failure sets ExitCode -1 and StartException, and a timeout sets
        /// ExitCode -1 and TimedOut, so callers tell the two apart through TimedOut. Both output
        /// streams are read asynchronously while waiting, so a child that fills a pipe cannot
        /// block. The working directory is the executable's folder when the path exists, otherwise
        /// program_yol.
        /// </summary>
        private ProcessResult RunProcess(string fileName, string arguments, int timeoutMilliseconds)
        {
            ProcessResult result = new ProcessResult();
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments ?? string.Empty,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = File.Exists(fileName) ? Path.GetDirectoryName(Path.GetFullPath(fileName)) : program_yol
                };

                using (Process process = new Process { StartInfo = startInfo })
                {
                    if (!process.Start())
                    {
                        throw new InvalidOperationException("İşlem başlatılamadı: " + fileName);
                    }

                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();

                    if (!process.WaitForExit(timeoutMilliseconds))
                    {
                        result.TimedOut = true;
                        result.ExitCode = -1;
                        try
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        // After the timed wait succeeds, the parameterless WaitForExit also waits
                        // for the redirected streams to reach end of file.
                        process.WaitForExit();
                        result.ExitCode = process.ExitCode;
                    }

                    try
                    {
                        // Allows up to five more seconds for the readers. A reader still running
                        // afterwards, such as after a kill, contributes an empty string.
                        Task.WaitAll(new Task[] { outputTask, errorTask }, 5000);
                        result.StandardOutput = outputTask.IsCompleted ? outputTask.Result : string.Empty;
                        result.StandardError = errorTask.IsCompleted ? errorTask.Result : string.Empty;
                    }
                    catch (Exception outputException)
                    {
                        result.StandardError = "İşlem çıktısı okunamadı: " + outputException.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ExitCode = -1;
                result.StartException = ex;
                result.StandardError = ex.Message;
            }
            finally
            {
                stopwatch.Stop();
                result.Elapsed = stopwatch.Elapsed;
            }

            return result;
        }

        private static bool TrySplitCommandLine(string commandLine, out string executable, out string arguments)
        {
            executable = string.Empty;
            arguments = string.Empty;

            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return false;
            }

            string trimmed = commandLine.Trim();
            if (trimmed[0] == '"')
            {
                int closingQuote = trimmed.IndexOf('"', 1);
                if (closingQuote < 0)
                {
                    return false;
                }

                executable = trimmed.Substring(1, closingQuote - 1);
                arguments = trimmed.Substring(closingQuote + 1).Trim();
                return true;
            }

            int splitIndex = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (splitIndex < 0)
            {
                return false;
            }

            splitIndex += 4;
            executable = trimmed.Substring(0, splitIndex).Trim();
            arguments = trimmed.Substring(splitIndex).Trim();
            return true;
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes inner quotes with a backslash, so a"b
        /// becomes "a\"b". Null becomes "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Used only for log lines and error text. Unlisted codes read as unknown.
        /// </summary>
        private static string ExplainMsiExitCode(int exitCode)
        {
            switch (exitCode)
            {
                case 0: return "Başarılı";
                case 1603: return "Windows Installer önemli bir hata bildirdi";
                case 1605: return "Ürün kurulu değil";
                case 1618: return "Başka bir Windows Installer işlemi çalışıyor";
                case 1619:
                case 1620: return "MSI paketi açılamadı";
                case 1622: return "MSI log dosyası açılamadı";
                case 1638: return "Ürünün başka bir sürümü zaten kurulu";
                case 1641:
                case 3010: return "Başarılı; yeniden başlatma gerekli";
                default: return "Bilinmeyen hata";
            }
        }

        /// <summary>
        /// Either source is enough: the osv name, or a major version of 10 or higher from
        /// Environment.OSVersion.
        /// </summary>
        private bool IsModernWindows()
        {
            return osv == "Windows10" || osv == "Windows11" || Environment.OSVersion.Version.Major >= 10;
        }

        /// <summary>
        /// Looks the resource up by name. A missing, non-byte-array or empty resource throws
        /// InvalidDataException naming it.
        /// </summary>
        private byte[] GetRequiredResourceBytes(string resourceName)
        {
            object resource = Properties.Resources.ResourceManager.GetObject(resourceName);
            byte[] bytes = resource as byte[];
            if (bytes == null || bytes.Length == 0)
            {
                throw new InvalidDataException("Gömülü kaynak bulunamadı: " + resourceName);
            }

            return bytes;
        }

        /// <summary>
        /// Every MSI and driver-setup file this form writes goes through SetupAssets.WriteFile.
        /// </summary>
        private static void WriteBytesAtomically(string path, byte[] bytes)
        {
            SetupAssets.WriteFile(path, bytes);
        }

        /// <summary>
        /// Zip extraction for the driver package and the manual file package goes through
        /// SetupAssets.Extract.
        /// </summary>
        private static void ExtractZipSafely(byte[] bytes, string destination)
        {
            SetupAssets.Extract(bytes, destination);
        }

        /// <summary>
        /// Produces one entry such as "name | ExitCode=0 | TimedOut=False | Elapsed=..." followed
        /// by trimmed STDOUT and STDERR lines, each only when non-blank. A null result logs "sonuç
        /// yok".
        /// </summary>
        private void LogProcess(string operation, ProcessResult result)
        {
            if (result == null)
            {
                Log(operation + ": sonuç yok.");
                return;
            }

            StringBuilder message = new StringBuilder();
            message.Append(operation)
                   .Append(" | ExitCode=").Append(result.ExitCode)
                   .Append(" | TimedOut=").Append(result.TimedOut)
                   .Append(" | Elapsed=").Append(result.Elapsed);

            if (!string.IsNullOrWhiteSpace(result.StandardOutput))
            {
                message.AppendLine().Append("STDOUT: ").Append(result.StandardOutput.Trim());
            }

            if (!string.IsNullOrWhiteSpace(result.StandardError))
            {
                message.AppendLine().Append("STDERR: ").Append(result.StandardError.Trim());
            }

            Log(message.ToString());
        }

        /// <summary>
        /// Swallows every error so logging can never fail an installation step. It creates the log
        /// folder on every call because Load's error path can log before assets exist. The static
        /// lock serialises writes from the UI and worker threads.
        /// </summary>
        private void Log(string message, Exception exception = null)
        {
            try
            {
                lock (LogSync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] " + message;
                    if (exception != null)
                    {
                        line += Environment.NewLine + exception;
                    }
                    File.AppendAllText(ApplicationLogPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null or blank input becomes "unknown", and each character invalid in file names becomes
        /// an underscore.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string input = string.IsNullOrWhiteSpace(value) ? "unknown" : value;
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                input = input.Replace(invalid, '_');
            }

            return input;
        }

        /// <summary>
        /// Called from the worker thread. BeginInvoke posts to the UI thread without waiting, so
        /// the worker is never blocked by the UI. Calls are dropped once the form is disposing.
        /// </summary>
        private void UpdateStatus(string text)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(UpdateStatus), text);
                return;
            }

            bunifuCustomLabel1.Text = text;
        }

        /// <summary>
        /// Swaps the selection controls for the progress circle and status label, and the other way
        /// round. The status text is reset only when entering the installing state.
        /// </summary>
        private void SetInstallationUi(bool installing)
        {
            bunifuCustomLabel3.Visible = !installing;
            isletimSistemi.Visible = !installing;
            kurulumBtn.Visible = !installing;
            kurulumBtn.Enabled = !installing;
            kullanimLabel.Visible = !installing;
            bunifuCircleProgressbar1.Visible = installing;
            bunifuCustomLabel1.Visible = installing;

            if (installing)
            {
                bunifuCustomLabel1.Text = "Kurulum hazırlanıyor...";
            }
        }

        /// <summary>
        /// Centres using the form width, then adds a 5-pixel offset. With the designer's width of
        /// 655, the 240-wide label gets x=(655-240)/2+5=212, and the 148-wide circle gets
        /// (655-148)/2+5=258.
        /// </summary>
        private void CenterProgressControls()
        {
            int x = (Size.Width - bunifuCustomLabel1.Size.Width) / 2;
            bunifuCustomLabel1.Location = new Point(x + 5, bunifuCustomLabel1.Location.Y);

            int circleX = (Size.Width - bunifuCircleProgressbar1.Size.Width) / 2;
            bunifuCircleProgressbar1.Location = new Point(circleX + 5, bunifuCircleProgressbar1.Location.Y);
        }

        /// <summary>
        /// Closing is refused while setupRunning is set, so the worker thread is not cut off
        /// mid-install.
        /// </summary>
        private void bunifuImageButton1_Click(object sender, EventArgs e)
        {
            if (setupRunning)
            {
                MessageBox.Show(this, "Kurulum devam ederken pencere kapatılamaz.", "Kurulum Devam Ediyor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Application.Exit();
        }

        /// <summary>
        /// Opens the terms page through the shell. Any failure, such as no default browser, is only
        /// logged.
        /// </summary>
        private void kullanimLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vpnservice.example/terms-of-service",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log("Kullanım koşulları bağlantısı açılamadı.", ex);
            }
        }

        /// <summary>
        /// The label auto-sizes, so each new status text re-centres it in ClientSize, without the
        /// 5-pixel offset used at load.
        /// </summary>
        private void bunifuCustomLabel1_SizeChanged(object sender, EventArgs e)
        {
            bunifuCustomLabel1.Left = (ClientSize.Width - bunifuCustomLabel1.Size.Width) / 2;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a borderless, topmost, draggable form. kurulumBtn starts disabled, and
        /// the progress circle and status label start hidden until SetInstallationUi shows them.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmStart));
            bunifuElipse1 = new BunifuElipse(components);
            bunifuCircleProgressbar1 = new BunifuCircleProgressbar();
            bunifuCustomLabel1 = new BunifuCustomLabel();
            bunifuSeparator1 = new BunifuSeparator();
            bunifuSeparator2 = new BunifuSeparator();
            kurulumBtn = new BunifuFlatButton();
            bunifuImageButton1 = new BunifuImageButton();
            bunifuDragControl1 = new BunifuDragControl(components);
            kullanimLabel = new LinkLabel();
            pictureBox1 = new PictureBox();
            bunifuCustomLabel3 = new BunifuCustomLabel();
            isletimSistemi = new Guna2ComboBox();
            ((ISupportInitialize)bunifuImageButton1).BeginInit();
            ((ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // bunifuElipse1
            // 
            bunifuElipse1.ElipseRadius = 5;
            bunifuElipse1.TargetControl = this;
            // 
            // bunifuCircleProgressbar1
            // 
            bunifuCircleProgressbar1.animated = true;
            bunifuCircleProgressbar1.animationIterval = 5;
            bunifuCircleProgressbar1.animationSpeed = 20;
            bunifuCircleProgressbar1.BackColor = Color.Transparent;
            bunifuCircleProgressbar1.BackgroundImage = (Image)resources.GetObject("bunifuCircleProgressbar1.BackgroundImage");
            bunifuCircleProgressbar1.Font = new Font("Microsoft Sans Serif", 26.25F);
            bunifuCircleProgressbar1.ForeColor = Color.SeaGreen;
            bunifuCircleProgressbar1.LabelVisible = false;
            bunifuCircleProgressbar1.LineProgressThickness = 8;
            bunifuCircleProgressbar1.LineThickness = 10;
            bunifuCircleProgressbar1.Location = new Point(261, 176);
            bunifuCircleProgressbar1.Margin = new Padding(10, 9, 10, 9);
            bunifuCircleProgressbar1.MaxValue = 100;
            bunifuCircleProgressbar1.Name = "bunifuCircleProgressbar1";
            bunifuCircleProgressbar1.ProgressBackColor = Color.LightGray;
            bunifuCircleProgressbar1.ProgressColor = Color.White;
            bunifuCircleProgressbar1.Size = new Size(148, 148);
            bunifuCircleProgressbar1.TabIndex = 1;
            bunifuCircleProgressbar1.Value = 25;
            bunifuCircleProgressbar1.Visible = false;
            // 
            // bunifuCustomLabel1
            // 
            bunifuCustomLabel1.AutoSize = true;
            bunifuCustomLabel1.Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            bunifuCustomLabel1.ForeColor = Color.White;
            bunifuCustomLabel1.Location = new Point(215, 346);
            bunifuCustomLabel1.Name = "bunifuCustomLabel1";
            bunifuCustomLabel1.Size = new Size(240, 32);
            bunifuCustomLabel1.TabIndex = 3;
            bunifuCustomLabel1.Text = "Kurulum Yapılıyor...";
            bunifuCustomLabel1.Visible = false;
            bunifuCustomLabel1.SizeChanged += new EventHandler(bunifuCustomLabel1_SizeChanged);
            // 
            // bunifuSeparator1
            // 
            bunifuSeparator1.BackColor = Color.Transparent;
            bunifuSeparator1.LineColor = Color.FromArgb(211, 211, 211);
            bunifuSeparator1.LineThickness = 1;
            bunifuSeparator1.Location = new Point(13, 143);
            bunifuSeparator1.Name = "bunifuSeparator1";
            bunifuSeparator1.Size = new Size(629, 21);
            bunifuSeparator1.TabIndex = 2;
            bunifuSeparator1.Transparency = 255;
            bunifuSeparator1.Vertical = false;
            // 
            // bunifuSeparator2
            // 
            bunifuSeparator2.BackColor = Color.Transparent;
            bunifuSeparator2.LineColor = Color.FromArgb(211, 211, 211);
            bunifuSeparator2.LineThickness = 1;
            bunifuSeparator2.Location = new Point(13, 397);
            bunifuSeparator2.Name = "bunifuSeparator2";
            bunifuSeparator2.Size = new Size(629, 21);
            bunifuSeparator2.TabIndex = 4;
            bunifuSeparator2.Transparency = 255;
            bunifuSeparator2.Vertical = false;
            // 
            // kurulumBtn
            // 
            kurulumBtn.Active = false;
            kurulumBtn.Activecolor = Color.FromArgb(61, 65, 82);
            kurulumBtn.BackColor = Color.FromArgb(47, 50, 64);
            kurulumBtn.BackgroundImageLayout = ImageLayout.Stretch;
            kurulumBtn.BorderRadius = 0;
            kurulumBtn.ButtonText = "              KURULUMU BAŞLAT";
            kurulumBtn.Cursor = Cursors.Hand;
            kurulumBtn.DisabledColor = Color.Gray;
            kurulumBtn.Enabled = false;
            kurulumBtn.Iconcolor = Color.Transparent;
            kurulumBtn.Iconimage = Properties.Resources.software_installer;
            kurulumBtn.Iconimage_right = null;
            kurulumBtn.Iconimage_right_Selected = null;
            kurulumBtn.Iconimage_Selected = null;
            kurulumBtn.IconMarginLeft = 0;
            kurulumBtn.IconMarginRight = 0;
            kurulumBtn.IconRightVisible = false;
            kurulumBtn.IconRightZoom = 0D;
            kurulumBtn.IconVisible = true;
            kurulumBtn.IconZoom = 80D;
            kurulumBtn.IsTab = false;
            kurulumBtn.Location = new Point(135, 277);
            kurulumBtn.Name = "kurulumBtn";
            kurulumBtn.Normalcolor = Color.FromArgb(47, 50, 64);
            kurulumBtn.OnHovercolor = Color.FromArgb(61, 65, 82);
            kurulumBtn.OnHoverTextColor = Color.White;
            kurulumBtn.selected = false;
            kurulumBtn.Size = new Size(394, 58);
            kurulumBtn.TabIndex = 6;
            kurulumBtn.Text = "              KURULUMU BAŞLAT";
            kurulumBtn.TextAlign = ContentAlignment.MiddleLeft;
            kurulumBtn.Textcolor = Color.White;
            kurulumBtn.TextFont = new Font("Segoe UI Semibold", 14.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            kurulumBtn.Click += new EventHandler(kurulumBtn_Click);
            // 
            // bunifuImageButton1
            // 
            bunifuImageButton1.Image = (Image)resources.GetObject("bunifuImageButton1.Image");
            bunifuImageButton1.ImageActive = null;
            bunifuImageButton1.ImeMode = ImeMode.NoControl;
            bunifuImageButton1.Location = new Point(615, 8);
            bunifuImageButton1.Name = "bunifuImageButton1";
            bunifuImageButton1.Size = new Size(32, 32);
            bunifuImageButton1.SizeMode = PictureBoxSizeMode.StretchImage;
            bunifuImageButton1.TabIndex = 9;
            bunifuImageButton1.TabStop = false;
            bunifuImageButton1.Zoom = 5;
            bunifuImageButton1.Click += new EventHandler(bunifuImageButton1_Click);
            // 
            // bunifuDragControl1
            // 
            bunifuDragControl1.Fixed = true;
            bunifuDragControl1.Horizontal = true;
            bunifuDragControl1.TargetControl = this;
            bunifuDragControl1.Vertical = true;
            // 
            // kullanimLabel
            // 
            kullanimLabel.AutoSize = true;
            kullanimLabel.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            kullanimLabel.LinkColor = Color.White;
            kullanimLabel.Location = new Point(165, 359);
            kullanimLabel.Name = "kullanimLabel";
            kullanimLabel.Size = new Size(341, 21);
            kullanimLabel.TabIndex = 10;
            kullanimLabel.TabStop = true;
            kullanimLabel.Text = "Kullanım Koşullarını Kabul Etmiş Olursunuz";
            kullanimLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(kullanimLabel_LinkClicked);
            // 
            // pictureBox1
            // 
            pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            pictureBox1.ImeMode = ImeMode.NoControl;
            pictureBox1.Location = new Point(144, 17);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(360, 110);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 11;
            pictureBox1.TabStop = false;
            // 
            // bunifuCustomLabel3
            // 
            bunifuCustomLabel3.AutoSize = true;
            bunifuCustomLabel3.Font = new Font("Segoe UI", 18F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(162)));
            bunifuCustomLabel3.ForeColor = Color.White;
            bunifuCustomLabel3.Location = new Point(211, 175);
            bunifuCustomLabel3.Name = "bunifuCustomLabel3";
            bunifuCustomLabel3.Size = new Size(247, 32);
            bunifuCustomLabel3.TabIndex = 8;
            bunifuCustomLabel3.Text = "İşletim Sistemi Seçin";
            // 
            // isletimSistemi
            // 
            isletimSistemi.BackColor = Color.Transparent;
            isletimSistemi.DrawMode = DrawMode.OwnerDrawFixed;
            isletimSistemi.DropDownStyle = ComboBoxStyle.DropDownList;
            isletimSistemi.FillColor = Color.FromArgb(47, 50, 64);
            isletimSistemi.FocusedColor = Color.Empty;
            isletimSistemi.FocusedState.Parent = isletimSistemi;
            isletimSistemi.Font = new Font("Tahoma", 11F);
            isletimSistemi.ForeColor = Color.White;
            isletimSistemi.FormattingEnabled = true;
            isletimSistemi.HoverState.Parent = isletimSistemi;
            isletimSistemi.ItemHeight = 28;
            isletimSistemi.Items.AddRange(new object[] { "Windows 10/11", "Windows 7/8/8.1" });
            isletimSistemi.ItemsAppearance.Parent = isletimSistemi;
            isletimSistemi.Location = new Point(135, 224);
            isletimSistemi.Name = "isletimSistemi";
            isletimSistemi.ShadowDecoration.Parent = isletimSistemi;
            isletimSistemi.Size = new Size(394, 34);
            isletimSistemi.StartIndex = 0;
            isletimSistemi.TabIndex = 29;
            // 
            // FrmStart
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(34, 100, 231);
            ClientSize = new Size(655, 433);
            Controls.Add(isletimSistemi);
            Controls.Add(pictureBox1);
            Controls.Add(kullanimLabel);
            Controls.Add(bunifuImageButton1);
            Controls.Add(bunifuCustomLabel3);
            Controls.Add(kurulumBtn);
            Controls.Add(bunifuSeparator2);
            Controls.Add(bunifuCustomLabel1);
            Controls.Add(bunifuSeparator1);
            Controls.Add(bunifuCircleProgressbar1);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmStart";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "FrmStart";
            TopMost = true;
            Load += new EventHandler(FrmStart_Load);
            ((ISupportInitialize)bunifuImageButton1).EndInit();
            ((ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// One Uninstall registry entry. ProductCode is upper-case or empty, and View records which
        /// registry view it came from for IsTargetPackage.
        /// </summary>
        private sealed class InstalledPackage
        {
            public string DisplayName { get; set; }
            public string DisplayVersion { get; set; }
            public string ProductCode { get; set; }
            public string UninstallString { get; set; }
            public RegistryView View { get; set; }
        }

        /// <summary>
        /// Filled in by RunProcess. ExitCode is -1 on timeout or start failure, and Elapsed is set
        /// even when the start threw.
        /// </summary>
        private sealed class ProcessResult
        {
            public int ExitCode { get; set; }
            public bool TimedOut { get; set; }
            public string StandardOutput { get; set; }
            public string StandardError { get; set; }
            public Exception StartException { get; set; }
            public TimeSpan Elapsed { get; set; }
        }

        /// <summary>
        /// Carries only whether a driver step asked for a restart.
        /// </summary>
        private sealed class DriverInstallResult
        {
            public DriverInstallResult(bool rebootRequired)
            {
                RebootRequired = rebootRequired;
            }

            public bool RebootRequired { get; private set; }
        }

        /// <summary>
        /// Returned to the click handler. RebootRequired chooses exit over restart, and
        /// ManualFallbackUsed only adds a log line.
        /// </summary>
        private sealed class InstallationResult
        {
            public InstallationResult(bool rebootRequired, bool manualFallbackUsed)
            {
                RebootRequired = rebootRequired;
                ManualFallbackUsed = manualFallbackUsed;
            }

            public bool RebootRequired { get; private set; }
            public bool ManualFallbackUsed { get; private set; }
        }
    }
}
