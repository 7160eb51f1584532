using System.Linq;
using Xunit;
namespace PrilaVia.Tests
{
    public class SmokeTests { [Fact] public void Finds() { try { string f = TestClient.Install(); var all = DiagnosticEngine.FindInstalledApplicationsStrict(); Assert.Single(all); Assert.Equal(f, all[0].InstallLocation); Assert.EndsWith("MilelixDesk.exe", new NativeMilelixServiceSetup(t => { }).FindExecutable(true)); System.Console.WriteLine(all[0].RegistryKey + " " + System.Diagnostics.FileVersionInfo.GetVersionInfo(f + "/MilelixDesk.exe").ProductVersion); } finally { TestClient.RemoveAll(); } } }
}
