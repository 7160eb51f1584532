/*
 * Drives one repair pass for an installed Windows desk program, from clock and DNS checks through
 * a server version check, install, leftover cleanup, firewall rules and service finishing, to a
 * final diagnostic scan. UnifiedFlow.Run calls each stage through IUnifiedOperations.
 * NativeUnifiedOperations implements those stages and maps each stage's work onto one shared 0–100
 * progress bar. Every stage writes its results into a single UnifiedOutcome, which keeps warnings,
 * repairs, healthy findings and the final error apart. UnifiedFlow.Exclusive gives callers a
 * machine-wide mutex so only one maintenance pass runs at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Makes Windows Firewall allow the installed program's exact executable in both directions and
    /// disables any enabled block rule for it, working through IFirewallOps so the logic can run
    /// without the COM firewall.
    /// </summary>
    internal static class UnifiedFirewall
    {
        internal const string RuleName = "dorsandesk Service";
        internal static MaintenanceResult Ensure(IFirewallOps ops)
        {
            // Starts as success. Any later failure only clears Success, so all remaining steps
            // still run and their messages are still collected.
            var result = new MaintenanceResult { Success = true };
            string exe = ops.Executable();
            // Without an installed executable there is nothing to allow, and the result stays
            // successful with Changed false.
            if (string.IsNullOrEmpty(exe)) { result.Message = "درسان‌دسک نصب نیست؛ قاعدهٔ فایروال لازم نیست."; return result; }
            // Rules are matched to the executable by normalized full path, so a rule for a
            // same-named exe in another folder is left alone.
            List<FirewallRuleInfo> rules = ops.Rules().Where(r => Same(r.Application, exe)).ToList();
            var changes = new List<string>();
            // Every enabled block rule is disabled, because Windows Firewall lets a block rule win
            // over an allow rule.
            foreach (FirewallRuleInfo rule in rules.Where(r => r.Enabled && !r.Allow))
            {
                try { ops.Disable(rule); changes.Add("قاعدهٔ مسدودکنندهٔ «" + rule.Name + "» غیرفعال شد"); }
                catch (Exception ex) { result.Success = false; changes.Add("قاعدهٔ مسدودکنندهٔ «" + rule.Name + "» تغییر نکرد (احتمالاً سیاست سازمانی): " + ex.GetBaseException().Message); }
            }
            foreach (bool inbound in new[] { true, false })
            {
                string direction = inbound ? "ورودی" : "خروجی";
                // Only the first allow rule for each direction is used. If it is disabled it gets
                // enabled, even when a later matching allow rule is already enabled.
                FirewallRuleInfo allow = rules.FirstOrDefault(r => r.Allow && r.Inbound == inbound);
                try
                {
                    if (allow == null) { ops.AddAllow(RuleName, exe, inbound); changes.Add("اجازهٔ " + direction + " برای درسان‌دسک اضافه شد"); }
                    else if (!allow.Enabled) { ops.Enable(allow); changes.Add("اجازهٔ " + direction + " درسان‌دسک دوباره فعال شد"); }
                }
                catch (Exception ex) { result.Success = false; changes.Add("اجازهٔ " + direction + " اضافه نشد: " + ex.GetBaseException().Message); }
            }
            // Changed is true only if at least one entry lacks the failure phrases that the catch
            // blocks put into their messages. A run where every step failed therefore reports no
            // change.
            result.Changed = changes.Any(d => !d.Contains("نشد") && !d.Contains("تغییر نکرد"));
            result.Message = changes.Count == 0 ? "فایروال ویندوز به درسان‌دسک اجازهٔ ورود و خروج می‌دهد." : string.Join("؛ ", changes) + ".";
            return result;
        }
        /// <summary>
        /// Returns false for a null or empty path. Environment variables are expanded only in the
        /// rule's path, since firewall rules may store paths such as %ProgramFiles%.
        /// </summary>
        internal static bool Same(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // If normalization throws, for example on illegal path characters, the comparison
            // falls back to the raw strings, still ignoring case.
            try { a = Path.GetFullPath(Environment.ExpandEnvironmentVariables(a)); b = Path.GetFullPath(b); }
            catch (Exception) { }
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Wraps the COM-backed operations so that a failure to create the firewall policy object
        /// becomes a failed MaintenanceResult and is never thrown.
        /// </summary>
        internal static MaintenanceResult EnsureNative(Action<string> log)
        {
            try { return Ensure(new NativeFirewallOps(log)); }
            catch (Exception ex) { return new MaintenanceResult { Success = false, Message = "بررسی فایروال کامل نشد: " + ex.GetBaseException().Message }; }
        }

        /// <summary>
        /// Drives the Windows Firewall COM API through late binding with InvokeMember, so no
        /// interop assembly is needed.
        /// </summary>
        private sealed class NativeFirewallOps : IFirewallOps
        {
            private readonly Action<string> log;
            private readonly object policy;
            internal NativeFirewallOps(Action<string> log)
            {
                this.log = log;
                // The second argument makes GetTypeFromProgID throw when the ProgID is not
                // registered, so construction fails rather than leaving a null policy.
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
            }
            private static object Get(object o, string name) { return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null); }
            private static void Set(object o, string name, object value) { o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { value }); }
            public string Executable()
            {
                // Any failure to locate the executable counts as not installed, which Ensure
                // treats as nothing to do.
                try { return new NativeMilelixServiceSetup(t => { }).FindExecutable(false); }
                catch (Exception) { return null; }
            }
            public List<FirewallRuleInfo> Rules()
            {
                var rules = new List<FirewallRuleInfo>();
                // A rule whose properties cannot be read is skipped silently by the inner catch
                // and does not stop the enumeration.
                foreach (object rule in (System.Collections.IEnumerable)Get(policy, "Rules"))
                {
                    try
                    {
                        string app = Convert.ToString(Get(rule, "ApplicationName"));
                        // This product-name test (the one FindExecutable picks the exe by) only narrows
                        // the list cheaply. Ensure still requires an exact path match through Same.
                        if (string.IsNullOrEmpty(app) || !MilelixCleanInstall.IsProductName(Path.GetFileNameWithoutExtension(app))) continue;
                        // In the firewall API, Action 1 means allow and Direction 1 means inbound.
                        // Handle keeps the live COM rule so that Enable and Disable can later set
                        // its properties directly.
                        rules.Add(new FirewallRuleInfo
                        {
                            Name = Convert.ToString(Get(rule, "Name")),
                            Application = app,
                            Grouping = Convert.ToString(Get(rule, "Grouping")),
                            Enabled = Convert.ToBoolean(Get(rule, "Enabled")),
                            Allow = Convert.ToInt32(Get(rule, "Action")) == 1,
                            Inbound = Convert.ToInt32(Get(rule, "Direction")) == 1,
                            Handle = rule
                        });
                    }
                    catch (Exception) { }
                }
                // Logs only the rules that passed the product-name filter, before Ensure applies
                // the exact path match.
                if (log != null)
                    foreach (FirewallRuleInfo r in rules)
                        log("Firewall rule: " + r.Name + "; app=" + r.Application + "; enabled=" + r.Enabled + "; allow=" + r.Allow + "; in=" + r.Inbound);
                return rules;
            }
            public void Disable(FirewallRuleInfo rule) { Set(rule.Handle, "Enabled", false); }
            public void Enable(FirewallRuleInfo rule) { Set(rule.Handle, "Enabled", true); }
            public void AddAllow(string name, string exe, bool inbound)
            {
                object rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                Set(rule, "Name", name);
                Set(rule, "ApplicationName", exe);
                Set(rule, "Action", 1);
                // Direction 2 is outbound. Profiles set to int.MaxValue is the all-profiles value,
                // so the rule applies on domain, private and public networks.
                Set(rule, "Direction", inbound ? 1 : 2);
                Set(rule, "Enabled", true);
                Set(rule, "Profiles", int.MaxValue);
                Set(rule, "Description", "Added by Milelix support tool");
                object rules = Get(policy, "Rules");
                // A rule takes effect only once it is added to the policy's Rules collection, so
                // every property is set first.
                rules.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, rules, new object[] { rule });
            }
        }
    }

    internal static class UnifiedFlow
    {
        /// <summary>
        /// Runs the operation under a mutex in the Global namespace, which makes it exclusive
        /// across all sessions. A second caller is refused at once with an IOException and does not
        /// wait.
        /// </summary>
        internal static T Exclusive<T>(Func<T> operation)
        {
            using (var gate = new System.Threading.Mutex(false, "Global\\MilelixUnifiedMaintenance"))
            {
                bool owned;
                // An abandoned mutex means the earlier holder exited without releasing it, and
                // ownership now passes to this thread.
                try { owned = gate.WaitOne(0); }
                catch (System.Threading.AbandonedMutexException) { owned = true; }
                if (!owned)
                    throw new IOException("یک عملیات درسان دیگر در حال اجراست؛ پس از پایان آن دوباره تلاش کنید.");
                try { return operation(); }
                finally { gate.ReleaseMutex(); }
            }
        }
        /// <summary>
        /// Runs the stages in a fixed order. Network and clock checks come first because the
        /// version check and download depend on them. An exception that reaches the outer catch
        /// ends the run with Completed false.
        /// </summary>
        internal static UnifiedOutcome Run(IUnifiedOperations ops)
        {
            var outcome = new UnifiedOutcome();
            // Set while a required install is pending. If the run then fails, Blocked takes this
            // value, so only a failed required install blocks further use.
            bool forced = false;
            try
            {
                // Clock and connection/DNS checks, both before software work.
                RunRepair(outcome, ops, "clock", "ساعت ویندوز", ops.PrepareClock);
                RunRepair(outcome, ops, "dns", "اتصال و DNS", ops.ConfigureDns);
                ops.Report("شناسایی", "در حال بررسی", "خواندن نسخه از فایل نصب‌شده درسان‌دسک");
                try { outcome.CurrentVersion = ops.InstalledVersion(); }
                catch (Exception ex) { ops.Report("شناسایی", "اطلاع", ex.GetBaseException().Message); }

                // Update verification must be possible without Milelix already installed.
                // A missing or unreadable installed version means "first install": ask the
                // server as if the version were 0.0.0, so it offers the current release.
                bool fresh = string.IsNullOrWhiteSpace(outcome.CurrentVersion);
                UnifiedVersionResponse response = null; string installedForCheck;
                if (fresh) { installedForCheck = "0.0.0"; ops.Report("شناسایی", "اطلاع", "درسان‌دسک روی این سیستم پیدا نشد یا نسخه‌اش خوانا نیست؛ آخرین نسخه از سرور درسان گرفته و نصب می‌شود."); }
                else { outcome.CurrentVersion = UnifiedUpdate.NormalizeVersion(outcome.CurrentVersion); installedForCheck = outcome.CurrentVersion; ops.Report("شناسایی", "انجام شد", "نسخه درسان‌دسک: " + outcome.CurrentVersion);}
                // At most two attempts. A clock-skew error on the first attempt repairs the time
                // before retrying, and a transient error waits 800 ms first. Any other error, or
                // any second failure, only adds a warning and leaves response null.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try { response = ops.Check(installedForCheck); break; }
                    catch (Exception ex)
                    {
                        if (attempt == 0 && ex is UnifiedClockSkewException)
                        {
                            RunRepair(outcome, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                            continue;
                        }
                        if (attempt == 0 && UnifiedUpdate.IsTransient(ex))
                        {
                            ops.Report("به‌روزرسانی", "تلاش دوباره", "خطای موقت ارتباط؛ یک بار دیگر خودکار بررسی می‌شود.");
                            ops.WaitRetry();
                            continue;
                        }
                        Warn(outcome, ops, "به‌روزرسانی", "بررسی به‌روزرسانی کامل نشد: " + ex.GetBaseException().Message);
                        break;
                    }
                }

                if (response != null)
                {
                    outcome.AvailableVersion = response.version;
                    string currentForDecision = fresh ? "0.0.0" : outcome.CurrentVersion;
                    if (UnifiedUpdate.NeedsUpdate(currentForDecision, response))
                    {
                        // Only the FIRST install of a missing program is forced. A
                        // version mismatch follows the server's own flag so the user can
                        // postpone a normal update other than the mandatory ones.
                        forced = response.is_force || fresh;
                        ops.Report("به‌روزرسانی", "در حال نصب", "نسخه " + response.version + (fresh ? " • نصب تازه" : forced ? " • الزامی" : ""));
                        // A failed install always sets Blocked, whether the update was required or
                        // not, and skips cleanup, firewall, service and scan.
                        MilelixUpdateResult install = ops.Install(currentForDecision, response);
                        if (!install.Success)
                        {
                            outcome.Blocked = true;
                            outcome.Error = install.Message;
                            return outcome;
                        }
                        outcome.RestartRequired = install.RestartRequired;
                        // When a restart is pending, the new version cannot be checked yet, so the
                        // run ends as completed without verification.
                        if (outcome.RestartRequired) { outcome.Completed = true; return outcome; }
                        string verified = ops.InstalledVersion();
                        // Compares parsed versions, so an installed version newer than the
                        // server's passes. A mismatch throws into the outer catch while forced
                        // still holds its value.
                        if (verified == null || UnifiedUpdate.ParseVersion(verified) < UnifiedUpdate.ParseVersion(response.version))
                            throw new IOException("نسخه نصب‌شده پس از نصب با نسخه اعلام‌شده سرور تطبیق ندارد.");
                        outcome.CurrentVersion = verified;
                        // The install is verified, so later failures no longer mark the outcome
                        // Blocked.
                        forced = false;
                        outcome.Repairs.Add("نصب و تأیید نسخه " + verified);
                        ops.Report("به‌روزرسانی", "انجام شد", "نصب نسخه " + verified + " تأیید شد.");
                    }
                    else
                    {
                        // NeedsUpdate returned false. For example, installed 2.1.0 against server
                        // 2.0.0 gets the newer-than-server message, and any other case gets the
                        // equal-versions message.
                        string healthy = UnifiedUpdate.ParseVersion(response.version) < UnifiedUpdate.ParseVersion(currentForDecision)
                            ? "نسخه نصب‌شده از نسخه اعلام‌شده سرور جدیدتر است؛ نسخه پایین‌تر نصب نشد."
                            : "نسخه نصب‌شده با نسخه اعلام‌شده سرور یکسان است.";
                        outcome.Healthy.Add(healthy);
                        ops.Report("به‌روزرسانی", "سالم", healthy);
                    }
                }

                RunRepair(outcome, ops, "leftovers", "نسخه‌های قدیمی", ops.CleanLeftovers);
                // Leftover cleanup and firewall happen before any service operation.
                RunRepair(outcome, ops, "firewall", "فایروال ویندوز", ops.FixFirewall);
                try
                {
                    MilelixFinishOutcome finish = ops.Finish();
                    ops.Report("سرویس و اجرا", finish.Installed && !finish.NeedsAttention ? "انجام شد" : "نیازمند بررسی", finish.Summary);
                    if (!finish.Installed || finish.NeedsAttention) Warn(outcome, ops, "سرویس و اجرا", finish.Summary); else outcome.Healthy.Add(finish.Summary);
                }
                catch (Exception ex) { Warn(outcome, ops, "سرویس و اجرا", ex.GetBaseException().Message); }

                // Final verification scan.
                outcome.Scan = ops.Scan();
                // A clock offset that is still too large is repaired once and scanned again.
                if (outcome.Scan.ClockVerification != null && outcome.Scan.ClockVerification.State == TimeVerificationState.OffsetTooLarge)
                {
                    // RunRepair stores its result under the key "clock", so this second repair
                    // replaces any earlier clock warning instead of adding another.
                    RunRepair(outcome, ops, "clock", "ساعت ویندوز", ops.RepairTime);
                    outcome.Scan = ops.Scan();
                }
                // A final scan that shows the clock is fine clears a clock warning left by an
                // earlier repair that reported failure.
                if (outcome.Scan.ClockVerification != null && outcome.Scan.ClockVerification.State == TimeVerificationState.Ok)
                    outcome.RepairWarnings.Remove("clock");
                outcome.Healthy.AddRange(outcome.Scan.Results.Where(r => r.Level == DiagnosticLevel.Ok).Select(r => r.Title + ": " + r.Finding));
                outcome.Completed = true;
            }
            catch (Exception ex)
            {
                outcome.Error = ex.GetBaseException().Message;
                // Any failure in a stage outside RunRepair, Warn or the stage's own try reaches
                // here.
                outcome.Blocked = forced;
                ops.Report("عملیات", "ناموفق", outcome.Error);
            }
            return outcome;
        }
        private static void Warn(UnifiedOutcome result, IUnifiedOperations ops, string stage, string message)
        { result.Warnings.Add(stage + ": " + message); ops.Report(stage, "نیازمند بررسی", message); }
        /// <summary>
        /// Runs one repair stage and files its result under the given key. Failure records or
        /// replaces that key's warning, and success removes it and adds a Repairs or Healthy entry
        /// depending on Changed.
        /// </summary>
        private static void RunRepair(UnifiedOutcome result, IUnifiedOperations ops, string key, string stage, Func<MaintenanceResult> operation)
        {
            try
            {
                var status = operation();
                ops.Report(stage, status.Success ? (status.Changed ? "اصلاح شد" : "سالم") : "نیازمند بررسی", status.Message);
                if (!status.Success) result.RepairWarnings[key] = stage + ": " + status.Message;
                else { result.RepairWarnings.Remove(key); if (status.Changed) result.Repairs.Add(stage + ": " + status.Message); else result.Healthy.Add(stage + ": " + status.Message); }
            }
            catch (Exception ex) { result.RepairWarnings[key] = stage + ": " + ex.GetBaseException().Message; ops.Report(stage, "نیازمند بررسی", ex.GetBaseException().Message); }
        }
    }

    internal sealed class NativeUnifiedOperations : IUnifiedOperations
    {
        /// <summary>
        /// report feeds the user interface, progress takes a percent and caption, and log is the
        /// path of a file that every step appends to.
        /// </summary>
        private readonly Action<string,string,string> report; private readonly Func<string> ask; private readonly Action<int,string> progress; private readonly string log;
        internal NativeUnifiedOperations(Func<string> ask, Action<string,string,string> report, Action<int,string> progress, string log)
        { this.ask = ask; this.report = report; this.progress = progress; this.log = log; }
        public string InstalledVersion()
        {
            return UnifiedUpdate.ReadInstalledVersion(new NativeMilelixServiceSetup(t => Log(t)).FindExecutable(false));
        }
        public string AskVersion() { return ask(); }
        public MaintenanceResult ConfigureDns() { progress(8, "بررسی خودکار اتصال"); return UnifiedDns.Configure(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Report); }
        public MaintenanceResult PrepareClock() { progress(3, "بررسی ساعت ویندوز"); return UnifiedClock.Ensure(false); }
        public void WaitRetry() { System.Threading.Thread.Sleep(800); }
        public UnifiedVersionResponse Check(string version)
        {
            progress(20, "بررسی نسخه از سرور درسان");
            string exe = null;
            try { exe = new NativeMilelixServiceSetup(t => Log(t)).FindExecutable(false); } catch { }
            // ExecutableIs64 returns null when the bitness cannot be read from the exe, including
            // when nothing is installed. The operating system's bitness is used in that case.
            bool x64 = UnifiedUpdate.ExecutableIs64(exe) ?? Environment.Is64BitOperatingSystem;
            // Pin the edition for every later function so a timeout retry or the
            // download path cannot re-probe the installed exe and switch editions.
            UnifiedUpdate.TargetX64 = x64;
            Log("Update edition: " + (x64 ? "x86_64" : "x86") + (exe == null ? " (not installed, from Windows)" : " (from installed exe)"));
            return UnifiedUpdate.Check(UnifiedUpdate.Request(version, Environment.OSVersion.Version.ToString(), x64, null));
        }
        public MilelixUpdateResult Install(string current, UnifiedVersionResponse response)
        {
            MilelixUpdatePlan plan = UnifiedUpdate.CreatePlan(current, response);
            // Maps the installer's 0–100 progress onto 25–60. For example, v=50 gives 25 +
            // 1750/100 = 42 with integer division. The processes callback always returns true.
            var result = MilelixDeskUpdater.Execute(plan, (v, t) => progress(25 + v * 35 / 100, t), null, processes => true, stage => Report("نصب", "در حال اجرا", stage));
            foreach (string line in result.LogLines) Log(line);
            return result;
        }
        /// <summary>
        /// Maps scan progress onto 60–85, so v=50 gives 72. Each finished row is forwarded to
        /// Report.
        /// </summary>
        public DiagnosticRun Scan() { return new DiagnosticEngine().Run((v, t, row) => { progress(60 + v * 25 / 100, t); if (row != null) Report(row.Title, row.Status, UnifiedReport.Detail(row)); }); }
        public MaintenanceResult RepairTime() { return UnifiedClock.Ensure(true); }
        public MaintenanceResult FixFirewall() { progress(52, "بررسی فایروال ویندوز"); return UnifiedFirewall.EnsureNative(t => Log(t)); }
        public MaintenanceResult CleanLeftovers() { progress(50, "بررسی ردپای نسخه‌های قدیمی"); return UnifiedLeftovers.CleanNative(t => Log(t)); }
        public MilelixFinishOutcome Finish()
        {
            progress(55, "اصلاح سرویس و اجرای درسان‌دسک");
            var operations = new NativeMilelixFinishOperations(true);
            var result = MilelixFinishStep.Run(operations, true);
            foreach (string line in result.Lines) Log(line);
            return result;
        }
        public void Report(string stage,string status,string detail) { Log(stage + " | " + status + " | " + detail); report(stage,status,detail); }
        /// <summary>
        /// Opens and appends for each line. Timestamps use the round-trip "o" format, and the file
        /// is UTF-8 without a byte-order mark.
        /// </summary>
        private void Log(string text) { File.AppendAllText(log, DateTimeOffset.Now.ToString("o") + " | " + text + "\r\n", new UTF8Encoding(false)); }
    }

    internal sealed class UnifiedOutcome
    {
        internal bool Completed, Blocked, RestartRequired;
        internal string CurrentVersion, AvailableVersion, Error;
        internal readonly List<string> Warnings = new List<string>(), Repairs = new List<string>(), Healthy = new List<string>();
        /// <summary>
        /// Keyed by stage ("clock", "dns", "leftovers", "firewall"), so each stage holds at most
        /// one pending repair warning.
        /// </summary>
        internal readonly Dictionary<string, string> RepairWarnings = new Dictionary<string, string>();
        internal DiagnosticRun Scan;
        /// <summary>
        /// Everything the user should look at: stage warnings, open repair warnings, scan rows at
        /// Warning or Error level, and the fatal error, with exact duplicates removed. A null Scan
        /// adds nothing.
        /// </summary>
        internal IEnumerable<string> Attention { get { return Warnings.Concat(RepairWarnings.Values).Concat(Scan == null ? new string[0] : Scan.Results.Where(r => r.Level == DiagnosticLevel.Warning || r.Level == DiagnosticLevel.Error).Select(r => r.Title + ": " + UnifiedReport.Detail(r))).Concat(string.IsNullOrEmpty(Error) ? new string[0] : new[] { Error }).Distinct(); } }
    }

    internal static class UnifiedProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Visual styles and text rendering have to be set before any form is created.
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            // Helper mode returns its own exit code before DNS policy, the user check or the form
            // are touched.
            if (args.Contains("--finish-service-elevated")) return MilelixFinishStep.RunElevatedHelper(args);
            UnifiedDns.PolicyEnabled = true;
            string sid = args.FirstOrDefault(a => a.StartsWith("--data-user-sid="));
            // Substring(16) removes the 16-character "--data-user-sid=" prefix. If the user check
            // throws, the message is shown and the program exits with code 1.
            try { if (sid != null) MilelixDataFiles.RequireSameUser(sid.Substring(16)); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "درسان", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
            using (var form = new UnifiedForm(args.Contains("--run")) { AutoRestoreDns = args.Contains("--restore-dns") })
                Application.Run(form);
            return 0;
        }
        /// <summary>
        /// True only when the current token is in the built-in Administrators role. Under UAC
        /// without elevation this is false.
        /// </summary>
        internal static bool IsAdmin() { using (var id = System.Security.Principal.WindowsIdentity.GetCurrent()) return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator); }
    }
}
