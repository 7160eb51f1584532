using System;
using System.Collections.Generic;
using System.IO;

namespace PrilaVia
{
    internal sealed class MilelixDataRoot { internal string Key, Path; }
    internal static class MilelixDataFiles
    {
        internal static List<MilelixDataRoot> Roots() { throw new NotImplementedException(); }
        internal static string CurrentSid() { throw new NotImplementedException(); }
        internal static void RequireSameUser(string sid) { throw new NotImplementedException(); }
        internal static void RequirePlainPath(string path) { throw new NotImplementedException(); }
        /// <summary>A new name-timestamp-xxxxxx folder under parent, or under LocalApplicationData\Milelix\Unified\Backups.</summary>
        internal static string NewPrivateFolder(string name, string parent)
        {
            string folder = Path.Combine(parent ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Backups"), name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
    internal static partial class MilelixCleanInstall { internal static List<MilelixDataRoot> RemovalRoots(List<MilelixInstallationInfo> installations) { throw new NotImplementedException(); } }
    internal sealed class MilelixConfigReceipt { internal string Path; }
    internal sealed class MilelixConfigBackup
    {
        internal MilelixConfigBackup(MilelixDataRoot root) { }
        internal MilelixConfigReceipt Receipt; internal bool Restored;
        internal void Capture(string work) { throw new NotImplementedException(); }
        internal void Verify() { throw new NotImplementedException(); }
        internal void Restore(string scratch, Action<string> log) { throw new NotImplementedException(); }
    }
    internal static class MilelixConfigHandoff
    {
        internal static string PendingPath { get { throw new NotImplementedException(); } }
        internal static void Save(MilelixConfigBackup backup, string path, string sid) { throw new NotImplementedException(); }
        internal static MilelixConfigBackup Load(MilelixDataRoot root, string path, string sid) { throw new NotImplementedException(); }
        internal static void Consume(MilelixConfigBackup backup, string path, string sid) { throw new NotImplementedException(); }
        internal static void Suspend(MilelixDataRoot root, string path, string sid) { throw new NotImplementedException(); }
    }
    internal sealed class MilelixRandomIdReset : IDisposable
    {
        internal MilelixRandomIdReset(Action<string> log) { }
        internal string Folder; internal bool Changed;
        internal void Prepare(List<MilelixInstallationInfo> installations) { throw new NotImplementedException(); }
        internal void Apply() { throw new NotImplementedException(); }
        internal void InstallStarted() { }
        public void Dispose() { }
    }
    internal sealed class MilelixDataServicePause : IDisposable
    {
        internal MilelixDataServicePause(List<MilelixDataRoot> roots, Action<string> log) { }
        internal bool PreserveStopped; internal readonly List<string> RestoreFailures = new List<string>();
        internal void Pause() { throw new NotImplementedException(); }
        public void Dispose() { }
        internal static void RequireNoRunningMilelix() { throw new NotImplementedException(); }
    }
    internal sealed class RunningMilelixProcess { internal int Id; internal string Name, Path; }
    internal interface IMilelixProcessOperations { List<RunningMilelixProcess> Running(); void Close(RunningMilelixProcess process); }
    internal sealed class NativeMilelixProcessOperations : IMilelixProcessOperations
    {
        internal NativeMilelixProcessOperations(List<MilelixInstallationInfo> installations, Action<string> log) { }
        public List<RunningMilelixProcess> Running() { throw new NotImplementedException(); }
        public void Close(RunningMilelixProcess process) { throw new NotImplementedException(); }
    }
    internal static class MilelixProcessCloser
    {
        internal static void EnsureClosed(IMilelixProcessOperations ops, Func<List<RunningMilelixProcess>, bool> confirm, Action<string> log) { throw new NotImplementedException(); }
        internal static void StopAll(Action<string> log) { throw new NotImplementedException(); }
    }
    internal sealed class RegistryCleanupScan { internal readonly List<MilelixInstallationInfo> Stale = new List<MilelixInstallationInfo>(); internal readonly List<string> Notes = new List<string>(); }
    internal static class MilelixRegistryCleanup
    {
        internal static RegistryCleanupScan Scan(List<MilelixInstallationInfo> installations, bool all) { throw new NotImplementedException(); }
        internal static string Execute(List<MilelixInstallationInfo> entries, List<string> notes, bool all) { throw new NotImplementedException(); }
    }
    internal static class MilelixReinstallCleanup
    {
        internal static IList<MilelixInstallationInfo> Complete(List<MilelixInstallationInfo> installations, RegistryCleanupScan scan, bool removeStale, Func<RegistryCleanupScan, bool> confirm, Func<List<MilelixInstallationInfo>, List<string>, string> execute, MilelixUpdateResult result) { throw new NotImplementedException(); }
    }
    internal static class UnifiedLeftovers { internal static MaintenanceResult CleanNative(Action<string> log) { throw new NotImplementedException(); } }
}
