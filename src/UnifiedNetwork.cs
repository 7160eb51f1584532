using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace PrilaVia
{
    /// <summary>The Windows clock against the update server's Date header.</summary>
    internal static class UnifiedClock
    {
        /// <summary>
        /// The allowed skew applies in either direction.
        /// </summary>
        internal static readonly TimeSpan MaximumOffset = TimeSpan.FromMinutes(2);
        internal static TimeVerification Verify()
        {
            // HEAD is enough because only the Date header is read.
            var request = (HttpWebRequest)WebRequest.Create(UnifiedUpdate.Server);
            request.Method = "HEAD"; request.Timeout = 15000;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            catch (Exception) { return new TimeVerification { State = TimeVerificationState.Unavailable }; }
            DateTimeOffset server;
            using (response)
                if (!DateTimeOffset.TryParse(response.Headers["Date"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out server)) return new TimeVerification { State = TimeVerificationState.Unavailable };
            // A positive offset means the local clock is behind. For example, server 12:00:00 and
            // local 11:58:30 give +90 s, which is within the 120 s limit.
            TimeSpan offset = server - DateTimeOffset.UtcNow;
            return new TimeVerification { State = offset.Duration() > MaximumOffset ? TimeVerificationState.OffsetTooLarge : TimeVerificationState.Ok, Offset = offset };
        }
        /// <summary>Checks the clock; with repair, first restarts the time service and forces a resync.</summary>
        internal static MaintenanceResult Ensure(bool repair)
        {
            var result = new MaintenanceResult();
            string failure = null;
            if (repair)
                try
                {
                    // The service is started only when not already running. A start failure skips
                    // the resync and lands in the catch.
                    using (var service = new ServiceController("w32time"))
                        if (service.Status != ServiceControllerStatus.Running) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
                    NativeCommand.Run("w32tm", "/resync /force");
                    result.Log("w32time started and w32tm /resync /force done");
                }
                catch (Exception ex) { failure = " همگام‌سازی ساعت انجام نشد: " + ex.GetBaseException().Message; result.Log("Clock repair failed: " + ex.GetBaseException().Message); }
            TimeVerification check = Verify();
            // Rounded to whole seconds, for example 89.6 s gives "90". When Unavailable, the value
            // is 0 and is not shown.
            string seconds = Math.Round(check.Offset.TotalSeconds).ToString(CultureInfo.InvariantCulture);
            result.Success = check.State == TimeVerificationState.Ok;
            // Changed needs a repair without failure and a passing check afterwards. It does not
            // compare against the offset before the resync.
            result.Changed = result.Success && repair && failure == null;
            result.Message = check.State == TimeVerificationState.Unavailable ? "ساعت ویندوز بررسی نشد؛ سرور درسان تاریخ و ساعت را اعلام نکرد." + failure
                : !result.Success ? "ساعت ویندوز " + seconds + " ثانیه با سرور درسان اختلاف دارد." + failure
                : (result.Changed ? "ساعت ویندوز همگام شد" : "ساعت ویندوز درست است") + " (اختلاف با سرور: " + seconds + " ثانیه)." + failure;
            return result;
        }
    }

    internal static class NativeCommand
    {
        /// <summary>Runs a program found on PATH; a non-zero exit code throws with its output.</summary>
        internal static void Run(string file, string arguments)
        {
            // Only standard output is captured, so error text written to stderr is missing from
            // the exception message.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true }))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child.
                string output = process.StandardOutput.ReadToEnd(); process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("«" + file + " " + arguments + "» با کد " + process.ExitCode + " پایان یافت: " + output.Trim());
            }
        }
    }

    /// <summary>Sets the DNS servers of the connected adapters with netsh and puts them back from a backup file.</summary>
    internal static class MilelixDnsRepair
    {
        /// <summary>
        /// A single machine-wide file under ProgramData, shared by every user and run.
        /// </summary>
        internal static string BackupPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Milelix", "Unified", "dns-backup.txt"); } }
        internal static bool HasBackup { get { return File.Exists(BackupPath); } }
        internal static void Apply(string[] servers, Action<string> log)
        {
            // Only adapters that are up and not loopback are backed up and changed.
            List<NetworkInterface> adapters = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();
            // An existing backup holds the settings from before the first change, so its lines are
            // kept and only adapters it does not list yet are added.
            string[] listed = HasBackup ? File.ReadAllLines(BackupPath).Select(l => l.Split('\t')[0]).ToArray() : new string[0];
            // Adapters are matched by name, so a renamed adapter counts as new.
            List<NetworkInterface> unlisted = adapters.Where(n => !listed.Contains(n.Name)).ToList();
            if (unlisted.Count > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(BackupPath));
                File.AppendAllLines(BackupPath, unlisted.Select(n => n.Name + "\t" + StaticServers(n.Id)));
                log("DNS backup written: " + BackupPath);
            }
            // Every listed adapter is set, including ones already in the backup.
            foreach (NetworkInterface adapter in adapters) { Set(adapter.Name, servers); log("DNS of " + adapter.Name + " set to " + string.Join(", ", servers)); }
        }
        internal static MaintenanceResult Restore()
        {
            // No backup file means nothing to undo, which counts as success with no change.
            if (!HasBackup) return new MaintenanceResult { Success = true, Message = "تغییری در DNS ثبت نشده است؛ چیزی برای بازگردانی نیست." };
            var names = new List<string>();
            try
            {
                // Each line needs a tab. A failing line stops the loop, leaves earlier adapters
                // restored and keeps the file.
                foreach (string[] entry in File.ReadAllLines(BackupPath).Select(l => l.Split('\t')))
                { Set(entry[0], entry[1].Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)); names.Add(entry[0] + (entry[1].Length == 0 ? " (خودکار)" : " (" + entry[1] + ")")); }
            }
            catch (Exception ex) { return new MaintenanceResult { Message = "بازگردانی DNS کامل نشد: " + ex.GetBaseException().Message }; }
            // The file is deleted only after every line is restored, so a failed restore can be
            // run again.
            File.Delete(BackupPath);
            return new MaintenanceResult { Success = true, Changed = true, Message = "DNS کارت‌های شبکه به حالت قبل برگشت: " + string.Join("، ", names) + "." };
        }
        static string StaticServers(string id)
        {
            // id is the adapter's GUID, which names its key under Tcpip\Parameters\Interfaces.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\" + id))
                return key == null ? "" : Convert.ToString(key.GetValue("NameServer", ""));
        }
        /// <summary>No servers means DHCP.</summary>
        static void Set(string name, string[] servers)
        {
            // An empty list switches the adapter back to DHCP.
            if (servers.Length == 0) { NativeCommand.Run("netsh", "interface ipv4 set dnsservers name=\"" + name + "\" source=dhcp"); return; }
            NativeCommand.Run("netsh", "interface ipv4 set dnsservers name=\"" + name + "\" source=static address=" + servers[0] + " register=primary validate=no");
            for (int i = 1; i < servers.Length; i++) NativeCommand.Run("netsh", "interface ipv4 add dnsservers name=\"" + name + "\" address=" + servers[i] + " index=" + (i + 1) + " validate=no");
        }
    }

    internal static class UnifiedDns
    {
        const string Stage = "اتصال و DNS";
        internal static readonly string[] PublicResolvers = { "1.1.1.1", "8.8.8.8" };
        /// <summary>Set by the program's entry point; without it an unresolved name is only reported.</summary>
        internal static bool PolicyEnabled;
        internal static MaintenanceResult Configure(string noteFolder, Action<string, string, string> report)
        {
            string host = new Uri(UnifiedUpdate.Server).Host;
            // When the name already resolves, DNS is left untouched.
            if (Resolves(host, report)) return new MaintenanceResult { Success = true, Message = "نام سرور درسان (" + host + ") شناسایی می‌شود." };
            // Without PolicyEnabled, a failing name is only reported and nothing is changed.
            if (!PolicyEnabled) return new MaintenanceResult { Message = "نام سرور درسان (" + host + ") شناسایی نشد و تغییر DNS در این اجرا مجاز نیست." };
            // Changed is set before Apply because adapters may already be altered if Apply throws
            // partway.
            var result = new MaintenanceResult { Changed = true };
            MilelixDnsRepair.Apply(PublicResolvers, result.Log);
            // Success is judged by resolving the name again after the change.
            result.Success = Resolves(host, report);
            // The note is written whether or not the name now resolves, creating the folder first.
            Directory.CreateDirectory(noteFolder);
            File.WriteAllText(Path.Combine(noteFolder, "بازگردانی DNS درسان‌دسک.txt"), "ابزار پشتیبانی درسان‌دسک چون نام سرور درسان (" + host + ") شناسایی نمی‌شد، DNS کارت‌های شبکه را روی " + string.Join(" و ", PublicResolvers) + " گذاشت.\r\nبرای بازگرداندن تنظیم قبلی، ابزار پشتیبانی را باز کنید و از منوی «ابزارها» گزینهٔ «بازگردانی تغییر DNS» را بزنید.\r\n", Encoding.UTF8);
            result.Message = "DNS کارت‌های شبکه روی " + string.Join(" و ", PublicResolvers) + " تنظیم شد" + (result.Success ? " و نام سرور درسان اکنون شناسایی می‌شود." : " ولی نام سرور درسان هنوز شناسایی نمی‌شود.") + " راهنمای بازگردانی روی دسکتاپ است.";
            return result;
        }
        static bool Resolves(string host, Action<string, string, string> report)
        {
            // Returns true only with at least one address. A lookup exception is reported and
            // gives false.
            try { IPAddress[] addresses = Dns.GetHostAddresses(host); report(Stage, "سالم", host + " → " + string.Join(", ", addresses.Select(a => a.ToString()))); return addresses.Length > 0; }
            catch (Exception ex) { report(Stage, "نیازمند بررسی", host + ": " + ex.GetBaseException().Message); return false; }
        }
    }

    /// <summary>Trims every reachable process's working set and raises the client's priority.</summary>
    internal static class UnifiedPerformance
    {
        [DllImport("psapi.dll", SetLastError = true)] static extern bool EmptyWorkingSet(IntPtr process);
        internal static string Run()
        {
            long freed = 0; int trimmed = 0, skipped = 0, raised = 0;
            // Each process is disposed after use. Any failure, such as an access denial on Handle,
            // counts it as skipped.
            foreach (Process process in Process.GetProcesses())
                using (process)
                    try
                    {
                        // The priority is raised before the trim, so raised counts a process even
                        // when its trim then fails. If setting the priority throws, the trim is
                        // skipped.
                        if (MilelixCleanInstall.IsProductName(process.ProcessName)) { process.PriorityClass = ProcessPriorityClass.AboveNormal; raised++; }
                        long before = process.WorkingSet64;
                        // SetLastError lets Win32Exception pick up the API's error code.
                        if (!EmptyWorkingSet(process.Handle)) throw new Win32Exception();
                        // WorkingSet64 is cached, so Refresh is needed before the second read. A
                        // process that grew meanwhile adds 0, not a negative amount.
                        process.Refresh(); freed += Math.Max(0, before - process.WorkingSet64); trimmed++;
                    }
                    catch (Exception) { skipped++; }
            // Integer division rounds down: 5,242,879 bytes freed shows as 4 MB.
            return "حافظهٔ " + trimmed + " برنامه آزاد شد (حدود " + freed / (1024 * 1024) + " مگابایت)؛ " + skipped + " برنامه در دسترس نبود؛ اولویت " + raised + " برنامهٔ درسان‌دسک «بالاتر از معمول» شد.";
        }
    }
}
