using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class MaintenanceResult
    {
        internal bool Success, Changed;
        internal string Message, Folder;
        internal readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Folder is set only here. Until then, Log keeps lines in memory only.
        /// </summary>
        internal void CreateFolder(string name) { Folder = MilelixDataFiles.NewPrivateFolder(name, null); }
        internal void Log(string text)
        {
            // Round-trip ISO 8601 timestamp with the local offset, followed by " | " and the text.
            string line = DateTimeOffset.Now.ToString("o") + " | " + text;
            Lines.Add(line);
            // Each call opens, appends to and closes log.txt. The encoding writes no byte order
            // mark, so the file is plain UTF-8 with CRLF line ends.
            if (Folder != null) File.AppendAllText(Path.Combine(Folder, "log.txt"), line + "\r\n", new UTF8Encoding(false));
        }
    }

    /// <summary>One uninstall entry of the registry.</summary>
    internal sealed class MilelixInstallationInfo
    {
        internal string DisplayName, DisplayVersion, ProductCode, UninstallString, QuietUninstallString, InstallLocation, RegistryKey;
        internal bool WindowsInstaller;
        /// <summary>
        /// Null when DisplayVersion holds no dotted number of 2 to 4 parts.
        /// </summary>
        internal Version ParsedVersion { get { Version version; return DiagnosticEngine.TryParseMilelixVersion(DisplayVersion, out version) ? version : null; } }
        /// <summary>
        /// Trim drops the separating space when either part is null or empty. For example, "X" +
        /// null gives "X".
        /// </summary>
        internal string DisplayText { get { return (DisplayName + " " + DisplayVersion).Trim(); } }
    }

    internal sealed class MilelixUpdatePlan
    {
        internal bool ApiValidated, ResetRandomId, RequireAuthenticodeSignature, AllowInstallWithoutUninstall;
        internal string InstallerUrl, InstallerFileName, DetectedVersion, ArchitectureLabel;
        internal Version MinimumVersion;
        internal readonly List<MilelixInstallationInfo> OldInstallations = new List<MilelixInstallationInfo>(), UnresolvedInstallations = new List<MilelixInstallationInfo>();
    }

    internal sealed class MilelixUpdateResult
    {
        internal bool Success, Cancelled, RandomIdResetRequested, DirectInstall, InstallerReused, ConfigBackupVerified, ConfigRestored, UninstallStarted, UninstallPerformed, InstallStarted, RestartRequired, RandomIdDataChanged;
        internal int ExpectedUninstallCount, RegistryEntriesRemoved, InstallerExitCode;
        internal string Message, InstallerPath, MsiLogPath, InstallerServerValidation, InstallerCachePath, DataBackupDirectory, RegistryBackupDirectory, FailureStage, FailureReason, FailureGuidance;
        internal readonly List<string> LogLines = new List<string>();
    }

    [DataContract]
    internal sealed class UnifiedVersionResponse
    {
        /// <summary>
        /// Lower-case field names are the member names used by DataContract serialization, so they
        /// must equal the keys of the version response.
        /// </summary>
        [DataMember] public string version;
        [DataMember] public bool is_force;
        [DataMember] public string url;
    }

    internal sealed class UnifiedClockSkewException : Exception { internal UnifiedClockSkewException(string message) : base(message) { } }

    internal interface IUnifiedOperations
    {
        MaintenanceResult PrepareClock(); MaintenanceResult ConfigureDns(); MaintenanceResult RepairTime(); MaintenanceResult CleanLeftovers(); MaintenanceResult FixFirewall();
        void Report(string stage, string status, string detail); void WaitRetry();
        string InstalledVersion(); UnifiedVersionResponse Check(string version);
        MilelixUpdateResult Install(string current, UnifiedVersionResponse response);
        MilelixFinishOutcome Finish(); DiagnosticRun Scan();
    }

    internal interface IFirewallOps
    {
        string Executable(); List<FirewallRuleInfo> Rules();
        void Disable(FirewallRuleInfo rule); void Enable(FirewallRuleInfo rule); void AddAllow(string name, string exe, bool inbound);
    }

    internal sealed class FirewallRuleInfo { internal string Name, Application, Grouping; internal bool Enabled, Allow, Inbound; internal object Handle; }

    internal sealed class MilelixFinishOutcome { internal bool Installed, NeedsAttention; internal string Summary; internal readonly List<string> Lines = new List<string>(); }

    internal enum TimeVerificationState { Ok, OffsetTooLarge, Unavailable }
    internal sealed class TimeVerification { internal TimeVerificationState State; internal TimeSpan Offset; }

    internal enum DiagnosticLevel { Ok, Warning, Error }
    internal sealed class DiagnosticResult
    {
        internal string Title, Finding, Advice; internal DiagnosticLevel Level;
        /// <summary>
        /// User-facing labels: Ok, Warning and Error map to three fixed texts.
        /// </summary>
        internal string Status { get { return Level == DiagnosticLevel.Ok ? "سالم" : Level == DiagnosticLevel.Warning ? "نیازمند بررسی" : "مشکل شناسایی شد"; } }
    }
    internal sealed class DiagnosticRun { internal readonly List<DiagnosticResult> Results = new List<DiagnosticResult>(); internal TimeVerification ClockVerification; internal string PackagePath; }

    internal static class MilelixTheme
    {
        internal static readonly Color Page = Color.FromArgb(244, 246, 250), Card = Color.White, Ink = Color.FromArgb(31, 41, 55), Muted = Color.FromArgb(107, 114, 128), Accent = Color.FromArgb(37, 99, 235), AccentSoft = Color.FromArgb(219, 234, 254), AccentText = Color.FromArgb(29, 78, 216), GridHeader = Color.FromArgb(241, 245, 249), GridLine = Color.FromArgb(226, 232, 240), Border = Color.FromArgb(203, 213, 225);
        /// <summary>
        /// Each call creates a new Font.
        /// </summary>
        internal static Font UiFont(float size, FontStyle style) { return new Font("Tahoma", size, style); }
    }

    internal enum MilelixButtonId { FullUninstall }
    internal static class MilelixButtonNumbers
    {
        /// <summary>
        /// Shown numbers are 1-based: FullUninstall (0) appears as button 1.
        /// </summary>
        internal static string Ref(MilelixButtonId id) { return "دکمه " + ((int)id + 1) + " «حذف کامل dalmeza‌دسک»"; }
    }

    internal static class UnifiedVersionDialog
    {
        internal static string Ask(IWin32Window owner)
        {
            using (var form = new Form { Text = "نسخه dalmeza‌دسک", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(320, 110), MinimizeBox = false, MaximizeBox = false, RightToLeft = RightToLeft.Yes, Font = MilelixTheme.UiFont(10F, FontStyle.Regular) })
            {
                var box = new TextBox { Left = 12, Top = 14, Width = 296 };
                var ok = new Button { Text = "تأیید", DialogResult = DialogResult.OK, Left = 12, Top = 60, Width = 90 };
                var cancel = new Button { Text = "انصراف", DialogResult = DialogResult.Cancel, Left = 110, Top = 60, Width = 90 };
                form.Controls.AddRange(new Control[] { box, ok, cancel }); form.AcceptButton = ok; form.CancelButton = cancel;
                // Cancel, closing the dialog, or blank input all return null; otherwise the
                // trimmed text is returned.
                if (form.ShowDialog(owner) != DialogResult.OK || string.IsNullOrWhiteSpace(box.Text)) return null;
                return box.Text.Trim();
            }
        }
    }

    internal static partial class MilelixCleanInstall
    {
        // The whole name must be a product name, optionally followed by a version and an edition.
        static readonly Regex ProductName = new Regex("^\\s*(milelix[\\s_\\-]*desk|dorsandesk|dalmeza[\u200c\\s_\\-]*دسک|درسان[\u200c\\s_\\-]*دسک)(\\s*v?\\d+(\\.\\d+){1,3})?(\\s*\\(?(x64|x86|x86_64|64-bit|32-bit)\\)?)?\\s*$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Null or whitespace never matches. "MilelixDesk", "milelix desk 1.2 x64" and
        /// "milelix-desk v2.0.1 (64-bit)" match; "milelix desk helper" does not, because the whole
        /// name must fit.
        /// </summary>
        internal static bool IsProductName(string name) { return !string.IsNullOrWhiteSpace(name) && ProductName.IsMatch(name); }
    }

    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// Three roots are searched: 64-bit machine entries, 32-bit machine entries under
        /// WOW6432Node, and per-user entries.
        /// </summary>
        static readonly string[] UninstallKeys = { "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall" };

        internal static bool TryParseMilelixVersion(string text, out Version version)
        {
            version = null;
            // Takes the first dotted number of 2 to 4 parts. "v1.2.3 beta" gives 1.2.3, while "7"
            // alone fails. Version.TryParse also fails when a part exceeds the int range.
            Match match = Regex.Match(text ?? string.Empty, "\\d+(\\.\\d+){1,3}");
            return match.Success && Version.TryParse(match.Value, out version);
        }

        internal static List<MilelixInstallationInfo> FindInstalledApplicationsStrict()
        {
            var found = new List<MilelixInstallationInfo>();
            foreach (string path in UninstallKeys)
            {
                // The machine hive opens in the 64-bit view so paths resolve as written even from
                // a 32-bit process. The WOW6432Node path is then listed explicitly.
                RegistryKey hive = path.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Strips the hive name. "HKEY_LOCAL_MACHINE\\SOFTWARE\\..." becomes
                // "SOFTWARE\\...".
                using (RegistryKey uninstall = hive.OpenSubKey(path.Substring(path.IndexOf('\\') + 1)))
                {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                        using (RegistryKey key = uninstall.OpenSubKey(name))
                        {
                            // A subkey removed during the scan opens as null. It gives a null
                            // name, which IsProductName rejects, so key is non-null below.
                            string display = key == null ? null : key.GetValue("DisplayName") as string;
                            if (!MilelixCleanInstall.IsProductName(display)) continue;
                            Guid code;
                            // ProductCode is set only when the subkey name parses as a GUID.
                            // RegistryKey keeps the full path with the hive. The same product
                            // listed under several roots yields one entry per root.
                            found.Add(new MilelixInstallationInfo { DisplayName = display, DisplayVersion = key.GetValue("DisplayVersion") as string, ProductCode = Guid.TryParse(name, out code) ? name : null, UninstallString = key.GetValue("UninstallString") as string, QuietUninstallString = key.GetValue("QuietUninstallString") as string, InstallLocation = key.GetValue("InstallLocation") as string, RegistryKey = path + "\\" + name, WindowsInstaller = Convert.ToInt32(key.GetValue("WindowsInstaller", 0)) == 1 });
                        }
                }
            }
            return found;
        }
    }

    internal sealed class NativeMilelixServiceSetup
    {
        readonly Action<string> log;
        internal NativeMilelixServiceSetup(Action<string> log) { this.log = log; }
        /// <summary>The client's exe: a product-named .exe inside an installation's InstallLocation.</summary>
        internal string FindExecutable(bool required)
        {
            // The first installation, in UninstallKeys order, whose folder exists and holds a
            // matching exe wins.
            foreach (MilelixInstallationInfo installation in DiagnosticEngine.FindInstalledApplicationsStrict())
            {
                if (string.IsNullOrWhiteSpace(installation.InstallLocation) || !Directory.Exists(installation.InstallLocation)) continue;
                // Only the top level of the folder is searched. The name without ".exe" must pass
                // IsProductName, so "MilelixDesk.exe" matches while "MilelixDeskUpdater.exe" does
                // not.
                string exe = Directory.GetFiles(installation.InstallLocation, "*.exe").FirstOrDefault(f => MilelixCleanInstall.IsProductName(Path.GetFileNameWithoutExtension(f)));
                if (exe != null) { log("Client executable: " + exe); return exe; }
            }
            log("Client executable not found");
            // With required false, a missing exe returns null, which callers treat as "not
            // installed".
            if (required) throw new FileNotFoundException("فایل اجرایی dalmeza‌دسک پیدا نشد؛ برنامه نصب نیست.");
            return null;
        }
    }
}
