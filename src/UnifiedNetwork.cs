using System;

namespace PrilaVia
{
    internal static class UnifiedClock
    {
        internal static TimeVerification Verify() { throw new NotImplementedException(); }
        internal static MaintenanceResult Ensure(bool repair) { throw new NotImplementedException(); }
    }
    internal static class MilelixDnsRepair
    {
        internal static bool HasBackup { get { return false; } }
        internal static void Apply(string[] servers, Action<string> log) { throw new NotImplementedException(); }
        internal static MaintenanceResult Restore() { throw new NotImplementedException(); }
    }
    internal static class UnifiedDns
    {
        internal static bool PolicyEnabled;
        internal static MaintenanceResult Configure(string noteFolder, Action<string, string, string> report) { throw new NotImplementedException(); }
    }
    internal static class UnifiedPerformance { internal static string Run() { throw new NotImplementedException(); } }
}
