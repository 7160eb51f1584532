using System;

namespace PrilaVia
{
    internal sealed class MilelixServiceState { internal bool Exists, Running, Automatic; internal string Name, Executable; }
    internal interface IMilelixServiceRepair { MilelixServiceState Read(); }
    internal sealed class NativeMilelixServiceRepair : IMilelixServiceRepair
    {
        internal NativeMilelixServiceRepair(MaintenanceResult result) { }
        public MilelixServiceState Read() { throw new NotImplementedException(); }
    }
    internal static class MilelixServiceRepairFlow { internal static void Run(IMilelixServiceRepair service, bool start, Action changed) { throw new NotImplementedException(); } }
    internal static class MilelixInAppService { internal static void Enable(string executable, Action<string> log) { throw new NotImplementedException(); } }
    internal interface IMilelixFinishOperations { }
    internal sealed class NativeMilelixFinishOperations : IMilelixFinishOperations { internal NativeMilelixFinishOperations(bool allowElevation) { } }
    internal static class MilelixFinishStep
    {
        internal static MilelixFinishOutcome Run(IMilelixFinishOperations ops, bool launch) { throw new NotImplementedException(); }
        internal static int RunElevatedHelper(string[] args) { throw new NotImplementedException(); }
    }
}
