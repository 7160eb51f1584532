using System;

namespace PrilaVia
{
    internal sealed class InstallerHttpTransport { internal InstallerHttpTransport(int timeoutMs) { } }
    internal sealed class InstallerCacheRecord { internal string FinalAddress, Sha256; }
    internal sealed class InstallerAcquisition : IDisposable
    {
        internal InstallerCacheRecord Record; internal bool Reused; internal string ValidationMethod, CachePath;
        internal void CommitValidated(bool valid) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
    internal static class InstallerCache
    {
        internal static string DefaultRoot { get { throw new NotImplementedException(); } }
        internal static InstallerAcquisition Acquire(string url, string installerPath, string root, InstallerHttpTransport transport, Action<int, string> progress, Action<string> log) { throw new NotImplementedException(); }
    }
    internal static class MilelixMsiLogging
    {
        internal static string CreateLogPath() { throw new NotImplementedException(); }
        internal static string InstallArguments(string installer, string log) { throw new NotImplementedException(); }
        internal static string FailureGuidance(int exitCode) { throw new NotImplementedException(); }
        internal static string LogDescription(string path) { throw new NotImplementedException(); }
    }
    internal static class MaintenanceSecurity { internal static void RequireAdministrator() { throw new NotImplementedException(); } }
}
