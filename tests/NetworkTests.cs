using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace PrilaVia.Tests
{
    /// <summary>
    /// Every test here changes machine-wide state (PATH, environment variables, registry, backup
    /// file) and puts it back in a finally block, so a failed assertion does not leak into other
    /// tests.
    /// </summary>
    public class NetworkTests
    {
        [Fact]
        public void DnsApplyIsRestoredThroughNetsh()
        {
            // xunit runs a shadow copy, so the assembly's own folder is its CodeBase.
            string root = Path.GetDirectoryName(new Uri(typeof(NetworkTests).Assembly.CodeBase).LocalPath), path = Environment.GetEnvironmentVariable("PATH"), state = Path.GetTempFileName(), key = null;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            // The expected netsh lines are built from this list in this order, so only adapters
            // that are up and not loopback are expected to be touched.
            var adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            try
            {
                // The stub folder is put first on PATH so its netsh is found before the system
                // one. NETSH_STUB_STATE tells the stub which file to append each received command
                // to.
                Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + path); Environment.SetEnvironmentVariable("NETSH_STUB_STATE", state);
                // A backup left from an earlier run would change what Restore writes, so none may
                // exist at the start.
                Assert.False(MilelixDnsRepair.HasBackup);
                // The first adapter had a static server; the others were on DHCP.
                if (adapters.Count > 0)
                {
                    string[] parts = ("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + adapters[0].Id).Split('\\');
                    // This is the shortest prefix of the path that does not exist yet. Deleting
                    // only it in finally removes what this test created and nothing that was
                    // already there. If the whole path already exists, key stays null and nothing
                    // is deleted.
                    key = Enumerable.Range(1, parts.Length).Select(i => string.Join("\\", parts.Take(i))).FirstOrDefault(k => Registry.LocalMachine.OpenSubKey(k) == null); // the outermost key created here
                    using (RegistryKey k = Registry.LocalMachine.CreateSubKey(string.Join("\\", parts))) k.SetValue("NameServer", "9.9.9.9");
                }
                MilelixDnsRepair.Apply(new[] { "1.1.1.1", "8.8.8.8" }, t => { });
                // A backup is expected only when at least one adapter was changed.
                Assert.Equal(adapters.Count > 0, MilelixDnsRepair.HasBackup);
                MaintenanceResult restored = MilelixDnsRepair.Restore();
                Assert.True(restored.Success); Assert.Equal(adapters.Count > 0, restored.Changed); Assert.False(MilelixDnsRepair.HasBackup);
                string set = "interface ipv4 set dnsservers name=";
                // Apply comes first for every adapter: the first server with register=primary,
                // then the second at index=2. Restore then follows for every adapter: the first
                // goes back to its recorded static server, the rest go back to DHCP.
                Assert.Equal(adapters.SelectMany(n => new[] { set + n.Name + " source=static address=1.1.1.1 register=primary validate=no", "interface ipv4 add dnsservers name=" + n.Name + " address=8.8.8.8 index=2 validate=no" })
                    .Concat(adapters.Select((n, i) => set + n.Name + (i == 0 ? " source=static address=9.9.9.9 register=primary validate=no" : " source=dhcp"))), File.ReadAllLines(state));
                // The first Restore consumed the backup, so a second one changes nothing.
                MaintenanceResult nothing = MilelixDnsRepair.Restore();
                Assert.False(nothing.Changed); Assert.Contains("چیزی برای بازگردانی نیست", nothing.Message);
                // A backup left by an earlier change keeps its line and gains the adapters it lacks.
                File.WriteAllText(MilelixDnsRepair.BackupPath, "Gone\t\r\n"); MilelixDnsRepair.Apply(new[] { "1.1.1.1" }, t => { });
                // Backup lines are tab-separated with the adapter name first. The existing line
                // stays first, and the current adapters follow in order.
                Assert.Equal(new[] { "Gone" }.Concat(adapters.Select(n => n.Name)), File.ReadAllLines(MilelixDnsRepair.BackupPath).Select(l => l.Split('\t')[0]));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path); Environment.SetEnvironmentVariable("NETSH_STUB_STATE", null); File.Delete(state);
                // Passing false means a key that is already gone does not fail the cleanup.
                if (key != null) Registry.LocalMachine.DeleteSubKeyTree(key, false);
                File.Delete(MilelixDnsRepair.BackupPath);
            }
        }

        sealed class Ops : IFirewallOps
        {
            internal const string Exe = "/opt/dorsandesk/dorsandesk.exe";
            internal readonly List<FirewallRuleInfo> List = new List<FirewallRuleInfo>(); internal readonly List<string> Calls = new List<string>(); internal bool FailAdd;
            public string Executable() { return Exe; }
            public List<FirewallRuleInfo> Rules() { return List; }
            public void Disable(FirewallRuleInfo rule) { Calls.Add("disable " + rule.Name); }
            public void Enable(FirewallRuleInfo rule) { Calls.Add("enable " + rule.Name); }
            /// <summary>
            /// The exception is thrown before the call is recorded, so a refused add leaves Calls
            /// empty.
            /// </summary>
            public void AddAllow(string name, string exe, bool inbound) { if (FailAdd) throw new UnauthorizedAccessException("policy"); Calls.Add("add " + name + " " + exe + " " + inbound); }
        }

        [Fact]
        public void FirewallRules()
        {
            var ops = new Ops();
            ops.List.Add(new FirewallRuleInfo { Name = "block", Application = Ops.Exe, Enabled = true, Inbound = true });
            ops.List.Add(new FirewallRuleInfo { Name = "in", Application = Ops.Exe, Allow = true, Inbound = true });
            var result = UnifiedFirewall.Ensure(ops);
            Assert.True(result.Success); Assert.True(result.Changed);
            // The enabled blocking rule is disabled and the disabled inbound allow rule is
            // enabled. Only the outbound allow rule is added ("False" is the inbound flag).
            Assert.Equal(new[] { "disable block", "enable in", "add " + UnifiedFirewall.RuleName + " " + Ops.Exe + " False" }, ops.Calls);

            var failing = new Ops { FailAdd = true };
            failing.List.Add(new FirewallRuleInfo { Name = "in", Application = Ops.Exe, Allow = true, Enabled = true, Inbound = true });
            result = UnifiedFirewall.Ensure(failing);
            // The inbound allow rule is already enabled, so nothing needs disabling or enabling.
            // The refused add makes the result a failure with Changed false, and the exception
            // text appears in the message.
            Assert.False(result.Success); Assert.False(result.Changed); Assert.Contains("policy", result.Message); Assert.Empty(failing.Calls);
        }

        [Fact]
        public void ClockOffsetRule()
        {
            string old = Environment.GetEnvironmentVariable("MILELIX_UPDATE_SERVER");
            // Port 0 makes the OS pick a free port. It is released at once so HttpListener can
            // bind it.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            var shift = TimeSpan.FromMinutes(10);
            using (var http = new HttpListener())
                try
                {
                    http.Prefixes.Add("http://127.0.0.1:" + port + "/"); http.Start();
                    // Every response carries a Date header moved by the current value of shift.
                    // The lambda captures the variable, so later assignments affect later replies.
                    Task.Run(() => { while (true) { HttpListenerContext c = http.GetContext(); c.Response.Headers.Set("Date", DateTime.UtcNow.Add(shift).ToString("r")); c.Response.Close(); } });
                    Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", "http://127.0.0.1:" + port);
                    TimeVerification late = UnifiedClock.Verify();
                    // The tolerance allows for request latency and the one-second resolution of
                    // the "r" format.
                    Assert.Equal(TimeVerificationState.OffsetTooLarge, late.State); Assert.InRange(late.Offset.TotalMinutes, 9.9, 10.1);
                    shift = TimeSpan.Zero;
                    MaintenanceResult ok = UnifiedClock.Ensure(false);
                    Assert.True(ok.Success); Assert.False(ok.Changed);
                    // With the listener stopped there is no Date header to compare against, so
                    // Ensure must fail rather than report success.
                    http.Stop();
                    MaintenanceResult unavailable = UnifiedClock.Ensure(false);
                    Assert.False(unavailable.Success); Assert.Contains("بررسی نشد", unavailable.Message);
                }
                finally { Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", old); }
        }
    }
}
