using System;

namespace PrilaVia
{
    internal sealed partial class DiagnosticEngine
    {
        internal DiagnosticRun Run(Action<int, string, DiagnosticResult> progress) { throw new NotImplementedException(); }
    }
    internal static class UnifiedReport
    {
        internal static string Detail(DiagnosticResult row) { throw new NotImplementedException(); }
        internal static string Save(UnifiedOutcome outcome, string runLog) { throw new NotImplementedException(); }
        internal static string ExportToDesktop(string folder) { throw new NotImplementedException(); }
    }
    internal static class SupportRedactor { internal static string Redact(string text, string[] secrets, string profile) { throw new NotImplementedException(); } }
}
