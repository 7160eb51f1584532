using System;
using System.Collections.Generic;

namespace PrilaVia
{
    internal static class UnifiedUpdate
    {
        internal static string Server { get { string server = Environment.GetEnvironmentVariable("MILELIX_UPDATE_SERVER"); return string.IsNullOrWhiteSpace(server) ? "https://downloads.example" : server.Trim().TrimEnd('/'); } }
        internal static bool TargetX64 { get; set; }
        internal static string Request(string current, string osVersion, bool x64, string id) { throw new NotImplementedException(); }
        internal static UnifiedVersionResponse Check(string request) { throw new NotImplementedException(); }
        internal static bool IsTransient(Exception ex) { throw new NotImplementedException(); }
        internal static Version ParseVersion(string text) { throw new NotImplementedException(); }
        internal static string NormalizeVersion(string text) { throw new NotImplementedException(); }
        internal static bool NeedsUpdate(string current, UnifiedVersionResponse response) { throw new NotImplementedException(); }
        internal static string ReadInstalledVersion(string exe) { throw new NotImplementedException(); }
        internal static bool? ExecutableIs64(string exe) { throw new NotImplementedException(); }
        internal static MilelixUpdatePlan CreatePlan(string current, UnifiedVersionResponse response) { throw new NotImplementedException(); }
        internal static string PackageExtension(string url, bool os64) { throw new NotImplementedException(); }
    }
}
