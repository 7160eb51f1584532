using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace PrilaVia.Tests
{
    public class UpdateTests
    {
        sealed class Ops : IUnifiedOperations
        {
            internal string Installed = "3.3.1", After; internal UnifiedVersionResponse Reply = R("3.3.1"); internal MilelixUpdateResult Result = new MilelixUpdateResult { Success = true };
            internal readonly Queue<Exception> Fails = new Queue<Exception>(); internal readonly List<string> Log = new List<string>();
            /// <summary>
            /// Report entries contain "|", so Trace keeps only the step names.
            /// </summary>
            internal string Trace { get { return string.Join(",", Log.Where(l => !l.Contains("|"))); } }
            MaintenanceResult Ok(string step) { Log.Add(step); return new MaintenanceResult { Success = true }; }
            public MaintenanceResult PrepareClock() { return Ok("Clock"); } public MaintenanceResult ConfigureDns() { return Ok("Dns"); } public MaintenanceResult RepairTime() { return Ok("RepairTime"); }
            public MaintenanceResult CleanLeftovers() { return Ok("Leftovers"); } public MaintenanceResult FixFirewall() { return Ok("Firewall"); }
            public void Report(string stage, string status, string detail) { Log.Add(stage + "|" + detail); } public void WaitRetry() { Log.Add("Wait"); }
            /// <summary>
            /// Once Install has run, the installed version reads as After, i.e. what the installer
            /// left behind.
            /// </summary>
            public string InstalledVersion() { return Log.Contains("Install") ? After : Installed; }
            /// <summary>
            /// Each call dequeues and throws one queued failure. Once the queue is empty, Reply is
            /// returned.
            /// </summary>
            public UnifiedVersionResponse Check(string version) { Log.Add("Check " + version); if (Fails.Count > 0) throw Fails.Dequeue(); return Reply; }
            public MilelixUpdateResult Install(string current, UnifiedVersionResponse response) { Log.Add("Install"); return Result; }
            public MilelixFinishOutcome Finish() { return new MilelixFinishOutcome { Installed = true }; } public DiagnosticRun Scan() { return new DiagnosticRun(); }
        }
        static UnifiedVersionResponse R(string version, bool force = false) { return new UnifiedVersionResponse { version = version, is_force = force }; }

        [Fact]
        public void FlowRetriesOnceThenWarns()
        {
            var ops = new Ops(); ops.Fails.Enqueue(new UnifiedClockSkewException("skew")); UnifiedFlow.Run(ops);
            // Clock skew triggers RepairTime and exactly one more check, and the flow then carries
            // on.
            Assert.Equal("Clock,Dns,Check 3.3.1,RepairTime,Check 3.3.1,Leftovers,Firewall", ops.Trace);
            ops = new Ops(); ops.Fails.Enqueue(new IOException("x", new SocketException()));
            // A socket error wrapped in IOException is transient: one wait, one retry, and no
            // warning once the retry succeeds.
            Assert.Empty(UnifiedFlow.Run(ops).Warnings); Assert.Contains("Check 3.3.1,Wait,Check 3.3.1,Leftovers", ops.Trace);
            // Two transient failures in a row exhaust the single retry. The flow still completes,
            // with exactly one warning.
            ops = new Ops(); ops.Fails.Enqueue(new WebException("t", WebExceptionStatus.Timeout)); ops.Fails.Enqueue(new TimeoutException());
            UnifiedOutcome outcome = UnifiedFlow.Run(ops);
            Assert.True(outcome.Completed); Assert.StartsWith("به‌روزرسانی: بررسی به‌روزرسانی کامل نشد", Assert.Single(outcome.Warnings));
        }

        [Fact]
        public void FlowDecidesFromServerVersion()
        {
            // An installed version newer than the server's counts as healthy and is never
            // downgraded.
            Assert.Contains(UnifiedFlow.Run(new Ops { Installed = "3.4.0.5" }).Healthy, h => h.StartsWith("نسخه نصب‌شده از نسخه اعلام‌شده سرور جدیدتر است"));
            Assert.Contains("نسخه نصب‌شده با نسخه اعلام‌شده سرور یکسان است.", UnifiedFlow.Run(new Ops { Reply = R("3.3.1.0") }).Healthy);
            // The cases are a forced update, an optional update and no installation. The last one
            // is checked as 0.0.0, and each case adds its own suffix to the stage detail.
            foreach (var c in new[] { Tuple.Create("3.3.0", true, " • الزامی"), Tuple.Create("3.3.0", false, ""), Tuple.Create((string)null, false, " • نصب تازه") })
            {
                var ops = new Ops { Installed = c.Item1, After = "3.4.0", Reply = R("3.4.0", c.Item2) };
                UnifiedFlow.Run(ops); Assert.Contains("به‌روزرسانی|نسخه 3.4.0" + c.Item3, ops.Log); Assert.StartsWith("Clock,Dns,Check " + (c.Item1 ?? "0.0.0") + ",Install,Leftovers", ops.Trace);
            }
            // A failed install blocks the flow with the installer's message, and no step runs
            // after Install.
            var failed = new Ops { Installed = "3.3.0", Reply = R("3.4.0"), Result = new MilelixUpdateResult { Message = "x" } }; UnifiedOutcome outcome = UnifiedFlow.Run(failed);
            Assert.True(outcome.Blocked); Assert.Equal("x", outcome.Error); Assert.EndsWith("Install", failed.Trace);
            foreach (bool force in new[] { true, false })
            {
                // The installer reports success, but the version did not change. That is an error
                // either way, and it blocks only when the update is forced.
                outcome = UnifiedFlow.Run(new Ops { Installed = "3.3.0", After = "3.3.0", Reply = R("3.4.0", force) });
                Assert.Equal(force, outcome.Blocked); Assert.EndsWith("تطبیق ندارد.", outcome.Error);
            }
        }

        [Fact]
        public void CheckParsesReplyAndRejectsClockSkew()
        {
            var port = new TcpListener(IPAddress.Loopback, 0); port.Start(); string address = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/"; port.Stop();
            var listener = new HttpListener(); listener.Prefixes.Add(address); listener.Start();
            string saved = Environment.GetEnvironmentVariable("MILELIX_UPDATE_SERVER"), seen = null; Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", address);
            try
            {
                // The boolean becomes arch=x86_64, and the id is URL-escaped, so "a b" becomes
                // a%20b.
                string request = UnifiedUpdate.Request("3.3.1", "10.0", true, "a b");
                Func<int, int, string, Exception> check = (skew, status, body) =>
                {
                    // Each call to check serves exactly one request with the given status, Date
                    // offset in minutes, and body.
                    Task.Run(() => { var c = listener.GetContext(); seen = c.Request.Url.PathAndQuery; c.Response.StatusCode = status; c.Response.Headers["Date"] = DateTime.UtcNow.AddMinutes(skew).ToString("r"); byte[] b = Encoding.UTF8.GetBytes(body); c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); });
                    return Record.Exception(() => { var r = UnifiedUpdate.Check(request); seen = r.version + " " + r.is_force + " " + r.url; });
                };
                string json = "{\"version\":\"3.4.0\",\"is_force\":true,\"url\":\"u\"}";
                // A 10-minute Date skew is rejected even when the body is valid.
                Assert.IsType<UnifiedClockSkewException>(check(10, 200, json)); Assert.Equal("/api/version?current=3.3.1&os=10.0&arch=x86_64&id=a%20b", seen);
                Assert.Null(check(0, 200, json)); Assert.Equal("3.4.0 True u", seen);
                Exception empty = check(0, 200, "{}");
                // A body lacking a version is a data error and is not retried, while a 503 counts
                // as transient.
                Assert.IsType<InvalidDataException>(empty); Assert.False(UnifiedUpdate.IsTransient(empty)); Assert.True(UnifiedUpdate.IsTransient(check(0, 503, "")));
            }
            finally { Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", saved); listener.Close(); }
        }

        [Fact]
        public void ProductNameAndVersionRules()
        {
            // Spacing, a version or architecture suffix, and a zero-width non-joiner variant are
            // accepted, but an extra word such as Helper is not.
            Assert.True(new[] { "MilelixDesk", "Milelix Desk 3.3.1 (x64)", "dalmeza\u200cدسک" }.All(MilelixCleanInstall.IsProductName));
            Assert.False(new[] { "MilelixDesk Helper", null }.Any(MilelixCleanInstall.IsProductName));
            // ParseVersion drops build metadata after "+" and turns unparseable text into 0.0.0.
            // NormalizeVersion strips a leading "v" and pads to three parts.
            Assert.Equal("3.3.1 0.0.0 3.4.0", UnifiedUpdate.ParseVersion("3.3.1+9f2c") + " " + UnifiedUpdate.ParseVersion("؟") + " " + UnifiedUpdate.NormalizeVersion("v3.4"));
            // Components compare as numbers (3.3.10 > 3.3.9), missing parts count as zero, and an
            // older server version never triggers an update.
            Assert.True(UnifiedUpdate.NeedsUpdate("3.3.9", R("3.3.10"))); Assert.False(UnifiedUpdate.NeedsUpdate("3.3", R("3.3.0"))); Assert.False(UnifiedUpdate.NeedsUpdate("3.4.0", R("3.3.9")));
        }

        [Fact]
        public void CreatePlanSplitsInstallationsAndPackageRules()
        {
            string folder = TestClient.Install("TestMilelixBroken", "3.2.0.77");
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(TestClient.Uninstall + "TestMilelixMsi"))
                { key.SetValue("DisplayName", "MilelixDesk"); key.SetValue("DisplayVersion", "3.3.0.77"); key.SetValue("UninstallString", "MsiExec.exe /X{6F1C2A3B-1111-4222-8333-944455556666}"); key.SetValue("WindowsInstaller", 1); }
                // TargetX64 is static, so it is reset in finally to keep other tests on the
                // default.
                UnifiedUpdate.TargetX64 = true;
                MilelixUpdatePlan plan = UnifiedUpdate.CreatePlan("3.3.0", new UnifiedVersionResponse { version = "3.4.0", url = "http://h/d/desk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi" });
                // The file name is built from product, version and architecture rather than taken
                // from the URL. The minimum version is the server's version.
                Assert.Equal("MilelixDesk-3.4.0-x86_64.msi 3.4.0 True", plan.InstallerFileName + " " + plan.MinimumVersion + " " + plan.RequireAuthenticodeSignature);
                // The MSI registry entry is planned for removal, while the entry made by
                // TestClient stays unresolved.
                Assert.Contains(plan.OldInstallations, i => i.DisplayVersion == "3.3.0.77"); Assert.Contains(plan.UnresolvedInstallations, i => i.DisplayVersion == "3.2.0.77");
            }
            finally { UnifiedUpdate.TargetX64 = false; TestClient.RemoveAll(); Directory.Delete(folder, true); }
            // The ext query parameter overrides the path extension and is case-insensitive.
            // Without it, the path extension is used.
            Assert.Equal(".exe .msi", UnifiedUpdate.PackageExtension("https://h/d/desk-x86.msi?arch=x86&ext=EXE", false) + " " + UnifiedUpdate.PackageExtension("https://h/f/MilelixDesk.MSI", false));
            // Non-installer types, a disallowed ext value, and packages marked x86_64 are all
            // rejected when false is passed.
            foreach (string url in new[] { "https://h/f/desk.zip", "https://h/d/desk?ext=bat", "https://h/d/desk.msi?arch=x86_64", "https://h/f/desk-x86_64.exe" })
                Assert.Throws<InvalidOperationException>(() => UnifiedUpdate.PackageExtension(url, false));
        }
    }
}
