/*
 * Waits until the client running from this folder stops exposing its named memory-mapped files. It
 * then kills leftover client processes, applies update_client.zip and update_client2.zip, checks
 * the updated client exe against a signed backup, picks the exe to launch, and starts it after a
 * short countdown. Control moves through a chain of WinForms timers, each of which disables itself
 * on entry and re-arms at most one timer before returning. Program.param carries the chosen launch
 * path between stages, and the counters and launched PID/path are shared across ticks. A lock file
 * in the run folder marks an update in progress from construction until startup is confirmed or
 * the form closes.
 */
using Unique.Macro.Util.Compress;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Launcher
{
    /// <summary>
    /// Small topmost window that shows either the process-check panel or the countdown panel while
    /// the timer chain runs.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// After this many launch failures in a row (target missing, or Process.Start throwing),
        /// the countdown handler tries TrySwitchToCanonicalFallback. A successful start resets the
        /// counter to 0.
        /// </summary>
        const int MAX_LAUNCH_RETRY = 10;
        /// <summary>
        /// Created in the run folder by MarkUpdateInProgress and deleted by ClearUpdateInProgress.
        /// It holds a UTC round-trip timestamp followed by the reason text.
        /// </summary>
        const string UpdateLockFileName = "remotet_update.lock";

        Panel pnl_실행대기;
        Label lbl_타이머;
        Label label1;
        Panel pnl_프로세스확인;
        Label label3;
        Timer tmr_start;
        Timer tmr_프로세스종료확인;
        Timer tmr_실행확인;
        Timer tmr_실행대기;
        PictureBox pic_logo;
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        /// <summary>
        /// Countdown seconds shown in lbl_타이머, lowered once per tmr_실행대기 tick; the launch happens
        /// at 0. It is set to 1 after a failed start so the retry waits one more tick, and set to 0
        /// after a fallback so the next tick launches at once.
        /// </summary>
        private int count = 3;
        /// <summary>
        /// Shared by two stages. The termination check counts polls with it and resets it after 50.
        /// The startup check gives up after 20. tmr_실행대기 zeroes it on each tick so the startup
        /// check always starts from 0.
        /// </summary>
        private int recount = 0;
        /// <summary>
        /// Counts failed signature rollbacks, up to 5. A non-zero value also makes later passes
        /// skip the backup copy, so the first pass's .bak is kept.
        /// </summary>
        private int rollbackRetryCount = 0;
        private int launchRetryCount = 0;
        /// <summary>
        /// PID and path of the last started process, read by IsLaunchedProcessAlive.
        /// TrySwitchToCanonicalFallback resets them to 0 and "".
        /// </summary>
        private int launchedProcessId = 0;
        private string launchedProcessPath = "";
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Enabling tmr_start only arms it; its first tick (1 ms interval) comes once the message
        /// loop runs. The lock marker is written before any update work starts. The title becomes
        /// the full run-folder path plus a suffix.
        /// </summary>
        public MainForm()
        {
            WriteLog("MainForm constructor");
            InitializeComponent();
            tmr_start.Enabled = true;
            MarkUpdateInProgress("Launcher MainForm started");
            Text = GetRunFolderName() + " 재실행";
            WriteLog("MainForm initialized, title: " + Text);
        }

        /// <summary>
        /// Removes the update marker however the form closes, including when the client's startup
        /// was never confirmed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ClearUpdateInProgress();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// One-shot stage that hands control to the termination-check timer as soon as the message
        /// loop runs.
        /// </summary>
        private void tmr_start_Tick(object sender, EventArgs e)
        {
            WriteLog("tmr_start_Tick: Starting process termination check");
            tmr_start.Enabled = false;
            tmr_프로세스종료확인.Enabled = true;
        }

        /// <summary>
        /// Directory of the entry assembly. Map names, backups, packages, logs and the lock file
        /// all derive from this folder.
        /// </summary>
        public string GetRunFolderName()
        {
            string 경로 = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            return 경로;
        }

        private void GetParentPid()
        {
            try
            {
                int myPid = Process.GetCurrentProcess().Id;
                string query = string.Format("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = {0}",
                                             myPid);
                using ManagementObjectSearcher search = new ManagementObjectSearcher("root\\CIMV2", query);
                using ManagementObjectCollection results = search.Get();

                using var enumerator = results.GetEnumerator();
                enumerator.MoveNext();
                using ManagementBaseObject queryObj = enumerator.Current;
                uint parentPid = (uint)queryObj["ParentProcessId"];

                using Process parent = Process.GetProcessById((int)parentPid);

            }
            catch { }
        }

        /// <summary>
        /// Busy-waits for roughly ms milliseconds by comparing against DateTime.Now, calling
        /// DoEvents on each pass so queued UI messages are handled during the wait. It always
        /// returns true.
        /// </summary>
        private bool Delay(int ms)
        {
            DateTime dateTimeNow = DateTime.Now;
            TimeSpan duration = new TimeSpan(0, 0, 0, 0, ms);
            DateTime dateTimeAdd = dateTimeNow.Add(duration);
            // The comparison is >=, so even Delay(0) runs the loop at least once before the clock
            // moves past the deadline.
            while (dateTimeAdd >= dateTimeNow)
            {
                System.Windows.Forms.Application.DoEvents();
                dateTimeNow = DateTime.Now;
            }
            return true;
        }

        /// <summary>
        /// The client counts as running while both named maps can be opened; if either OpenExisting
        /// throws, the catch branch treats the client as gone and runs the update sequence. The
        /// handler is async void and disables its timer before any await, so no second tick can
        /// start while the sequence is paused.
        /// </summary>
        private async void tmr_프로세스종료확인_Tick(object sender, EventArgs e)
        {
            WriteLog("tmr_프로세스종료확인_Tick: Checking process termination");
            tmr_프로세스종료확인.Enabled = false;
            try
            {

                // Map name is the run folder with backslashes replaced by underscores; for example
                // C:\Apps\Client becomes C:_Apps_Client, and the second map is C:_Apps_ClientINIT.
                string mapName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location).Replace('\\', '_');
                System.IO.MemoryMappedFiles.MemoryMappedFile testfile = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(mapName);
                // The handle is only needed to prove the map exists. Closing it at once matters
                // because a named mapping stays alive while any handle is open, which would hide
                // the client's exit.
                testfile.Dispose();

                mapName = mapName + "INIT";
                testfile = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(mapName);
                testfile.Dispose();

                WriteLog(string.Format("Process still running (recount={0}), waiting...", recount));
                // No Interval is set in InitializeComponent, so polling uses the WinForms Timer
                // default of 100 ms.
                tmr_프로세스종료확인.Enabled = true;
                ++recount;
                if (recount > 50)
                {
                    recount = 0;
                    GetParentPid();
                }
                return;
            }
            catch
            {
                // Any exception from the two OpenExisting calls lands here, not only "not found",
                // and is treated as termination.
                WriteLog("Process terminated, starting update/restart sequence");
                try
                {
                    await Task.Delay(500);
                    WriteLog("Killing canonical client process");
                    // Kills by process name, so every instance with the canonical client's name is
                    // ended, whichever folder it runs from.
                    KillProcess(Path.GetFileNameWithoutExtension(ConfigReader.CanonicalClientExeName));
                    await Task.Delay(500);

                    string 경로 = GetRunFolderName();
                    WriteLog("Working directory: " + 경로);

                    string remoteTPath = Path.Combine(경로, ConfigReader.CanonicalClientExeName);
                    // Backup sits beside the canonical exe with ".bak" appended, for example
                    // <name>.exe.bak. Rollback and TrySwitchToCanonicalFallback restore from this
                    // same path.
                    string remoteTBackupPath = remoteTPath + ".bak";
                    bool didBackup = false;
                    bool shouldEnforceSignature = false;

                    // Backup RemoteT.exe if signed; a rollback retry keeps the backup of the first pass
                    bool hasEmbeddedSignature = RunLoggedStep("check embedded signature", () =>
                        File.Exists(remoteTPath) && AuthenticodeUtil.HasEmbeddedSignature(remoteTPath), false);
                    // An unsigned or missing canonical exe gets no backup and no post-update
                    // validation; only a signed exe turns enforcement on.
                    if (hasEmbeddedSignature)
                    {
                        shouldEnforceSignature = true;
                        // On a rollback retry the copy is skipped and didBackup is true. This
                        // keeps the .bak taken before the first extraction instead of overwriting
                        // it with a possibly bad updated exe.
                        didBackup = rollbackRetryCount > 0 || RunLoggedStep("backup RemoteT.exe", () =>
                        {
                            File.Copy(remoteTPath, remoteTBackupPath, true);
                            return true;
                        }, false);
                    }

                    // Apply updates
                    WriteLog("Checking for update ZIP files");
                    // Packages extract into the run folder and can replace the canonical exe that
                    // is validated further down.
                    if (!ApplyUpdatePackages(경로))
                    {
                        WriteLog("[Launcher] update package processing failed; continuing with existing RemoteT.exe");
                    }
                    WriteLog("No update ZIP files found or extraction completed");

                    // Determine launch target
                    bool isSecurityModeEnabled = false;
                    try
                    {
                        // A config read failure leaves security mode off, which makes
                        // ResolveLaunchTarget return the canonical path.
                        isSecurityModeEnabled = ConfigReader.IsSecurityModeEnabled(경로);
                        WriteLog($"[Launcher] SecurityMode: {isSecurityModeEnabled}");
                    }
                    catch (Exception configEx)
                    {
                        WriteLog($"[Launcher] ERROR reading config: {configEx.Message}");
                        isSecurityModeEnabled = false;
                    }

                    // Program.param is read later by the countdown launch, KillLaunchTargets,
                    // IsTemplateLaunchTarget and the startup check.
                    Program.param = ResolveLaunchTarget(경로, isSecurityModeEnabled);

                    if (string.IsNullOrEmpty(Program.param))
                    {
                        WriteLog($"[Launcher] CRITICAL: param not set, forcing RemoteT.exe");
                        Program.param = Path.Combine(경로, ConfigReader.CanonicalClientExeName);
                    }

                    // Signature validation after setting param
                    if (shouldEnforceSignature && didBackup)
                    {
                        try
                        {
                            // A missing exe after extraction counts as an invalid signature and
                            // triggers the rollback.
                            bool signatureValid = RunLoggedStep("validate RemoteT.exe signature", () =>
                                File.Exists(remoteTPath) && AuthenticodeUtil.IsAuthenticodeSignatureValid(remoteTPath), false);
                            if (!signatureValid)
                            {
                                WriteLog("[Launcher] Signature validation failed, rolling back from backup");
                                if (RunLoggedStep("rollback RemoteT.exe from backup", () =>
                                {
                                    File.Copy(remoteTBackupPath, remoteTPath, true);
                                    return true;
                                }, false))
                                {
                                    WriteLog("[Launcher] Rollback completed");
                                }
                                else
                                {
                                    // Throwing sends a failed copy into the same retry handling as
                                    // any other exception in this block.
                                    throw new IOException("rollback copy failed");
                                }
                            }
                        }
                        catch (Exception sigEx)
                        {
                            // Below 5 failures the termination timer is re-armed and the countdown
                            // is skipped. Because the client is still down, the next tick
                            // re-enters this sequence with the first-pass backup kept. The 5th
                            // failure falls through to the direct restore below.
                            rollbackRetryCount++;
                            WriteLog($"[Launcher] ERROR: Rollback failed: {sigEx.Message} (Retry {rollbackRetryCount}/5)");
                            if (rollbackRetryCount < 5)
                            {
                                tmr_프로세스종료확인.Enabled = true;
                                return;
                            }
                            // If recovery fails, try to at least launch the backup
                            WriteLog("[Launcher] CRITICAL: Rollback failed after 5 attempts");
                            // File.Move consumes the .bak, so later fallbacks that look for it
                            // will not find it.
                            if (File.Exists(remoteTBackupPath))
                            {
                                try
                                {
                                    WriteLog("[Launcher] Attempting direct backup restore");
                                    if (File.Exists(remoteTPath)) File.Delete(remoteTPath);
                                    File.Move(remoteTBackupPath, remoteTPath);
                                    WriteLog("[Launcher] Backup restored successfully");
                                }
                                catch { WriteLog("[Launcher] CRITICAL: All recovery attempts failed"); }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure in the sequence still leads to a launch, of the canonical
                    // exe in the run folder.
                    WriteLog("ERROR in update sequence: " + ex.Message);
                    string fallbackPath = Path.Combine(GetRunFolderName(), ConfigReader.CanonicalClientExeName);
                    WriteLog($"[Launcher] update sequence failed; fallback launch target={fallbackPath}");
                    Program.param = fallbackPath;
                }
            }

            // Reached after the termination branch unless a rollback retry returned early. Hiding
            // pnl_프로세스확인 uncovers pnl_실행대기, which sits beneath it at the same location.
            WriteLog("Update/restart sequence completed, starting countdown timer");
            lbl_타이머.Text = count.ToString();
            pnl_프로세스확인.Visible = false;
            tmr_실행대기.Enabled = true;
        }
        /// <summary>
        /// Each 1000 ms tick shows count, then either decrements and re-arms or launches. With
        /// count 3 the ticks show 3, 2, 1, then 0 and launch, about four seconds after the timer is
        /// enabled.
        /// </summary>
        private void tmr_실행대기_Tick(object sender, EventArgs e)
        {
            tmr_실행대기.Enabled = false;
            recount = 0;
            lbl_타이머.Text = count.ToString();
            if (count <= 0)
            {
                WriteLog("Countdown finished, launching client");
                // Both the canonical name and the chosen target's name are killed before starting,
                // so an old instance does not keep running beside the new one.
                try { KillLaunchTargets(); } catch (Exception killEx) { WriteLog("KillLaunchTargets ignored exception: " + killEx.Message); }

                string filePath = Program.param;

                if (!File.Exists(filePath))
                {
                    launchRetryCount++;
                    WriteLog($"ERROR: Target file not found: {filePath} (Retry {launchRetryCount}/{MAX_LAUNCH_RETRY})");
                    if (launchRetryCount >= MAX_LAUNCH_RETRY)
                    {
                        // A successful switch sets count to 0 and re-arms the timer, so the
                        // canonical exe is tried on the very next tick.
                        if (TrySwitchToCanonicalFallback("target file missing after retries"))
                        {
                            count = 0;
                            tmr_실행대기.Enabled = true;
                            return;
                        }
                        WriteLog("CRITICAL: RemoteT.exe missing; keep retrying without blocking UI");
                        // Resetting the counter gives another 10 attempts before the fallback is
                        // tried again; the timer keeps retrying every second instead of blocking.
                        launchRetryCount = 0;
                    }
                    tmr_실행대기.Enabled = true;
                    return;
                }

                launchRetryCount = 0;
                WriteLog("Target file exists: " + filePath);

                try
                {
                    Process process = new Process();
                    process.StartInfo.FileName = filePath;
                    process.StartInfo.Arguments = GetClientLaunchArguments();
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                    // UseShellExecute must be false for the EnvironmentVariables entry below to be
                    // honoured when starting the process.
                    process.StartInfo.UseShellExecute = false;

                    string launchedFileName = Path.GetFileName(filePath);
                    // Only a launch target that is neither the canonical name nor a legacy random
                    // name gets the handoff hold and the environment flag. tmr_실행확인 clears the
                    // hold once startup is confirmed.
                    if (!string.Equals(launchedFileName, ConfigReader.CanonicalClientExeName, StringComparison.OrdinalIgnoreCase) &&
                        !ConfigReader.IsLegacyRandomExeName(launchedFileName))
                    {
                        ConfigReader.MarkHandoffHold(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
                        process.StartInfo.EnvironmentVariables["REMOTET_TEMPLATE_HANDOFF"] = "1";
                    }

                    WriteLog("Launching: " + process.StartInfo.FileName);
                    WriteLog("  Arguments: " + process.StartInfo.Arguments);
                    WriteLog("  WorkingDirectory: " + process.StartInfo.WorkingDirectory);

                    process.Start();
                    WriteLog($"Process started successfully, PID: {process.Id}");
                    launchedProcessId = process.Id;
                    launchedProcessPath = filePath;
                    launchRetryCount = 0;
                    // The first startup check comes after the 500 ms designer interval; that
                    // handler then raises the interval to 1000 ms for later checks.
                    tmr_실행확인.Enabled = true;
                }
                catch (Exception ex)
                {
                    launchRetryCount++;
                    WriteLog($"ERROR: Failed to start process: {ex.Message} (Retry {launchRetryCount}/{MAX_LAUNCH_RETRY})");
                    if (launchRetryCount >= MAX_LAUNCH_RETRY)
                    {
                        if (TrySwitchToCanonicalFallback("process start failed after retries"))
                        {
                            count = 0;
                            tmr_실행대기.Enabled = true;
                            return;
                        }
                        WriteLog("CRITICAL: RemoteT.exe start failed; keep retrying without blocking UI");
                        launchRetryCount = 0;
                    }
                    // With count at 1, the next tick shows 1 and drops to 0, and the tick after
                    // that retries the launch, about two seconds later.
                    count = 1;
                    tmr_실행대기.Enabled = true;
                }

                return;
            }
            WriteLog($"Countdown: {count}");
            count--;
            tmr_실행대기.Enabled = true;
        }

        /// <summary>
        /// Case-insensitive mapping of Program.param2: "FirstInstall" gives no arguments, "debug"
        /// gives "debug", and anything else, including null, gives "ALogin".
        /// </summary>
        private static string GetClientLaunchArguments()
        {
            if (string.Equals(Program.param2, "FirstInstall", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            if (string.Equals(Program.param2, "debug", StringComparison.OrdinalIgnoreCase))
                return "debug";

            return "ALogin";
        }

        /// <summary>
        /// Checked in order: security mode off, then canonical; template not allowed, then the
        /// legacy RT_ copy flow; otherwise the template exe must pass name, existence,
        /// embedded-signature, signature-validity and metadata checks. Any failed check or
        /// exception returns the canonical path.
        /// </summary>
        private string ResolveLaunchTarget(string path, bool isSecurityModeEnabled)
        {
            string canonicalPath = Path.Combine(path, ConfigReader.CanonicalClientExeName);

            if (!isSecurityModeEnabled)
            {
                WriteLog("[Launcher] Security template mode disabled; launching RemoteT.exe");
                try
                {
                    // An empty name is passed to ConfigReader.SetRandomExecutableName. A failure
                    // here is only logged and the canonical path is still returned.
                    ConfigReader.SetRandomExecutableName(path, "");
                }
                catch (Exception ex)
                {
                    WriteLog("[Launcher] WARNING: Failed to clear randomExecutableName: " + ex.Message);
                }
                return canonicalPath;
            }

            if (!ConfigReader.IsSecureTemplateAllowed(path))
                return ResolveLegacyRandomLaunchTarget(path, canonicalPath);

            try
            {
                string holdReason;
                // An active hold is only logged; it does not change which path is returned.
                if (ConfigReader.IsHandoffHoldActive(path, out holdReason))
                {
                    WriteLog("[Launcher] Template handoff hold is active; continuing validation because hold only prevents handoff loops. " + holdReason);
                }

                string templatePath = ConfigReader.GetTemplateClientPath(path);
                // A blank template path yields a null name, and ConfigReader.IsSafeTemplateExeName
                // decides whether null passes.
                string templateExeName = string.IsNullOrWhiteSpace(templatePath) ? null : Path.GetFileName(templatePath);

                if (!ConfigReader.IsSafeTemplateExeName(templateExeName))
                {
                    WriteLog("[Launcher] Template exe invalid; fallback RemoteT.exe. exe=" + templateExeName);
                    return canonicalPath;
                }
                if (!File.Exists(templatePath))
                {
                    WriteLog("[Launcher] Template exe missing; fallback RemoteT.exe. path=" + templatePath);
                    return canonicalPath;
                }
                // Short-circuit order means signature validity is only checked when a signature is
                // embedded.
                if (!AuthenticodeUtil.HasEmbeddedSignature(templatePath) ||
                    !AuthenticodeUtil.IsAuthenticodeSignatureValid(templatePath))
                {
                    WriteLog("[Launcher] Template exe signature invalid; fallback RemoteT.exe. path=" + templatePath);
                    return canonicalPath;
                }

                // exe 파일만으로는 실행이 허용되지 않는다. 템플릿 폴더의 manifest/active template이 이 exe를 가리키는지 확인한다.
                string metadataReason;
                if (!ConfigReader.IsTemplateClientMetadataValid(path, templatePath, out metadataReason))
                {
                    WriteLog("[Launcher] Template metadata invalid; fallback RemoteT.exe. reason=" + metadataReason + ", path=" + templatePath);
                    return canonicalPath;
                }

                WriteLog("[Launcher] Security template mode enabled; launching template exe: " + templateExeName);
                return templatePath;
            }
            catch (Exception ex)
            {
                WriteLog("[Launcher] Template launch target resolve failed; fallback RemoteT.exe. " + ex.Message);
                return canonicalPath;
            }
        }

        /// <summary>
        /// Restores the canonical exe from .bak only when the canonical file is missing; File.Copy
        /// leaves the .bak in place. It returns false if the canonical exe is still absent. On
        /// success it points Program.param at the canonical exe and clears the launched PID, path
        /// and retry counter, so the next attempt starts clean.
        /// </summary>
        private bool TrySwitchToCanonicalFallback(string reason)
        {
            try
            {
                string path = GetRunFolderName();
                string canonicalPath = Path.Combine(path, ConfigReader.CanonicalClientExeName);
                string backupPath = canonicalPath + ".bak";

                if (!File.Exists(canonicalPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Copy(backupPath, canonicalPath, true);
                        WriteLog("[Launcher] restored RemoteT.exe from backup for fallback");
                    }
                    catch (Exception backupRestoreEx)
                    {
                        WriteLog("[Launcher] fallback backup restore failed: " + backupRestoreEx.Message);
                    }
                }

                if (!File.Exists(canonicalPath))
                {
                    WriteLog("[Launcher] canonical fallback unavailable. reason=" + reason + ", path=" + canonicalPath);
                    return false;
                }

                WriteLog("[Launcher] switch to canonical fallback. reason=" + reason + ", path=" + canonicalPath);
                Program.param = canonicalPath;
                launchedProcessId = 0;
                launchedProcessPath = "";
                launchRetryCount = 0;
                return true;
            }
            catch (Exception fallbackEx)
            {
                WriteLog("[Launcher] switch to canonical fallback failed: " + fallbackEx.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the canonical exe to a freshly named RT_ file and records that name through
        /// ConfigReader.SetRandomExecutableName. Any failure clears the stored name and returns the
        /// canonical path.
        /// </summary>
        private string ResolveLegacyRandomLaunchTarget(string path, string canonicalPath)
        {
            try
            {
                WriteLog("[Launcher] Security mode enabled without template allowance; using legacy RT_*.exe flow");

                // With no canonical exe there is nothing to copy, so the stored name is cleared
                // and the missing canonical path is returned; the countdown's missing-file retries
                // handle it from there.
                if (!File.Exists(canonicalPath))
                {
                    WriteLog("[Launcher] Legacy random exe fallback: RemoteT.exe missing");
                    ConfigReader.SetRandomExecutableName(path, "");
                    return canonicalPath;
                }

                // Cleanup runs before the new copy is made, so the copy created below is not among
                // the deleted files.
                CleanupOldDummyFiles(path);

                // Guid format "N" is 32 hex digits without hyphens; the first 8 form the name, for
                // example RT_1a2b3c4d.exe.
                string newExeName = "RT_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe";
                string newExePath = Path.Combine(path, newExeName);
                File.Copy(canonicalPath, newExePath, true);

                ConfigReader.SetRandomExecutableName(path, newExeName);
                WriteLog("[Launcher] Legacy random exe created: " + newExeName);
                return newExePath;
            }
            catch (Exception ex)
            {
                WriteLog("[Launcher] Legacy random exe failed; fallback RemoteT.exe. " + ex.Message);
                try
                {
                    ConfigReader.SetRandomExecutableName(path, "");
                }
                catch { }
                return canonicalPath;
            }
        }

        /// <summary>
        /// Handles update_client.zip before update_client2.zip. Each package is validated,
        /// extracted into the run folder and then deleted; a package that fails validation or
        /// extraction is also deleted, so later runs do not pick it up again.
        /// </summary>
        private bool ApplyUpdatePackages(string path)
        {
            foreach (UpdatePackage package in GetUpdatePackages(path))
            {
                // The template package is recognised only by its exact file name, compared
                // case-insensitively.
                bool isTemplatePackage = string.Equals(package.FileName, "update_client2.zip", StringComparison.OrdinalIgnoreCase);
                WriteLog("Found update package: " + package.FullPath);

                string validationReason;
                if (!ValidateUpdatePackage(package.FullPath, isTemplatePackage, out validationReason))
                {
                    WriteLog("ERROR: update package validation failed. file=" + package.FileName + ", reason=" + validationReason);
                    if (isTemplatePackage)
                    {
                        WriteLog("[Launcher] update_client2 validation fail");
                        DeleteFailedTemplatePackage(package.FullPath, "validation failed");
                    }
                    else
                    {
                        DeleteFailedUpdatePackage(package.FullPath, "validation failed: " + validationReason);
                    }
                    continue;
                }

                if (isTemplatePackage) WriteLog("[Launcher] update_client2 extract start");
                else WriteLog("[Launcher] update_client extract start");
                Delay(500);
                // A false return from ZipManager.UnZipFiles and a thrown exception both count as a
                // failed extraction. The destination is the run folder with a trailing backslash.
                bool extracted = RunLoggedStep(
                    "extract " + package.FileName,
                    () => ZipManager.UnZipFiles(package.FullPath, path + "\\", "", false),
                    false);

                if (!extracted)
                {
                    WriteLog("ERROR: ZIP extraction failed: " + package.FullPath);
                    if (isTemplatePackage)
                    {
                        WriteLog("[Launcher] update_client2 extract fail");
                        DeleteFailedTemplatePackage(package.FullPath, "extract failed");
                    }
                    else
                    {
                        WriteLog("[Launcher] update_client extract fail");
                        DeleteFailedUpdatePackage(package.FullPath, "extract failed");
                    }
                    continue;
                }

                if (isTemplatePackage) WriteLog("[Launcher] update_client2 extract end");
                else WriteLog("[Launcher] update_client extract end");
                // A failed delete is only logged, so the package would be found and applied again
                // on the next run.
                RunLoggedStep("delete " + package.FileName, () =>
                {
                    File.Delete(package.FullPath);
                    WriteLog("Deleted update package after successful extraction: " + package.FullPath);
                });
            }

            return true;
        }

        private void DeleteFailedTemplatePackage(string packagePath, string reason)
        {
            DeleteFailedUpdatePackage(packagePath, "template " + reason);
        }

        /// <summary>
        /// Both validation and extraction failures end here; the delete is wrapped so a locked or
        /// vanished file only produces a log line.
        /// </summary>
        private void DeleteFailedUpdatePackage(string packagePath, string reason)
        {
            RunLoggedStep("delete failed update package", () =>
            {
                if (File.Exists(packagePath)) File.Delete(packagePath);
                WriteLog("[Launcher] deleted failed update package; fallback existing RemoteT.exe. file=" + packagePath + ", reason=" + reason);
            });
        }

        /// <summary>
        /// Lazy iterator, so existence is checked as the caller enumerates. It yields at most two
        /// packages, normal first.
        /// </summary>
        private System.Collections.Generic.IEnumerable<UpdatePackage> GetUpdatePackages(string path)
        {
            string normalPackage = Path.Combine(path, "update_client.zip");
            if (File.Exists(normalPackage)) yield return new UpdatePackage("update_client.zip", normalPackage);

            string templatePackage = Path.Combine(path, "update_client2.zip");
            if (File.Exists(templatePackage)) yield return new UpdatePackage("update_client2.zip", templatePackage);
        }

        /// <summary>
        /// Normal packages only need to exist and be non-empty. Template packages must also list
        /// manifest.json, name a client exe accepted by IsSafeTemplateExeName and a non-blank agent
        /// exe other than the one excluded name, and contain the client exe, its .config and the
        /// agent's pending name. Any exception becomes a false result carrying the message.
        /// </summary>
        private bool ValidateUpdatePackage(string zipPath, bool isTemplatePackage, out string reason)
        {
            reason = "";
            try
            {
                if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                {
                    reason = "zip missing";
                    return false;
                }

                FileInfo zipInfo = new FileInfo(zipPath);
                if (zipInfo.Length <= 0)
                {
                    reason = "zip empty";
                    return false;
                }

                if (!isTemplatePackage)
                {
                    reason = "normal update package";
                    return true;
                }

                using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(zipPath))
                {
                    System.Collections.Generic.HashSet<string> entries = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry entry in zip)
                    {
                        if (entry == null || entry.IsDirectory) continue;
                        // Names are normalised to forward slashes and compared whole and
                        // case-insensitively, so only root-level entries match;
                        // "sub/manifest.json" would not satisfy "manifest.json".
                        entries.Add(entry.Name.Replace('\\', '/'));
                    }

                    // Checked before reading the manifest, because ReadZipText returns an empty
                    // string for a missing entry.
                    foreach (string requiredEntry in new string[] { "manifest.json" })
                    {
                        if (!entries.Contains(requiredEntry))
                        {
                            reason = "template package missing " + requiredEntry;
                            return false;
                        }
                    }

                    string manifestContent = ReadZipText(zip, "manifest.json");
                    string clientExeName = ConfigReader.NormalizeExeName(JsonStringValue(manifestContent, "clientExeName"));
                    string agentExeName = ConfigReader.NormalizeExeName(JsonStringValue(manifestContent, "agentExeName"));

                    if (!ConfigReader.IsSafeTemplateExeName(clientExeName))
                    {
                        reason = "unsafe template client exe: " + clientExeName;
                        return false;
                    }
                    if (string.IsNullOrWhiteSpace(agentExeName) || string.Equals(agentExeName, "RemoteAgent.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        reason = "invalid template agent exe: " + agentExeName;
                        return false;
                    }
                    string expectedAgentPending = GetPendingExeName(agentExeName);

                    // Example: clientExeName "Foo.exe" and agentExeName "Bar.exe" require Foo.exe,
                    // Foo.exe.config, Bar2.exe and manifest.json at the archive root.
                    foreach (string requiredEntry in new string[] { clientExeName, clientExeName + ".config", expectedAgentPending, "manifest.json" })
                    {
                        if (!entries.Contains(requiredEntry))
                        {
                            reason = "template package missing " + requiredEntry;
                            return false;
                        }
                    }
                }

                reason = "template package ok";
                return true;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns an empty string when the entry is absent. The text is read as UTF-8, with a
        /// byte-order mark honoured if present.
        /// </summary>
        private static string ReadZipText(ICSharpCode.SharpZipLib.Zip.ZipFile zip, string entryName)
        {
            ICSharpCode.SharpZipLib.Zip.ZipEntry entry = zip.GetEntry(entryName);
            if (entry == null) return string.Empty;
            using (Stream stream = zip.GetInputStream(entry))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Regex lookup, not a JSON parser. It finds the first "field": "value" pair whose field
        /// name matches case-insensitively, then unescapes and trims the value. For example
        /// {"clientExeName": " Foo.exe "} gives "Foo.exe". Non-string values, null input or no
        /// match give an empty string.
        /// </summary>
        private static string JsonStringValue(string jsonContent, string fieldName)
        {
            Match match = Regex.Match(jsonContent ?? string.Empty, "\"" + Regex.Escape(fieldName) + "\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
            return match.Success ? Regex.Unescape(match.Groups[1].Value).Trim() : string.Empty;
        }

        /// <summary>
        /// Inserts "2" before the extension after stripping any directory: "Agent.exe" becomes
        /// "Agent2.exe" and "dir/Agent.exe" also becomes "Agent2.exe". A name without an extension
        /// gets "2" appended, and null becomes "2".
        /// </summary>
        private static string GetPendingExeName(string exeName)
        {
            string safeName = Path.GetFileName(exeName ?? "");
            string baseName = Path.GetFileNameWithoutExtension(safeName);
            string ext = Path.GetExtension(safeName);
            if (string.IsNullOrWhiteSpace(baseName) || string.IsNullOrWhiteSpace(ext)) return safeName + "2";
            return baseName + "2" + ext;
        }

        /// <summary>
        /// Confirms startup by opening the client's map, either the base name or the INIT name. On
        /// success it clears the hold for template targets, clears the lock and closes the form.
        /// After more than 20 failed ticks, about 20.5 s, it either closes anyway because the PID
        /// is alive or kills the client and relaunches through tmr_실행대기.
        /// </summary>
        private void tmr_실행확인_Tick(object sender, EventArgs e)
        {
            WriteLog("tmr_실행확인_Tick: Checking if RemoteT started (recount=" + recount + ")");
            tmr_실행확인.Enabled = false;
            tmr_실행확인.Interval = 1000;

            string path = "";
            recount++;
            try
            {
                bool isTemplateLaunchTarget = IsTemplateLaunchTarget();

                // When Program.count equals 3, the map name comes from the launch target's
                // directory; otherwise it comes from the entry assembly's directory. Both use the
                // same backslash-to-underscore rule.
                if(Program.count == 3)
                {
                    string fileName = Program.param;
                    string folderPath = GetRunFolderName();
                    string fullPath = fileName;
                    // A relative Program.param is resolved against the run folder before its
                    // directory is taken.
                    if (!Path.IsPathRooted(fullPath)) fullPath = Path.Combine(folderPath, fileName);
                    path= Path.GetDirectoryName(fullPath).Replace('\\', '_');
                }
                else
                {
                     path= Path.GetDirectoryName(Assembly.GetEntryAssembly().Location).Replace('\\', '_');
                }

                if (isTemplateLaunchTarget)
                {
                    string matchedMapName;
                    string templateReason;
                    if (!TryOpenStartupMemoryMappedFile(path, out matchedMapName, out templateReason))
                    {
                        throw new InvalidOperationException(templateReason);
                    }

                    ConfigReader.ClearHandoffHold(GetRunFolderName());
                    ClearUpdateInProgress();
                    WriteLog("RemoteT confirmed running (MemoryMappedFile found: " + matchedMapName + "), closing Launcher");
                    Close();
                    return;
                }

                string defaultMapName;
                string defaultReason;
                if (!TryOpenStartupMemoryMappedFile(path, out defaultMapName, out defaultReason))
                {
                    throw new InvalidOperationException(defaultReason);
                }
                ClearUpdateInProgress();
                WriteLog("RemoteT confirmed running (MemoryMappedFile found: " + defaultMapName + "), closing Launcher");
                Close();
            }
            catch (Exception ex)
            {
                // recount passes 20 on the 21st consecutive failed check.
                if (recount > 20)
                {
                    string processReason;
                    if (IsLaunchedProcessAlive(out processReason))
                    {
                        // 프로세스는 살아 있는데 startup map만 없으면 Launcher가 다시 띄워 2개가 될 수 있으므로 닫는다.
                        if (IsTemplateLaunchTarget()) ConfigReader.ClearHandoffHold(GetRunFolderName());
                        ClearUpdateInProgress();
                        WriteLog("RemoteT process is alive but startup MemoryMappedFile was not found; closing Launcher to avoid restart loop. alive=" + processReason + ", lastError=" + ex.Message);
                        Close();
                        return;
                    }

                    // count is still 0 from the previous launch, so re-arming tmr_실행대기 relaunches
                    // on its next tick.
                    WriteLog("ERROR: RemoteT failed to start after 20 attempts, restarting launch sequence. lastError=" + ex.Message);
                    recount = 0;
                    // A template target kills both the canonical name and the target's own name;
                    // otherwise only the canonical name is killed.
                    if (IsTemplateLaunchTarget())
                    {
                        KillLaunchTargets();
                    }
                    else
                    {
                        KillProcess(Path.GetFileNameWithoutExtension(ConfigReader.CanonicalClientExeName));
                    }
                    tmr_실행확인.Enabled = false;
                    tmr_실행대기.Enabled = true;
                }
                else
                {
                    WriteLog("RemoteT not yet running, waiting... (attempt " + recount + "/20, lastError=" + ex.Message + ")");
                    tmr_실행확인.Enabled = true;
                }
            }
        }

        /// <summary>
        /// True for any non-blank file name that differs from the canonical name, so legacy RT_
        /// copies also count as template targets here. Any exception gives false.
        /// </summary>
        private bool IsTemplateLaunchTarget()
        {
            try
            {
                string fileName = Program.param;
                string launchedFileName = Path.GetFileName(fileName ?? "");
                return !string.IsNullOrWhiteSpace(launchedFileName)
                    && !string.Equals(launchedFileName, ConfigReader.CanonicalClientExeName, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // 실행된 클라이언트의 startup map(기본 이름 또는 INIT 이름)이 열릴 때까지 확인한다.
        private bool TryOpenStartupMemoryMappedFile(string baseMapName, out string openedMapName, out string reason)
        {
            openedMapName = "";
            reason = "";
            if (string.IsNullOrWhiteSpace(baseMapName))
            {
                reason = "empty startup memory mapped file name";
                return false;
            }

            System.Collections.Generic.List<string> attempts = new System.Collections.Generic.List<string>();
            // Distinct keeps the base name before the INIT name. Unlike the termination check,
            // opening either one is enough here.
            System.Collections.Generic.IEnumerable<string> candidateNames = System.Linq.Enumerable.Distinct(new string[] { baseMapName, baseMapName + "INIT" }, StringComparer.OrdinalIgnoreCase);
            foreach (string candidate in candidateNames)
            {
                try
                {
                    using (System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(candidate)) { }
                    openedMapName = candidate;
                    return true;
                }
                catch (Exception exception)
                {
                    attempts.Add(candidate + ": " + exception.Message);
                }
            }

            // The reason joins one "name: message" entry per failed candidate with " | ".
            reason = "startup memory mapped file not found. " + string.Join(" | ", attempts);
            return false;
        }

        /// <summary>
        /// Returns false when no PID was recorded (0 after a fallback), when GetProcessById throws,
        /// or when the process has exited. A path mismatch also gives false, but only when both
        /// paths are known and the actual path differs from this host's own module path. An
        /// exception while reading the module path skips that check and still reports the process
        /// as alive.
        /// </summary>
        private bool IsLaunchedProcessAlive(out string reason)
        {
            reason = "";
            if (launchedProcessId <= 0)
            {
                reason = "pid not set";
                return false;
            }

            try
            {
                using (Process process = Process.GetProcessById(launchedProcessId))
                {
                    if (process.HasExited)
                    {
                        reason = "pid=" + launchedProcessId + " exited";
                        return false;
                    }

                    try
                    {
                        string actualPath = process.MainModule?.FileName ?? "";
                        // Mono에서는 MainModule이 실행 파일이 아닌 런타임(mono-sgen)이라 Launcher 자신과 같다: 경로로 구분할 수 없다.
                        string hostPath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                        if (!string.IsNullOrWhiteSpace(launchedProcessPath) &&
                            !string.IsNullOrWhiteSpace(actualPath) &&
                            !string.Equals(actualPath, hostPath, StringComparison.OrdinalIgnoreCase) &&
                            !string.Equals(Path.GetFullPath(actualPath), Path.GetFullPath(launchedProcessPath), StringComparison.OrdinalIgnoreCase))
                        {
                            reason = "pid=" + launchedProcessId + " path mismatch actual=" + actualPath + ", expected=" + launchedProcessPath;
                            return false;
                        }
                    }
                    catch (Exception pathEx)
                    {
                        WriteLog("[Launcher] Process path check skipped pid=" + launchedProcessId + ": " + pathEx.Message);
                    }

                    reason = "pid=" + launchedProcessId + " alive";
                    return true;
                }
            }
            catch (Exception ex)
            {
                reason = "pid=" + launchedProcessId + " not found: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Looks processes up by name without extension. Each one is killed and given up to 3 s to
        /// exit. Per-process errors are logged and the loop continues, and every Process object is
        /// disposed. A failed enumeration logs and returns without killing anything.
        /// </summary>
        public void KillProcess(string processName)
        {
            Process[] runningProcesses = new Process[0];
            try
            {
                runningProcesses = Process.GetProcessesByName(processName);
            }
            catch (Exception listEx)
            {
                WriteLog("KillProcess: failed to enumerate " + processName + ": " + listEx.Message);
                return;
            }

            WriteLog($"KillProcess: target={processName}, count={runningProcesses.Length}");

            foreach (Process process in runningProcesses)
            {
                try
                {
                    int processId = process.Id;
                    string name = process.ProcessName;

                    // HasExited can become true between enumeration and Kill; already-exited
                    // processes are skipped.
                    if (process.HasExited)
                    {
                        WriteLog($"KillProcess: already exited {name} pid={processId}");
                        continue;
                    }

                    process.Kill();
                    if (!process.WaitForExit(3000))
                        WriteLog($"KillProcess: wait timeout {name} pid={processId}");
                    else
                        WriteLog($"KillProcess: killed {name} pid={processId}");
                }
                catch (Exception ex)
                {
                    WriteLog($"KillProcess: failed {processName} pid={SafeProcessId(process)}: {ex.Message}");
                }
                finally
                {
                    try { process.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Always kills the canonical name first. It then kills Program.param's name too, unless
        /// that name is blank or equals the canonical name, which would be a second pass over the
        /// same processes.
        /// </summary>
        private void KillLaunchTargets()
        {
            KillProcess(Path.GetFileNameWithoutExtension(ConfigReader.CanonicalClientExeName));

            try
            {
                string fileName = Program.param;
                if (string.IsNullOrWhiteSpace(fileName)) return;

                string launchedProcessName = Path.GetFileNameWithoutExtension(fileName);
                if (string.IsNullOrWhiteSpace(launchedProcessName)) return;
                if (string.Equals(launchedProcessName, Path.GetFileNameWithoutExtension(ConfigReader.CanonicalClientExeName), StringComparison.OrdinalIgnoreCase)) return;

                KillProcess(launchedProcessName);
            }
            catch (Exception ex)
            {
                WriteLog("KillLaunchTargets failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Reading Id can throw, for example on a process that was never started; this returns 0
        /// instead so the log line can still be written.
        /// </summary>
        private int SafeProcessId(Process process)
        {
            try
            {
                return process?.Id ?? 0;
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Collects only the file names, not full paths, of running processes' main modules, then
        /// deletes every RT_*.exe in the folder whose name is not in that set. A process from
        /// another folder with the same file name therefore protects a file here. Processes whose
        /// module cannot be read add nothing to the set.
        /// </summary>
        private void CleanupOldDummyFiles(string directory)
        {
            try
            {
                WriteLog("CleanupOldDummyFiles: Starting cleanup in " + directory);
                // 실행 중인 모든 프로세스 경로 수집
                System.Collections.Generic.HashSet<string> runningPaths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        if (p.MainModule != null && p.MainModule.FileName != null)
                        {
                            runningPaths.Add(Path.GetFileName(p.MainModule.FileName));
                        }
                    }
                    catch { }
                }
                
                WriteLog($"CleanupOldDummyFiles: Running processes count: {runningPaths.Count}");
                
                // RT_*.exe 파일 검색
                string[] dummyFiles = Directory.GetFiles(directory, "RT_*.exe");
                WriteLog($"CleanupOldDummyFiles: Found {dummyFiles.Length} RT_*.exe files");
                
                int deletedCount = 0;
                foreach (string dummyFile in dummyFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileName(dummyFile);
                        
                        // 실행 중이지 않으면 삭제
                        if (!runningPaths.Contains(fileName))
                        {
                            File.Delete(dummyFile);
                            deletedCount++;
                            WriteLog($"CleanupOldDummyFiles: Deleted {fileName}");
                        }
                        else
                        {
                            WriteLog($"CleanupOldDummyFiles: Skipped {fileName} (running)");
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"CleanupOldDummyFiles: Failed to delete {Path.GetFileName(dummyFile)}: {ex.Message}");
                    }
                }
                
                WriteLog($"CleanupOldDummyFiles: Completed, deleted {deletedCount} files");
            }
            catch (Exception ex)
            {
                WriteLog($"CleanupOldDummyFiles: Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Appends a local-time line to LOG\Launcher_Log_yyyy-MM-dd.txt under the run folder, so
        /// one file is kept per day. The entry assembly location is read directly because this runs
        /// from the constructor before anything else.
        /// </summary>
        private void WriteLog(string message)
        {
            try
            {
                // 로그 폴더가 삭제되어도 Launcher가 죽지 않도록 보장(최초 강제 설치 시 로그 폴더 없음 문제 방지)
                string logDir = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "LOG");
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }
                string logFile = Path.Combine(logDir, $"Launcher_Log_{DateTime.Now:yyyy-MM-dd}.txt");
                string logMessage = $"{DateTime.Now:HH:mm:ss.fff} : {message}{Environment.NewLine}";
                // Each line starts with HH:mm:ss.fff. Any I/O error is swallowed, so callers can
                // log from inside their own catch blocks without the logging itself throwing.
                File.AppendAllText(logFile, logMessage);
            }
            catch
            {
                // 로그 기록 실패는 무시 (보조 기능)
            }
        }

        /// <summary>
        /// Overwrites the lock file on each call. A write failure is only logged, and the launch
        /// sequence goes on without the marker.
        /// </summary>
        private void MarkUpdateInProgress(string reason)
        {
            try
            {
                string lockPath = Path.Combine(GetRunFolderName(), UpdateLockFileName);
                File.WriteAllText(lockPath, DateTime.UtcNow.ToString("o") + Environment.NewLine + reason);
                WriteLog("[UpdateLock] marked update in progress: " + lockPath + ", reason=" + reason);
            }
            catch (Exception ex)
            {
                WriteLog("[UpdateLock] mark failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Called on confirmed startup and again on form close; the Exists check makes the second
        /// call a no-op.
        /// </summary>
        private void ClearUpdateInProgress()
        {
            try
            {
                string lockPath = Path.Combine(GetRunFolderName(), UpdateLockFileName);
                if (File.Exists(lockPath))
                {
                    File.Delete(lockPath);
                    WriteLog("[UpdateLock] cleared update marker: " + lockPath);
                }
            }
            catch (Exception ex)
            {
                WriteLog("[UpdateLock] clear failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs action, logs begin/end with elapsed milliseconds, and returns fallbackValue if it
        /// throws, so callers never see the exception. Callers pass false as the fallback to turn
        /// failures into a bool.
        /// </summary>
        private T RunLoggedStep<T>(string name, Func<T> action, T fallbackValue)
        {
            Stopwatch sw = Stopwatch.StartNew();
            WriteLog("[LauncherDiag] begin " + name);
            try
            {
                T result = action();
                WriteLog("[LauncherDiag] end " + name + " elapsedMs=" + sw.ElapsedMilliseconds);
                return result;
            }
            catch (Exception ex)
            {
                WriteLog("[LauncherDiag] failed " + name + " elapsedMs=" + sw.ElapsedMilliseconds + " error=" + ex.Message);
                return fallbackValue;
            }
        }

        /// <summary>
        /// Action form of the wrapper above: returns true if the action completed and false if it
        /// threw.
        /// </summary>
        private bool RunLoggedStep(string name, Action action)
        {
            Stopwatch sw = Stopwatch.StartNew();
            WriteLog("[LauncherDiag] begin " + name);
            try
            {
                action();
                WriteLog("[LauncherDiag] end " + name + " elapsedMs=" + sw.ElapsedMilliseconds);
                return true;
            }
            catch (Exception ex)
            {
                WriteLog("[LauncherDiag] failed " + name + " elapsedMs=" + sw.ElapsedMilliseconds + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// components owns the four timers created with it in InitializeComponent, so disposing it
        /// also stops them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: both panels occupy the same location, and z-order decides which one
        /// shows. lbl_타이머's initial "10" is replaced with count before the countdown panel is
        /// revealed. tmr_프로세스종료확인 keeps the default interval.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            pnl_실행대기 = new Panel();
            lbl_타이머 = new Label();
            label1 = new Label();
            pnl_프로세스확인 = new Panel();
            label3 = new Label();
            tmr_start = new Timer(components);
            tmr_프로세스종료확인 = new Timer(components);
            tmr_실행확인 = new Timer(components);
            tmr_실행대기 = new Timer(components);
            pic_logo = new PictureBox();
            pnl_실행대기.SuspendLayout();
            pnl_프로세스확인.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pic_logo).BeginInit();
            SuspendLayout();
            // 
            // pnl_실행대기
            // 
            pnl_실행대기.Controls.Add(lbl_타이머);
            pnl_실행대기.Controls.Add(label1);
            pnl_실행대기.Location = new Point(60, 8);
            pnl_실행대기.Name = "pnl_실행대기";
            pnl_실행대기.Size = new Size(276, 49);
            pnl_실행대기.TabIndex = 2;
            // 
            // lbl_타이머
            // 
            lbl_타이머.Font = new Font("굴림", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            lbl_타이머.ForeColor = Color.White;
            lbl_타이머.Location = new Point(8, 14);
            lbl_타이머.Name = "lbl_타이머";
            lbl_타이머.Size = new Size(37, 24);
            lbl_타이머.TabIndex = 3;
            lbl_타이머.Text = "10";
            lbl_타이머.TextAlign = ContentAlignment.TopRight;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("굴림", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            label1.ForeColor = Color.White;
            label1.Location = new Point(42, 14);
            label1.Name = "label1";
            label1.Size = new Size(226, 24);
            label1.TabIndex = 2;
            label1.Text = "초후 재시작 합니다.";
            // 
            // pnl_프로세스확인
            // 
            pnl_프로세스확인.Controls.Add(label3);
            pnl_프로세스확인.Location = new Point(60, 8);
            pnl_프로세스확인.Name = "pnl_프로세스확인";
            pnl_프로세스확인.Size = new Size(276, 41);
            pnl_프로세스확인.TabIndex = 3;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Font = new Font("굴림", 18F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(129)));
            label3.ForeColor = Color.White;
            label3.Location = new Point(14, 12);
            label3.Name = "label3";
            label3.Size = new Size(250, 24);
            label3.TabIndex = 2;
            label3.Text = "프로세스 종료 확인중.";
            // 
            // tmr_start
            // 
            tmr_start.Interval = 1;
            tmr_start.Tick += new EventHandler(tmr_start_Tick);
            // 
            // tmr_프로세스종료확인
            // 
            tmr_프로세스종료확인.Tick += new EventHandler(tmr_프로세스종료확인_Tick);
            // 
            // tmr_실행확인
            // 
            tmr_실행확인.Interval = 500;
            tmr_실행확인.Tick += new EventHandler(tmr_실행확인_Tick);
            // 
            // tmr_실행대기
            // 
            tmr_실행대기.Interval = 1000;
            tmr_실행대기.Tick += new EventHandler(tmr_실행대기_Tick);
            // 
            // pic_logo
            // 
            pic_logo.Image = ((Image)(resources.GetObject("pic_logo.Image")));
            pic_logo.Location = new Point(12, 11);
            pic_logo.Name = "pic_logo";
            pic_logo.Size = new Size(42, 42);
            pic_logo.SizeMode = PictureBoxSizeMode.StretchImage;
            pic_logo.TabIndex = 4;
            pic_logo.TabStop = false;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = SystemColors.ControlText;
            ClientSize = new Size(347, 68);
            Controls.Add(pic_logo);
            Controls.Add(pnl_프로세스확인);
            Controls.Add(pnl_실행대기);
            Icon = ((Icon)(resources.GetObject("$this.Icon")));
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "재시작";
            TopMost = true;
            pnl_실행대기.ResumeLayout(false);
            pnl_실행대기.PerformLayout();
            pnl_프로세스확인.ResumeLayout(false);
            pnl_프로세스확인.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pic_logo).EndInit();
            ResumeLayout(false);
        }

        /// <summary>
        /// Immutable pair of a package's bare file name, used for type checks and log text, and its
        /// full path, used for file operations.
        /// </summary>
        private sealed class UpdatePackage
        {
            public UpdatePackage(string fileName, string fullPath)
            {
                FileName = fileName;
                FullPath = fullPath;
            }

            public string FileName { get; private set; }
            public string FullPath { get; private set; }
        }
    }
}
