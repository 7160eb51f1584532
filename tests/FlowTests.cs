using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using VersionStub;
using Xunit;

namespace PrilaVia.Tests
{
    public class FlowTests
    {
        /// <summary>
        /// Walks up from the test binaries until a folder containing stubs is found.
        /// </summary>
        internal static string Releases() { var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent; return Path.Combine(dir.FullName, "stubs", "VersionServer", "releases"); }

        static T AgainstStub<T>(Func<VersionServer, T> run)
        {
            using (VersionServer server = VersionServer.Start(0, Releases()))
            {
                // UnifiedUpdate.Server reads this variable, so the flow talks to the stub. It is
                // cleared and test clients removed in finally, so later tests start clean.
                Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", server.Address);
                try { return run(server); } finally { Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", null); TestClient.RemoveAll(); }
            }
        }

        /// <summary>Every form of the tests lives on one UI thread, as in the program.</summary>
        static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();
        static readonly Thread ui = StartUi();
        /// <summary>
        /// STA, because WinForms forms need it; a single thread so every form shares it as in the
        /// program.
        /// </summary>
        static Thread StartUi() { var thread = new Thread(() => { foreach (Action work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true }; thread.SetApartmentState(ApartmentState.STA); thread.Start(); return thread; }
        static void OnUiThread(Action body)
        {
            Exception failure = null; var done = new ManualResetEventSlim();
            uiWork.Add(() => { try { body(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
            // Failures are captured on the UI thread and rethrown here so xunit reports them; the
            // wait is capped at 3 minutes.
            Assert.True(done.Wait(180000)); if (failure != null) throw failure;
        }

        [Fact]
        public void OutcomeFillsNumberedColouredRowsAndDetailsToggle()
        {
            OnUiThread(() =>
            {
                var form = new UnifiedForm(false);
                form.Show();
                var outcome = new UnifiedOutcome();
                outcome.Repairs.Add("ساعت ویندوز: اصلاح شد"); outcome.Repairs.Add("ساعت ویندوز: اصلاح شد"); outcome.Healthy.Add("فایروال ویندوز: سالم"); outcome.Warnings.Add("سرویس و اجرا: سرویس پیدا نشد");
                form.ShowOutcome(outcome);
                var rows = form.Results.Rows.Cast<DataGridViewRow>().ToList();
                // Four entries but only three rows: the two identical repair lines must end up in
                // one row.
                Assert.Equal(new[] { "1 اصلاح خودکار 1", "2 بررسی 1", "3 پیگیری 1" }, rows.Select(r => r.Cells[0].Value + " " + r.Cells[1].Value));
                // Repairs and healthy checks are green and warnings orange.
                Assert.Equal(new[] { Color.DarkGreen, Color.DarkGreen, Color.DarkOrange }, rows.Select(r => r.Cells[2].Style.ForeColor));
                Control detail = form.Controls.Find("Detail", true)[0];
                form.ToggleDetails(); Assert.True(detail.Visible);
                form.ToggleDetails(); Assert.False(detail.Visible);
                form.Close();
            });
        }

        [Fact]
        public void RunFromStartWithoutClientEndsBlockedAtInstallStep()
        {
            TestClient.RemoveAll();
            AgainstStub(server =>
            {
                List<string> grid = null; string status = null;
                OnUiThread(() =>
                {
                    var form = new UnifiedForm(true);
                    var timer = new System.Windows.Forms.Timer { Interval = 200 };
                    // Polls every 200 ms; the run button showing the re-run caption marks the end
                    // of the run, and only then are the grid and status copied and the form
                    // closed.
                    timer.Tick += delegate { if (form.RunButton.Text != "اجرای دوباره") return; timer.Stop(); grid = form.Results.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value + " | " + r.Cells[2].Value + " | " + r.Cells[3].Value).ToList(); status = form.Status.Text; form.Close(); };
                    timer.Start(); Application.Run(form);
                });
                Assert.Contains(grid, r => r.StartsWith("نتیجه نهایی | ناموفق | ") && r.Contains("فقط در ویندوز"));
                Assert.Contains("فقط در ویندوز", status);
                Assert.Contains(grid, r => r.StartsWith("گزارش نتیجه | ذخیره شد"));
                // Removes the report zips the run left on the desktop.
                foreach (string zip in grid.Select(r => Regex.Match(r, "Milelix-Report-[^ ]+\\.zip").Value).Where(z => z.Length > 0)) File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), zip));
                return 0;
            });
        }

        [Fact]
        public void RunWithClientAtServerVersionGoesOnToEveryStepAndRetriesWhenServerIsDown()
        {
            var reports = new List<string>();
            string log = Path.GetTempFileName();
            var ops = new NativeUnifiedOperations(() => null, (stage, status, detail) => reports.Add(stage + " | " + status + " | " + detail), (p, t) => { }, log);
            UnifiedOutcome outcome = AgainstStub(server => { TestClient.Install(); return UnifiedFlow.Run(ops); });
            Assert.True(outcome.Completed);
            Assert.Contains("نسخه نصب‌شده با نسخه اعلام‌شده سرور یکسان است.", outcome.Healthy);
            foreach (string stage in new[] { "نسخه‌های قدیمی", "فایروال ویندوز", "سرویس و اجرا" }) Assert.Contains(reports, r => r.StartsWith(stage + " | "));
            Assert.NotEmpty(outcome.Scan.Results);
            // The log file passed to the operations must record the detection step.
            Assert.Contains("شناسایی | انجام شد", File.ReadAllText(log));

            reports.Clear();
            // Nothing listens on loopback port 1, so the check fails with a connection error that
            // IsTransient treats as a retry case.
            Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", "http://127.0.0.1:1");
            try { TestClient.Install(); outcome = UnifiedFlow.Run(ops); } finally { Environment.SetEnvironmentVariable("MILELIX_UPDATE_SERVER", null); TestClient.RemoveAll(); }
            Assert.Contains(reports, r => r.StartsWith("به‌روزرسانی | تلاش دوباره"));
            Assert.Contains(outcome.Warnings, w => w.StartsWith("به‌روزرسانی: بررسی به‌روزرسانی کامل نشد"));
        }
    }
}
