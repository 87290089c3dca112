/*
 * Checks why app blocking might not be enforced and offers fixes for what it finds. Check runs a
 * fixed sequence of probes: firewall policy registry values, file integrity, profile state, a
 * filter driver, the filtering services, the enforcement path and a live outbound connection. Each
 * problem becomes a DiagIssue with a stable Id, and raw evidence goes into a JSON detail object.
 * Fix maps an Id to an elevated PowerShell script or to the injected re-apply callback, then calls
 * Check again. It reports the issue fixed only when that result no longer shows it. The _running
 * flag and cached _lastResult are state shared by both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace IdmApp
{
    /// <summary>
    /// One detected problem. Check assigns the Id values poloff, tamper, fwstate, pnetdriver,
    /// services, policy, rules, leak and runner, and Fix switches on them.
    /// </summary>
    public class DiagIssue
    {
        public string Id { get; set; }          // stable key, drives the fix action
        public string Severity { get; set; }    // critical | high | low
        public string Title { get; set; }       // what is wrong (plain language)
        public string Detail { get; set; }      // evidence / source
        public string Fix { get; set; }         // what Fix-now will do (null = manual steps only)
    }

    public class DiagnosticsResult
    {
        /// <summary>
        /// True exactly when Check found no issues.
        /// </summary>
        public bool Ok { get; set; }
        public List<DiagIssue> Issues { get; set; } = new List<DiagIssue>();
        public JObject Detail { get; set; } = new JObject();   // raw evidence for support dumps
        /// <summary>
        /// Completion time of the check in Unix milliseconds, UTC.
        /// </summary>
        public long When { get; set; }
    }

    public class FixResult
    {
        public bool Fixed { get; set; }       // the targeted issue is resolved (verified by re-check)
        public string Note { get; set; }
        public DiagnosticsResult After { get; set; }
    }

    // =============================================================================
    //  Why the counter can say ON while traffic flows: the outbound policy is OFF
    //  (per-app block rules exist but nothing enforces), the firewall is disabled
    //  by a leftover policy (EnableFirewall=0), Windows Firewall drifted
    //  ON->OFF, the bfe/mpssvc services are down, the application files were
    //  modified, or the PdaNet+ filter driver (pneteth.sys) intercepts above WFP
    //  and negates the rules entirely.
    //  Diagnostics probes all of these and offers concrete, verified fixes.
    // =============================================================================
    public class Diagnostics
    {
        /// <summary>
        /// Policy root queried recursively for EnableFirewall values. The poloff fix edits the same
        /// location through the HKLM: drive.
        /// </summary>
        private const string PolicyKey = "HKLM\\SOFTWARE\\Policies\\Microsoft\\WindowsFirewall";
        private readonly Store _store;
        /// <summary>
        /// Callbacks into the enforcement component: re-apply the blocking policy, report whether
        /// the direct engine is armed, and give its name and last error, either of which may be
        /// null.
        /// </summary>
        private readonly Func<Task> _onReapply;
        private readonly Func<bool> _engineActive;
        private readonly Func<string> _engineName;
        private readonly Func<string> _engineError;
        /// <summary>
        /// Guards against overlapping checks. A call made while one is running gets the previous
        /// result, which is null before the first check completes.
        /// </summary>
        private DiagnosticsResult _lastResult;
        private bool _running;

        public Diagnostics(Store store, Func<Task> onReapply, Func<bool> engineActive, Func<string> engineName, Func<string> engineError)
        {
            _store = store;
            _onReapply = onReapply;
            _engineActive = engineActive;
            _engineName = engineName;
            _engineError = engineError;
        }

        // Writes a UTF-8 .ps1 to disk and runs it in a child process.
        // Returns stdout text; empty string on any failure.
        private static string RunPs(string script, int timeoutMs)
        {
            try
            {
                // Timestamped temp name. The script is deleted once Proc.Run returns.
                var path = Path.Combine(AppPaths.TempDir, "idm-ps-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".ps1");
                File.WriteAllText(path, script, new UTF8Encoding(false));
                var r = Proc.Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + path + "\"", timeoutMs, null);
                try { File.Delete(path); } catch { }
                // Any exception yields empty output, which every caller treats as a negative
                // finding: no running driver, no services string, no probe connection.
                return (r.StdOut ?? "").Trim();
            }
            catch { return ""; }
        }

        // "bfe=Stopped|mpssvc=Running" -> true if a service that enforcement depends on is down.
        private static bool AnyServiceDown(string status)
        {
            foreach (var part in (status ?? "").Split('|'))
            {
                // Entries without exactly one '=' are skipped, so an empty status, where neither
                // service was listed, reports nothing down.
                var kv = part.Split('=');
                if (kv.Length != 2) continue;
                var name = kv[0].Trim();
                var state = kv[1].Trim();
                // Only entries named exactly bfe or mpssvc count; the state comparison ignores
                // case.
                if ((name == "bfe" || name == "mpssvc") && !state.Equals("Running", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // ----- health check ------------------------------------------------------
        public async Task<DiagnosticsResult> Check()
        {
            // The body contains no await, so all probes run on the caller's thread before the
            // returned task completes. With the per-command limits this can take several minutes
            // in the worst case.
            if (_running) return _lastResult;
            _running = true;

            var issues = new List<DiagIssue>();
            // Keys written below: shouldBlock, policyRaw, integrity, svc, wfpStatus, enforcement
            // and probe.
            var detail = new JObject();

            try
            {
                // Missing settings or state fall back to defaults so the probes still run.
                var settings = _store.Data.Settings ?? new Settings();
                var st = _store.Data.State ?? new AppState();
                // Blocking is expected only when any pause has expired and blocking is desired.
                // Example: PausedUntil one minute in the future makes this false, which skips the
                // enforcement and connectivity probes.
                bool shouldBlock = settings.PausedUntil <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() && st.BlockingDesired;
                detail["shouldBlock"] = shouldBlock;

                // 1) Policy firewall-off: EnableFirewall = 0 under any profile key of the policy.
                var polOut = Proc.Shell("reg query \"" + PolicyKey + "\" /s", 20000);
                // Counts subkeys whose name ends in Profile and whose value list contains
                // EnableFirewall REG_DWORD 0x0. Other REG_ value lines before it are skipped
                // lazily. Example: DomainProfile and PublicProfile both set to 0 gives 2.
                int policyRaw = Regex.Matches(polOut.StdOut ?? "", @"\w+Profile\s*[\r\n\s]+[\r\n\s]*(?:[^\r\n]*REG_\w+[^\r\n]*[\r\n\s]+)*?EnableFirewall\s+REG_DWORD\s+0x0").Count;
                detail["policyRaw"] = policyRaw;
                if (policyRaw > 0)
                    issues.Add(new DiagIssue { Id = "poloff", Severity = "critical",
                        Title = "Windows Firewall is switched OFF by a hidden policy",
                        Detail = "A leftover registry policy (EnableFirewall = 0) disables the firewall on every profile - Data Saver and app blocks cannot work while it exists. Usually left behind by a firewall-disable tweak tool.",
                        Fix = "Remove the policy & turn firewall back on" });

                // 1.5) Tamper check: the bundled files were modified after install.
                var integrityProblems = Integrity.Problems;
                // Recorded as verified, N modified or no manifest. The tamper issue itself depends
                // only on the problem count.
                detail["integrity"] = Integrity.HasManifest
                    ? (integrityProblems.Count == 0 ? "verified" : integrityProblems.Count + " modified")
                    : "no manifest";
                // With 8 modified files the detail names the first 6 and appends (+2 more).
                if (integrityProblems.Count > 0)
                    issues.Add(new DiagIssue { Id = "tamper", Severity = "critical",
                        Title = "Application files were modified",
                        Detail = "These files do not match the build that was installed: " + string.Join(", ", System.Linq.Enumerable.Take(integrityProblems, 6)) + (integrityProblems.Count > 6 ? " (+" + (integrityProblems.Count - 6) + " more)" : "") + ". Metering, blocking or the legal documents may have been altered.",
                        Fix = "Reinstall from the original setup file" });

                // 2) firewall profile state off at runtime (policy reverted or user toggle)
                var fwOut = Proc.Shell("netsh advfirewall show allprofiles state", 20000);
                // Each profile line reading State OFF counts once. Example: two profiles off gives
                // the title Firewall is OFF on 2 network profile(s).
                int offCount = Regex.Matches(fwOut.StdOut ?? "", "State\\s+OFF", RegexOptions.IgnoreCase).Count;
                if (offCount > 0)
                    issues.Add(new DiagIssue { Id = "fwstate", Severity = "critical",
                        Title = "Firewall is OFF on " + offCount + " network profile(s)",
                        Detail = "Windows Defender Firewall must be ON for blocking to work.",
                        Fix = "Turn firewall on for all profiles" });

                // 3) PdaNet+ driver present
                var pn = RunPs("(Get-CimInstance Win32_SystemDriver -Filter \"Name='pneteth'\").State", 30000);
                // An absent driver returns no text and adds nothing; only a running one is
                // reported.
                if (Regex.IsMatch(pn, "RUNNING", RegexOptions.IgnoreCase))
                    issues.Add(new DiagIssue { Id = "pnetdriver", Severity = "critical",
                        Title = "PdaNet tethering driver is intercepting network traffic",
                        Detail = "The \"PdaNet Broadband\" filter driver (pneteth.sys) sits above Windows Firewall and can make every block rule silently ignored. Uninstall PdaNet+ if you no longer use it to tether from a phone.",
                        Fix = "Uninstall PdaNet+ (restart later needed)" });

                // 4) Filtering / enforcement services running
                var svc = RunPs("(Get-Service bfe,mpssvc -ErrorAction SilentlyContinue | ForEach-Object { $_.Name+'='+$_.Status }) -join '|'", 30000);
                // The raw service string is stored, so the evidence survives even when no issue is
                // raised.
                detail["svc"] = svc;
                if (AnyServiceDown(svc))
                    issues.Add(new DiagIssue { Id = "services", Severity = "critical",
                        Title = "Firewall filtering service is not running",
                        Detail = "bfe / mpssvc status: " + (svc.Length > 0 ? svc : "not found") + ". Without it Windows cannot enforce any block.",
                        Fix = "Start & repair the services" });

                // 5) Enforcement state:
                //    A) direct-WFP engine confirmed -> enforcement is in the filter
                //       engine itself, independent of the Firewall policies
                //    B) fallback -> outbound policy + IDM_ netsh rules must exist
                bool engineActive = _engineActive();
                string enforcement = "unknown";
                // When blocking is not expected, enforcement stays unknown and no wfpStatus is
                // recorded.
                if (shouldBlock && engineActive)
                {
                    enforcement = _engineName() ?? "wfp";
                    detail["wfpStatus"] = "active (engine confirmed)";
                }
                else if (shouldBlock)
                {
                    var wfpStatus = WfpStatus();
                    detail["wfpStatus"] = wfpStatus;
                    // Any other helper text, including helper missing or spawn error, falls
                    // through to the netsh checks.
                    if (wfpStatus.Contains("IDM_WFP_STATE enforced")) enforcement = "wfp";
                    else
                    {
                        var polTxt = Proc.Shell("netsh advfirewall show allprofiles", 20000);
                        bool outboundBlock = Regex.IsMatch(polTxt.StdOut ?? "", "BlockOutbound", RegexOptions.IgnoreCase);
                        var ruleTxt = Proc.Shell("netsh advfirewall firewall show rule name=all | findstr /c:\"IDM_\"", 20000);
                        bool ruleAny = Regex.IsMatch(ruleTxt.StdOut ?? "", "IDM_", RegexOptions.IgnoreCase);
                        // Example: BlockOutbound present but no IDM_ rule gives netsh-policy-only
                        // and a rules issue. No BlockOutbound gives none and a policy issue,
                        // whatever the rules.
                        enforcement = outboundBlock ? (ruleAny ? "netsh" : "netsh-policy-only") : "none";
                        if (!outboundBlock)
                            issues.Add(new DiagIssue { Id = "policy", Severity = "high",
                                Title = "Outbound policy is not BLOCK",
                                Detail = "Data Saver is on but enforcement is not active - the direct-WFP engine is not armed and the netsh fallback policy is not set either." + (_engineError() != null ? " Engine note: " + _engineError() : ""),
                                Fix = "Re-apply Data Saver" });
                        if (!ruleAny && outboundBlock)
                            issues.Add(new DiagIssue { Id = "rules", Severity = "high",
                                Title = "IDM firewall rules are missing",
                                Detail = "The exemption/hygiene rules were not created - the last firewall transaction did not complete.",
                                Fix = "Re-apply Data Saver" });
                    }
                }
                detail["enforcement"] = enforcement;

                // 6) Live connectivity probe while blocking is supposedly ON
                //    (skipped when blocking is off).
                if (shouldBlock)
                {
                    // Builds a PowerShell array of the configured hosts, each single-quoted with
                    // inner quotes doubled. It tries TCP port 443 on each with a 5 s wait and
                    // prints the first host that connects, or FAIL. An empty host list prints
                    // FAIL.
                    var probe = RunPs(
                        "$r='FAIL'; foreach($ip in @(" + string.Join(",", System.Linq.Enumerable.Select(settings.ProbeHosts ?? new List<string>(), h => "'" + h.Replace("'", "''") + "'")) + ")){ try { $t=New-Object Net.Sockets.TcpClient; if($t.ConnectAsync($ip,443).Wait(5000)){$r=$ip; $t.Close(); break} } catch {} }; Write-Output $r", 40000);
                    // Empty output from a failed run also counts as not connected, so a probe
                    // error never reports a leak.
                    bool connected = probe.Length > 0 && !probe.Contains("FAIL");
                    detail["probe"] = probe.Length > 0 ? probe : "FAIL";
                    // The WFP wording is used only when enforcement is exactly wfp. An engine that
                    // reports a different name gets the general text.
                    if (connected)
                        issues.Add(new DiagIssue { Id = "leak", Severity = "high",
                            Title = enforcement == "wfp" ? "Non-exempt apps can still reach the internet (direct-WFP active)" : "Non-exempt apps can still reach the internet",
                            Detail = enforcement == "wfp"
                                ? "The direct engine bridge is installed but traffic still flows - the probe process may be in the exempt list, or the AppId conditions failed. Re-apply or check exempt apps."
                                : "A live connectivity test with a normal (non-exempt) program succeeded - outbound enforcement is not in effect. Re-applying usually clears it.",
                            Fix = "Re-apply Data Saver" });
                }
                else
                    detail["probe"] = "skipped (blocking off)";
            }
            catch (Exception e)
            {
                // Any exception ends the remaining probes. Findings gathered so far stay in the
                // list, and this issue has no Fix, so Fix falls to its default case.
                issues.Add(new DiagIssue { Id = "runner", Severity = "high", Title = "Diagnostics could not complete", Detail = e.Message, Fix = null });
            }

            // Always reached, because the catch swallows every exception, so the guard is always
            // released.
            _running = false;
            _lastResult = new DiagnosticsResult { Ok = issues.Count == 0, Issues = issues, Detail = detail, When = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
            return _lastResult;
        }

        /// <summary>
        /// Runs the helper's status command with a 45 s limit and returns its combined output. If
        /// the helper is absent, silent or fails to start, it returns a short reason text instead.
        /// Check only looks for the enforced marker in it.
        /// </summary>
        private static string WfpStatus()
        {
            try
            {
                if (!File.Exists(AppPaths.WfpPath)) return "helper missing";
                var r = Proc.Run(AppPaths.WfpPath, "status", 45000, null);
                var txt = (r.StdOut + r.StdErr).Trim();
                return txt.Length > 0 ? txt : "no output";
            }
            catch (Exception e) { return "spawn error: " + e.Message; }
        }

        // ----- one-click fixes ---------------------------------------------------
        // Returns a verified result: Fixed is true only if the issue no longer shows up
        // in a fresh check, which is run here after the fix.
        public async Task<FixResult> Fix(string id)
        {
            bool ok = false;
            string note = "";
            // Elevation comes from stored state; when it is not set, each script runs through an
            // elevation prompt.
            var elevated = _store.Data.State != null && _store.Data.State.Elevated == true;

            switch (id)
            {
                case "poloff":
                    // Deletes EnableFirewall under each of the four profile subkeys, ignoring
                    // absent values, before switching all profiles on.
                    ok = await RunFixScript(
                        "foreach ($p in 'DomainProfile','PrivateProfile','PublicProfile','StandardProfile') {\r\n" +
                        "  Remove-ItemProperty -Path ('HKLM:\\SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\' + $p) -Name EnableFirewall -ErrorAction SilentlyContinue\r\n" +
                        "}\r\n" +
                        "netsh advfirewall set allprofiles state on\r\n" +
                        "Write-Output 'IDM_FIX_DONE'\r\n",
                        elevated).ConfigureAwait(false);
                    note = "Removed the disable-firewall policy";
                    break;
                case "fwstate":
                    ok = await RunFixScript("netsh advfirewall set allprofiles state on\r\nWrite-Output 'IDM_FIX_DONE'\r\n", elevated).ConfigureAwait(false);
                    note = "Firewall switched back on";
                    break;
                case "services":
                    ok = await RunFixScript(
                        "Set-Service -Name bfe -StartupType Automatic -ErrorAction SilentlyContinue\r\n" +
                        "Start-Service -Name bfe -ErrorAction SilentlyContinue\r\n" +
                        "Set-Service -Name mpssvc -StartupType Automatic -ErrorAction SilentlyContinue\r\n" +
                        "Start-Service -Name mpssvc -ErrorAction SilentlyContinue\r\n" +
                        "Write-Output 'IDM_FIX_DONE'\r\n",
                        elevated).ConfigureAwait(false);
                    note = "Filtering services restarted";
                    break;
                case "pnetdriver":
                    // The uninstaller runs silently only if found at its default path. The pneteth
                    // service is then disabled, stopped and deleted, with sc.exe output discarded.
                    // A still-loaded driver can keep the re-check reporting it until restart.
                    ok = await RunFixScript(
                        // remove via PdaNet+'s own uninstaller if present
                        "if (Test-Path 'C:\\Program Files (x86)\\PdaNet for Android\\unins000.exe') {\r\n" +
                        "  Start-Process -FilePath 'C:\\Program Files (x86)\\PdaNet for Android\\unins000.exe' -ArgumentList '/S' -Wait\r\n" +
                        "  Start-Sleep -Seconds 5\r\n" +
                        "}\r\n" +
                        // remove the driver itself (driver may still be loaded until reboot)
                        "sc.exe config pneteth start= disabled 2>&1 | Out-Null\r\n" +
                        "sc.exe stop pneteth 2>&1 | Out-Null\r\n" +
                        "sc.exe delete pneteth 2>&1 | Out-Null\r\n" +
                        "Write-Output 'IDM_FIX_DONE'\r\n",
                        elevated).ConfigureAwait(false);
                    note = "PdaNet+ uninstall started - restart to finish removing the driver";
                    break;
                case "policy":
                case "rules":
                case "leak":
                    // all of these are resolved by re-applying the blocking policy
                    await _onReapply().ConfigureAwait(false);
                    ok = true;
                    note = "Data Saver re-applied";
                    break;
                default:
                    // Ids such as tamper and runner run nothing and leave ok false.
                    note = "No automatic fix for this issue";
                    break;
            }

            // The re-check goes through Check, so if a check is already running this receives that
            // check's previous result.
            var after = await Check().ConfigureAwait(false);
            // When the fix ran and problems remain, success means none of them has this id;
            // otherwise a fully clean check is required. Example: fixing fwstate with only leak
            // left gives true, while a timed-out script gives true only if nothing at all is
            // reported.
            bool isFixed = ok && !after.Ok
                ? System.Linq.Enumerable.All(after.Issues, i => i.Id != id)
                : after.Ok;
            return new FixResult { Fixed = isFixed, Note = note, After = after };
        }

        // Runs a PowerShell fix script elevated (or plainly when the app already runs
        // elevated) and returns true only if it finished within the timeout.
        private async Task<bool> RunFixScript(string body, bool elevated)
        {
            // The scripts' IDM_FIX_DONE output is not read. A declined elevation prompt also ends
            // the outer process, so it counts as done.
            try
            {
                var ps1 = Path.Combine(AppPaths.TempDir, "idm-fix-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".ps1");
                File.WriteAllText(ps1, body, new UTF8Encoding(false));

                // Unelevated, an outer PowerShell relaunches the script with RunAs and waits, so
                // the 120 s limit also covers the elevation prompt.
                string args = elevated
                    ? "-NoProfile -ExecutionPolicy Bypass -File \"" + ps1 + "\""
                    : "-NoProfile -Command \"Start-Process powershell -Verb RunAs -WindowStyle Hidden -Wait -ArgumentList '-NoProfile -ExecutionPolicy Bypass -File \\\"" + ps1 + "\\\"'; exit\"";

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
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // WaitForExit runs on the thread pool so the awaiting caller is not blocked
                    // for up to 120 s.
                    bool done = await Task.Run(() => p.WaitForExit(120000)).ConfigureAwait(false);
                    // On timeout the launched process is killed; the script file is deleted in
                    // both cases.
                    if (!done) try { p.Kill(); } catch { }
                    try { File.Delete(ps1); } catch { }
                    return done;
                }
            }
            catch { return false; }
        }
    }
}
