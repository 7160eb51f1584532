using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaVia.Tests
{
    /// <summary>Registers a client the way its installer does: an uninstall entry in (Mono's) registry and a product-named exe with a file version (a copy of the version server stub, 3.3.1, which exits at once when started).</summary>
    internal static class TestClient
    {
        internal const string Uninstall = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        internal static string Install(string entry = "TestMilelixDesk", string displayVersion = "3.3.1", string folder = null, bool withExe = true)
        {
            folder = folder ?? Path.Combine(Path.GetTempPath(), "MilelixDesk-" + Guid.NewGuid().ToString("N"));
            if (withExe) { Directory.CreateDirectory(folder); File.Copy(typeof(VersionStub.VersionServer).Assembly.Location, Path.Combine(folder, "MilelixDesk.exe"), true); }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + entry))
            { key.SetValue("DisplayName", "MilelixDesk"); key.SetValue("DisplayVersion", displayVersion); key.SetValue("InstallLocation", folder); key.SetValue("UninstallString", "\"" + Path.Combine(folder, "uninstall.exe") + "\""); }
            return folder;
        }
        internal static void RemoveAll()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Uninstall, true))
                if (key != null) foreach (string name in key.GetSubKeyNames()) if (name.StartsWith("TestMilelix", StringComparison.OrdinalIgnoreCase)) key.DeleteSubKeyTree(name);
        }
    }
}
