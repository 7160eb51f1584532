using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace PrilaVia
{
    /// <summary>Installed version, the version server's answer and the install plan built from it.</summary>
    internal static class UnifiedUpdate
    {
        /// <summary>
        /// Only these statuses, plus HTTP 5xx in IsTransient, count as transient; every other
        /// WebException status, and 4xx replies, is treated as a permanent failure.
        /// </summary>
        static readonly WebExceptionStatus[] TransientStatus = { WebExceptionStatus.Timeout, WebExceptionStatus.ConnectFailure, WebExceptionStatus.NameResolutionFailure, WebExceptionStatus.ConnectionClosed, WebExceptionStatus.ReceiveFailure, WebExceptionStatus.SendFailure, WebExceptionStatus.KeepAliveFailure, WebExceptionStatus.ProxyNameResolutionFailure };

        internal static string Server { get { string server = Environment.GetEnvironmentVariable("MILELIX_UPDATE_SERVER"); return string.IsNullOrWhiteSpace(server) ? "https://downloads.example" : server.Trim().TrimEnd('/'); } }
        internal static bool TargetX64 { get; set; }

        internal static string Request(string current, string osVersion, bool x64, string id)
        {
            // Every value is escaped; id is left out entirely when blank, and arch uses the same
            // "x86_64"/"x86" labels as CreatePlan.
            return Server + "/api/version?current=" + Uri.EscapeDataString(current) + "&os=" + Uri.EscapeDataString(osVersion) + "&arch=" + (x64 ? "x86_64" : "x86") + (string.IsNullOrWhiteSpace(id) ? "" : "&id=" + Uri.EscapeDataString(id));
        }

        /// <summary>GET the version reply; a Date header more than 5 minutes off the local clock means the clock is wrong.</summary>
        internal static UnifiedVersionResponse Check(string request)
        {
            var web = (HttpWebRequest)WebRequest.Create(request);
            // Timeout bounds GetResponse and ReadWriteTimeout bounds reading the body, both at 15
            // s.
            web.Timeout = web.ReadWriteTimeout = 15000;
            using (var reply = (HttpWebResponse)web.GetResponse())
            {
                DateTime date;
                // A missing or unparseable Date header skips the check. The skew is tested before
                // the body is read, so a wrong clock is reported even when the body is bad;
                // exactly 5 minutes still passes.
                if (DateTime.TryParse(reply.Headers[HttpResponseHeader.Date], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out date) && Math.Abs((date - DateTime.UtcNow).TotalMinutes) > 5)
                    throw new UnifiedClockSkewException("ساعت این رایانه با ساعت سرور درسان بیش از ۵ دقیقه اختلاف دارد (ساعت سرور: " + date.ToString("u") + ").");
                UnifiedVersionResponse response;
                using (Stream body = reply.GetResponseStream()) response = (UnifiedVersionResponse)new DataContractJsonSerializer(typeof(UnifiedVersionResponse)).ReadObject(body);
                // A blank version is rejected here because ParseVersion would turn it into 0.0.0
                // and NeedsUpdate would silently report no update.
                if (response == null || string.IsNullOrWhiteSpace(response.version)) throw new InvalidDataException("پاسخ سرور درسان نسخه‌ای اعلام نکرد.");
                return response;
            }
        }

        /// <summary>Timeouts, connection and name-resolution failures and HTTP 5xx, anywhere in the inner exceptions.</summary>
        internal static bool IsTransient(Exception ex)
        {
            // Walks the whole InnerException chain, so a wrapped timeout or socket error still
            // counts.
            for (; ex != null; ex = ex.InnerException)
            {
                var web = ex as WebException; var reply = web == null ? null : web.Response as HttpWebResponse;
                // A ProtocolError counts only when a response is attached and its status is 500 or
                // above.
                if (ex is TimeoutException || ex is SocketException || web != null && (TransientStatus.Contains(web.Status) || web.Status == WebExceptionStatus.ProtocolError && reply != null && (int)reply.StatusCode >= 500)) return true;
            }
            return false;
        }

        /// <summary>The first version in the text as major.minor.build (a missing build counts as 0, a revision is dropped, as NormalizeVersion does to the installed version); 0.0.0 when unreadable.</summary>
        internal static Version ParseVersion(string text)
        {
            Version version;
            if (!DiagnosticEngine.TryParseMilelixVersion(text, out version)) return new Version(0, 0, 0);
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build));
        }
        internal static string NormalizeVersion(string text) { Version version = ParseVersion(text); return version.Major + "." + version.Minor + "." + version.Build; }
        /// <summary>
        /// Strictly greater: an equal server version needs no update, while an unreadable installed
        /// version is 0.0.0, so any readable server version wins.
        /// </summary>
        internal static bool NeedsUpdate(string current, UnifiedVersionResponse response) { return ParseVersion(response.version) > ParseVersion(current); }
        /// <summary>
        /// ProductVersion can itself be null when the file has no version resource.
        /// </summary>
        internal static string ReadInstalledVersion(string exe) { return exe == null || !File.Exists(exe) ? null : FileVersionInfo.GetVersionInfo(exe).ProductVersion; }

        /// <summary>The PE header's machine field: 0x8664 is x64, 0x14c is x86; null when unreadable.</summary>
        internal static bool? ExecutableIs64(string exe)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(exe)))
                {
                    // Offset 0x3C holds the file offset of the "PE\0\0" signature, read
                    // little-endian as 0x4550; the machine field follows it directly. A short or
                    // missing file throws and gives null.
                    reader.BaseStream.Position = 0x3C;
                    reader.BaseStream.Position = reader.ReadInt32();
                    if (reader.ReadUInt32() != 0x4550) return null;
                    ushort machine = reader.ReadUInt16();
                    return machine == 0x8664 ? true : machine == 0x14c ? false : (bool?)null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>The install plan for the server's release; installed entries without a safe uninstall command stay unresolved.</summary>
        internal static MilelixUpdatePlan CreatePlan(string current, UnifiedVersionResponse response)
        {
            string arch = TargetX64 ? "x86_64" : "x86";
            // E.g. version "3.4", an .msi address and an x64 target give
            // "MilelixDesk-3.4.0-x86_64.msi". PackageExtension uses the real OS bitness, not
            // TargetX64, to refuse 64-bit packages.
            var plan = new MilelixUpdatePlan { ApiValidated = true, InstallerUrl = response.url, InstallerFileName = "MilelixDesk-" + NormalizeVersion(response.version) + "-" + arch + PackageExtension(response.url, Environment.Is64BitOperatingSystem), MinimumVersion = ParseVersion(response.version), DetectedVersion = current, ArchitectureLabel = arch, RequireAuthenticodeSignature = TargetX64, AllowInstallWithoutUninstall = true };
            foreach (MilelixInstallationInfo installation in DiagnosticEngine.FindInstalledApplicationsStrict())
                (MilelixDeskUpdater.CanBuildSafeUninstallCommand(installation) ? plan.OldInstallations : plan.UnresolvedInstallations).Add(installation);
            return plan;
        }

        /// <summary>".msi" or ".exe" from the address's ext= value or its path; an x86_64 package is refused on 32-bit Windows.</summary>
        internal static string PackageExtension(string url, bool os64)
        {
            var uri = new Uri(url);
            // An ext= value in the query wins over the path's extension, with or without a leading
            // dot, e.g. "?os=windows&ext=msi" gives ".msi".
            Match ext = Regex.Match(uri.Query, "[?&]ext=\\.?([^&]*)", RegexOptions.IgnoreCase);
            // Lower-cased, so ".MSI" is accepted; an empty "ext=" yields "." and is rejected
            // below.
            string extension = (ext.Success ? "." + Uri.UnescapeDataString(ext.Groups[1].Value) : Path.GetExtension(uri.AbsolutePath)).ToLowerInvariant();
            if (extension != ".msi" && extension != ".exe") throw new InvalidOperationException("نوع فایل نصب‌کننده‌ای که سرور درسان اعلام کرد پشتیبانی نمی‌شود: " + extension);
            // A package counts as 64-bit when "x86_64" appears anywhere in the path or the query
            // has arch=x86_64; this is checked only on a 32-bit OS.
            if (!os64 && (uri.AbsolutePath.IndexOf("x86_64", StringComparison.OrdinalIgnoreCase) >= 0 || Regex.IsMatch(uri.Query, "[?&]arch=x86_64(&|$)", RegexOptions.IgnoreCase)))
                throw new InvalidOperationException("نصب‌کننده ۶۴ بیتی روی ویندوز ۳۲ بیتی نصب نمی‌شود.");
            return extension;
        }
    }
}
