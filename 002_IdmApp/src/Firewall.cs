using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace IdmApp
{
    // In SAVER mode outbound traffic is blocked except essential system services and any user-exempted
    // app. OFF restores normal egress. Applying happens ELEVATED, preferably via native WFP; netsh
    // advfirewall is the fallback / release restorer.
    public class Firewall
    {
        const string RulePrefix = "IDM_";
        readonly Store _store;
        long _lastFailAt = 0;          // ms; rate-limits re-prompting after a REFUSED firewall write
        bool _forceNext = false;       // bypass the internal guards (manual Restore / panic release)
        public string AppliedMode { get; private set; }   // last state intentionally applied, null = unknown
        public string LastError { get; private set; }
        public bool LastApplyOk { get; private set; } = false;   // has a firewall write ever landed this session?

        // Native in-process WFP filter set (the primary enforcement path). The netsh fallback below fires
        // when WFP is unavailable.
        public Wfp Wfp { get; }
        public bool WfpUsedLast { get; private set; }

        public Firewall(Store store)
        {
            _store = store;
            Wfp = new Wfp(store, AppPaths.WfpPath);
        }

        // Manual "Restore firewall" / panic release bypasses the guards.
        public void Force() { _forceNext = true; }

        /// <summary>Apply mode/exempts/own-exe/block-list: native WFP first, netsh advfirewall as the
        /// fallback. ownExePath is force-allowed so we can re-elevate for recovery.</summary>
        public async Task<bool> Apply(string mode, List<ExemptApp> exempts, string ownExePath, bool elevated, List<BlockedApp> blockedApps)
        {
            var wantKey = mode ?? "off";
            if (AppliedMode == wantKey && !_forceNext && !Wfp.LiveDied) return true;       // already applied (no reason to recommit)
            if (!_forceNext && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastFailAt < 20000) return false;
            AppliedMode = wantKey;
            _forceNext = false;

            // 1) Native in-process WFP filter set (preferred).
            if (Wfp.Available())
            {
                bool wok = await Wfp.Apply(mode == "off" ? null : mode, exempts, ownExePath, elevated, blockedApps, AppPaths.EtwMeterPath).ConfigureAwait(false);
                if (wok) { WfpUsedLast = true; LastError = null; LastApplyOk = true; return true; }
                // WFP path failed — surface the ACTUAL reason and fall through to netsh so we are never
                // silently half-enforced.
                LastError = Wfp.LastError;
                WfpUsedLast = false;
            }

            // 2) netsh advfirewall fallback (also the primary path when native WFP is unavailable).
            WfpUsedLast = false;
            var script = BuildScript(mode, exempts, ownExePath, blockedApps ?? new List<BlockedApp>());
            bool ok = await RunElevated(script, elevated).ConfigureAwait(false);
            if (!ok) { AppliedMode = null; _lastFailAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); LastApplyOk = false; }
            else
            {
                LastApplyOk = true;
                if (!string.IsNullOrEmpty(LastError) && wantKey != "off") LastError = LastError + " (netsh fallback applied)";
            }
            return ok;
        }

        /// <summary>True only when the last blocking application actually landed (covers both the
        /// native WFP path and the netsh fallback). False when UAC was declined / the helper refused /
        /// netsh errored. Drives the "FIREWALL ENFORCING" / "FIREWALL NOT APPLIED" status pills.</summary>
        public bool IsEnforcing()
        {
            if (Wfp.LiveActive()) return true;        // persistent native session present
            if (Wfp.LiveDied) return false;            // sidecar died — block lives only in netsh until next apply
            if (Wfp.LastEnforceOk) return true;        // sidecar reported enforcing
            return LastApplyOk;                        // netsh fallback already applied
        }

        /// <summary>Last-resort emergency release: tear down the native WFP filter set and restore the
        /// netsh allow-all baseline.</summary>
        public async Task<bool> PanicRelease(bool elevated, string ownExePath)
        {
            try { if (Wfp.Available()) await Wfp.Clear(elevated).ConfigureAwait(false); } catch { }
            var script = BuildScript(null, new List<ExemptApp>(), ownExePath, new List<BlockedApp>());
            return await RunElevated(script, elevated, silent: true).ConfigureAwait(false);
        }

        // Emit a single-quoted PowerShell string literal with proper escaping
        // (single quotes inside must be doubled '' per PowerShell rules).
        static string Psq(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

        // Escape a value placed inside a double-quoted part of a command that PowerShell evaluates,
        // so backticks, '$' and double-quote characters in a path stay literal.
        static string PsArg(string s)
        {
            var sb = new StringBuilder();
            foreach (var ch in s ?? "") { if (ch == '`' || ch == '$' || ch == '"' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E') sb.Append('`'); sb.Append(ch); }
            return sb.ToString();
        }

        public string BuildScript(string mode, List<ExemptApp> exempts, string ownExePath,
                                  List<BlockedApp> blockedApps)
        {
            // Commands to run in the elevated window. Their output goes to a log file in
            // %TEMP%, followed by a final delimiter.
            var cmds = new List<string>();

            // Cleanup every time we enforce or release: delete ONLY rules this app made.
            if (mode == "saver" || mode == "cap-strict" || mode == "cap-soft") { cmds.Add("DelIdmRules"); cmds.Add("netsh advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound"); cmds.Add($"netsh advfirewall firewall add rule name=\"IDM_AllowApp\" dir=out action=allow program=\"{PsArg(ownExePath)}\""); cmds.Add("netsh advfirewall firewall add rule name=\"IDM_DNS\" dir=out action=allow protocol=UDP remoteport=53"); cmds.Add("netsh advfirewall firewall add rule name=\"IDM_DNS-TCP\" dir=out action=allow protocol=TCP remoteport=53"); cmds.Add("netsh advfirewall firewall add rule name=\"IDM_DHCP\" dir=out action=allow protocol=UDP remoteport=67-68"); cmds.Add("netsh advfirewall firewall add rule name=\"IDM_NTP\" dir=out action=allow protocol=UDP remoteport=123"); var ex = (mode == "saver" || mode == "cap-soft") ? (exempts ?? new List<ExemptApp>()) : new List<ExemptApp>(); for (int i = 0; i < ex.Count; i++) if (!string.IsNullOrEmpty(ex[i].Path)) cmds.Add($"netsh advfirewall firewall add rule name=\"IDM_Ex{i}\" dir=out action=allow program=\"{PsArg(ex[i].Path)}\""); }
            if (mode == null || mode == "off") { cmds.Add("DelIdmRules"); cmds.Add("netsh advfirewall set allprofiles firewallpolicy allowinbound,allowoutbound"); }

            // User block rules remain independent of protection mode. Every IDM-prefixed rule is
            // removed before the blockers are added.
            if (!(mode == null || mode == "off" || mode == "saver" || mode == "cap-strict" || mode == "cap-soft")) cmds.Add("DelIdmRules");
            for (int i = 0; i < (blockedApps ?? new List<BlockedApp>()).Count; i++) { var b = blockedApps[i]; if (!string.IsNullOrEmpty(b.Path)) cmds.Add($"netsh advfirewall firewall add rule name=\"IDM_Blk{i}\" dir=out action=block program=\"{PsArg(b.Path)}\" enable=yes"); }

            var sb = new StringBuilder();
            foreach (var c in cmds)
            {
                // Run each command and tee its output to the log.
                sb.AppendLine($"Logcmd {Psq(c)}");
            }
            // After committing, dump the resulting policy snapshot into the log so the operator
            // can see whether the firewall policy actually changed.
            sb.AppendLine("$pol = netsh advfirewall show allprofiles 2>&1 | Out-String");
            sb.AppendLine("Add-Content -LiteralPath $Log -Value ('POLICY_CHECK')");
            sb.AppendLine("Add-Content -LiteralPath $Log -Value $pol");

            // Helper preamble: ensures the log exists, a Logcmd function captures each
            // command, and a final IDM_FIREWALL_DONE delimiter signals completion.
            // Plus DelIdmRules, which removes only rules keyed off the rule name prefix / rule group.
            string ps =
"$ErrorActionPreference = 'Continue'\r\n" +
"$Log = Join-Path $env:TEMP 'FABRIKAM-IDM\\idm-fw-last.log'\r\n" +
"New-Item -ItemType Directory -Force -Path (Split-Path $Log) | Out-Null\r\n" +
"Set-Content -LiteralPath $Log -Value (\"=== IDM firewall transaction \" + (Get-Date -Format s) + \" ===\")\r\n" +
// DelIdmRules is the only rule-clearing pattern from this app: its rules are named 'IDM_<thing>'.
// Removing ONLY that set keeps unrelated product rules untouched.
"function Logcmd($c) {\r\n" +
"  Add-Content -LiteralPath $Log -Value (\"> \" + $c)\r\n" +
"  try {\r\n" +
"    $out = Invoke-Expression $c 2>&1 | Out-String\r\n" +
"    Add-Content -LiteralPath $Log -Value $out.Trim()\r\n" +
"  } catch {\r\n" +
"    Add-Content -LiteralPath $Log -Value (\"ERROR: \" + $_.Exception.Message)\r\n" +
"  }\r\n" +
"}\r\n" +
"function DelIdmRules {\n" +
"  try {\n" +
"    $ours = Get-NetFirewallRule -Direction Outbound -ErrorAction SilentlyContinue |\n" +
"      Where-Object { $_.DisplayName -like 'IDM_*' -or $_.Group -like '*Fabrikam IDM*' -or $_.Group -like '*FABRIKAM IDM*' }\n" +
"    if ($ours) { $ours | Remove-NetFirewallRule -ErrorAction SilentlyContinue | Out-Null }\n" +
"    Add-Content -LiteralPath $Log -Value ('DelIdmRules removed ' +\n" +
"      @($ours | Where-Object { $_ } ).Count + ' rule(s)')\n" +
"  } catch { Add-Content -LiteralPath $Log -Value ('DelIdmRules error: ' + $_.Exception.Message) }\n" +
"}\r\n";
            string fps =
"Write-Output 'IDM_FIREWALL_DONE'\r\n";
            return ps + sb + fps;
        }

        // Writes a temp .ps1 and launches PowerShell with ExecutionPolicy Bypass.
        // Used for BOTH elevated and non-elevated: the input is always file-based so we never
        // build a command-line string with embedded quote escapes. Runs directly when the UI
        // is admin; otherwise surfaces a UAC consent window.
        Process StartPowerShellFile(string ps1, bool elevated)
        {
            string args;
            if (elevated)
            {
                args = $"-NoProfile -ExecutionPolicy Bypass -File \"{ps1}\"";
            }
            else
            {
                // Triggers a single UAC consent prompt for the whole script. `exit` closes the outer window.
                args = $"-NoProfile -Command \"Start-Process powershell -Verb RunAs -WindowStyle Hidden -Wait -ArgumentList '-NoProfile -ExecutionPolicy Bypass -File \\\"{ps1}\\\"'; exit\"";
            }
            var psi = new ProcessStartInfo { FileName = "powershell.exe", Arguments = args,
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true };
            var p = new Process { StartInfo = psi };
            p.Start();
            // Drain stdout/stderr as data arrives so noisy commands cannot fill the pipe buffers
            // and stall the process.
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        async Task<bool> RunElevated(string scriptBody, bool elevated, bool silent = false)
        {
            try
            {
                string ps1 = Path.Combine(AppPaths.TempDir, $"idm-fw-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.ps1");
                File.WriteAllText(ps1, scriptBody, new UTF8Encoding(false));
                bool timedOut = false;
                using (var p = StartPowerShellFile(ps1, elevated))
                {
                    // DelIdmRules can take a few seconds when many exempt/blocked rules exist.
                    // This is a rare transaction, so a 90-second ceiling is conservative while
                    // protecting us against a real hang.
                    if (!await Task.Run(() => p.WaitForExit(90000)).ConfigureAwait(false))
                    {
                        timedOut = true;
                        try { p.Kill(); } catch { }
                    }
                }
                try { File.Delete(ps1); } catch { }
                if (timedOut) return false;
                string output = "";
                try { var log = Path.Combine(AppPaths.TempDir, "idm-fw-last.log"); if (File.Exists(log)) output = File.ReadAllText(log); } catch { }
                bool blocked = IsOutboundBlocked();
                bool expectBlocked = AppliedMode != "off" && AppliedMode != null;
                bool enforced = blocked == expectBlocked;
                if (!enforced && !silent)
                {
                    string reason = "Firewall state did not apply (unknown reason).";
                    if (Regex.IsMatch(output, "access is denied|requires elevation", RegexOptions.IgnoreCase)) reason = "Access denied - firewall changes need Administrator rights.";
                    else if (Regex.IsMatch(output, "the parameter is invalid|invalid keyword", RegexOptions.IgnoreCase)) reason = "netsh rejected the policy value (unsupported command on this Windows build).";
                    else if (output.Contains("IDM_POLICY_FAIL")) reason = "Policy set command ran but outbound is still ALLOW (third-party AV may control the firewall).";
                    else { var m = Regex.Match(output, @"^ERROR.*$", RegexOptions.Multiline); if (m.Success) reason = m.Value; }
                    LastError = reason;
                }
                // Silent (panic-release) mode: do NOT keep a stale error just because the
                // verification saw a mismatch. The user explicitly asked for a full release.
                else if (!enforced && silent) { LastError = null; }
                else { LastError = null; }
                return enforced;
            }
            catch (Exception ex) { Log.Info("firewall", $"run failed: {ex.Message}"); return false; }
        }

        // Heuristic: true when the outbound DEFAULT action is Block — i.e. enforcement state,
        // not "any individual rule exists".
        public bool IsOutboundBlocked()
        {
            try
            {
                var r = Proc.Shell("netsh advfirewall show allprofiles", 15000);
                if (r.Failed) return false;
                var m = Regex.Matches(r.StdOut, @"Firewall Policy\s+\w+,(\w+)", RegexOptions.IgnoreCase);
                if (m.Count > 0) return m.Cast<Match>().All(x => Regex.IsMatch(x.Groups[1].Value, "block", RegexOptions.IgnoreCase));
                return false;
            }
            catch { return false; }
        }
    }
}
