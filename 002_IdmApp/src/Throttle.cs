/*
 * Builds a PowerShell script from the store's throttle percentage and the current app snapshots,
 * then runs it through Autostart.RunPsFile on a background task. A key made of the rate and the
 * sorted path list lets Apply skip the run when nothing has changed. Force bypasses that check
 * once, and Close makes later Apply calls return false. Clear sends an empty body, so its script
 * only removes the existing policies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IdmApp
{
    // Limits every non-exempt metered app to Settings.Throttle.RatePct percent of the link speed with
    // Windows QoS policies (IDM_ prefix, active store). One script removes every IDM_ policy and adds
    // the current set; it runs directly when elevated, else behind one UAC prompt, and is judged by
    // the marker it writes, as Autostart's scripts are.
    public class Throttle
    {
        const string OutName = "idm-throttle-last.log";
        readonly Store _store;
        string _appliedKey;     // rate + app paths last applied; null = nothing applied
        /// <summary>
        /// Set by Force and consumed by the next Apply or Clear that reaches Run.
        /// </summary>
        bool _force;
        bool _closed;

        public Throttle(Store store) { _store = store; }

        public void Force() { _force = true; }

        public void Close() { _closed = true; }

        /// <summary>
        /// Makes a PowerShell single-quoted literal by doubling embedded quotes, so it's becomes
        /// 'it''s'.
        /// </summary>
        static string Psq(string s) { return "'" + (s ?? "").Replace("'", "''") + "'"; }

        public Task<bool> Apply(List<AppSnapshot> apps, bool elevated)
        {
            if (_closed) return Task.FromResult(false);
            // Clamped to 0..99, so 150 becomes 99 and -5 becomes 0.
            int pct = Math.Max(0, Math.Min(99, (_store.Data.Settings.Throttle ?? new ThrottleSettings()).RatePct));
            var own = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AppPaths.ExePath, AppPaths.EtwMeterPath };
            // Case-insensitive de-duplication and sorting keep the key stable, so the same apps in
            // another order or casing do not cause a rerun.
            var paths = (apps ?? new List<AppSnapshot>()).Where(a => !a.Exempt && !string.IsNullOrEmpty(a.Path) && !own.Contains(a.Path))
                .Select(a => a.Path).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
            // For 40 with apps A and B the key is 40|A|B. An empty list gives 40|, which still
            // runs once to remove old policies.
            string key = pct + "|" + string.Join("|", paths);
            if (key == _appliedKey && !_force) return Task.FromResult(true);

            var sb = new StringBuilder();
            sb.Append("  $speed = (Get-NetAdapter | Where-Object { $_.Status -eq 'Up' } | Measure-Object -Property Speed -Maximum).Maximum\r\n");
            sb.Append("  if (-not $speed) { throw 'no network adapter is up' }\r\n");
            // The rate is the largest Speed of any adapter that is up, in bits per second, times
            // pct/100, floored; 100000000 at 25 gives 25000000.
            sb.Append("  $bps = [uint64][math]::Floor([double]$speed * " + pct.ToString(CultureInfo.InvariantCulture) + " / 100)\r\n");
            // Numbering policies by position is enough because the script removes every IDM_
            // policy before adding these.
            for (int i = 0; i < paths.Count; i++)
                sb.Append("  New-NetQosPolicy -Name " + Psq("IDM_Throttle" + i) + " -AppPathNameMatchCondition " + Psq(paths[i]) +
                          " -ThrottleRateActionBitsPerSecond $bps -PolicyStore ActiveStore | Out-Null\r\n");
            return Run(sb.ToString(), "IDM_THROTTLE_OK", elevated, key);
        }

        public Task<bool> Clear(bool elevated)
        {
            // With nothing applied and no Force pending, no script runs and no UAC prompt appears.
            if (_appliedKey == null && !_force) return Task.FromResult(true);
            return Run("", "IDM_THROTTLE_CLEARED", elevated, null);
        }

        Task<bool> Run(string body, string marker, bool elevated, string key)
        {
            string outFile = Psq(Path.Combine(AppPaths.TempDir, OutName));
            string script =
                "$ErrorActionPreference = 'Stop'\r\n" +
                "try {\r\n" +
                "  foreach ($q in @(Get-NetQosPolicy -PolicyStore ActiveStore -ErrorAction SilentlyContinue | Where-Object { $_.Name -like 'IDM_*' })) { Remove-NetQosPolicy -Name $q.Name -PolicyStore ActiveStore -Confirm:$false }\r\n" +
                body +
                "  Set-Content -LiteralPath " + outFile + " -Value '" + marker + "' -Encoding utf8\r\n" +
                "} catch {\r\n" +
                "  Set-Content -LiteralPath " + outFile + " -Value ('IDM_THROTTLE_FAIL ' + $_.Exception.Message) -Encoding utf8\r\n" +
                "}\r\n";
            // Reset before the task starts, so a Force that arrives while the script runs applies
            // to the next call.
            _force = false;
            return Task.Run(() =>
            {
                bool ok = Autostart.RunPsFile(script, elevated, OutName, marker);
                _appliedKey = key;   // a failed run is not retried every tick; Force() retries it
                if (!ok) Log.Info("throttle", marker + " not confirmed");
                return ok;
            });
        }
    }
}
