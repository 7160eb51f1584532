using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrilaVia {
    internal static class MilelixDeskUpdater {
        internal sealed class UninstallCommand {
            public string FileName { get; set; }
            public string Arguments { get; set; }
            public string Description { get; set; }
        }

        private const int ProcessTimeoutMilliseconds = 900000;

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CommandLineToArgvW(string commandLine, out int argumentCount);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr memory);

        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint MsiOpenDatabase(string databasePath, IntPtr persist, out IntPtr database);

        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint MsiDatabaseOpenView(IntPtr database, string query, out IntPtr view);

        [DllImport("msi.dll", SetLastError = true)]
        private static extern uint MsiViewExecute(IntPtr view, IntPtr record);

        [DllImport("msi.dll", SetLastError = true)]
        private static extern uint MsiViewFetch(IntPtr view, out IntPtr record);

        [DllImport("msi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetString(IntPtr record, uint field, StringBuilder valueBuffer, ref uint valueBufferLength);

        [DllImport("msi.dll")]
        private static extern IntPtr MsiCreateRecord(uint parameterCount);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordSetString(IntPtr record, uint field, string value);

        [DllImport("msi.dll")]
        private static extern uint MsiCloseHandle(IntPtr handle);

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr windowHandle, IntPtr actionIdentifier, IntPtr trustData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            public uint Size;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr FileInfo;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
        }
        internal static List<UninstallCommand> RemovalCommandsForInstall(MilelixUpdatePlan plan) {
            if (!plan.ResetRandomId) return new List<UninstallCommand>();
            return RemovalCommandsForPlan(plan);
        }

        internal static MilelixUpdateResult Execute(MilelixUpdatePlan plan, Action<int, string> progress, Func<RegistryCleanupScan, bool> confirmRegistryCleanup = null, Func<List<RunningMilelixProcess>, bool> confirmProcessClose = null, Action<string> stageChanged = null) {
            MilelixUpdateResult result = new MilelixUpdateResult();
            string workingDirectory = null;
            InstallerAcquisition acquisition = null;
            MilelixRandomIdReset randomReset = null;
            MilelixConfigBackup configBackup = null;
            MilelixDataServicePause servicePause = null;
            string configWork = null;
            bool uninstallStarted = false, installerPending = false, installCompleted = false;
            string stage = "آماده‌سازی عملیات";
            if (stageChanged != null) stageChanged(stage);
            try {
                if (plan == null) throw new InvalidOperationException("برنامه به‌روزرسانی موجود نیست.");
                result.RandomIdResetRequested = plan.ResetRandomId;
                result.DirectInstall = !plan.ResetRandomId && plan.OldInstallations.Count == 0;
                result.ExpectedUninstallCount = plan.OldInstallations.Count;
                if (Path.DirectorySeparatorChar != '\\') throw new PlatformNotSupportedException("به‌روزرسانی خودکار فقط در ویندوز پشتیبانی می‌شود.");
                MaintenanceSecurity.RequireAdministrator();
                AddLog(result, "ToolVersion=3.3.1; ExecutablePath=" + Application.ExecutablePath + "; IsAdministrator=" + IsCurrentProcessAdministrator());

                stage = "کنترل نشانی نصب‌کننده"; if (stageChanged != null) stageChanged(stage);
                if (plan.ApiValidated) {
                    UnifiedUpdate.PackageExtension(plan.InstallerUrl, Environment.Is64BitOperatingSystem);
                } else {
                    ValidateDownloadAddress(plan.InstallerUrl);
                }
                List<UninstallCommand> uninstallCommands = RemovalCommandsForInstall(plan);
                AddLog(result, "InstallMode=" + (plan.ResetRandomId ? "ExplicitRandomIdReset" : "InstallOnly; Backup=Roaming/MilelixDesk/config; RestoreConfig=true"));

                stage = "ایجاد پوشه موقت امن"; if (stageChanged != null) stageChanged(stage);
                workingDirectory = Path.Combine(Path.GetTempPath(), "MilelixDeskUpdate-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(workingDirectory);
                string installerPath = Path.Combine(workingDirectory, plan.InstallerFileName);
                result.InstallerPath = installerPath;
                AddLog(result, "Update started; detected=" + plan.DetectedVersion + "; required=" + plan.MinimumVersion + "; architecture=" + plan.ArchitectureLabel);

                stage = "آماده‌سازی گزارش تفصیلی نصب"; if (stageChanged != null) stageChanged(stage);
                result.MsiLogPath = MilelixMsiLogging.CreateLogPath();
                AddLog(result, "MSI verbose log: " + result.MsiLogPath);

                stage = "تطبیق فایل ذخیره‌شده و دریافت نصب‌کننده"; if (stageChanged != null) stageChanged(stage);
                Report(progress, 5, "در حال تطبیق فایل ذخیره‌شده با نسخه موجود در سرور...");
                acquisition = InstallerCache.Acquire(plan.InstallerUrl, installerPath, InstallerCache.DefaultRoot, new InstallerHttpTransport(45000), progress, delegate(string text) { AddLog(result, text); });
                Uri finalUri = new Uri(acquisition.Record.FinalAddress);
                result.InstallerReused = acquisition.Reused;
                result.InstallerServerValidation = acquisition.ValidationMethod;
                stage = "محاسبه اثر انگشت فایل دانلودشده"; if (stageChanged != null) stageChanged(stage);
                FileInfo installerInfo = new FileInfo(installerPath);
                AddLog(result, "Installer acquired; reused=" + acquisition.Reused + "; finalHost=" + finalUri.Host + "; bytes=" + installerInfo.Length + "; sha256=" + acquisition.Record.Sha256);

                stage = "کنترل ساختار، نام محصول و نسخه MSI"; if (stageChanged != null) stageChanged(stage);
                Report(progress, 48, "در حال کنترل ساختار، نسخه و امضای دیجیتال نصب‌کننده...");
                bool unifiedExe = plan.ApiValidated && Path.GetExtension(plan.InstallerFileName).Equals(".exe", StringComparison.OrdinalIgnoreCase);
                if (!unifiedExe) ValidateMsiHeader(installerPath);
                FileVersionInfo installerVersionInfo = unifiedExe ? FileVersionInfo.GetVersionInfo(installerPath) : null;
                string productName = unifiedExe ? installerVersionInfo.ProductName : ReadMsiProperty(installerPath, "ProductName");
                string productVersionText = unifiedExe ? installerVersionInfo.ProductVersion : ReadMsiProperty(installerPath, "ProductVersion");
                string manufacturer = unifiedExe ? installerVersionInfo.CompanyName : ReadMsiProperty(installerPath, "Manufacturer");
                Version productVersion;
                if (!DiagnosticEngine.TryParseMilelixVersion(productVersionText, out productVersion)) throw new InvalidOperationException("شماره نسخه داخل نصب‌کننده قابل تشخیص نیست؛ نسخه فعلی حذف نشد.");
                if (productVersion.CompareTo(plan.MinimumVersion) < 0) throw new InvalidOperationException("نسخه فایل دانلودشده " + productVersionText + " است و از نسخه لازم " + plan.MinimumVersion + " قدیمی‌تر است؛ نسخه فعلی حذف نشد.");
                if (!plan.ResetRandomId && plan.OldInstallations.Concat(plan.UnresolvedInstallations).Any(i => i.ParsedVersion != null && productVersion.CompareTo(i.ParsedVersion) < 0)) throw new InvalidOperationException("نسخه فایل نصب از یکی از نسخه‌های نصب‌شده قدیمی‌تر است؛ حذف برای نصب نسخه قدیمی‌تر انجام نشد.");
                if (!Regex.IsMatch(productName ?? string.Empty, "(?i)milelix[\\s_\\-]*desk|dorsandesk|dalmeza[\u200c\\s_\\-]*دسک"))
                    throw new InvalidOperationException("نام محصول داخل نصب‌کننده با dalmeza‌دسک تطبیق ندارد؛ نسخه فعلی حذف نشد.");

                stage = "کنترل بومی امضای دیجیتال نصب‌کننده"; if (stageChanged != null) stageChanged(stage);
                string signerSubject, signatureStatus, signatureDetail;
                bool signatureTrusted = VerifyAuthenticodeSignature(installerPath, out signerSubject, out signatureStatus, out signatureDetail);
                if (signatureStatus.Equals("AccessDenied", StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("ویندوز اجازه بررسی امضای دیجیتال فایل نصب را نداد.");
                bool acceptedUnsignedX86Installer = !plan.RequireAuthenticodeSignature && signatureStatus.Equals("NotSigned", StringComparison.OrdinalIgnoreCase);
                if (!signatureTrusted && !acceptedUnsignedX86Installer) {
                    throw new InvalidOperationException("اعتبار امضای دیجیتال نصب‌کننده تأیید نشد؛ نسخه فعلی حذف نشد. " + signatureDetail);
                }
                AddLog(result, "MSI validated; ProductName=" + productName + "; ProductVersion=" + productVersionText + "; Manufacturer=" + manufacturer + "; SignatureStatus=" + signatureStatus + "; Signer=" + signerSubject + "; AcceptedUnsignedX86=" + acceptedUnsignedX86Installer);

                stage = "ذخیره نصب‌کننده تأییدشده برای دفعات بعد"; if (stageChanged != null) stageChanged(stage);
                acquisition.CommitValidated(true); result.InstallerCachePath = acquisition.CachePath;
                List<MilelixDataRoot> configRoots = MilelixCleanInstall.RemovalRoots(plan.OldInstallations.Concat(plan.UnresolvedInstallations).ToList());
                servicePause = new MilelixDataServicePause(configRoots, delegate(string text) { AddLog(result, text); }); servicePause.Pause();

                stage = "بستن dalmeza‌دسک"; if (stageChanged != null) stageChanged(stage);
                Report(progress, 53, "در حال بستن dalmeza‌دسک؛ در صورت نیاز تأیید شما گرفته می‌شود...");
                MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(plan.OldInstallations, delegate(string text) { AddLog(result, text); }), confirmProcessClose, delegate(string text) { AddLog(result, text); });
                MilelixProcessCloser.StopAll(delegate(string text) { AddLog(result, text); });

                if (plan.ResetRandomId) {
                    stage = "پشتیبان کامل پیش از بازنشانی شناسه"; if (stageChanged != null) stageChanged(stage);
                    Report(progress, 55, "در حال تهیه و کنترل پشتیبان کامل؛ هنوز فایلی حذف نشده است...");
                    randomReset = new MilelixRandomIdReset(delegate(string text) { AddLog(result, text); });
                    result.DataBackupDirectory = randomReset.Folder;
                    randomReset.Prepare(plan.OldInstallations);
                    MilelixConfigHandoff.Suspend(MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0"), MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
                } else {
                    stage = "پشتیبان\u200cگیری و انتخاب config برای بازیابی"; if (stageChanged != null) stageChanged(stage);
                    MilelixDataServicePause.RequireNoRunningMilelix(); configWork = MilelixDataFiles.NewPrivateFolder("InstallConfig", null);
                    MilelixDataRoot configRoot = MilelixDataFiles.Roots().Single(r => r.Key == "Roaming-0");
                    MilelixConfigBackup own = new MilelixConfigBackup(configRoot); own.Capture(configWork);
                    configBackup = MilelixConfigHandoff.Load(configRoot, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid()) ?? own;
                    configBackup.Verify(); result.ConfigBackupVerified = true; result.DataBackupDirectory = Path.GetDirectoryName(configBackup.Receipt.Path);
                    MilelixConfigHandoff.Save(configBackup, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
                    AddLog(result, "Config selected for automatic restore: " + configBackup.Receipt.Path);
                }

                if (plan.ResetRandomId || plan.OldInstallations.Count > 0) {
                    stage = "بررسی و پاک‌سازی ورودی‌های قدیمی رجیستری"; if (stageChanged != null) stageChanged(stage);
                    RegistryCleanupScan registryScan = MilelixRegistryCleanup.Scan(plan.OldInstallations, false);
                    IList<MilelixInstallationInfo> removalTargets = MilelixReinstallCleanup.Complete(plan.OldInstallations, registryScan, true, confirmRegistryCleanup, (entries, notes) => MilelixRegistryCleanup.Execute(entries, notes, false), result);
                    uninstallCommands = BuildUninstallCommands(removalTargets);
                    result.ExpectedUninstallCount = uninstallCommands.Count;
                    if (uninstallCommands.Count == 0) Report(progress, 76, "نسخه ثبت‌شده‌ای برای حذف وجود ندارد؛ آماده‌سازی نصب نسخه جدید...");
                    int commandIndex = 0;
                    foreach (UninstallCommand command in uninstallCommands) {
                        commandIndex++;
                        int percent = 58 + (int)Math.Round(17d * commandIndex / uninstallCommands.Count);
                        stage = "حذف نسخه فعلی"; if (stageChanged != null) stageChanged(stage);
                        Report(progress, percent, "در حال حذف نسخه فعلی dalmeza‌دسک...");
                        string uninstallArgs = command.Arguments;
                        if (string.Equals(Path.GetFileName(command.FileName), "msiexec.exe", StringComparison.OrdinalIgnoreCase)) {
                            string uninstallMsiLog = MilelixMsiLogging.CreateLogPath();
                            uninstallArgs += " /L*V " + QuoteWindowsArgument(uninstallMsiLog);
                            AddLog(result, "Uninstall MSI log: " + uninstallMsiLog);
                        }
                        int uninstallExit = RunElevated(command.FileName, uninstallArgs, ProcessTimeoutMilliseconds, "حذف نسخه فعلی", delegate {
                            installerPending = true;
                            uninstallStarted = true;
                            result.UninstallStarted = true;
                        });
                        installerPending = false;
                        AddLog(result, "Uninstall completed; item=" + command.Description + "; exitCode=" + uninstallExit);
                        if (uninstallExit == 1605) {
                            throw new InvalidOperationException("Windows Installer این محصول را نصب‌شده نمی‌شناسد (1605). این نتیجه حذف موفق نیست. " + MilelixButtonNumbers.Ref(MilelixButtonId.FullUninstall) + " ورودی باقی‌مانده و نسخه‌ها را بررسی می‌کند؛ توضیح عملیات را پیش از اجرا بخوانید.");
                        }
                        if (!IsSuccessfulInstallerExitCode(uninstallExit, true)) throw new InvalidOperationException("حذف نسخه فعلی کامل نشد. کد خروج: " + uninstallExit + ".");
                        result.UninstallPerformed = true;
                        if (uninstallExit == 3010 || uninstallExit == 1641) {
                            result.RestartRequired = true;
                            throw new InvalidOperationException("حذف نسخه قبلی به راه‌اندازی دوباره ویندوز نیاز دارد؛ نصب جدید شروع نشد. بک‌آپ config حفظ شده است.");
                        }
                    }
                }

                if (randomReset != null) {
                    stage = "پاک‌سازی پوشه‌های نصب و فایل‌های شناسه"; if (stageChanged != null) stageChanged(stage);
                    Report(progress, 79, "در حال پشتیبان‌گیری از باقی‌مانده‌ها و بازنشانی فایل‌های شناسه...");
                    randomReset.Apply(); result.RandomIdDataChanged = randomReset.Changed;
                }

                stage = "نصب نسخه جدید"; if (stageChanged != null) stageChanged(stage);
                Report(progress, 82, "در حال نصب نسخه جدید dalmeza‌دسک...");
                string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
                string installProcessPath = unifiedExe ? installerPath : msiexec;
                string installArguments = unifiedExe ? "/qn /norestart REBOOT=ReallySuppress" : MilelixMsiLogging.InstallArguments(installerPath, result.MsiLogPath);
                int installExit = RunElevated(installProcessPath, installArguments, ProcessTimeoutMilliseconds, "نصب نسخه جدید", delegate { result.InstallStarted = true; installerPending = true; if (randomReset != null) randomReset.InstallStarted(); }); installerPending = false;
                result.InstallerExitCode = installExit; AddLog(result, "Install completed; exitCode=" + installExit);
                if (!IsSuccessfulInstallerExitCode(installExit, false)) throw new InvalidOperationException("نصب نسخه جدید کامل نشد. کد خروج: " + installExit + ". نصب‌کننده تأییدشده در این مسیر باقی مانده است: " + installerPath);
                if (installExit == 3010 || installExit == 1641) result.RestartRequired = true;
                installCompleted = true;

                if (configBackup != null) {
                    stage = "بازیابی خودکار config پس از نصب"; if (stageChanged != null) stageChanged(stage);
                    servicePause.Pause();
                    List<MilelixInstallationInfo> restoreInstallations = DiagnosticEngine.FindInstalledApplicationsStrict();
                    MilelixProcessCloser.EnsureClosed(new NativeMilelixProcessOperations(restoreInstallations, delegate(string text) { AddLog(result, text); }), confirmProcessClose, delegate(string text) { AddLog(result, text); });
                    MilelixProcessCloser.StopAll(delegate(string text) { AddLog(result, text); });
                    MilelixDataServicePause.RequireNoRunningMilelix();
                    configBackup.Restore(configWork, delegate(string text) { AddLog(result, text); }); result.ConfigRestored = configBackup.Restored;
                    MilelixConfigHandoff.Consume(configBackup, MilelixConfigHandoff.PendingPath, MilelixDataFiles.CurrentSid());
                }

                stage = "ثبت و اجرای سرویس پس از نصب"; if (stageChanged != null) stageChanged(stage);
                if (!result.RestartRequired) {
                    MaintenanceResult serviceResult = new MaintenanceResult(); serviceResult.CreateFolder("InstallServiceLogs");
                    try {
                        NativeMilelixServiceRepair service = new NativeMilelixServiceRepair(serviceResult);
                        MilelixServiceRepairFlow.Run(service, true, delegate { serviceResult.Changed = true; });
                        stage = "زدن «اجرای سرویس» در dalmeza‌دسک"; if (stageChanged != null) stageChanged(stage);
                        try { MilelixInAppService.Enable(service.Read().Executable, serviceResult.Log); } catch (Exception exception) { serviceResult.Log("In-app service option could not be set: " + exception.Message); }
                    } finally { foreach (string line in serviceResult.Lines) AddLog(result, line); }
                } else AddLog(result, "Service verification deferred until the requested Windows restart.");
                servicePause.PreserveStopped = true;

                stage = "تکمیل عملیات"; if (stageChanged != null) stageChanged(stage);
                Report(progress, 100, "به‌روزرسانی با موفقیت انجام شد.");
                result.Success = true;
                result.Message = result.DirectInstall ? "نسخه " + productVersionText + " نصب شد. وضعیت بک‌آپ و بازیابی config در جزئیات ثبت شده است." : uninstallCommands.Count > 0 ? "نسخه فعلی حذف و نسخه " + productVersionText + " نصب شد." : "نسخه ثبت‌شده‌ای برای حذف پیدا نشد و نسخه " + productVersionText + " نصب شد.";
                if (randomReset != null) result.Message = "فایل‌های شناسه و پوشه‌های مشخص‌شده بازنشانی و نسخه " + productVersionText + " نصب شد. dalmeza‌دسک را باز کنید و شناسه جدید را کنترل کنید؛ تغییر شناسه هنوز از داخل برنامه تأیید نشده است.\r\nپشتیبان خصوصی:\r\n" + randomReset.Folder;
                if (result.RegistryEntriesRemoved > 0) result.Message += "\r\n" + result.RegistryEntriesRemoved + " ورودی قدیمی رجیستری نیز پاک شد. پشتیبان: " + result.RegistryBackupDirectory;
                AddLog(result, "Update succeeded; restartRequired=" + result.RestartRequired);
                acquisition.Dispose();
                try { Directory.Delete(workingDirectory, true); result.InstallerPath = null; } catch { }
            } catch (Exception thrown) {
                if (acquisition != null) acquisition.Dispose();
                Exception exception = thrown.GetBaseException(); string reason = exception.Message; if (result.ExpectedUninstallCount == 0) reason = reason.Replace("؛ نسخه فعلی حذف نشد", "؛ نصب شروع نشد");
                if (!uninstallStarted && !result.InstallStarted && result.RegistryEntriesRemoved == 0 && (randomReset == null || !randomReset.Changed) && !string.IsNullOrWhiteSpace(workingDirectory)) { try { if (Directory.Exists(workingDirectory)) Directory.Delete(workingDirectory, true); result.InstallerPath = null; } catch { } }
                result.Success = false; result.Cancelled = exception is OperationCanceledException; result.FailureStage = stage; string guidance = BuildFailureGuidance(exception, stage);
                if (result.InstallStarted && !installCompleted) guidance += MilelixMsiLogging.FailureGuidance(result.InstallerExitCode);
                result.FailureReason = reason; result.FailureGuidance = result.Cancelled ? null : guidance;
                result.Message = (result.Cancelled ? "عملیات با درخواست شما متوقف شد." : "به‌روزرسانی کامل نشد.") + "\r\n\r\nنسخه ابزار: 3.3.1\r\nمرحله توقف: " + stage + "\r\nعلت: " + reason + guidance + "\r\n\r\n" + (!uninstallStarted && (randomReset == null || !randomReset.Changed) && !result.DirectInstall && result.ExpectedUninstallCount !=0 ? "نسخه فعلی حذف نشده است." : !uninstallStarted && (randomReset == null || !randomReset.Changed) && !result.DirectInstall ? "نسخه ثبت‌شده‌ای برای حذف وجود نداشت؛ مرحله حذف اجرا نشد." : !uninstallStarted && (randomReset == null || !randomReset.Changed) ? "مرحله حذف جداگانه اجرا نشد؛ وضعیت نصب در گزارش ثبت شده است." : "فرایند حذف نسخه فعلی شروع شده بود. اگر برنامه دیگر اجرا نمی‌شود و مسیر نصب‌کننده در پیام بالا آمده، نصب‌کننده تأییدشده را اجرا کنید یا با پشتیبانی تماس بگیرید.");
                if (result.RegistryEntriesRemoved > 0) result.Message += "\r\nورودی‌های قدیمی پاک‌شده: " + result.RegistryEntriesRemoved + ". پشتیبان رجیستری: " + result.RegistryBackupDirectory;
                if (installCompleted) result.Message += "\r\nنصب MSI موفق بود؛ مرحله «" + stage + "» کامل نشد.";
                else if (result.InstallStarted) result.Message += "\r\nفرایند نصب شروع شده بود؛ وضعیت نهایی نصب تأیید نشد.";
                if (randomReset != null) { result.RandomIdDataChanged = randomReset.Changed; result.Message += "\r\nپوشه پشتیبان خصوصی:\r\n" + randomReset.Folder; if (randomReset.Changed) result.Message += "\r\nبخشی از داده‌های قبلی پاک شده است؛ برای ادامه از فایل نصب تأییدشده و پشتیبان استفاده کنید."; }
                if (!String.IsNullOrEmpty(result.InstallerCachePath)) result.Message += "\r\nفایل نصب برای تلاش بعدی ذخیره شده است: " + result.InstallerCachePath;
                if (!String.IsNullOrEmpty(result.InstallerPath)) result.Message += "\r\nنصب‌کننده تأییدشده حفظ شده است: " + result.InstallerPath;
                AddLog(result, "Update failed; stage=" + stage + "; uninstallStarted=" + uninstallStarted + "; exceptionType=" + exception.GetType().FullName + "; hresult=0x" + ((uint)exception.HResult).ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + "; error=" + reason);
            } finally {
                if (configBackup != null && !result.Success) result.Message += "\r\nبک\u200cآپ config حفظ شده است:\r\n" + configBackup.Receipt.Path;
                if (servicePause != null) {
                    servicePause.PreserveStopped |= installerPending || uninstallStarted || result.InstallStarted;
                    servicePause.Dispose();
                    if (servicePause.RestoreFailures.Count > 0) result.Message += "\r\nبازگردانی سرویس کامل نشد: " + string.Join("\r\n", servicePause.RestoreFailures.ToArray());
                }
                if (randomReset != null) randomReset.Dispose();
                result.Message += MilelixMsiLogging.LogDescription(result.MsiLogPath);
            }
            return result;
        }

        private static string BuildFailureGuidance(Exception exception, string stage) {
            if (IsAccessDenied(exception)) {
                if (!IsCurrentProcessAdministrator()) return "\r\n\r\nراهکار: عملیات را دوباره اجرا و درخواست UAC را تأیید کنید. اگر حساب شما اجازه نصب ندارد، با حساب Administrator وارد شوید یا از مدیر شبکه کمک بگیرید.";
                return "\r\n\r\nراهکار: ابزار با دسترسی مدیر اجرا شده، اما ویندوز یا نرم‌افزار امنیتی این مرحله را مسدود کرده است. در Windows Security بخش Protection history را بررسی کنید؛ اگر رایانه سازمانی است، مدیر شبکه باید اجازه اجرای نصب‌کننده و دسترسی به پوشه موقت را صادر کند. گزارش Update-Result.txt را نیز برای پشتیبانی بفرستید.";
            }
            if (stage == "تطبیق فایل ذخیره‌شده و دریافت نصب‌کننده") return "\r\n\r\nراهکار: تطبیق با فایل سرور کامل نشد. اتصال اینترنت، پروکسی و دسترسی به downloads.example را بررسی کنید. فایل ذخیره‌شده بدون تأیید نسخه سرور اجرا نمی‌شود.";
            if (stage == "بستن dalmeza‌دسک") return "\r\n\r\nراهکار: از آیکون dalmeza‌دسک کنار ساعت، گزینه «خروج» را بزنید؛ سپس دوباره نصب را اجرا کنید. اگر برنامه دوباره باز می‌شود، وضعیت سرویس را در گزارش برای پشتیبانی مشخص کنید.";
            return string.Empty;
        }

        private static bool IsAccessDenied(Exception exception) {
            for (Exception current = exception; current != null; current = current.InnerException) {
                if (current is UnauthorizedAccessException) return true;
                Win32Exception winError = current as Win32Exception;
                if (winError != null && (winError.NativeErrorCode == 5 || winError.NativeErrorCode == 740)) return true;
                if (current.HResult == unchecked((int)0x80070005)) return true;
                if (string.Equals(current.Message, "Access is denied", StringComparison.OrdinalIgnoreCase) || string.Equals(current.Message, "Access is denied.", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static bool CanBuildSafeUninstallCommand(MilelixInstallationInfo installation) {
            UninstallCommand command;
            string error;
            return TryBuildUninstallCommand(installation, out command, out error);
        }

        internal static List<UninstallCommand> RemovalCommandsForPlan(MilelixUpdatePlan plan) {
            if (plan == null) throw new ArgumentNullException("plan");
            if (plan.UnresolvedInstallations.Count > 0) throw new InvalidOperationException("فرمان حذف یکی از نسخه‌های قبلی قابل تأیید نیست؛ نصب جدید شروع نمی‌شود.");
            List<UninstallCommand> commands = BuildUninstallCommands(plan.OldInstallations);
            if (commands.Count == 0 && !plan.AllowInstallWithoutUninstall) throw new InvalidOperationException("فرمان حذف معتبر برای نسخه قبلی موجود نیست.");
            return commands;
        }

        internal static List<UninstallCommand> BuildUninstallCommands(IEnumerable<MilelixInstallationInfo> installations) {
            List<UninstallCommand> commands = new List<UninstallCommand>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MilelixInstallationInfo installation in installations ?? Enumerable.Empty<MilelixInstallationInfo>()) {
                UninstallCommand command; string error;
                if (!TryBuildUninstallCommand(installation, out command, out error)) throw new InvalidOperationException("فرمان حذف «" + installation.DisplayText + "» ایمن یا قابل‌اجرا نیست: " + error);
                string identity = command.FileName + "|" + command.Arguments;
                if (seen.Add(identity)) commands.Add(command);
            }
            return commands;
        }

        private static bool TryBuildUninstallCommand(MilelixInstallationInfo installation, out UninstallCommand command, out string error) {
            command = null; error = string.Empty;
            if (installation == null) { error = "اطلاعات نصب خالی است"; return false; }
            if (!MilelixCleanInstall.IsProductName(installation.DisplayName)) { error = "نام محصول با dalmeza‌دسک تطبیق دقیق ندارد"; return false; }

            string productCode = NormalizeProductCode(installation.ProductCode);
            if (String.IsNullOrWhiteSpace(productCode)) productCode = NormalizeProductCode(ExtractProductCode(installation.QuietUninstallString));
            if (String.IsNullOrWhiteSpace(productCode)) productCode = NormalizeProductCode(ExtractProductCode(installation.UninstallString));
            if (!string.IsNullOrWhiteSpace(productCode)) {
                string commandProductCode = MsiCommandProductCode(installation.QuietUninstallString);
                if (string.IsNullOrEmpty(commandProductCode)) commandProductCode = MsiCommandProductCode(installation.UninstallString);
                if ((!installation.WindowsInstaller && string.IsNullOrEmpty(commandProductCode)) || (!string.IsNullOrEmpty(commandProductCode) && commandProductCode != productCode)) { error = "شناسه MSI با فرمان حذف محصول تطبیق ندارد"; return false; }
                command = new UninstallCommand { FileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe"), Arguments = "/x " + productCode + " /passive /norestart", Description = installation.DisplayText };
                return true;
            }

            string raw = !String.IsNullOrWhiteSpace(installation.QuietUninstallString) ? installation.QuietUninstallString : installation.UninstallString;
            if (String.IsNullOrWhiteSpace(raw)) { error = "فرمان حذف در رجیستری ثبت نشده است"; return false; }
            string[] parts;
            try { parts = SplitWindowsCommandLine(raw); } catch (Exception exception) { error = exception.GetBaseException().Message; return false; }
            if (parts.Length == 0) { error = "فرمان حذف قابل تجزیه نیست"; return false; }
            string rawExecutable = Environment.ExpandEnvironmentVariables(parts[0]);
            if (!Path.IsPathRooted(rawExecutable) || !File.Exists(rawExecutable) || !Path.GetExtension(rawExecutable).Equals(".exe", StringComparison.OrdinalIgnoreCase)) { error = "فایل حذف‌کننده پیدا نشد"; return false; }
            if (!IsTrustedUninstallerPath(rawExecutable, installation.InstallLocation)) { error = "مسیر حذف‌کننده خارج از پوشه‌های نصب معتبر است"; return false; }
            string sourceFolder = Path.GetDirectoryName(rawExecutable);
            if (!MilelixCleanInstall.IsProductName(Path.GetFileName(sourceFolder))) { error = "حذف‌کننده داخل پوشه اختصاصی dalmeza‌دسک نیست"; return false; }
            MilelixDataFiles.RequirePlainPath(rawExecutable);
            string fileName = Path.GetFileName(rawExecutable);
            if (Regex.IsMatch(fileName, "(?i)^(cmd|powershell|pwsh|wscript|cscript|mshta|rundll32|regsvr32)\\.exe$")) { error = "نوع فایل حذف‌کننده مجاز نیست"; return false; }
            command = new UninstallCommand { FileName = rawExecutable, Arguments = string.Join(" ", parts.Skip(1).Select(QuoteWindowsArgument).ToArray()), Description = installation.DisplayText };
            return true;
        }

        private static string NormalizeProductCode(string value) {
            Guid guid;
            if (!Guid.TryParse(value, out guid) || guid == Guid.Empty) return string.Empty;
            return guid.ToString("B").ToUpperInvariant();
        }

        private static string MsiCommandProductCode(string command) {
            Match match = Regex.Match(command ?? "", "\\A\\s*(?:\"(?:[^\"]*[\\\\/])?msiexec(?:\\.exe)?\"|(?:[^\\s\"]*[\\\\/])?msiexec(?:\\.exe)?)\\s+/[xi]\\s*\"?(?<code>\\{[0-9a-f-]{36}\\})\"?(?:\\s|\\z)", RegexOptions.IgnoreCase);
            if (!match.Success) return string.Empty;
            return NormalizeProductCode(match.Groups["code"].Value);
        }

        private static string ExtractProductCode(string value) {
            Match match = Regex.Match(value ?? string.Empty, @"\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}");
            if (!match.Success) return string.Empty;
            return match.Value;
        }

        private static string[] SplitWindowsCommandLine(string commandLine) {
            int count;
            IntPtr argv = CommandLineToArgvW(commandLine, out count);
            if (argv == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error(), "فرمان حذف قابل تجزیه نیست.");
            try {
                string[] result = new string[count];
                for (int i = 0; i < count; i++) {
                    IntPtr pointer = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    result[i] = Marshal.PtrToStringUni(pointer);
                }
                return result;
            } finally { LocalFree(argv); }
        }

        private static bool IsTrustedUninstallerPath(string executable, string installLocation) {
            string fullExecutable;
            try { fullExecutable = Path.GetFullPath(executable); } catch { return false; }
            string[] roots = new string[] { installLocation, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) };
            foreach (string root in roots) {
                if (string.IsNullOrWhiteSpace(root)) continue;
                try {
                    string fullRoot = Path.GetFullPath(Environment.ExpandEnvironmentVariables(root)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    if (fullExecutable.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase)) return true;
                } catch { }
            }
            return false;
        }

        private static void ValidateDownloadAddress(string value) {
            if (!String.Equals(value, "https://downloads.example/download/desk-windows-x86_64.msi?os=windows&arch=x86_64&ext=msi", StringComparison.Ordinal)
                && !String.Equals(value, "https://downloads.example/download/desk-windows-x86.msi?os=windows&arch=x86&ext=msi", StringComparison.Ordinal))
                throw new InvalidOperationException("نشانی نصب‌کننده با لینک رسمی ثبت‌شده در ابزار مطابقت ندارد.");
            Uri uri;
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || !uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || (!uri.Host.Equals("downloads.example", StringComparison.OrdinalIgnoreCase) && !uri.Host.EndsWith(".downloads.example", StringComparison.OrdinalIgnoreCase)) || !uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("نشانی نصب‌کننده رسمی معتبر نیست.");
        }

        private static void ValidateMsiHeader(string path) {
            byte[] expected = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
            byte[] header = new byte[expected.Length];
            using (FileStream stream = File.OpenRead(path)) {
                if (stream.Read(header, 0, header.Length) != header.Length) throw new InvalidOperationException("ساختار فایل نصب‌کننده ناقص است.");
            }
            for (int i = 0; i < expected.Length; i++) {
                if (header[i] != expected[i]) throw new InvalidOperationException("فایل دریافت‌شده یک بسته MSI معتبر نیست.");
            }
        }

        private static string ReadMsiProperty(string path, string propertyName) {
            IntPtr database = IntPtr.Zero, view = IntPtr.Zero, record = IntPtr.Zero, parameters = IntPtr.Zero;
            try {
                uint status = MsiOpenDatabase(path, IntPtr.Zero, out database);
                if (status != 0) throw new InvalidOperationException("بازکردن اطلاعات MSI ناموفق بود؛ کد " + status + ".");
                string query = "SELECT `Value` FROM `Property` WHERE `Property`=?";
                status = MsiDatabaseOpenView(database, query, out view);
                if (status != 0) throw new InvalidOperationException("خواندن ویژگی MSI ناموفق بود؛ کد " + status + ".");
                parameters = MsiCreateRecord(1);
                MsiRecordSetString(parameters, 1, propertyName ?? string.Empty);
                status = MsiViewExecute(view, parameters);
                if (status != 0) throw new InvalidOperationException("اجرای پرس‌وجوی MSI ناموفق بود؛ کد " + status + ".");
                status = MsiViewFetch(view, out record);
                if (status != 0 || record == IntPtr.Zero) return string.Empty;
                uint length = 512;
                StringBuilder value = new StringBuilder((int)length);
                status = MsiRecordGetString(record, 1, value, ref length);
                if (status == 234) {
                    length += 1; value = new StringBuilder((int)length);
                    status = MsiRecordGetString(record, 1, value, ref length);
                }
                if (status != 0) throw new InvalidOperationException("خواندن متن ویژگی MSI ناموفق بود؛ کد " + status + ".");
                return value.ToString();
            } finally {
                if (record != IntPtr.Zero) MsiCloseHandle(record);
                if (parameters != IntPtr.Zero) MsiCloseHandle(parameters);
                if (view != IntPtr.Zero) MsiCloseHandle(view);
                if (database != IntPtr.Zero) MsiCloseHandle(database);
            }
        }

        internal static string SignerOf(string path) {
            try { string signer, status, detail; return VerifyAuthenticodeSignature(path, out signer, out status, out detail) && !String.IsNullOrEmpty(signer) ? signer : null; } catch (Exception) { return null; }
        }

        private static bool VerifyAuthenticodeSignature(string path, out string signer, out string status, out string detail) {
            signer = string.Empty; status = string.Empty; detail = string.Empty;
            IntPtr pathPointer = IntPtr.Zero, fileInfoPointer = IntPtr.Zero, actionPointer = IntPtr.Zero, dataPointer = IntPtr.Zero;
            try {
                pathPointer = Marshal.StringToCoTaskMemUni(path);
                WinTrustFileInfo fileInfo = new WinTrustFileInfo { Size = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), FilePath = pathPointer, FileHandle = IntPtr.Zero, KnownSubject = IntPtr.Zero };
                fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                actionPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(action, actionPointer, false);
                WinTrustData data = new WinTrustData {
                    Size = (uint)Marshal.SizeOf(typeof(WinTrustData)), PolicyCallbackData = IntPtr.Zero, SipClientData = IntPtr.Zero,
                    UiChoice = 2, RevocationChecks = 0, UnionChoice = 1, FileInfo = fileInfoPointer, StateAction = 0, StateData = IntPtr.Zero,
                    UrlReference = IntPtr.Zero, ProviderFlags = 0x1000 | 0x0010, UiContext = 0
                };
                dataPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustData)));
                Marshal.StructureToPtr(data, dataPointer, false);
                int result = WinVerifyTrust(IntPtr.Zero, actionPointer, dataPointer);
                status = WinTrustStatusName(result);
                detail = WinTrustStatusMessage(result, status);
                if (result == 0) {
                    try {
                        X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
                        X509Certificate2 certificate2 = null;
                        try {
                            certificate2 = new X509Certificate2(certificate);
                            signer = certificate2.Subject;
                        } finally {
                            if (certificate2 != null) certificate2.Reset();
                            certificate.Reset();
                        }
                    } catch { signer = "تأییدشده توسط Windows"; }
                    return true;
                }
                return false;
            } finally {
                if (dataPointer != IntPtr.Zero) Marshal.FreeHGlobal(dataPointer);
                if (actionPointer != IntPtr.Zero) Marshal.FreeHGlobal(actionPointer);
                if (fileInfoPointer != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPointer);
                if (pathPointer != IntPtr.Zero) Marshal.FreeCoTaskMem(pathPointer);
            }
        }

        internal static string WinTrustStatusName(int result) {
            uint hresult = unchecked((uint)result);
            if (hresult == 0) return "Valid";
            if (hresult == 0x800B0100) return "NotSigned";
            if (hresult == 0x80096010) return "HashMismatch";
            if (hresult == 0x800B0111) return "ExplicitDistrust";
            if (hresult == 0x800B0101) return "Expired";
            if (hresult == 0x800B0109) return "UntrustedRoot";
            if (hresult == 0x800B010C) return "Revoked";
            if (hresult == 0x80092013) return "RevocationOffline";
            if (hresult == 0x800B0004) return "SubjectNotTrusted";
            if (hresult == 0x80070005) return "AccessDenied";
            return "Error-0x" + hresult.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string WinTrustStatusMessage(int result, string status) {
            switch (status) {
                case "Valid": return "امضای دیجیتال معتبر است.";
                case "NotSigned": return "فایل امضای دیجیتال ندارد.";
                case "HashMismatch": return "محتوای فایل با امضای آن مطابقت ندارد.";
                case "ExplicitDistrust": return "گواهی امضاکننده در ویندوز صراحتاً نامعتبر اعلام شده است.";
                case "Expired": return "اعتبار زمانی گواهی امضاکننده پایان یافته است.";
                case "UntrustedRoot": return "زنجیره گواهی امضاکننده مورد اعتماد ویندوز نیست.";
                case "Revoked": return "گواهی امضاکننده باطل شده است.";
                case "RevocationOffline": return "وضعیت ابطال گواهی قابل بررسی نبود.";
                case "SubjectNotTrusted": return "ناشر فایل مورد اعتماد ویندوز نیست.";
                case "AccessDenied": return "ویندوز اجازه کنترل امضای فایل را نداد.";
                default: return "کنترل امضای فایل ناموفق بود؛ کد 0x" + unchecked((uint)result).ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ".";
            }
        }

        internal static int RunElevated(string fileName, string arguments, int timeout, string operation, Action processStarted = null) {
            try {
                ProcessStartInfo start = new ProcessStartInfo {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(fileName) ?? string.Empty
                };
                if (!IsCurrentProcessAdministrator()) start.Verb = "runas";
                using (Process process = Process.Start(start)) {
                    if (process == null) throw new InvalidOperationException(operation + " شروع نشد.");
                    if (processStarted != null) processStarted();
                    if (!process.WaitForExit(timeout)) throw new TimeoutException(operation + " هنوز در حال اجرا است. منتظر پایان پنجره نصب بمانید و عملیات را دوباره شروع نکنید.");
                    return process.ExitCode;
                }
            } catch (Win32Exception exception) {
                if (exception.NativeErrorCode == 1223) throw new InvalidOperationException("تأیید دسترسی مدیر لغو شد؛ عملیات متوقف شد.");
                if (exception.NativeErrorCode == 5) throw new UnauthorizedAccessException(operation + " از طرف ویندوز مجوز اجرا نگرفت (کد 5: Access denied).", exception);
                throw;
            }
        }

        private static bool IsCurrentProcessAdministrator() {
            try {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            } catch { return false; }
        }

        internal static bool IsSuccessfulInstallerExitCode(int exitCode, bool uninstall) {
            return exitCode == 0 || exitCode == 3010 || exitCode == 1641;
        }

        internal static string QuoteWindowsArgument(string value) {
            if (value == null) return "\"\"";
            if (value.Length > 0 && value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0) return value;
            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            int slashes = 0;
            foreach (char current in value) {
                if (current == '\\') { slashes++; continue; }
                if (current == '"') { builder.Append('\\', slashes * 2 + 1); builder.Append('"'); slashes = 0; continue; }
                builder.Append('\\', slashes); slashes = 0; builder.Append(current);
            }
            builder.Append('\\', slashes * 2); builder.Append('"');
            return builder.ToString();
        }

        internal static string ComputeSha256(string path) {
            using (SHA256 sha = SHA256.Create()) using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant();
        }

        private static void Report(Action<int, string> progress, int percent, string text) { if (progress != null) { try { progress(percent, text); } catch { } } }
        private static void AddLog(MilelixUpdateResult result, string text) { result.LogLines.Add(DateTime.Now.ToString("o") + " | " + text); }
    }
}
