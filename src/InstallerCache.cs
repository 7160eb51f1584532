using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace PrilaVia
{
    /// <summary>HEAD and download of the installer address (HttpWebRequest, redirects followed).</summary>
    internal sealed class InstallerHttpTransport
    {
        private readonly int timeout;
        internal InstallerHttpTransport(int timeoutMs) { timeout = timeoutMs; }
        /// <summary>
        /// The same limit applies to the response wait and to each read. An error status makes
        /// GetResponse throw.
        /// </summary>
        private HttpWebResponse Send(string url, string method) { HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url); request.Method = method; request.Timeout = timeout; request.ReadWriteTimeout = timeout; return (HttpWebResponse)request.GetResponse(); }

        internal InstallerCacheRecord Head(string url)
        {
            // ResponseUri is the address after redirects. Missing validators become empty strings,
            // and Acquire treats an empty value as absent. Length is -1 when the server sends no
            // length.
            using (HttpWebResponse response = Send(url, "HEAD"))
                return new InstallerCacheRecord { FinalAddress = response.ResponseUri.AbsoluteUri, ETag = response.Headers[HttpResponseHeader.ETag] ?? string.Empty, LastModified = response.Headers[HttpResponseHeader.LastModified] ?? string.Empty, Length = response.ContentLength };
        }

        internal void Download(string url, string path, Action<int> progress)
        {
            using (HttpWebResponse response = Send(url, "GET"))
            using (Stream input = response.GetResponseStream())
            using (FileStream output = File.Create(path))
            {
                // Total is -1 when the length is unknown, which keeps the percent at 0.
                byte[] buffer = new byte[81920]; long total = response.ContentLength, done = 0; int read, last = -1;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read); done += read;
                    // The multiplication is done in long, so large files do not overflow. For
                    // example, 40 MB done of 80 MB gives 50.
                    int percent = total > 0 ? (int)(done * 100 / total) : 0;
                    // Progress is reported only when the whole percent changes, at most 101 times.
                    if (percent != last) { last = percent; progress(percent); }
                }
            }
        }
    }

    /// <summary>One cached installer: final address, hash and the server's validators (key=value lines).</summary>
    internal sealed class InstallerCacheRecord
    {
        internal string FinalAddress, Sha256, ETag, LastModified; internal long Length;
        internal void Save(string path) { File.WriteAllLines(path, new[] { "FinalAddress=" + FinalAddress, "Sha256=" + Sha256, "ETag=" + ETag, "LastModified=" + LastModified, "Length=" + Length }); }
        internal static InstallerCacheRecord Load(string path)
        {
            if (!File.Exists(path)) return null;
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Lines are split at the first '=', so values may contain '='. Lines with no key are
            // ignored, and a repeated key keeps its last value.
            foreach (string line in File.ReadAllLines(path)) { int at = line.IndexOf('='); if (at > 0) values[line.Substring(0, at)] = line.Substring(at + 1); }
            Func<string, string> get = key => { string value; return values.TryGetValue(key, out value) ? value : string.Empty; };
            // A missing or unparsable length stays 0.
            long length; long.TryParse(get("Length"), out length);
            return new InstallerCacheRecord { FinalAddress = get("FinalAddress"), Sha256 = get("Sha256"), ETag = get("ETag"), LastModified = get("LastModified"), Length = length };
        }
    }

    /// <summary>The installer at its working path, held open read-only so the validated file cannot be swapped.</summary>
    internal sealed class InstallerAcquisition : IDisposable
    {
        internal InstallerCacheRecord Record; internal bool Reused; internal string ValidationMethod, CachePath;
        private readonly FileStream stream; private readonly string cacheFile, recordFile;
        internal InstallerAcquisition(FileStream stream, string cacheFile, string recordFile) { this.stream = stream; this.cacheFile = cacheFile; this.recordFile = recordFile; }

        /// <summary>true: keep the validated download and its record for the next run; false: drop the cached copy.</summary>
        internal void CommitValidated(bool valid)
        {
            // The old record is deleted first, so if the copy below fails no record points at a
            // partly written cache file. Load then returns null and the next run downloads.
            Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)); File.Delete(recordFile);
            if (!valid) { File.Delete(cacheFile); CachePath = null; return; }
            if (!Reused)
            {
                // The cache is filled from the held handle, not from the path, so it receives
                // exactly the bytes that were validated.
                stream.Position = 0;
                using (FileStream output = File.Create(cacheFile)) stream.CopyTo(output);
            }
            // The record is written only after its file is complete.
            Record.Save(recordFile); CachePath = cacheFile;
        }

        public void Dispose() { stream.Dispose(); }
    }

    internal static class InstallerCache
    {
        internal static string DefaultRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Milelix", "Unified", "InstallerCache"); } }

        /// <summary>Puts the installer of url at installerPath: the cached copy when the server still names the same file, else a download.</summary>
        internal static InstallerAcquisition Acquire(string url, string installerPath, string root, InstallerHttpTransport transport, Action<int, string> progress, Action<string> log)
        {
            // The key is the 64-character uppercase hex SHA-256 of the URL, so each address has
            // its own pair of cache files.
            string key; using (SHA256 sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", string.Empty);
            string cacheFile = Path.Combine(root, key + ".bin"), recordFile = Path.Combine(root, key + ".txt");
            // A failed HEAD throws out of Acquire before the cache is touched.
            InstallerCacheRecord server = transport.Head(url), cached = InstallerCacheRecord.Load(recordFile);
            log("Installer HEAD; finalHost=" + new Uri(server.FinalAddress).Host + "; length=" + server.Length + "; etag=" + server.ETag + "; lastModified=" + server.LastModified);
            string method = null;
            if (cached != null && File.Exists(cacheFile))
            {
                // When the server sends an ETag, only the ETag decides. Without one, both
                // Last-Modified and Length must match. With neither, the installer is always
                // downloaded.
                if (server.ETag.Length > 0) method = server.ETag == cached.ETag ? "ETag" : null;
                else if (server.LastModified.Length > 0 && server.LastModified == cached.LastModified && server.Length == cached.Length) method = "Last-Modified";
                log("Cached installer " + (method == null ? "is stale" : "matches by " + method) + ".");
            }
            // The loop runs at most twice: the second pass has no method, and a download is always
            // accepted.
            while (true)
            {
                if (method != null) { File.Copy(cacheFile, installerPath, true); progress(45, "فایل ذخیره‌شده با نسخه سرور یکی است."); }
                else transport.Download(server.FinalAddress, installerPath, percent => progress(5 + percent * 40 / 100, "در حال دریافت نصب‌کننده... " + percent + "٪"));
                // The file is opened before hashing and shared only for reading, so it cannot be
                // rewritten between the hash and its use. The acquisition owns and disposes this
                // handle.
                FileStream stream = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                server.Sha256 = MilelixDeskUpdater.ComputeSha256(installerPath);
                // A reused copy must match the recorded hash. A record without a hash fails this
                // check and leads to a download. A non-null method implies the cached record is
                // not null.
                if (method == null || server.Sha256 == cached.Sha256)
                {
                    log(method == null ? "Installer downloaded; bytes=" + stream.Length : "Cached installer reused; sha256 verified.");
                    return new InstallerAcquisition(stream, cacheFile, recordFile) { Record = server, Reused = method != null, ValidationMethod = method ?? "Download" };
                }
                stream.Dispose(); log("Cached installer hash no longer matches its record; downloading."); method = null;
            }
        }

    }

    internal static class MilelixMsiLogging
    {
        internal static string CreateLogPath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "MsiLogs");
            Directory.CreateDirectory(folder);
            // Invariant culture keeps the timestamp digits ASCII. Eight hex characters keep names
            // unique within one second.
            return Path.Combine(folder, "msi-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".log");
        }

        /// <summary>
        /// /qn runs msiexec silently. /norestart and REBOOT=ReallySuppress stop it from rebooting,
        /// and /L*V writes a verbose log to the given path.
        /// </summary>
        internal static string InstallArguments(string installer, string log) { return "/i " + MilelixDeskUpdater.QuoteWindowsArgument(installer) + " /qn /norestart REBOOT=ReallySuppress /L*V " + MilelixDeskUpdater.QuoteWindowsArgument(log); }

        /// <summary>Advice for the usual msiexec exit codes; empty for others.</summary>
        internal static string FailureGuidance(int exitCode)
        {
            // Each text starts with a blank line because it is appended after an error message.
            switch (exitCode)
            {
                case 1602: return "\r\n\r\nراهکار: نصب لغو شد (1602). عملیات را دوباره اجرا کنید و پنجره نصب را نبندید.";
                case 1603: return "\r\n\r\nراهکار: Windows Installer با خطای کلی متوقف شد (1603). ویندوز را راه‌اندازی دوباره و نصب را تکرار کنید؛ اگر باز هم شد، گزارش تفصیلی نصب را برای پشتیبانی بفرستید.";
                case 1618: return "\r\n\r\nراهکار: نصب دیگری در حال اجراست (1618). صبر کنید تا آن نصب یا Windows Update تمام شود، سپس دوباره تلاش کنید.";
                case 1619: return "\r\n\r\nراهکار: بسته نصب باز نشد (1619). دوباره اجرا کنید تا فایل از نو کنترل و در صورت نیاز دریافت شود.";
                case 1625: return "\r\n\r\nراهکار: سیاست‌های ویندوز این نصب را مسدود کرده‌اند (1625). مدیر شبکه باید اجازه نصب را صادر کند.";
                case 1638: return "\r\n\r\nراهکار: نسخه دیگری از dalmeza‌دسک هنوز نصب است (1638). با " + MilelixButtonNumbers.Ref(MilelixButtonId.FullUninstall) + " نسخه‌های قبلی را حذف و سپس دوباره نصب کنید.";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// The log is mentioned only if msiexec actually created it.
        /// </summary>
        internal static string LogDescription(string path) { return File.Exists(path) ? "\r\nگزارش تفصیلی نصب: " + path : string.Empty; }
    }

    internal static class MaintenanceSecurity
    {
        internal static void RequireAdministrator() { if (!UnifiedProgram.IsAdmin()) throw new UnauthorizedAccessException("این عملیات به دسترسی مدیر (Administrator) نیاز دارد؛ ابزار را با «Run as administrator» اجرا کنید."); }
    }
}
