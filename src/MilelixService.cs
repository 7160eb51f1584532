using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PrilaVia
{
    internal sealed class MilelixServiceState { internal bool Exists, Running, Automatic; internal string Name, Executable; }
    internal interface IMilelixServiceRepair { MilelixServiceState Read(); void SetAutomatic(string name); void Start(string name); }

    /// <summary>The client's Windows service: state from the service manager, start type and image path from its registry key.</summary>
    internal sealed class NativeMilelixServiceRepair : IMilelixServiceRepair
    {
        readonly MaintenanceResult result;
        internal NativeMilelixServiceRepair(MaintenanceResult result) { this.result = result; }
        public MilelixServiceState Read()
        {
            // The first service whose service name or display name passes IsProductName is used;
            // any further matching services are ignored.
            ServiceController service = ServiceController.GetServices().FirstOrDefault(s => MilelixCleanInstall.IsProductName(s.ServiceName) || MilelixCleanInstall.IsProductName(s.DisplayName));
            // An empty state has Exists false, which the repair flow turns into an error that
            // tells the user to register the service.
            if (service == null) { result.Log("Client service not found"); return new MilelixServiceState(); }
            using (service)
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + service.ServiceName))
            {
                // A missing key or a non-string ImagePath gives null here, and Executable then
                // stays null because the match below fails on an empty string.
                string image = key == null ? null : key.GetValue("ImagePath") as string;
                // Takes the path up to the first ".exe", dropping a leading quote and any
                // arguments. For example, "\"C:\\App\\client.exe\" --service" gives
                // C:\App\client.exe. When nothing matches, the raw ImagePath is kept.
                Match exe = Regex.Match(image ?? "", "^\\s*\"?([^\"]*?\\.exe)", RegexOptions.IgnoreCase);
                // A Start value of 2 is the service manager's automatic start type. A missing key
                // or value counts as not automatic.
                var state = new MilelixServiceState { Exists = true, Name = service.ServiceName, Running = service.Status == ServiceControllerStatus.Running, Automatic = key != null && Convert.ToInt32(key.GetValue("Start", 0)) == 2, Executable = exe.Success ? exe.Groups[1].Value : image };
                result.Log("Service " + state.Name + ": running=" + state.Running + ", automatic=" + state.Automatic + ", executable=" + state.Executable);
                return state;
            }
        }
        public void SetAutomatic(string name)
        {
            // sc.exe needs the space after "start="; a non-zero exit throws from
            // NativeCommand.Run.
            NativeCommand.Run("sc.exe", "config \"" + name + "\" start= auto");
            result.Log("Service " + name + " set to automatic start");
        }
        public void Start(string name)
        {
            // WaitForStatus throws if the service is not Running within 30 seconds, so "started"
            // is logged only after a confirmed start.
            using (var service = new ServiceController(name)) { service.Start(); service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
            result.Log("Service " + name + " started");
        }
    }

    internal static class MilelixServiceRepairFlow
    {
        /// <summary>Makes the client's service automatic and, when start is set, running; changed is called on each change.</summary>
        internal static void Run(IMilelixServiceRepair service, bool start, Action changed)
        {
            // The start type is fixed before the start is attempted, so a failed start still
            // leaves the service automatic. changed runs only after a step returns without
            // throwing.
            MilelixServiceState state = service.Read();
            // Without a registered service there is nothing to configure, so this throws instead
            // of returning a state.
            if (!state.Exists) throw new InvalidOperationException("سرویس dalmeza‌دسک در ویندوز ثبت نشده است. برنامه را باز کنید و «اجرای سرویس» را در تنظیمات آن بزنید، یا dalmeza‌دسک را دوباره نصب کنید.");
            if (!state.Automatic) { service.SetAutomatic(state.Name); changed(); }
            if (start && !state.Running) { service.Start(state.Name); changed(); }
        }
    }

    internal static class MilelixInAppService
    {
        /// <summary>Turns on the client's own «اجرای سرویس» option by running it with --install-service.</summary>
        internal static void Enable(string executable, Action<string> log)
        {
            // UseShellExecute false means no elevation prompt; the child runs with this process's
            // rights. Exit code 0 is the only success.
            using (Process process = Process.Start(new ProcessStartInfo(executable, "--install-service") { UseShellExecute = false, CreateNoWindow = true }))
            {
                // Waits without a timeout.
                process.WaitForExit();
                log(executable + " --install-service exited with " + process.ExitCode);
                if (process.ExitCode != 0) throw new InvalidOperationException("گزینه اجرای سرویس در dalmeza‌دسک فعال نشد (کد خروج " + process.ExitCode + ").");
            }
        }
    }

    internal interface IMilelixFinishOperations { List<string> Lines { get; } string Executable(); void RepairService(); bool IsRunning(string exe); void Launch(string exe); }

    internal sealed class NativeMilelixFinishOperations : IMilelixFinishOperations
    {
        /// <summary>
        /// One result gathers the log of every call on this instance; Lines exposes that same list.
        /// </summary>
        readonly bool allowElevation; readonly MaintenanceResult result = new MaintenanceResult();
        internal NativeMilelixFinishOperations(bool allowElevation) { this.allowElevation = allowElevation; }
        public List<string> Lines { get { return result.Lines; } }
        /// <summary>
        /// FindExecutable(false) returns null instead of throwing when no installation holds the
        /// exe.
        /// </summary>
        public string Executable() { return new NativeMilelixServiceSetup(result.Log).FindExecutable(false); }
        /// <summary>In this process when it is an administrator; else this program again, elevated, judged by its exit code.</summary>
        public void RepairService()
        {
            // Changes are not counted here, so changed is a no-op.
            if (UnifiedProgram.IsAdmin()) { MilelixServiceRepairFlow.Run(new NativeMilelixServiceRepair(result), true, delegate { }); return; }
            if (!allowElevation) throw new UnauthorizedAccessException("اصلاح سرویس به دسترسی مدیر ویندوز نیاز دارد.");
            result.Log("Repairing the service through the elevated helper");
            // Verb "runas" needs UseShellExecute true. The helper is this same program, taking the
            // RunElevatedHelper path. Its log stays in its own process, so only the exit code
            // comes back.
            using (Process helper = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--finish-service-elevated") { Verb = "runas", UseShellExecute = true }))
            {
                helper.WaitForExit();
                result.Log("Elevated helper exited with " + helper.ExitCode);
                if (helper.ExitCode != 0) throw new InvalidOperationException("سرویس dalmeza‌دسک با دسترسی مدیر هم اصلاح نشد (کد خروج " + helper.ExitCode + ").");
            }
        }
        /// <summary>A process of the exe's name in this session (the service's own process runs in session 0).</summary>
        public bool IsRunning(string exe)
        {
            int session = Process.GetCurrentProcess().SessionId;
            // Matches by file name without extension, only among processes of this session.
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)).Any(p => p.SessionId == session);
        }
        /// <summary>
        /// Dispose releases only the handle; the started client keeps running.
        /// </summary>
        public void Launch(string exe) { result.Log("Starting " + exe); Process.Start(exe).Dispose(); }
    }

    internal static class MilelixFinishStep
    {
        /// <summary>The «سرویس و اجرا» step: repair the client's service and, when launch is set, start the client unless it runs.</summary>
        internal static MilelixFinishOutcome Run(IMilelixFinishOperations ops, bool launch)
        {
            var outcome = new MilelixFinishOutcome();
            try
            {
                string exe = ops.Executable();
                // Installed records whether an exe was found. When none is found, nothing else is
                // tried and NeedsAttention stays false.
                if (!(outcome.Installed = exe != null)) { outcome.Summary = "dalmeza‌دسک روی این ویندوز نصب نیست؛ سرویس و اجرای آن بررسی نشد."; return outcome; }
                var notes = new List<string>();
                // A repair failure does not stop the launch. Each failure sets NeedsAttention and
                // adds its own note.
                try { ops.RepairService(); notes.Add("سرویس dalmeza‌دسک خودکار و در حال اجراست."); }
                catch (Exception ex) { outcome.NeedsAttention = true; notes.Add("سرویس dalmeza‌دسک اصلاح نشد: " + ex.GetBaseException().Message); }
                // Launching is skipped when the client already runs in this session, so a second
                // instance is not started.
                if (launch)
                    try { if (ops.IsRunning(exe)) notes.Add("برنامه از قبل در حال اجراست."); else { ops.Launch(exe); notes.Add("برنامه اجرا شد."); } }
                    catch (Exception ex) { outcome.NeedsAttention = true; notes.Add("برنامه اجرا نشد: " + ex.GetBaseException().Message); }
                outcome.Summary = string.Join(" ", notes);
                return outcome;
            }
            finally { outcome.Lines.AddRange(ops.Lines); }
        }
        /// <summary>`--finish-service-elevated`: the service repair in this (elevated) process; exit code 0 on success, else 1.</summary>
        internal static int RunElevatedHelper(string[] args)
        {
            // This MaintenanceResult has no Folder, so its log lines stay in memory. Any exception
            // maps to exit code 1.
            try { MilelixServiceRepairFlow.Run(new NativeMilelixServiceRepair(new MaintenanceResult()), true, delegate { }); return 0; }
            catch { return 1; }
        }
    }
}
