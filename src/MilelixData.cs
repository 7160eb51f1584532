using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class MilelixDataRoot { internal string Key, Path; }
    internal static class MilelixDataFiles
    {
        static MilelixDataRoot Root(string key, Environment.SpecialFolder folder) { return new MilelixDataRoot { Key = key, Path = Path.Combine(Environment.GetFolderPath(folder), "MilelixDesk") }; }
        /// <summary>
        /// The keys name backup subfolders and handoff records, so they must stay the same across
        /// runs.
        /// </summary>
        internal static List<MilelixDataRoot> Roots() { return new List<MilelixDataRoot> { Root("Roaming-0", Environment.SpecialFolder.ApplicationData), Root("Local-0", Environment.SpecialFolder.LocalApplicationData), Root("ProgramData-0", Environment.SpecialFolder.CommonApplicationData) }; }
        internal static string CurrentSid() { using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return identity.User.Value; }
        internal static void RequireSameUser(string sid) { if (!string.Equals(sid, CurrentSid(), StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("ابزار در حساب کاربری دیگری اجرا شد؛ با حسابی که خودش مدیر است وارد شوید و دوباره اجرا کنید."); }
        internal static void RequirePlainPath(string path)
        {
            // The walk goes from the full path up to the drive root and checks every existing
            // component. Components that do not exist yet are skipped.
            for (string current = Path.GetFullPath(path); !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new IOException("مسیر «" + current + "» پیوند نمادین یا نقطه اتصال است و ایمن نیست.");
        }
        /// <summary>A new name-timestamp-xxxxxx folder under parent, or under LocalApplicationData\Milelix\Unified\Backups.</summary>
        internal static string NewPrivateFolder(string name, string parent)
        {
            // A null parent means the Backups folder. Seconds plus six hex characters keep
            // concurrent folders apart.
            string folder = Path.Combine(parent ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Backups"), name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            return folder;
        }
        /// <summary>
        /// Trailing separators are trimmed so C:\a\ and C:\a compare equal.
        /// </summary>
        internal static string Full(string path) { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
        /// <summary>
        /// The separator after the root means C:\ab is not under C:\a. A root is never under
        /// itself.
        /// </summary>
        internal static bool Under(string path, string root) { return Full(path).StartsWith(Full(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase); }
        internal static void Copy(string source, string target)
        {
            // Relative names are cut at source.Length + 1, so source must have no trailing
            // separator. Existing files are overwritten, and empty directories are not copied.
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            { string to = Path.Combine(target, file.Substring(source.Length + 1)); Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Copy(file, to, true); }
        }
        internal static List<string> Hashes(string folder)
        {
            var lines = new List<string>();
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                    lines.Add(file.Substring(folder.Length + 1) + "|" + MilelixDeskUpdater.ComputeSha256(file));
            return lines;
        }
        internal static Process[] Running() { return Process.GetProcesses().Where(p => MilelixCleanInstall.IsProductName(p.ProcessName)).ToArray(); }
    }
    internal static partial class MilelixCleanInstall
    {
        internal static List<MilelixDataRoot> RemovalRoots(List<MilelixInstallationInfo> installations)
        {
            var roots = MilelixDataFiles.Roots().Where(r => Directory.Exists(r.Path)).ToList();
            // Only install folders whose own name is a product name are added. Key numbers grow
            // with the list, so keys are unique within one call.
            foreach (string folder in installations.Where(i => Directory.Exists(i.InstallLocation)).Select(i => MilelixDataFiles.Full(i.InstallLocation)))
                if (IsProductName(Path.GetFileName(folder)) && !roots.Any(r => string.Equals(r.Path, folder, StringComparison.OrdinalIgnoreCase))) roots.Add(new MilelixDataRoot { Key = "Install-" + roots.Count, Path = folder });
            return roots;
        }
    }
    internal sealed class MilelixConfigReceipt { internal string Path; }
    /// <summary>A checked copy of a root's config folder: work\config and work\receipt.txt.</summary>
    internal sealed class MilelixConfigBackup
    {
        internal readonly MilelixDataRoot Root;
        internal MilelixConfigBackup(MilelixDataRoot root) { Root = root; }
        internal MilelixConfigReceipt Receipt; internal bool Restored;
        string Live { get { return Path.Combine(Root.Path, "config"); } }
        string Copy { get { return Path.Combine(Path.GetDirectoryName(Receipt.Path), "config"); } }
        internal void Capture(string work)
        {
            Receipt = new MilelixConfigReceipt { Path = Path.Combine(work, "receipt.txt") };
            // With no live config nothing is copied and the receipt is empty. Verify then compares
            // two empty lists and succeeds.
            if (Directory.Exists(Live)) MilelixDataFiles.Copy(Live, Copy);
            File.WriteAllLines(Receipt.Path, MilelixDataFiles.Hashes(Copy));
        }
        /// <summary>
        /// Any file added, removed or changed since Capture makes this throw.
        /// </summary>
        internal void Verify() { if (!File.ReadAllLines(Receipt.Path).SequenceEqual(MilelixDataFiles.Hashes(Copy))) throw new InvalidDataException("پشتیبان config با رسید آن یکی نیست: " + Receipt.Path); }
        internal void Restore(string scratch, Action<string> log)
        {
            // Verification comes first, so a damaged backup never replaces the live folder.
            Verify();
            // With no config at capture time, the installer's config is left in place.
            if (!Directory.Exists(Copy)) { log("Config backup is empty; nothing restored"); return; }
            string aside = Path.Combine(scratch, "installer-config");
            // The installer's config is moved aside rather than deleted. Directory.Move throws if
            // scratch is on another volume or the target already exists.
            if (Directory.Exists(Live)) { Directory.Move(Live, aside); log("Installer's config moved to " + aside); }
            MilelixDataFiles.Copy(Copy, Live); Restored = true; log("Config restored from " + Copy);
        }
    }
    /// <summary>The backup chosen before an uninstall, kept for later attempts: a record of sid, root key and receipt.</summary>
    internal static class MilelixConfigHandoff
    {
        internal static string PendingPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Milelix", "Unified", "config-handoff.txt"); } }
        /// <summary>
        /// A record counts only when it has exactly three lines and its sid and root key match. The
        /// third line is the receipt path.
        /// </summary>
        static string[] Record(string path, string sid, string key) { string[] lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0]; return lines.Length == 3 && lines[0] == sid && lines[1] == key ? lines : null; }
        internal static void Save(MilelixConfigBackup backup, string path, string sid) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllLines(path, new[] { sid, backup.Root.Key, backup.Receipt.Path }); }
        internal static MilelixConfigBackup Load(MilelixDataRoot root, string path, string sid)
        {
            string[] record = Record(path, sid, root.Key);
            // Only the receipt is restored, because the copy's location is derived from the
            // receipt's folder.
            return record != null && File.Exists(record[2]) ? new MilelixConfigBackup(root) { Receipt = new MilelixConfigReceipt { Path = record[2] } } : null;
        }
        /// <summary>
        /// The file is deleted only while it still names this receipt, so a newer handoff survives.
        /// </summary>
        internal static void Consume(MilelixConfigBackup backup, string path, string sid) { string[] record = Record(path, sid, backup.Root.Key); if (record != null && record[2] == backup.Receipt.Path) File.Delete(path); }
        /// <summary>
        /// A matching record is renamed with a timestamp rather than deleted.
        /// </summary>
        internal static void Suspend(MilelixDataRoot root, string path, string sid) { if (Record(path, sid, root.Key) != null) File.Move(path, path + ".suspended-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); }
    }
    internal sealed class MilelixRandomIdReset : IDisposable
    {
        readonly Action<string> log; List<MilelixDataRoot> roots = new List<MilelixDataRoot>(); bool installStarted;
        internal MilelixRandomIdReset(Action<string> log) { this.log = log; Folder = MilelixDataFiles.NewPrivateFolder("RandomIdReset", null); }
        internal string Folder; internal bool Changed;
        internal void Prepare(List<MilelixInstallationInfo> installations)
        {
            roots = MilelixCleanInstall.RemovalRoots(installations);
            foreach (var root in roots)
            {
                string copy = Path.Combine(Folder, root.Key);
                Directory.CreateDirectory(copy); MilelixDataFiles.Copy(root.Path, copy);
                // The hash comparison happens before Apply can run, so an incomplete backup stops
                // the reset with nothing deleted.
                if (!MilelixDataFiles.Hashes(root.Path).SequenceEqual(MilelixDataFiles.Hashes(copy))) throw new InvalidDataException("پشتیبان «" + root.Path + "» کامل نشد؛ چیزی حذف نشد.");
                log("Backed up " + root.Path + " to " + copy);
            }
        }
        /// <summary>
        /// Changed is set before each delete, so a partial deletion still triggers the restore in
        /// Dispose.
        /// </summary>
        internal void Apply() { foreach (var root in roots.Where(r => Directory.Exists(r.Path))) { Changed = true; Directory.Delete(root.Path, true); log("Deleted " + root.Path); } }
        internal void InstallStarted() { installStarted = true; }
        public void Dispose()
        {
            // There is no restore once the install has started, or when nothing was deleted.
            if (!Changed || installStarted) return;
            // Changed is cleared only after every root is copied back. Failures are logged, not
            // thrown, since this runs in Dispose.
            try { foreach (var root in roots) { MilelixDataFiles.Copy(Path.Combine(Folder, root.Key), root.Path); log("Restored " + root.Path); } Changed = false; }
            catch (Exception exception) { log("Restore from " + Folder + " failed: " + exception.Message); }
        }
    }
    internal sealed class MilelixDataServicePause : IDisposable
    {
        readonly List<MilelixDataRoot> roots; readonly Action<string> log; readonly HashSet<string> stopped = new HashSet<string>();
        internal MilelixDataServicePause(List<MilelixDataRoot> roots, Action<string> log) { this.roots = roots; this.log = log; }
        internal bool PreserveStopped; internal readonly List<string> RestoreFailures = new List<string>();
        internal void Pause()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT Name, PathName FROM Win32_Service WHERE State = 'Running'"))
                foreach (ManagementObject service in searcher.Get())
                {
                    // The executable runs from an optional opening quote to the first ".exe", so
                    // arguments after it are ignored.
                    string name = (string)service["Name"], exe = Regex.Match((string)service["PathName"] ?? "", "(?i)^\\s*\"?([^\"]+?\\.exe)").Groups[1].Value;
                    if (exe.Length == 0 || !roots.Any(r => MilelixDataFiles.Under(exe, r.Path))) continue;
                    // The name is recorded before Stop, so a service that throws while stopping is
                    // still restarted in Dispose.
                    stopped.Add(name);
                    // WaitForStatus throws if the service is not stopped within 30 seconds.
                    using (var controller = new ServiceController(name)) { controller.Stop(); controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
                    log("Service stopped for data safety: " + name);
                }
        }
        public void Dispose()
        {
            // Restart failures are collected instead of thrown so every stopped service gets its
            // attempt.
            if (!PreserveStopped)
                foreach (string name in stopped)
                    try { using (var controller = new ServiceController(name)) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); } log("Service started again: " + name); }
                    catch (Exception exception) { RestoreFailures.Add(name + ": " + exception.GetBaseException().Message); }
        }
        internal static void RequireNoRunningMilelix()
        {
            string[] running = MilelixDataFiles.Running().Select(p => p.ProcessName + " (" + p.Id + ")").ToArray();
            if (running.Length > 0) throw new InvalidOperationException("dalmeza‌دسک هنوز اجرا می‌شود (" + string.Join("، ", running) + ")؛ برای حفظ داده‌ها کار ادامه نیافت.");
        }
    }
    internal sealed class RunningMilelixProcess { internal int Id; internal string Name, Path; }
    internal interface IMilelixProcessOperations { List<RunningMilelixProcess> Running(); void Close(RunningMilelixProcess process); }
    internal sealed class NativeMilelixProcessOperations : IMilelixProcessOperations
    {
        readonly List<MilelixInstallationInfo> installations; readonly Action<string> log;
        internal NativeMilelixProcessOperations(List<MilelixInstallationInfo> installations, Action<string> log) { this.installations = installations; this.log = log; }
        public List<RunningMilelixProcess> Running()
        {
            var found = new List<RunningMilelixProcess>();
            foreach (Process process in Process.GetProcesses())
            {
                string path = null;
                // MainModule throws for processes this one cannot inspect. Those are then matched
                // by name only.
                try { path = process.MainModule.FileName; } catch { }
                if (MilelixCleanInstall.IsProductName(process.ProcessName) || (path != null && installations.Any(i => !string.IsNullOrWhiteSpace(i.InstallLocation) && MilelixDataFiles.Under(path, i.InstallLocation))))
                    found.Add(new RunningMilelixProcess { Id = process.Id, Name = process.ProcessName, Path = path });
            }
            return found;
        }
        public void Close(RunningMilelixProcess target)
        {
            // The window is closed first. Kill follows when there is no main window or it has not
            // exited within 10 seconds. Errors are only logged because EnsureClosed lists the
            // processes again.
            try { using (Process process = Process.GetProcessById(target.Id)) if (!process.CloseMainWindow() || !process.WaitForExit(10000)) { process.Kill(); process.WaitForExit(10000); } log("Closed " + target.Name + " (" + target.Id + ")"); }
            catch (Exception exception) { log("Could not close " + target.Name + " (" + target.Id + "): " + exception.Message); }
        }
    }
    internal static class MilelixProcessCloser
    {
        internal static void EnsureClosed(IMilelixProcessOperations ops, Func<List<RunningMilelixProcess>, bool> confirm, Action<string> log)
        {
            var running = ops.Running();
            if (running.Count == 0) return;
            // A null confirm closes the processes without asking.
            if (confirm != null && !confirm(running)) throw new OperationCanceledException("بستن dalmeza‌دسک تأیید نشد.");
            foreach (var process in running) { log("Closing " + process.Name + " (" + process.Id + ") " + process.Path); ops.Close(process); }
            // The list is taken again so that a process that survived Close fails the whole step.
            var left = ops.Running();
            if (left.Count > 0) throw new InvalidOperationException("dalmeza‌دسک بسته نشد: " + string.Join("، ", left.Select(p => p.Name + " (" + p.Id + ")")));
        }
        internal static void StopAll(Action<string> log)
        {
            // Unlike EnsureClosed, this kills the processes directly without asking.
            foreach (Process process in MilelixDataFiles.Running())
                try { process.Kill(); process.WaitForExit(10000); log("Stopped " + process.ProcessName + " (" + process.Id + ")"); }
                catch (Exception exception) { log("Could not stop " + process.ProcessName + ": " + exception.Message); }
        }
    }
    internal sealed class RegistryCleanupScan { internal readonly List<MilelixInstallationInfo> Stale = new List<MilelixInstallationInfo>(); internal readonly List<string> Notes = new List<string>(); }
    internal static class MilelixRegistryCleanup
    {
        /// <summary>
        /// An entry with no recorded location is never considered gone.
        /// </summary>
        static bool Gone(MilelixInstallationInfo entry) { return !string.IsNullOrWhiteSpace(entry.InstallLocation) && !Directory.Exists(entry.InstallLocation); }
        internal static RegistryCleanupScan Scan(List<MilelixInstallationInfo> installations, bool all)
        {
            var scan = new RegistryCleanupScan();
            foreach (var entry in installations.Where(i => all || Gone(i))) { scan.Stale.Add(entry); scan.Notes.Add("Stale uninstall entry: " + entry.RegistryKey + "; location=" + entry.InstallLocation); }
            return scan;
        }
        internal static string Execute(List<MilelixInstallationInfo> entries, List<string> notes, bool all)
        {
            string folder = MilelixDataFiles.NewPrivateFolder("RegistryBackup", null), sub;
            foreach (var entry in entries)
            {
                // Gone is checked again here because the folder may have appeared since the scan.
                if (!all && !Gone(entry)) { notes.Add("Kept " + entry.RegistryKey + ": its folder exists"); continue; }
                RegistryKey hive = Hive(entry.RegistryKey, out sub);
                string file = Path.Combine(folder, entries.IndexOf(entry) + ".reg");
                using (RegistryKey key = hive.OpenSubKey(sub))
                {
                    if (key == null) { notes.Add("Already gone: " + entry.RegistryKey); continue; }
                    // Encoding.Unicode writes UTF-16 with a byte order mark, the encoding "Windows
                    // Registry Editor Version 5.00" files use.
                    var text = new StringBuilder("Windows Registry Editor Version 5.00\r\n"); Export(key, entry.RegistryKey, text); File.WriteAllText(file, text.ToString(), Encoding.Unicode);
                }
                // The key is deleted only after its export has been written.
                hive.DeleteSubKeyTree(sub);
                notes.Add("Removed uninstall entry " + entry.RegistryKey + "; backup=" + file);
            }
            return folder;
        }
        internal static bool Exists(string name) { string sub; using (RegistryKey key = Hive(name, out sub).OpenSubKey(sub)) return key != null; }
        /// <summary>
        /// Names starting with HKEY_CURRENT_USER open under the current user. Every other name
        /// opens in the 64-bit HKLM view. Sub is everything after the first backslash.
        /// </summary>
        static RegistryKey Hive(string name, out string sub) { sub = name.Substring(name.IndexOf('\\') + 1); return name.StartsWith("HKEY_CURRENT_USER") ? Registry.CurrentUser : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64); }
        static void Export(RegistryKey key, string name, StringBuilder text)
        {
            text.Append("\r\n[" + name + "]\r\n");
            foreach (string value in key.GetValueNames())
            { object data = key.GetValue(value, null, RegistryValueOptions.DoNotExpandEnvironmentNames); text.Append((value.Length == 0 ? "@" : Quote(value)) + "=" + (data is int ? "dword:" + ((int)data).ToString("x8") : data is byte[] ? "hex:" + BitConverter.ToString((byte[])data).Replace('-', ',') : Quote(data.ToString())) + "\r\n"); }
            foreach (string child in key.GetSubKeyNames()) using (RegistryKey subKey = key.OpenSubKey(child)) Export(subKey, name + "\\" + child, text);
        }
        static string Quote(string text) { return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }
    internal static class MilelixReinstallCleanup
    {
        /// <summary>Removes the stale entries through execute (after confirm) and returns the installations still to uninstall.</summary>
        internal static IList<MilelixInstallationInfo> Complete(List<MilelixInstallationInfo> installations, RegistryCleanupScan scan, bool removeStale, Func<RegistryCleanupScan, bool> confirm, Func<List<MilelixInstallationInfo>, List<string>, string> execute, MilelixUpdateResult result)
        {
            // Scan notes are logged even when nothing is removed.
            result.LogLines.AddRange(scan.Notes);
            if (!removeStale || scan.Stale.Count == 0) return installations;
            if (confirm != null && !confirm(scan)) throw new OperationCanceledException("پاک‌سازی ورودی‌های قدیمی رجیستری تأیید نشد.");
            var notes = new List<string>();
            string folder = execute(scan.Stale, notes);
            result.LogLines.AddRange(notes);
            // Removal is judged by re-reading the registry. Any stale entry absent afterwards
            // counts, including one that was already gone.
            var removed = scan.Stale.Where(i => !MilelixRegistryCleanup.Exists(i.RegistryKey)).ToList();
            result.RegistryEntriesRemoved += removed.Count;
            // Execute always creates a backup folder, but it is reported only when something was
            // removed.
            if (removed.Count > 0) result.RegistryBackupDirectory = folder;
            return installations.Except(removed).ToList();
        }
    }
    internal static class UnifiedLeftovers
    {
        internal static MaintenanceResult CleanNative(Action<string> log)
        {
            var installations = DiagnosticEngine.FindInstalledApplicationsStrict();
            var update = new MilelixUpdateResult();
            // There is no prompt, and only entries whose recorded folder no longer exists are
            // removed.
            var left = MilelixReinstallCleanup.Complete(installations, MilelixRegistryCleanup.Scan(installations, false), true, null, (entries, notes) => MilelixRegistryCleanup.Execute(entries, notes, false), update);
            update.LogLines.ForEach(log);
            var result = new MaintenanceResult { Success = true, Changed = update.RegistryEntriesRemoved > 0, Folder = update.RegistryBackupDirectory };
            result.Message = !result.Changed ? "ورودی قدیمی بدون پوشه نصب پیدا نشد." : "ورودی قدیمی رجیستری پاک شد: " + string.Join("، ", installations.Except(left).Select(i => i.DisplayText + " (" + i.RegistryKey.Substring(i.RegistryKey.LastIndexOf('\\') + 1) + ")")) + ". پشتیبان: " + result.Folder;
            return result;
        }
    }
}
