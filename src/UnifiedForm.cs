/*
 * Builds one right-to-left window that runs a check-and-repair flow in the background and shows
 * each stage as a row in a grid. A tools menu offers two extra actions: resource tuning and DNS
 * restore. RunAsync, PerformanceAsync and RestoreDnsAsync share the running flag, so only one of
 * them works at a time, and each wraps its work in UnifiedFlow.Exclusive. Background code reports
 * back through AddResult and SetProgress, which re-post themselves to the UI thread, and it asks
 * for a version through the blocking AskVersion. A run writes a log under local application data,
 * saves a report from it and copies that report to the desktop; the report button then opens
 * whichever of these exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrilaVia
{
    /// <summary>
    /// Background work reaches the grid, progress bar and status label only through the callbacks
    /// handed to NativeUnifiedOperations, or through the awaited continuations on the UI thread.
    /// </summary>
    internal sealed class UnifiedForm : Form
    {
        internal readonly Button RunButton;
        internal readonly DataGridView Results;
        internal readonly Label Status;
        readonly ProgressBar progress;
        readonly TextBox detail;
        readonly Button reportButton;
        readonly Button detailsButton;
        readonly Button toolsButton;
        readonly TableLayoutPanel root;
        /// <summary>
        /// Set by the caller after construction and read only by the Shown handler, and only when
        /// autoRun is false.
        /// </summary>
        internal bool AutoRestoreDns;
        readonly ToolStripMenuItem dnsRestore;
        /// <summary>
        /// Blocks a second action from starting and cancels window closing while any of the three
        /// actions is in progress.
        /// </summary>
        bool running;
        bool detailsOpen;
        /// <summary>
        /// Path of the current log file: set by RunAsync, or created lazily by RecordOperation for
        /// tool actions; whether the report button is enabled depends on it.
        /// </summary>
        string runLog;
        /// <summary>
        /// SaveReport tests this with Directory.Exists, so it is expected to be a folder;
        /// desktopReport is a file and takes priority over it.
        /// </summary>
        string savedReport;
        string desktopReport;
        UnifiedOutcome outcome;
        /// <summary>
        /// Maps a stage name to its grid row so a repeated AddResult for the same stage updates
        /// that row instead of adding one; it is cleared wherever Results.Rows is cleared.
        /// </summary>
        readonly Dictionary<string, DataGridViewRow> rows = new Dictionary<string, DataGridViewRow>();

        internal UnifiedForm(bool autoRun)
        {
            Text = "dalmeza | نصب و پشتیبانی یکپارچه 3.3.1";
            Name = "MilelixUnified";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1080, 760);
            MinimumSize = new Size(720, 540);
            Font = MilelixTheme.UiFont(10F, FontStyle.Regular);
            BackColor = MilelixTheme.Page;
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            AutoScaleMode = AutoScaleMode.Dpi;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

            // The eight rows hold header, status, flow strip, grid, detail box, progress, buttons
            // and footer, in that order.
            root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(20, 14, 20, 12) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var size in new[] { 78F, 64F, 42F, 0F, 0F, 28F, 62F, 24F })
            {
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, size));
            }
            // The grid row takes all remaining height; the detail row stays at height 0 until
            // ToggleDetails resizes it.
            root.RowStyles[3] = new RowStyle(SizeType.Percent, 100F);
            Controls.Add(root);

            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = MilelixTheme.Card, Padding = new Padding(16, 8, 16, 8) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            header.Controls.Add(new Label { Text = "نصب و پشتیبانی dalmeza", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = MilelixTheme.UiFont(14F, FontStyle.Bold), ForeColor = MilelixTheme.Ink }, 0, 0);
            header.Controls.Add(new Label { Text = "MILELIX DESK\r\nv3.3.1", Dock = DockStyle.Fill, RightToLeft = RightToLeft.No, TextAlign = ContentAlignment.MiddleRight, Font = MilelixTheme.UiFont(10F, FontStyle.Bold), ForeColor = MilelixTheme.AccentText }, 1, 0);
            root.Controls.Add(header, 0, 0);

            Status = new Label { Name = "Status", Dock = DockStyle.Fill, Text = "آماده برای شروع\r\n«اجرا» را بزنید؛ نسخه، شبکه و سرویس dalmeza‌دسک خودکار بررسی می‌شوند.", TextAlign = ContentAlignment.MiddleLeft, ForeColor = MilelixTheme.Ink, AutoEllipsis = true };
            root.Controls.Add(Status, 0, 1);
            var flow = new Label { Dock = DockStyle.Fill, Text = "۱  شناسایی   ←   ۲  شبکه   ←   ۳  نسخه و نصب   ←   ۴  بررسی و اجرا", TextAlign = ContentAlignment.MiddleCenter, BackColor = MilelixTheme.AccentSoft, ForeColor = MilelixTheme.AccentText };
            root.Controls.Add(flow, 0, 2);

            Results = new DataGridView { Name = "Results", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AllowUserToResizeRows = false, EnableHeadersVisualStyles = false, ColumnHeadersHeight = 40, RowTemplate = { Height = 40 }, AutoGenerateColumns = false, Margin = new Padding(0, 12, 0, 0) };
            Results.ColumnHeadersDefaultCellStyle.BackColor = MilelixTheme.GridHeader;
            Results.ColumnHeadersDefaultCellStyle.Font = MilelixTheme.UiFont(10F, FontStyle.Bold);
            Results.DefaultCellStyle.SelectionBackColor = MilelixTheme.AccentSoft;
            Results.DefaultCellStyle.SelectionForeColor = MilelixTheme.Ink;
            Results.DefaultCellStyle.Padding = new Padding(5);
            Results.GridColor = MilelixTheme.GridLine;
            // The fill weights add up to 100, so the detail column gets about 54 percent of the
            // width once each column's minimum is met.
            AddColumn("number", "ردیف", 7F, 60);
            AddColumn("stage", "بخش", 22F, 110);
            AddColumn("status", "وضعیت", 17F, 100);
            AddColumn("detail", "نتیجه بررسی", 54F, 180);
            // Attached before the detail box exists, which is why ShowDetail checks detail for
            // null.
            Results.SelectionChanged += (sender, e) => ShowDetail();
            root.Controls.Add(Results, 0, 3);

            detail = new TextBox { Name = "Detail", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Visible = false, Margin = new Padding(0, 8, 0, 0) };
            root.Controls.Add(detail, 0, 4);

            progress = new ProgressBar { Dock = DockStyle.Fill, Height = 9, Margin = new Padding(0, 12, 0, 4) };
            root.Controls.Add(progress, 0, 5);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
            RunButton = Button("اجرا", 135, true);
            RunButton.Name = "Run";
            RunButton.Click += async delegate { await RunAsync(); };
            reportButton = Button("گزارش نتیجه", 135, false);
            reportButton.Enabled = false;
            reportButton.Click += delegate { SaveReport(); };
            detailsButton = Button("جزئیات", 95, false);
            detailsButton.Click += delegate { ToggleDetails(); };
            toolsButton = Button("ابزارها", 100, false);
            var menu = new ContextMenuStrip { RightToLeft = RightToLeft.Yes, Font = MilelixTheme.UiFont(10F, FontStyle.Regular) };
            var performance = new ToolStripMenuItem("آزادسازی RAM و تنظیم اولویت CPU");
            performance.Click += async delegate { await PerformanceAsync(); };
            menu.Items.Add(performance);
            // HasBackup is re-read each time the menu opens and after every run or restore, so the
            // item follows the current backup state.
            dnsRestore = new ToolStripMenuItem("بازگردانی تغییر DNS") { Enabled = MilelixDnsRepair.HasBackup };
            dnsRestore.Click += async delegate { await RestoreDnsAsync(); };
            menu.Items.Add(dnsRestore);
            toolsButton.Click += delegate
            {
                dnsRestore.Enabled = MilelixDnsRepair.HasBackup;
                // A negative Y equal to the menu's preferred height makes the menu open above the
                // button rather than below it.
                menu.Show(toolsButton, new Point(0, -menu.PreferredSize.Height));
            };
            buttons.Controls.AddRange(new Control[] { RunButton, reportButton, detailsButton, toolsButton });
            root.Controls.Add(buttons, 0, 6);

            root.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "تنظیمات و اتصال‌های ذخیره‌شده هنگام نصب پشتیبان‌گیری می‌شوند.", ForeColor = MilelixTheme.Muted, TextAlign = ContentAlignment.MiddleLeft, Font = MilelixTheme.UiFont(9F, FontStyle.Regular), AutoEllipsis = true }, 0, 7);

            FormClosing += (sender, e) =>
            {
                if (running)
                {
                    // Cancelling here keeps the window open until the running action's finally
                    // block clears the flag.
                    e.Cancel = true;
                    Status.Text = "عملیات در حال اجراست؛ پس از پایان می‌توانید پنجره را ببندید.";
                }
            };
            // autoRun wins; AutoRestoreDns is only honoured when no automatic run was requested,
            // so at most one action starts on show.
            Shown += async delegate { if (autoRun) await RunAsync(); else if (AutoRestoreDns) await RestoreDnsAsync(); };
        }

        void AddColumn(string name, string label, float weight, int minimum)
        {
            // SortMode lets the user sort columns; rows keeps direct row references, so later
            // updates still reach the right row after a sort.
            Results.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = label, FillWeight = weight, MinimumWidth = minimum, SortMode = DataGridViewColumnSortMode.Automatic });
        }

        static Button Button(string text, int width, bool primary)
        {
            var button = new Button { Text = text, Width = width, Height = 43, FlatStyle = FlatStyle.Flat, BackColor = primary ? MilelixTheme.Accent : Color.White, ForeColor = primary ? Color.White : MilelixTheme.Ink, Cursor = Cursors.Hand, Margin = new Padding(6, 0, 0, 0), Font = MilelixTheme.UiFont(10F, primary ? FontStyle.Bold : FontStyle.Regular) };
            button.FlatAppearance.BorderColor = primary ? MilelixTheme.Accent : MilelixTheme.Border;
            return button;
        }

        /// <summary>
        /// Callable from any thread; BeginInvoke queues the call without waiting, and queued calls
        /// run in the order they were posted. The first call for a stage appends a row numbered
        /// rows.Count + 1, and later calls only replace its status and text. The grid shows line
        /// breaks as bullets, while Tag keeps the raw text for the detail box: "a\r\nb" displays as
        /// "a • b".
        /// </summary>
        internal void AddResult(string stage, string status, string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => AddResult(stage, status, text))); return; }
            DataGridViewRow row;
            if (!rows.TryGetValue(stage, out row))
            {
                var index = Results.Rows.Add(rows.Count + 1, stage, status, text.Replace("\r\n", " • "));
                row = Results.Rows[index];
                rows.Add(stage, row);
            }
            else
            {
                row.Cells[2].Value = status;
                row.Cells[3].Value = text.Replace("\r\n", " • ");
            }
            row.Tag = text;
            // Statuses must match these strings exactly; any other status, such as the one used
            // for the saved report, gets the muted colour.
            row.Cells[2].Style.ForeColor = status == "ناموفق" || status == "مشکل شناسایی شد" ? Color.Firebrick : status == "نیازمند بررسی" ? Color.DarkOrange : status == "سالم" || status == "انجام شد" || status == "اصلاح شد" ? Color.DarkGreen : MilelixTheme.Muted;
            // Refreshes the detail box from the selected row, which is not necessarily the row
            // just written.
            ShowDetail();
        }

        void ShowDetail()
        {
            if (detail != null && Results.SelectedRows.Count > 0) detail.Text = Convert.ToString(Results.SelectedRows[0].Tag);
        }

        internal void ShowOutcome(UnifiedOutcome result)
        {
            // Clearing rows as well as the grid restarts numbering at 1 and drops keys that would
            // otherwise point at removed rows.
            Results.Rows.Clear(); rows.Clear(); detail.Clear();
            var index = 0;
            // Repairs and Healthy are de-duplicated here, and Attention already is by its getter,
            // so a repeated item gets one row. Each group restarts at 1 with a different prefix,
            // so stage keys never collide.
            foreach (var item in result.Repairs.Distinct()) AddResult("اصلاح خودکار " + ++index, "اصلاح شد", item);
            index = 0;
            foreach (var item in result.Healthy.Distinct()) AddResult("بررسی " + ++index, "سالم", item);
            index = 0;
            foreach (var item in result.Attention) AddResult("پیگیری " + ++index, "نیازمند بررسی", item);
            // Added after the three groups, so the restart notice is always the last row.
            if (result.RestartRequired) AddResult("تکمیل نصب", "نیازمند بررسی", "نصب انجام شد؛ ویندوز را در زمان مناسب راه‌اندازی مجدد کنید. برنامه خودکار رایانه را خاموش یا راه‌اندازی مجدد نمی‌کند.");
        }

        internal void ToggleDetails()
        {
            detailsOpen = !detailsOpen;
            detail.Visible = detailsOpen;
            // The detail height is Results.Height - 110 clamped to 48..100, measured when the box
            // opens: a 300-pixel grid gives 190, capped to 100; a 140-pixel grid gives 30, raised
            // to 48.
            root.RowStyles[4].Height = detailsOpen ? Math.Min(100, Math.Max(48, Results.Height - 110)) : 0;
            detailsButton.Text = detailsOpen ? "بستن جزئیات" : "جزئیات";
        }

        void SetProgress(int percent, string text)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => SetProgress(percent, text))); return; }
            // Progress only moves forward and stops at 99; RunAsync sets 100 itself after the flow
            // returns. With the bar at 40, a report of 30 leaves it at 40, 150 gives 99, and -5
            // leaves it at 40.
            progress.Value = Math.Max(progress.Value, Math.Min(99, Math.Max(0, percent)));
            Status.Text = text;
        }

        string AskVersion()
        {
            // Meant for the background thread: Invoke blocks it until the dialog closes on the UI
            // thread and then returns the dialog's string.
            return (string)Invoke((Func<string>)(() => UnifiedVersionDialog.Ask(this)));
        }

        /// <summary>
        /// Returns false only when the process is already elevated. Otherwise it relaunches with
        /// runas, passing the argument plus the value of MilelixDataFiles.CurrentSid, and closes
        /// this window. It also returns true when the launch fails, so callers stop in both cases.
        /// </summary>
        bool Elevate(string argument)
        {
            if (UnifiedProgram.IsAdmin()) return false;
            try
            {
                var startInfo = new ProcessStartInfo(Application.ExecutablePath, argument + " --data-user-sid=" + MilelixDataFiles.CurrentSid()) { UseShellExecute = true, Verb = "runas" };
                Process.Start(startInfo);
                Close();
            }
            catch (Win32Exception exception)
            {
                // 1223 is the Win32 cancellation code raised when the user declines the elevation
                // prompt.
                Status.Text = exception.NativeErrorCode == 1223 ? "دسترسی مدیر لغو شد؛ برای ادامه دوباره اجرا بزنید." : "دسترسی مدیر فراهم نشد: " + exception.Message;
            }
            return true;
        }

        async Task RunAsync()
        {
            // Checked before Elevate so a click during a run never triggers a relaunch.
            if (running) return;
            if (Elevate("--run")) return;
            running = true;
            // Clears every piece of the previous run's state, so a failure now cannot show stale
            // outcome or report paths.
            RunButton.Enabled = false; reportButton.Enabled = false; toolsButton.Enabled = false; Results.Rows.Clear(); rows.Clear(); progress.Value = 0; outcome = null; savedReport = null; desktopReport = null;
            Status.ForeColor = MilelixTheme.Ink;
            try
            {
                var evidenceDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports");
                Directory.CreateDirectory(evidenceDirectory);
                // The timestamp plus six hex characters from a new GUID keeps two runs in the same
                // second from sharing a log.
                runLog = Path.Combine(evidenceDirectory, "Run-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
                // Rows added through AddResult during the run are temporary: ShowOutcome clears
                // them and rebuilds the grid from the returned outcome.
                outcome = await Task.Run(() => UnifiedFlow.Exclusive(() => UnifiedFlow.Run(new NativeUnifiedOperations(AskVersion, AddResult, SetProgress, runLog))));
                ShowOutcome(outcome);
                progress.Value = 100;
                // Status priority is error first, then pending restart, then the count of items
                // still needing attention.
                if (!string.IsNullOrEmpty(outcome.Error))
                {
                    Status.Text = "عملیات کامل نشد\r\n" + outcome.Error;
                    Status.ForeColor = Color.Firebrick;
                    // Added after ShowOutcome so the error row comes last and survives the
                    // rebuild.
                    AddResult("نتیجه نهایی", "ناموفق", outcome.Error);
                }
                else if (outcome.RestartRequired)
                {
                    Status.Text = "نصب انجام شد؛ برای تکمیل، ویندوز را در زمان مناسب راه‌اندازی مجدد کنید.";
                    Status.ForeColor = Color.DarkOrange;
                }
                else
                {
                    var unresolved = outcome.Attention.Count();
                    Status.Text = unresolved == 0 ? "بررسی و اصلاح خودکار پایان یافت.\r\nنتیجه‌ها در گزارش ذخیره شدند." : "بررسی پایان یافت؛ " + outcome.Repairs.Count + " اصلاح تأیید شد و " + unresolved + " مورد باقی مانده است.\r\nشرح موارد باقی‌مانده در «گزارش نتیجه» ذخیره می‌شود.";
                    Status.ForeColor = unresolved == 0 ? Color.DarkGreen : Color.DarkOrange;
                }
                // Saving happens after the status is set; only the desktop export has its own
                // catch, so an export failure keeps the saved report and just extends the status
                // text.
                savedReport = UnifiedReport.Save(outcome, runLog);
                try
                {
                    desktopReport = UnifiedReport.ExportToDesktop(savedReport);
                }
                catch (Exception exception)
                {
                    desktopReport = null;
                    Status.Text += "\r\nساخت فایل گزارش روی دسکتاپ ممکن نشد: " + exception.Message;
                }
                AddResult("گزارش نتیجه", "ذخیره شد", desktopReport != null ? "گزارش و لاگ‌های برنامه و سرویس روی دسکتاپ ذخیره شد: " + Path.GetFileName(desktopReport) + "\r\nهمین یک فایل را برای پشتیبانی بفرستید." : "گزارش خودکار ذخیره شد؛ با دکمه «گزارش نتیجه» باز می‌شود.\r\n" + savedReport);
            }
            catch (Exception exception)
            {
                Status.Text = "اجرای عملیات کامل نشد: " + exception.GetBaseException().Message;
                Status.ForeColor = Color.Firebrick;
                try
                {
                    if (runLog != null)
                    {
                        // If the flow itself threw, outcome is still null, so a minimal outcome
                        // carrying only the error message is saved. When runLog was never set, no
                        // report is attempted.
                        if (outcome == null) outcome = new UnifiedOutcome { Error = exception.GetBaseException().Message };
                        savedReport = UnifiedReport.Save(outcome, runLog);
                    }
                }
                catch { Status.Text += "\r\nذخیره خودکار گزارش نیز ممکن نشد؛ فضای دیسک و دسترسی پوشه گزارش را بررسی کنید."; }
            }
            finally
            {
                // The report button depends on the log file actually existing, not on success; the
                // run button changes its label after the first attempt.
                running = false; RunButton.Enabled = true; RunButton.Text = "اجرای دوباره"; reportButton.Enabled = runLog != null && File.Exists(runLog); toolsButton.Enabled = true; dnsRestore.Enabled = MilelixDnsRepair.HasBackup;
            }
        }

        /// <summary>
        /// Tool actions log here. Before any run, the first call creates a Tool- file named with a
        /// full GUID and later calls append to it; after a run they append to that run's log. Each
        /// line starts with an ISO 8601 round-trip timestamp.
        /// </summary>
        void RecordOperation(string text)
        {
            if (runLog == null)
            {
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milelix", "Unified", "Reports");
                Directory.CreateDirectory(directory);
                runLog = Path.Combine(directory, "Tool-" + Guid.NewGuid().ToString("N") + ".txt");
            }
            File.AppendAllText(runLog, DateTimeOffset.Now.ToString("o") + " | " + text + "\r\n");
            reportButton.Enabled = true;
        }

        void SaveReport()
        {
            try
            {
                // Fallback order: the desktop report is selected in Explorer, else the saved
                // report folder is opened, else a new desktop folder is built from the log.
                if (desktopReport != null && File.Exists(desktopReport)) { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + desktopReport + "\"") { UseShellExecute = true }); return; }
                if (savedReport != null && Directory.Exists(savedReport)) { Process.Start(new ProcessStartInfo(savedReport) { UseShellExecute = true }); return; }
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var directory = Path.Combine(desktop, "Milelix-Report-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4));
                Directory.CreateDirectory(directory);
                // The log is passed through SupportRedactor.Redact together with the user profile
                // path and an empty list before it is written.
                File.WriteAllText(Path.Combine(directory, "گزارش-عملیات.txt"), SupportRedactor.Redact(File.ReadAllText(runLog), new string[] { }, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
                // The diagnostic package is copied only if the outcome has a scan whose package
                // file still exists; the folder is new, so the copy never clashes.
                if (outcome != null && outcome.Scan != null && File.Exists(outcome.Scan.PackagePath)) File.Copy(outcome.Scan.PackagePath, Path.Combine(directory, "گزارش-عیب‌یابی.zip"));
                Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
                Status.Text = "گزارش روی دسکتاپ ذخیره شد.";
            }
            catch (Exception exception) { Status.Text = "ذخیره گزارش کامل نشد: " + exception.Message; }
        }

        /// <summary>
        /// Unlike the other two actions, this one does not ask for elevation and leaves the report
        /// button alone.
        /// </summary>
        async Task PerformanceAsync()
        {
            if (running) return;
            running = true; RunButton.Enabled = false; toolsButton.Enabled = false;
            try
            {
                var summary = await Task.Run(() => UnifiedFlow.Exclusive(() => UnifiedPerformance.Run()));
                AddResult("منابع سیستم", "انجام شد", summary);
                // Runs after the row is added, so if appending to the log throws, the catch
                // reports the failure while the row stays.
                RecordOperation(summary);
                Status.Text = summary;
            }
            catch (Exception exception) { Status.Text = "مدیریت منابع کامل نشد: " + exception.Message; }
            finally { running = false; RunButton.Enabled = true; toolsButton.Enabled = true; }
        }

        async Task RestoreDnsAsync()
        {
            if (running) return;
            if (Elevate("--restore-dns")) return;
            // The result's Success flag picks the row status, and its message is shown, logged and
            // written to the status label.
            running = true; RunButton.Enabled = false; toolsButton.Enabled = false; try { var result = await Task.Run(() => UnifiedFlow.Exclusive(() => MilelixDnsRepair.Restore())); AddResult("بازگردانی DNS", result.Success ? "انجام شد" : "ناموفق", result.Message); RecordOperation(result.Message); Status.Text = result.Message; }
            catch (Exception exception) { Status.Text = "بازگردانی کامل نشد: " + exception.Message; }
            finally { running = false; RunButton.Enabled = true; toolsButton.Enabled = true; dnsRestore.Enabled = MilelixDnsRepair.HasBackup; }
        }
    }
}
