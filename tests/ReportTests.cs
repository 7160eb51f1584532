using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace PrilaVia.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Nested .zip entries are searched recursively. Each is copied to a MemoryStream because a
        /// ZipArchive opened for reading needs a seekable stream, and an entry stream is not.
        /// </summary>
        static List<string> Texts(ZipArchive zip)
        {
            var texts = new List<string>();
            foreach (ZipArchiveEntry e in zip.Entries)
                using (Stream s = e.Open())
                    if (!e.Name.EndsWith(".zip")) texts.Add(e.FullName + ": " + new StreamReader(s).ReadToEnd());
                    else { var m = new MemoryStream(); s.CopyTo(m); texts.AddRange(Texts(new ZipArchive(m))); }
            return texts;
        }

        [Fact]
        public void ScanReportsFiveRowsAndPackagesThem()
        {
            string server = Environment.GetEnvironmentVariable("MILELIX_UPDATE_SERVER"), log = Path.GetTempFileName(), folder = null;
            var runs = new List<DiagnosticRun>(); var grid = new List<string>();
            var tcp = new TcpListener(IPAddress.Loopback, 0); tcp.Start(); string address = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port; tcp.Stop();
            var http = new HttpListener(); http.Prefixes.Add(address + "/"); http.Start();
            // Every request gets a 404. Exceptions from GetContext after Stop are swallowed, and
            // the loop ends once IsListening is false.
            Task.Run(() => { while (http.IsListening) try { var c = http.GetContext(); c.Response.StatusCode = 404; c.Response.Close(); } catch { } });
            try
            {
                Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", address);
                folder = TestClient.Install();
                Directory.CreateDirectory(Path.Combine(folder, "logs")); File.WriteAllText(Path.Combine(folder, "logs", "client.log"), "client-line");
                // The stage callback records row titles in the order they are reported.
                DiagnosticRun run = new NativeUnifiedOperations(null, (stage, status, detail) => grid.Add(stage), (p, t) => { }, log).Scan();
                runs.Add(run);
                // The five rows and their order are fixed. The report and the assertions below
                // rely on this order.
                Assert.Equal(new[] { "نصب و نسخه درسان‌دسک", "سرویس درسان‌دسک", "ساعت سیستم", "دسترسی به سرور به‌روزرسانی", "فضای خالی درایو ویندوز" }, grid);
                Assert.Equal(grid, run.Results.Select(r => r.Title));
                // Index 3 is the update-server row. Any HTTP reply, even an error status, counts
                // as reachable.
                Assert.Equal(DiagnosticLevel.Ok, run.Results[3].Level); // a 404 is an answer
                using (ZipArchive zip = ZipFile.OpenRead(run.PackagePath))
                {
                    List<string> texts = Texts(zip);
                    // A single text entry must hold every row as "title | status | detail".
                    Assert.Contains(texts, t => run.Results.All(r => t.Contains(r.Title + " | " + r.Status + " | " + UnifiedReport.Detail(r))));
                    Assert.Contains(texts, t => t.EndsWith("client.log: client-line"));
                }
                // After Stop the connection itself fails, and that must rank as Error.
                http.Stop(); // no answer at all: an error
                runs.Add(run = new DiagnosticEngine().Run((p, t, row) => { }));
                Assert.Equal(DiagnosticLevel.Error, run.Results[3].Level);
            }
            finally { Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", server); http.Close(); TestClient.RemoveAll(); File.Delete(log); if (folder != null) Directory.Delete(folder, true); runs.ForEach(r => Directory.Delete(Path.GetDirectoryName(r.PackagePath), true)); }
        }

        [Fact]
        public void SaveThenExportHidesTheProfilePath()
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), report = null, desktop = null;
            try
            {
                string log = Path.Combine(Directory.CreateDirectory(temp).FullName, "run.txt"), package = Path.Combine(temp, "scan.zip");
                // The profile path is upper-cased to prove that replacement ignores case.
                File.WriteAllText(log, "exe " + profile.ToUpperInvariant() + "\\x");
                using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create)) using (var w = new StreamWriter(zip.CreateEntry("scan.txt").Open())) w.Write("scan " + profile);
                var outcome = new UnifiedOutcome { CurrentVersion = "3.3.1", Scan = new DiagnosticRun { PackagePath = package } };
                outcome.Scan.Results.Add(new DiagnosticResult { Title = "T", Level = DiagnosticLevel.Warning, Finding = "F", Advice = "A" });
                report = UnifiedReport.Save(outcome, log);
                Assert.StartsWith(UnifiedReport.Root, report);
                desktop = UnifiedReport.ExportToDesktop(report);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(desktop));
                using (ZipArchive zip = ZipFile.OpenRead(desktop))
                {
                    List<string> texts = Texts(zip);
                    Assert.Contains(texts, t => t.Contains("3.3.1") && t.Contains("T: F • راهکار: A"));
                    Assert.Contains(texts, t => t.EndsWith("exe %USERPROFILE%\\x"));
                    Assert.Contains("scan.txt: scan %USERPROFILE%", texts);
                    // The profile path must not survive in any entry, in any case, including
                    // inside the nested scan package.
                    Assert.All(texts, t => Assert.DoesNotContain(profile, t, StringComparison.OrdinalIgnoreCase));
                }
            }
            finally { Directory.Delete(temp, true); if (report != null) Directory.Delete(report, true); if (desktop != null) File.Delete(desktop); }
        }

        [Fact]
        public void RedactHidesSecretsAndProfile()
        {
            // Secrets are replaced with the marker, and empty or null secrets are skipped. The
            // profile is matched regardless of case, with forward slashes, and with doubled
            // backslashes as found in escaped text.
            Assert.Equal("a [پنهان] b %USERPROFILE%\\x %USERPROFILE%/y \"%USERPROFILE%\\\\z\"", SupportRedactor.Redact("a K1 b C:\\Users\\Ali\\x c:/users/ali/y \"C:\\\\Users\\\\Ali\\\\z\"", new[] { "K1", "", null }, "C:\\Users\\Ali"));
            // Null input yields an empty string rather than null.
            Assert.Equal("", SupportRedactor.Redact(null, new string[0], "C:\\Users\\Ali"));
        }
    }
}
