using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PrilaVia.Tests
{
    public class DataTests
    {
        /// <summary>
        /// Always reports one running client and counts Close calls, so the test can prove that a
        /// declined confirmation closes nothing.
        /// </summary>
        sealed class Ops : IMilelixProcessOperations
        {
            internal int Closed;
            public List<RunningMilelixProcess> Running() { return new List<RunningMilelixProcess> { new RunningMilelixProcess { Name = "MilelixDesk" } }; }
            public void Close(RunningMilelixProcess process) { Closed++; }
        }

        /// <summary>
        /// A fresh GUID folder per call keeps tests from sharing files.
        /// </summary>
        static string Temp() { string d = Path.Combine(Path.GetTempPath(), "DataTests-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }

        [Fact]
        public void LeftoversRemoveOnlyTheStaleEntryWithBackup()
        {
            // gone is never created, so the stale entry's install location does not exist.
            string client = null, backup = null, gone = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                client = TestClient.Install();
                TestClient.Install("TestMilelixStale", "3.2.0", gone, false);
                MaintenanceResult first = UnifiedLeftovers.CleanNative(t => { });
                Assert.True(first.Success && first.Changed);
                // The backup folder must be named in the message and hold a .reg export with the
                // removed entry's 3.2.0 version; only the real client may remain installed.
                Assert.Contains(backup = first.Folder, first.Message);
                Assert.Contains("\"DisplayVersion\"=\"3.2.0\"", File.ReadAllText(Assert.Single(Directory.GetFiles(backup, "*.reg"))));
                Assert.Equal(client, Assert.Single(DiagnosticEngine.FindInstalledApplicationsStrict()).InstallLocation);
                // A second run finds nothing, so it reports no change and creates no backup
                // folder.
                MaintenanceResult second = UnifiedLeftovers.CleanNative(t => { });
                Assert.True(second.Success && !second.Changed && second.Folder == null);
            }
            finally { TestClient.RemoveAll(); if (client != null) Directory.Delete(client, true); if (backup != null) Directory.Delete(backup, true); }
        }

        [Fact]
        public void ConfigCaptureVerifyRestoreAndTamper()
        {
            string dir = Temp();
            try
            {
                string id = Path.Combine(dir, "config", "sub", "id"), work = Directory.CreateDirectory(Path.Combine(dir, "work")).FullName;
                Directory.CreateDirectory(Path.GetDirectoryName(id)); File.WriteAllText(id, "1");
                var backup = new MilelixConfigBackup(new MilelixDataRoot { Key = "Roaming-0", Path = dir });
                // Verify must pass right after Capture, before anything changes.
                backup.Capture(work); backup.Verify();
                File.WriteAllText(id, "new");
                backup.Restore(work, t => { });
                Assert.True(backup.Restored);
                Assert.Equal("1", File.ReadAllText(id));
                // Restore puts the captured "1" back and moves the file the installer wrote aside
                // under installer-config.
                Assert.Equal("new", File.ReadAllText(Path.Combine(work, "installer-config", "sub", "id")));
                // Altering the captured copy must make Verify fail.
                File.AppendAllText(Path.Combine(work, "config", "sub", "id"), "x");
                Assert.Throws<InvalidDataException>(() => backup.Verify());
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void HandoffSaveLoadConsumeAndSuspend()
        {
            string dir = Temp(), record = Path.Combine(dir, "pending.txt");
            try
            {
                var root = new MilelixDataRoot { Key = "Roaming-0", Path = dir };
                var backup = new MilelixConfigBackup(root); backup.Capture(dir);
                MilelixConfigHandoff.Save(backup, record, "S-1");
                Assert.Equal(backup.Receipt.Path, MilelixConfigHandoff.Load(root, record, "S-1").Receipt.Path);
                // A record saved under one key is invisible to another key.
                Assert.Null(MilelixConfigHandoff.Load(root, record, "S-2"));
                MilelixConfigHandoff.Consume(backup, record, "S-1");
                // Consume and Suspend must both leave nothing loadable.
                Assert.Null(MilelixConfigHandoff.Load(root, record, "S-1"));
                MilelixConfigHandoff.Save(backup, record, "S-1");
                MilelixConfigHandoff.Suspend(root, record, "S-1");
                Assert.Null(MilelixConfigHandoff.Load(root, record, "S-1"));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void DeclinedConfirmationsCancel()
        {
            var scan = new RegistryCleanupScan(); scan.Stale.Add(new MilelixInstallationInfo { RegistryKey = "HKEY_CURRENT_USER\\x" });
            bool executed = false;
            // Declining must cancel before the executor runs, so executed stays false.
            Assert.Throws<OperationCanceledException>(() => MilelixReinstallCleanup.Complete(scan.Stale, scan, true, s => false, (e, n) => { executed = true; return null; }, new MilelixUpdateResult()));
            Assert.False(executed);
            var ops = new Ops();
            Assert.Throws<OperationCanceledException>(() => MilelixProcessCloser.EnsureClosed(ops, p => false, t => { }));
            Assert.Equal(0, ops.Closed);
        }

        [Fact]
        public void PlainPathRejectsSymbolicLink()
        {
            string dir = Temp(), target = Path.Combine(dir, "real"), link = Path.Combine(dir, "link");
            try
            {
                Directory.CreateDirectory(target); File.WriteAllText(Path.Combine(target, "u.exe"), "");
                // Relies on ln, so this test needs a Unix-like system with ln on PATH.
                Process.Start("ln", "-s \"" + target + "\" \"" + link + "\"").WaitForExit();
                MilelixDataFiles.RequirePlainPath(Path.Combine(target, "u.exe"));
                Assert.Throws<IOException>(() => MilelixDataFiles.RequirePlainPath(Path.Combine(link, "u.exe")));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
