using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VersionStub;
using Xunit;

namespace PrilaVia.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void CacheDownloadsReusesAndDownloadsAgainAfterChange()
        {
            string folder = Path.Combine(Path.GetTempPath(), "InstallerTests-" + Guid.NewGuid().ToString("N")), root = Path.Combine(folder, "cache"), installer = Path.Combine(folder, "work", "setup.msi");
            Directory.CreateDirectory(Path.GetDirectoryName(installer));
            // Line format is "version arch minimum file".
            File.WriteAllText(Path.Combine(folder, "releases.txt"), "3.4.0 x86_64 3.0.0 desk.msi\n");
            File.WriteAllText(Path.Combine(folder, "desk.msi"), "first package");
            List<int> percents = new List<int>();
            try
            {
                using (VersionServer server = VersionServer.Start(0, folder))
                {
                    // Every acquire asks for the same address, so later calls can hit the cache.
                    Func<InstallerAcquisition> acquire = () => InstallerCache.Acquire(server.Address + "/download/desk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi", installer, root, new InstallerHttpTransport(45000), (p, t) => percents.Add(p), t => { });
                    using (InstallerAcquisition first = acquire())
                    {
                        Assert.Equal("Download", first.ValidationMethod); Assert.False(first.Reused);
                        Assert.StartsWith(server.Address + "/download/", first.Record.FinalAddress);
                        // The acquired installer stays locked against writers until the
                        // acquisition is disposed.
                        Assert.Throws<IOException>(() => new FileStream(installer, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
                        first.CommitValidated(true); Assert.Equal("first package", File.ReadAllText(first.CachePath));
                    }
                    // Download progress must stay within the 5 to 45 percent band.
                    Assert.All(percents, p => Assert.InRange(p, 5, 45));
                    // Unchanged content keeps the stub's content-hash ETag, so the cached copy is
                    // reused without downloading.
                    using (InstallerAcquisition second = acquire()) { Assert.True(second.Reused); Assert.Equal("ETag", second.ValidationMethod); Assert.Equal("first package", File.ReadAllText(installer)); }

                    // New content changes the ETag, so the next acquire must download again.
                    File.WriteAllText(Path.Combine(folder, "desk.msi"), "second package");
                    using (InstallerAcquisition changed = acquire())
                    {
                        Assert.False(changed.Reused); Assert.Equal("Download", changed.ValidationMethod); Assert.Equal("second package", File.ReadAllText(installer));
                        changed.CommitValidated(true);
                        // A modified cached copy must not be reused; the next acquire downloads a
                        // fresh installer.
                        File.WriteAllText(changed.CachePath, "tampered copy");
                    }
                    using (InstallerAcquisition tampered = acquire()) { Assert.False(tampered.Reused); Assert.Equal("second package", File.ReadAllText(installer)); }
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        static MilelixInstallationInfo Msi(string code, string uninstall) { return new MilelixInstallationInfo { DisplayName = "MilelixDesk", DisplayVersion = "3.3.1", ProductCode = code, UninstallString = uninstall, WindowsInstaller = true }; }

        [Fact]
        public void MsiUninstallCommandsComeFromProductCodeAndRefuseMismatch()
        {
            const string A = "{1A2B3C4D-0000-1111-2222-333344445555}", B = "{9F8E7D6C-0000-1111-2222-333344445555}";
            // The second entry has no product code and an /I command naming A in lower case, and
            // it adds no command; B has no uninstall string, but its product code suffices.
            // Arguments are rebuilt as /x with /passive /norestart.
            List<MilelixDeskUpdater.UninstallCommand> commands = MilelixDeskUpdater.BuildUninstallCommands(new[] { Msi(A, "MsiExec.exe /X" + A), Msi(null, "MsiExec.exe /I" + A.ToLowerInvariant()), Msi(B, null) });
            Assert.Equal(new[] { "/x " + A + " /passive /norestart", "/x " + B + " /passive /norestart" }, commands.Select(c => c.Arguments));
            Assert.All(commands, c => Assert.EndsWith("msiexec.exe", c.FileName));
            // An uninstall string naming a different product code than ProductCode is refused.
            Assert.Throws<InvalidOperationException>(() => MilelixDeskUpdater.BuildUninstallCommands(new[] { Msi(A, "MsiExec.exe /X" + B) }));
            var plan = new MilelixUpdatePlan(); plan.OldInstallations.Add(Msi(A, "MsiExec.exe /X" + A));
            Assert.Contains("نسخه فعلی حذف نشده است.", MilelixDeskUpdater.Execute(plan, null).Message);
        }

        [Fact]
        public void QuoteWindowsArgumentFollowsTheCommandLineRules()
        {
            Assert.Equal("/qn", MilelixDeskUpdater.QuoteWindowsArgument("/qn"));
            Assert.Equal("\"C:\\Program Files\\a.msi\"", MilelixDeskUpdater.QuoteWindowsArgument("C:\\Program Files\\a.msi"));
            // Embedded quotes are escaped with a backslash.
            Assert.Equal("\"say \\\"hi\\\"\"", MilelixDeskUpdater.QuoteWindowsArgument("say \"hi\""));
            // The trailing backslash is doubled so it does not escape the closing quote.
            Assert.Equal("\"C:\\My Logs\\\\\"", MilelixDeskUpdater.QuoteWindowsArgument("C:\\My Logs\\"));
        }
    }
}
