using System;
using System.Collections.Generic;
using Xunit;

namespace PrilaVia.Tests
{
    public class ServiceTests
    {
        sealed class Finish : IMilelixFinishOperations
        {
            internal string Exe = "C:\\Milelix\\MilelixDesk.exe"; internal Exception Fail; internal bool Running; internal int Repairs, Launches;
            /// <summary>
            /// The outcome is expected to carry these lines forward.
            /// </summary>
            public List<string> Lines { get; } = new List<string> { "ops log" };
            public string Executable() { return Exe; }
            /// <summary>
            /// The attempt is counted before the configured failure is thrown.
            /// </summary>
            public void RepairService() { Repairs++; if (Fail != null) throw Fail; }
            public bool IsRunning(string exe) { return Running; }
            public void Launch(string exe) { Launches++; }
        }

        sealed class Service : IMilelixServiceRepair
        {
            internal MilelixServiceState State = new MilelixServiceState { Exists = true, Name = "MilelixDesk" };
            internal readonly List<string> Calls = new List<string>();
            public MilelixServiceState Read() { return State; }
            public void SetAutomatic(string name) { Calls.Add("auto " + name); }
            public void Start(string name) { Calls.Add("start " + name); }
        }

        [Fact]
        public void FinishStepReportsMissingClientAndServiceFailureAndLaunchesOnlyWhenNotRunning()
        {
            var missing = new Finish { Exe = null };
            // With no executable the client counts as not installed, and neither repair nor launch
            // is attempted.
            var outcome = MilelixFinishStep.Run(missing, true);
            Assert.False(outcome.Installed); Assert.Contains("نصب نیست", outcome.Summary); Assert.Equal(0, missing.Repairs + missing.Launches);

            var failing = new Finish { Fail = new InvalidOperationException("no services here") };
            outcome = MilelixFinishStep.Run(failing, true);
            // A failed repair still counts as installed and needs attention. The exception text
            // goes into the summary, and the client is still launched once.
            Assert.True(outcome.Installed && outcome.NeedsAttention); Assert.Contains("no services here", outcome.Summary);
            Assert.Equal(1, failing.Launches); Assert.Contains("ops log", outcome.Lines);

            var running = new Finish { Running = true };
            outcome = MilelixFinishStep.Run(running, true);
            Assert.False(outcome.NeedsAttention); Assert.Equal(0, running.Launches);
            var noLaunch = new Finish();
            // With launching turned off the repair still runs, but nothing is launched.
            MilelixFinishStep.Run(noLaunch, false);
            Assert.Equal(1, noLaunch.Repairs); Assert.Equal(0, noLaunch.Launches);
        }

        [Fact]
        public void RepairFlowThrowsForMissingServiceMakesItAutomaticAndStartsIt()
        {
            int changes = 0; Action changed = delegate { changes++; };
            // A state whose Exists is false must throw instead of being repaired.
            Assert.Throws<InvalidOperationException>(() => MilelixServiceRepairFlow.Run(new Service { State = new MilelixServiceState() }, true, changed));

            var manual = new Service();
            MilelixServiceRepairFlow.Run(manual, true, changed);
            // A manual, stopped service is first made automatic and then started. The callback
            // fires once per change, giving 2.
            Assert.Equal(new[] { "auto MilelixDesk", "start MilelixDesk" }, manual.Calls); Assert.Equal(2, changes);

            var healthy = new Service { State = new MilelixServiceState { Exists = true, Name = "MilelixDesk", Automatic = true, Running = true } };
            var noStart = new Service { State = new MilelixServiceState { Exists = true, Name = "MilelixDesk", Automatic = true } };
            MilelixServiceRepairFlow.Run(healthy, true, changed); MilelixServiceRepairFlow.Run(noStart, false, changed);
            // A healthy service needs no calls. With start false, a stopped automatic service is
            // left alone, so the counter stays at 2.
            Assert.Empty(healthy.Calls); Assert.Empty(noStart.Calls); Assert.Equal(2, changes);
        }

        [Fact]
        public void ElevatedHelperFailsWithoutWindowsServices() { Assert.Equal(1, MilelixFinishStep.RunElevatedHelper(new[] { "--finish-service-elevated" })); }
    }
}
