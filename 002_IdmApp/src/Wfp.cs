/*
 * Turns the mode and the exempt and blocked app lists into a JSON config in the temp folder and
 * hands it to the helper. The helper runs either as a long-lived child that answers on stdout and
 * is stopped through stdin, or as a single command. Apply and Clear run on background tasks and
 * report through LastError and LastEnforceOk as well as through their result. Only the process in
 * _live counts as the session: StartLive and Clear stop it first, and LiveDied marks an exit of an
 * armed session that StopLive did not cause.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IdmApp
{
    // Native WFP enforcement through native\idm-wfp.exe. Elevated: a live dynamic session
    // (enforce-live) whose filters vanish with the helper. Not elevated: one "enforce" run behind a
    // single UAC prompt. The config mirrors Firewall.BuildScript: own exe + meter always allowed,
    // exempt apps allowed for saver / cap-soft, blocked apps blocked in every mode.
    public class Wfp
    {
        readonly Store _store;
        readonly string _helperPath;
        /// <summary>
        /// The current live helper, or null.
        /// </summary>
        Process _live;

        public string LastError { get; private set; }
        public bool LastEnforceOk { get; private set; }
        public bool LiveDied { get; private set; }   // the live session ended without being asked

        public Wfp(Store store, string helperPath)
        {
            _store = store;
            _helperPath = helperPath;
        }

        public bool Available() { return File.Exists(_helperPath); }

        public bool LiveActive()
        {
            var p = _live;
            // Any exception, for example from a process that was never started, counts as not
            // active.
            try { return p != null && !p.HasExited; } catch { return false; }
        }

        public Task<bool> Apply(string mode, List<ExemptApp> exempts, string ownExePath, bool elevated, List<BlockedApp> blockedApps, string etwMeterPath)
        {
            return Task.Run(() =>
            {
                try
                {
                    var allow = new List<string>();
                    // A null mode means catchAll is false: nothing is allowed explicitly and only
                    // the block list applies.
                    if (mode != null)
                    {
                        allow.Add(ownExePath);
                        allow.Add(etwMeterPath);
                        // Only saver and cap-soft let exempt apps through; any other non-null mode
                        // allows just the app and the meter.
                        if (mode == "saver" || mode == "cap-soft")
                            foreach (var e in exempts ?? new List<ExemptApp>()) if (!string.IsNullOrEmpty(e.Path)) allow.Add(e.Path);
                    }
                    var block = (blockedApps ?? new List<BlockedApp>()).Where(b => !string.IsNullOrEmpty(b.Path)).Select(b => b.Path);
                    var cfg = new JObject
                    {
                        ["catchAll"] = mode != null,
                        ["allow"] = new JArray(allow.Select(Autostart.ToWindowsPath).Distinct(StringComparer.OrdinalIgnoreCase)),
                        ["block"] = new JArray(block.Select(Autostart.ToWindowsPath).Distinct(StringComparer.OrdinalIgnoreCase))
                    };
                    string cfgPath = Path.Combine(AppPaths.TempDir, "idm-wfp-config.json");
                    File.WriteAllText(cfgPath, cfg.ToString(), new UTF8Encoding(false));
                    // Elevated starts a live session; otherwise a single enforce command goes
                    // through RunHelper's UAC path.
                    bool ok = elevated ? StartLive(cfgPath) : RunHelper(new[] { "enforce", cfgPath }, false);
                    LastEnforceOk = ok;
                    return ok;
                }
                catch (Exception ex) { LastError = ex.Message; LastEnforceOk = false; Log.Info("wfp", "apply failed: " + ex.Message); return false; }
            });
        }

        public Task<bool> Clear(bool elevated)
        {
            return Task.Run(() =>
            {
                // The live session is stopped first, then clear runs in either case, directly or
                // through UAC.
                StopLive();
                LastEnforceOk = false;
                return RunHelper(new[] { "clear" }, elevated);
            });
        }

        // Replaces the live session: the old one is told to quit first so its dynamic filters go.
        bool StartLive(string cfgPath)
        {
            StopLive();
            var psi = new ProcessStartInfo(_helperPath, "enforce-live \"" + cfgPath + "\" " + Process.GetCurrentProcess().Id)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var answer = new TaskCompletionSource<string>();
            // Set only after IDM_WFP_LIVE, so a helper that fails during startup is not flagged in
            // LiveDied.
            bool ready = false;
            p.OutputDataReceived += (s, e) =>
            {
                // End of stdout before any answer completes the wait at once instead of after 30
                // s; TrySetResult keeps only the first answer.
                if (e.Data == null) answer.TrySetResult("IDM_WFP_FAIL helper exited");
                else if (e.Data == "IDM_WFP_LIVE" || e.Data.StartsWith("IDM_WFP_FAIL")) answer.TrySetResult(e.Data);
            };
            p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) Log.Info("wfp", "helper: " + e.Data); };
            p.Exited += (s, e) =>
            {
                if (ready && ReferenceEquals(_live, p)) { LiveDied = true; Log.Info("wfp", "live session ended unexpectedly"); }
            };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            // Assigned before the wait so that StopLive below can also stop a helper that failed
            // or never answered.
            _live = p;
            LiveDied = false;
            string line = answer.Task.Wait(30000) ? answer.Task.Result : "IDM_WFP_FAIL helper did not answer";
            if (line == "IDM_WFP_LIVE")
            {
                ready = true;
                LastError = null;
                Log.Info("wfp", "live session armed");
                return true;
            }
            // Strips the 12-character IDM_WFP_FAIL prefix, so IDM_WFP_FAIL helper exited becomes
            // helper exited.
            LastError = line.StartsWith("IDM_WFP_FAIL") ? line.Substring(12).Trim() : line;
            Log.Info("wfp", "live session failed: " + LastError);
            StopLive();
            return false;
        }

        void StopLive()
        {
            var p = _live;
            // Cleared before stopping, so the Exited handler's ReferenceEquals check does not
            // count this as an unexpected end.
            _live = null;
            if (p == null) return;
            try
            {
                if (!p.HasExited)
                {
                    // The helper gets 5 s to act on quit before it is killed; errors such as a
                    // closed pipe are ignored.
                    p.StandardInput.WriteLine("quit");
                    p.StandardInput.Flush();
                    if (!p.WaitForExit(5000)) p.Kill();
                }
            }
            catch { }
            try { p.Dispose(); } catch { }
        }

        // Runs one helper command: directly when elevated, else through one UAC prompt from a temp .ps1.
        bool RunHelper(string[] args, bool elevated)
        {
            ProcResult r;
            if (elevated) r = Proc.Run(_helperPath, string.Join(" ", args.Select(a => "\"" + a + "\"")), 60000, null);
            else
            {
                // The millisecond timestamp keeps script names apart between calls.
                string ps1 = Path.Combine(AppPaths.TempDir, "idm-wfp-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".ps1");
                // Start-Process -Verb RunAs raises the UAC prompt, and -Wait -PassThru makes the
                // script exit with the helper's exit code, so Proc sees it.
                File.WriteAllText(ps1, "$p = Start-Process -FilePath '" + _helperPath.Replace("'", "''") + "' -ArgumentList @(" +
                    string.Join(",", args.Select(a => "'\"" + a.Replace("'", "''") + "\"'")) + ") -Verb RunAs -WindowStyle Hidden -Wait -PassThru\r\nexit $p.ExitCode\r\n", new UTF8Encoding(false));
                // The 90 s limit covers the prompt and the helper run together; on timeout Proc
                // returns Failed.
                r = Proc.Run("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\"", 90000, null);
                try { File.Delete(ps1); } catch { }
            }
            if (r.Failed)
            {
                var m = System.Text.RegularExpressions.Regex.Match(r.StdOut ?? "", "IDM_WFP_FAIL (.*)");
                // Without an IDM_WFP_FAIL line the message names the command and the exit code,
                // for example clear with exit -1 after a timeout.
                LastError = m.Success ? m.Groups[1].Value.Trim() : "idm-wfp.exe " + args[0] + " failed (exit " + r.ExitCode + ")";
                Log.Info("wfp", LastError);
                return false;
            }
            LastError = null;
            return true;
        }
    }
}
