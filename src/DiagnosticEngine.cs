using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        /// <summary>
        /// No byte order mark is written, so scan.txt and the redacted texts begin with their first
        /// character.
        /// </summary>
        internal static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        /// <summary>The final scan: five checks, each reported as it ends, then the scan package (rows and client logs).</summary>
        internal DiagnosticRun Run(Action<int, string, DiagnosticResult> progress)
        {
            var run = new DiagnosticRun();
            // Each check reports its start at the given percent and its end at percent + 18, so
            // the five checks cover 0 to 90 and the package step starts where the last check ends.
            Check(run, progress, 0, "نصب و نسخه درسان‌دسک", ClientRow);
            Check(run, progress, 18, "سرویس درسان‌دسک", ServiceRow);
            // The verification is kept on the run as well as turned into a row, so callers can
            // read the measured state and offset directly.
            Check(run, progress, 36, "ساعت سیستم", () => { run.ClockVerification = UnifiedClock.Verify(); return ClockRow(run.ClockVerification); });
            Check(run, progress, 54, "دسترسی به سرور به‌روزرسانی", ServerRow);
            Check(run, progress, 72, "فضای خالی درایو ویندوز", DiskRow);
            progress(90, "ساخت بسته عیب‌یابی", null);
            // Each scan gets its own new folder, which is why the package can always be named
            // scan.zip.
            run.PackagePath = Path.Combine(MilelixDataFiles.NewPrivateFolder("Scan", UnifiedReport.Root), "scan.zip");
            using (ZipArchive zip = ZipFile.Open(run.PackagePath, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("scan.txt").Open(), Utf8))
                    foreach (DiagnosticResult row in run.Results) writer.Write(row.Title + " | " + row.Status + " | " + UnifiedReport.Detail(row) + "\r\n");
                // Logs are opened with shared access so a running client that is still writing or
                // rotating them does not block the copy.
                foreach (var log in ClientLogFiles()) using (FileStream source = OpenShared(log.Value)) using (Stream target = zip.CreateEntry(log.Key).Open()) source.CopyTo(target);
            }
            progress(100, "بررسی نهایی پایان یافت", null);
            return run;
        }

        /// <summary>
        /// A throwing check becomes a Warning row, so one failing check never stops the later ones
        /// or the package.
        /// </summary>
        static void Check(DiagnosticRun run, Action<int, string, DiagnosticResult> progress, int percent, string title, Func<DiagnosticResult> check)
        {
            progress(percent, "بررسی " + title, null);
            DiagnosticResult row;
            try { row = check(); }
            catch (Exception ex) { row = Row(DiagnosticLevel.Warning, "بررسی ممکن نشد: " + ex.GetBaseException().Message, "گزارش را برای پشتیبانی بفرستید."); }
            // The title is set after the check so rows built from exceptions also carry the
            // check's title.
            row.Title = title; run.Results.Add(row);
            progress(percent + 18, title, row);
        }

        static DiagnosticResult Row(DiagnosticLevel level, string finding, string advice = null) { return new DiagnosticResult { Level = level, Finding = finding, Advice = advice }; }

        static DiagnosticResult ClientRow()
        {
            bool listed = FindInstalledApplicationsStrict().Count > 0;
            string exe = new NativeMilelixServiceSetup(t => { }).FindExecutable(false);
            // The listing only changes the message: a missing executable is an Error whether or
            // not the client is registered.
            if (exe == null) return Row(DiagnosticLevel.Error, listed ? "درسان‌دسک ثبت شده اما فایل اجرایی آن در پوشه نصب نیست." : "درسان‌دسک روی این سیستم نصب نیست.", "دکمه اجرا را بزنید تا نصب شود.");
            string version = UnifiedUpdate.ReadInstalledVersion(exe);
            return version == null ? Row(DiagnosticLevel.Warning, "نسخه فایل اجرایی خوانا نیست: " + exe, "دکمه اجرا را بزنید تا دوباره نصب شود.") : Row(DiagnosticLevel.Ok, "نسخه " + version + " نصب است: " + exe);
        }

        static DiagnosticResult ServiceRow()
        {
            MilelixServiceState service = new NativeMilelixServiceRepair(new MaintenanceResult()).Read();
            if (service.Running) return Row(DiagnosticLevel.Ok, "سرویس در حال اجراست.");
            return Row(DiagnosticLevel.Error, service.Exists ? "سرویس درسان‌دسک اجرا نمی‌شود." : "سرویس درسان‌دسک ثبت نشده است.", "دکمه اجرا را بزنید تا سرویس ثبت و اجرا شود.");
        }

        static DiagnosticResult ClockRow(TimeVerification clock)
        {
            // The sign is dropped and the value rounded, so offsets of -2.6 s and +2.6 s both show
            // as 3.
            string offset = " (اختلاف " + Math.Round(Math.Abs(clock.Offset.TotalSeconds)) + " ثانیه)";
            if (clock.State == TimeVerificationState.Ok) return Row(DiagnosticLevel.Ok, "ساعت ویندوز با سرور هماهنگ است" + offset + ".");
            if (clock.State == TimeVerificationState.OffsetTooLarge) return Row(DiagnosticLevel.Error, "ساعت ویندوز با ساعت سرور اختلاف زیادی دارد" + offset + ".", "تاریخ، ساعت و منطقه زمانی ویندوز را درست کنید.");
            // Every state other than Ok and OffsetTooLarge is reported as an unreachable time
            // server.
            return Row(DiagnosticLevel.Warning, "ساعت سرور در دسترس نبود و ساعت ویندوز سنجیده نشد.", "اتصال اینترنت را بررسی کنید.");
        }

        static DiagnosticResult ServerRow()
        {
            var request = (HttpWebRequest)WebRequest.Create(UnifiedUpdate.Server + "/");
            request.Method = "HEAD"; request.Timeout = 15000;
            // An HTTP error status still proves the server answered, so its response is closed and
            // the row is Ok.
            try { using (request.GetResponse()) { } }
            catch (WebException ex) when (ex.Response != null) { ex.Response.Close(); }
            catch (WebException ex) { return Row(DiagnosticLevel.Error, "سرور به‌روزرسانی پاسخ نداد: " + ex.Message, "اینترنت، DNS، پروکسی و فایروال را بررسی کنید."); }
            return Row(DiagnosticLevel.Ok, "سرور به‌روزرسانی در دسترس است.");
        }

        static DiagnosticResult DiskRow()
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            // 1073741824 is 2^30 bytes, so 3221225472 free bytes shows as 3.0; below 2.0 the row
            // is a warning.
            double free = drive.AvailableFreeSpace / 1073741824.0;
            string finding = free.ToString("0.0") + " گیگابایت روی درایو " + drive.Name + " آزاد است.";
            return free < 2 ? Row(DiagnosticLevel.Warning, finding, "چند گیگابایت فضا آزاد کنید.") : Row(DiagnosticLevel.Ok, finding);
        }

        internal static FileStream OpenShared(string path) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }

        /// <summary>Zip entry name → path of each *.log in the logs folder of an InstallLocation or of the client's data folders.</summary>
        internal static Dictionary<string, string> ClientLogFiles()
        {
            var folders = FindInstalledApplicationsStrict().Select(i => i.InstallLocation).Where(f => !string.IsNullOrWhiteSpace(f))
                .Concat(new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData }.Select(f => Path.Combine(Environment.GetFolderPath(f), "MilelixDesk")));
            // The index prefix keeps keys unique when two folders hold logs with the same name,
            // for example logs/1-client.log and logs/2-client.log; without it ToDictionary would
            // throw.
            return folders.Select(f => Path.Combine(f, "logs")).Distinct(StringComparer.OrdinalIgnoreCase).Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.log")).Select((f, i) => new[] { "logs/" + (i + 1) + "-" + Path.GetFileName(f), f }).ToDictionary(e => e[0], e => e[1]);
        }
    }

    internal static class UnifiedReport
    {
        internal static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports"); } }

        /// <summary>
        /// The advice line and its label appear only when advice is present.
        /// </summary>
        internal static string Detail(DiagnosticResult row) { return row.Finding + (string.IsNullOrEmpty(row.Advice) ? "" : "\r\nراهکار: " + row.Advice); }

        /// <summary>A new report folder: summary of the outcome, the run log and the scan package.</summary>
        internal static string Save(UnifiedOutcome outcome, string runLog)
        {
            string folder = MilelixDataFiles.NewPrivateFolder("Report", Root);
            // The "o" format includes the UTC offset, so the report time is unambiguous.
            var text = new StringBuilder("گزارش ابزار پشتیبانی درسان‌دسک\r\nزمان: " + DateTimeOffset.Now.ToString("o") + "\r\nنسخه نصب‌شده: " + (outcome.CurrentVersion ?? "نامشخص") + "\r\nنسخه سرور: " + (outcome.AvailableVersion ?? "نامشخص") + "\r\nوضعیت: " + (outcome.Completed ? "کامل شد" : "کامل نشد") + "\r\n");
            if (!string.IsNullOrEmpty(outcome.Error)) text.Append("خطا: " + outcome.Error + "\r\n");
            if (outcome.Blocked) text.Append("نصب الزامی کامل نشد؛ تا نصب نسخه تازه، درسان‌دسک قابل استفاده نیست.\r\n");
            if (outcome.RestartRequired) text.Append("برای تکمیل نصب، ویندوز را راه‌اندازی مجدد کنید.\r\n");
            foreach (var part in new Dictionary<string, IEnumerable<string>> { { "اصلاح‌شده", outcome.Repairs }, { "سالم", outcome.Healthy }, { "نیازمند بررسی", outcome.Attention } })
                text.Append("\r\n" + part.Key + ":\r\n" + string.Concat(part.Value.Select(line => "- " + line.Replace("\r\n", " • ") + "\r\n")));
            File.WriteAllText(Path.Combine(folder, "خلاصه-نتیجه.txt"), text.ToString(), DiagnosticEngine.Utf8);
            // A missing run log or scan package is skipped rather than failing the report.
            if (File.Exists(runLog)) File.Copy(runLog, Path.Combine(folder, "گزارش-عملیات.txt"));
            if (outcome.Scan != null && File.Exists(outcome.Scan.PackagePath)) File.Copy(outcome.Scan.PackagePath, Path.Combine(folder, "گزارش-عیب‌یابی.zip"));
            return folder;
        }

        /// <summary>One zip on the desktop: the report folder and the client's logs, every text with the profile path hidden.</summary>
        internal static string ExportToDesktop(string folder)
        {
            // The second-resolution timestamp plus four hex characters keeps two exports made in
            // the same second from colliding.
            string path = Path.Combine(Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)).FullName, "Milelix-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".zip");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                foreach (var file in Directory.GetFiles(folder).ToDictionary(Path.GetFileName).Concat(DiagnosticEngine.ClientLogFiles()))
                    using (FileStream source = DiagnosticEngine.OpenShared(file.Value)) Add(zip, file.Key, source);
            return path;
        }

        // Texts are redacted, a zip is copied entry by entry the same way, anything else as it is.
        static void Add(ZipArchive zip, string name, Stream source)
        {
            // The extension is lowercased so .LOG and .TXT are handled like their lowercase forms.
            string type = Path.GetExtension(name).ToLowerInvariant();
            using (Stream target = zip.CreateEntry(name).Open())
                if (type == ".zip")
                    using (var inner = new ZipArchive(source, ZipArchiveMode.Read)) using (var copy = new ZipArchive(target, ZipArchiveMode.Create))
                        foreach (ZipArchiveEntry entry in inner.Entries) using (Stream s = entry.Open()) Add(copy, entry.FullName, s);
                else if (type == ".txt" || type == ".log")
                    using (var writer = new StreamWriter(target, DiagnosticEngine.Utf8)) writer.Write(SupportRedactor.Redact(new StreamReader(source).ReadToEnd(), new string[0], Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
                else source.CopyTo(target);
        }
    }

    internal static class SupportRedactor
    {
        /// <summary>Each non-empty secret and the profile path (any case, either slash, JSON-escaped) hidden.</summary>
        internal static string Redact(string text, string[] secrets, string profile)
        {
            text = text ?? string.Empty;
            // Empty secrets are skipped because string.Replace throws on an empty old value.
            // Secrets are matched ordinally and case-sensitively.
            foreach (string secret in (secrets ?? new string[0]).Where(s => !string.IsNullOrEmpty(s))) text = text.Replace(secret, "[پنهان]");
            if (!string.IsNullOrEmpty(profile))
                foreach (string form in new[] { profile.Replace("\\", "\\\\"), profile, profile.Replace('\\', '/') }.Distinct())
                    text = Regex.Replace(text, Regex.Escape(form), "%USERPROFILE%", RegexOptions.IgnoreCase);
            return text;
        }
    }
}
