/*
 * Registers or removes a scheduled task that runs the app's start command at logon, and reports
 * whether that task exists. ManageAutostart builds a PowerShell script on a worker thread.
 * RunPsFile writes the script to the temp folder and runs it, either directly or through an
 * elevation prompt. It then judges success by a marker the script writes to a fixed log file.
 * AutostartActive separately asks schtasks whether the current task name exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IdmApp
{
    /// <summary>
    /// Stateless: every call builds its own script and temp files. The one cross-call contract is
    /// that the scripts built here write to the same log file name that RunPsFile reads by default.
    /// </summary>
    public static class Autostart
    {
        /// <summary>
        /// Task name used for registration, the check after registration, removal and
        /// AutostartActive. All four must agree, or a task could be created but never found or
        /// removed.
        /// </summary>
        private const string TaskName = "IXROVIA-IDM";
        /// <summary>
        /// Older task names that both enable and disable unregister, so a registration under one of
        /// them cannot run alongside the current task.
        /// </summary>
        private static readonly string[] LegacyTasks = new[] { "IxroViaIDM" };

        // Za ispravna Windows putanja (backslash) umjesto javascript forward slash
        internal static string ToWindowsPath(string p) { return (p ?? "").Replace('/', '\\'); }

        // PowerShell literal string (single-quot) sa escape za single quot
        private static string Psq(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

        // Runs a .ps1 elevated (or not) and waits. The run is judged by the output FILE it
        // writes (IDM_AUTOSTART_OK / IDM_AUTOSTART_REMOVED), NOT the PowerShell wrapper's exit
        // code: when the inner task-creation command fails, its exception is not terminating, so
        // the wrapper still shuts down cleanly and would return 0 - making a FAIL look like a
        // success.
        internal static bool RunPsFile(string scriptBody, bool elevated, string outName = "idm-autostart-last.log", string okPattern = "IDM_AUTOSTART_(OK|REMOVED)")
        {
            try
            {
                var tempDir = AppPaths.TempDir;
                var outFile = Path.Combine(tempDir, outName);
                // The millisecond timestamp keeps runs from overwriting each other's script unless
                // two start in the same millisecond. The file is UTF-8 without a byte-order mark.
                var ps1 = Path.Combine(tempDir, "idm-autostart-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".ps1");
                File.WriteAllText(ps1, scriptBody, new UTF8Encoding(false));
                // A stale marker from an earlier run is deleted first, so only this run's result
                // can be read back. A failed delete is ignored.
                try { File.Delete(outFile); } catch { }

                string args;
                if (elevated)
                {
                    args = "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\"";
                }
                else
                {
                    // An outer, unelevated PowerShell starts an elevated one with RunAs, which
                    // shows the elevation prompt, waits for it and returns its exit code. The path
                    // has its single quotes doubled and is wrapped in escaped double quotes so
                    // spaces survive.
                    var inner = "$p = Start-Process powershell -ArgumentList '-NoProfile','-ExecutionPolicy','Bypass','-File','\\\"" + ps1.Replace("'", "''") +
                                "\\\"' -Verb RunAs -WindowStyle Hidden -Wait -PassThru; exit $p.ExitCode";
                    args = "-NoProfile -Command \"" + inner + "\"";
                }

                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (var p = new Process { StartInfo = psi })
                {
                    p.Start();
                    // Both streams are drained asynchronously with no handlers attached, so the
                    // child cannot stall on a full pipe while its output is discarded.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The 90 s limit also covers time spent at the elevation prompt, because the
                    // outer process waits for the elevated one. On timeout the launched process is
                    // killed and the result is false.
                    if (!p.WaitForExit(90000))
                    {
                        try { p.Kill(); } catch { }
                        return false;
                    }
                }

                string text = "";
                try
                {
                    // A missing file leaves text empty, which never matches. NUL characters are
                    // removed so they cannot split the marker text.
                    if (File.Exists(outFile)) text = File.ReadAllText(outFile).Replace("\0", "");
                    File.Delete(ps1);
                }
                catch { }
                // Example: IDM_AUTOSTART_OK or IDM_AUTOSTART_REMOVED matches the default pattern,
                // but IDM_AUTOSTART_FAIL task still present does not.
                return System.Text.RegularExpressions.Regex.IsMatch(text, okPattern);
            }
            catch { return false; }
        }

        public static Task<bool> ManageAutostart(bool enable, bool elevated, string projectRoot, string commandPath)
        {
            // Runs on the thread pool so the caller is not blocked for up to the 90 s wait.
            return Task.Run(() =>
            {
                // When commandPath is empty, start-idm.cmd inside projectRoot is used. projectRoot
                // must then be non-null, or Path.Combine throws and the returned task faults.
                var cmd = ToWindowsPath(string.IsNullOrEmpty(commandPath) ? Path.Combine(projectRoot, "start-idm.cmd") : commandPath);
                var wd = ToWindowsPath(projectRoot);

                if (enable)
                {
                    // Stop makes cmdlet errors terminating, so the catch writes a FAIL marker with
                    // the message. Trigger and principal use the account running the script, and
                    // RunLevel Highest runs the command elevated. The 15-second delay is an ISO
                    // 8601 duration whose failure is swallowed. -Force replaces a task of the same
                    // name, and OK is written only after Get-ScheduledTask finds it.
                    var script =
                        "$ErrorActionPreference = 'Stop'\r\n" +
                        "try {\r\n" +
                        "  foreach ($legacy in @(" + string.Join(", ", Array.ConvertAll(LegacyTasks, new Converter<string, string>(Psq))) + ")) { Unregister-ScheduledTask -TaskName $legacy -Confirm:$false -ErrorAction SilentlyContinue }\r\n" +
                        "  $action = New-ScheduledTaskAction -Execute " + Psq(cmd) + " -WorkingDirectory " + Psq(wd) + "\r\n" +
                        "  $trigger = New-ScheduledTaskTrigger -AtLogOn -User \"$env:USERDOMAIN\\$env:USERNAME\"\r\n" +
                        "  try { $trigger.Delay = 'PT15S' } catch {}\r\n" +
                        "  $principal = New-ScheduledTaskPrincipal -UserId \"$env:USERDOMAIN\\$env:USERNAME\" -LogonType Interactive -RunLevel Highest\r\n" +
                        "  Register-ScheduledTask -TaskName " + Psq(TaskName) + " -Action $action -Trigger $trigger -Principal $principal -Force | Out-Null\r\n" +
                        "  $t = Get-ScheduledTask -TaskName " + Psq(TaskName) + " -ErrorAction SilentlyContinue\r\n" +
                        "  Set-Content -LiteralPath " + Psq(Path.Combine(AppPaths.TempDir, "idm-autostart-last.log")) + " -Value ('IDM_AUTOSTART_' + $(if ($t) { 'OK' } else { 'FAIL not found after create' })) -Encoding utf8\r\n" +
                        "} catch {\r\n" +
                        "  Set-Content -LiteralPath " + Psq(Path.Combine(AppPaths.TempDir, "idm-autostart-last.log")) + " -Value ('IDM_AUTOSTART_FAIL ' + $_.Exception.Message) -Encoding utf8\r\n" +
                        "}\r\n";
                    return RunPsFile(script, elevated);
                }
                else
                {
                    // Removal errors are ignored; the verdict is simply whether the task is absent
                    // afterwards. Disabling when no task existed therefore still writes REMOVED.
                    var script =
                        "$ErrorActionPreference = 'Continue'\r\n" +
                        "Unregister-ScheduledTask -TaskName " + Psq(TaskName) + " -Confirm:$false -ErrorAction SilentlyContinue\r\n" +
                        "foreach ($legacy in @(" + string.Join(", ", Array.ConvertAll(LegacyTasks, new Converter<string, string>(Psq))) + ")) { Unregister-ScheduledTask -TaskName $legacy -Confirm:$false -ErrorAction SilentlyContinue }\r\n" +
                        "if (-not (Get-ScheduledTask -TaskName " + Psq(TaskName) + " -ErrorAction SilentlyContinue)) {\r\n" +
                        "  Set-Content -LiteralPath " + Psq(Path.Combine(AppPaths.TempDir, "idm-autostart-last.log")) + " -Value 'IDM_AUTOSTART_REMOVED' -Encoding utf8\r\n" +
                        "} else {\r\n" +
                        "  Set-Content -LiteralPath " + Psq(Path.Combine(AppPaths.TempDir, "idm-autostart-last.log")) + " -Value 'IDM_AUTOSTART_FAIL task still present' -Encoding utf8\r\n" +
                        "}\r\n";
                    return RunPsFile(script, elevated);
                }
            });
        }

        public static bool AutostartActive()
        {
            // schtasks returns exit code 0 only when the named task exists. Legacy names are not
            // checked, and the wait is limited to 20 s.
            var q = Proc.Run("schtasks.exe", "/Query /TN \"" + TaskName + "\"", 20000, null);
            return q.ExitCode == 0;
        }
    }
}
