/*
 * Measures network traffic and supports the tray app around it. Meter first runs an external ETW
 * helper that appends JSON lines to a temp file for each process, which a 700 ms timer reads in
 * increments. If the helper is absent, fails, exits before a valid line, or writes a line without
 * a total, Meter switches to a PowerShell loop that prints adapter byte counters every 2 s and
 * turns their differences into ticks. Both paths end in ApplyTick, which updates the totals, speed
 * and history and raises OnTick. Notifier shows tray balloons, Icons caches executable icons as
 * PNG data URLs, and Program enforces a single instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Threading.Timer;

namespace IdmApp
{
    // ---------------- ФОРМАТИРОВАНИЕ ----------------
    public static class Fmt
    {
        /// <summary>
        /// Formats a byte count in three bands. From 10 GiB up it shows one decimal, from 1 to 10
        /// GiB two decimals, and below that megabytes, rounded to whole numbers from 100 MiB. For
        /// example, 1,610,612,736 bytes gives g = 1.5 and "1.50 GB", while 524,288,000 bytes gives
        /// m = 500 and "500 MB". The invariant culture keeps the dot as the decimal separator.
        /// </summary>
        public static string GB(long b)
        {
            double g = b / 1073741824.0;
            if (g >= 10) return g.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            if (g >= 1) return g.ToString("0.00", CultureInfo.InvariantCulture) + " GB";
            double m = b / 1048576.0;
            if (m >= 100) return Math.Round(m).ToString("0", CultureInfo.InvariantCulture) + " MB";
            return m.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Uses the same megabyte rules as GB but puts no space before the unit, so 52,428,800
        /// bytes gives "50.0MB".
        /// </summary>
        public static string MB(long b)
        {
            double m = b / 1048576.0;
            if (m >= 100) return Math.Round(m).ToString("0", CultureInfo.InvariantCulture) + "MB";
            return m.ToString("0.0", CultureInfo.InvariantCulture) + "MB";
        }
    }

    // ---------------- СЕМПЛЕР ТРАФИКА ----------------
    public class AppTick
    {
        /// <summary>
        /// One entry of a tick's per-app list, copied by ApplyTick from the pid, name, path, in and
        /// out fields of an "apps" element; the fallback sampler always sends an empty list.
        /// </summary>
        public uint Pid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long In { get; set; }
        public long Out { get; set; }
    }

    public class MeterTick
    {
        /// <summary>
        /// Ts comes from "ts" (Unix milliseconds in fallback ticks) and WinMs is the measuring
        /// window, at least 1. TotalIn and TotalOut are the bytes moved in that window, not running
        /// totals.
        /// </summary>
        public long Ts { get; set; }
        public long WinMs { get; set; }
        public long TotalIn { get; set; }
        public long TotalOut { get; set; }
        public List<AppTick> Apps { get; set; } = new List<AppTick>();
    }

    public class SpeedInfo
    {
        /// <summary>
        /// Derived from the latest tick as bytes times 1000 divided by the window in milliseconds;
        /// for example, 2,000,000 bytes over 2000 ms gives 1,000,000 B/s.
        /// </summary>
        public double DownBps { get; set; }
        public double UpBps { get; set; }
    }

    public class HistoryPoint
    {
        /// <summary>
        /// One entry per tick, holding that tick's bytes rather than a cumulative value.
        /// </summary>
        public long T { get; set; }
        public long In { get; set; }
        public long Out { get; set; }
    }

    public class Meter
    {
        /// <summary>
        /// Caps History by entry count; ApplyTick drops the oldest entries once more than 180 ticks
        /// are stored.
        /// </summary>
        private const int HistorySeconds = 180;

        private readonly Store _store;
        /// <summary>
        /// Guards the ETW byte buffer and read offset, the fallback process reference and the
        /// fallback text buffer, which timer threads and process-event threads touch.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Holds bytes read from the ETW file that do not yet end in a newline, so a line split
        /// across two reads is joined before decoding.
        /// </summary>
        private readonly List<byte> _byteBuf = new List<byte>();

        private Process _etw;
        /// <summary>
        /// _etwOut is the JSON-lines file the helper writes, and _etwOffset is the file position up
        /// to which PumpEtw has already read.
        /// </summary>
        private string _etwOut;
        private long _etwOffset;
        private Timer _pumpTimer;
        private Timer _etwWaitTimer, _etwRestartTimer, _fallbackRestartTimer;   // one-shot timers, held so the GC cannot drop them before they fire
        private Process _fallback;
        private System.Threading.Timer _fallbackPoll;
        private readonly StringBuilder _fbuf = new StringBuilder();
        /// <summary>
        /// These are the last adapter counter sums seen by the fallback; null means the next sample
        /// only sets the baseline.
        /// </summary>
        private long? _prevIn;
        private long? _prevOut;
        /// <summary>
        /// Stays "starting" until the first ETW line with a total arrives, then becomes "etw", and
        /// is "fallback" once the PowerShell sampler takes over. It is volatile because timers and
        /// process events read it from other threads.
        /// </summary>
        private volatile string _mode = "starting";
        /// <summary>
        /// Set by Stop so that exit handlers, restart timers and pumps do nothing after shutdown;
        /// Start clears it.
        /// </summary>
        private volatile bool _stopping;

        /// <summary>
        /// Invoked from ApplyTick on a timer thread, not the UI thread; any exception the handler
        /// throws is logged and swallowed.
        /// </summary>
        public Action<MeterTick> OnTick { get; set; }
        public SpeedInfo Speed { get; private set; } = new SpeedInfo();
        /// <summary>
        /// Replaced by a new list on each tick rather than changed in place, so a reader holding an
        /// earlier reference never sees it modified.
        /// </summary>
        public List<HistoryPoint> History { get; private set; } = new List<HistoryPoint>();
        public string Mode { get { return _mode; } }
        public bool Elevated { get; private set; }
        /// <summary>
        /// Summed over every tick since the Meter was created; Start does not reset these totals.
        /// </summary>
        public long SessionIn { get; private set; }
        public long SessionOut { get; private set; }

        public Meter(Store store) { _store = store; }

        public void Start()
        {
            _stopping = false;
            // Records the elevation result in the store's state and asks the store to save it.
            Elevated = IsAdministrator();
            _store.Data.State.Elevated = Elevated;
            _store.SaveSoon();
            // The temp directory must exist before StartEtw creates its output file there.
            Directory.CreateDirectory(AppPaths.TempDir);

            if (File.Exists(AppPaths.EtwMeterPath))
            {
                StartEtw();
                // Без прав администратора ETW может не запуститься: даём ему 3 с,
                // затем включаем PowerShell-фоллбэк, чтобы цифры были хотя бы по всей системе.
                if (!Elevated)
                {
                    // Kept in a field so the one-shot timer survives until it fires. It switches
                    // to the fallback only if no valid ETW line has arrived and the helper is
                    // gone; if the helper is still running but silent, the mode stays "starting".
                    _etwWaitTimer = new Timer(delegate
                    {
                        if (_mode == "starting" && (_etw == null || _etw.HasExited)) StartFallback();
                    }, null, 3000, Timeout.Infinite);
                }
            }
            else
            {
                Log.Info("meter", "EtwMeter.exe not found at " + AppPaths.EtwMeterPath);
                StartFallback();
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the current identity cannot be read.
        /// </summary>
        public static bool IsAdministrator()
        {
            try
            {
                using (var wi = System.Security.Principal.WindowsIdentity.GetCurrent())
                    return new System.Security.Principal.WindowsPrincipal(wi)
                        .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the helper with the quoted output path as its only argument, then starts or
        /// re-arms the pump timer. It also runs from the restart timer after the helper exits in
        /// "etw" mode, and any exception falls through to the fallback sampler.
        /// </summary>
        private void StartEtw()
        {
            try
            {
                // Уникальный выходной файл на процесс.
                _etwOut = Path.Combine(AppPaths.TempDir, "etw-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".jsonl");
                try
                {
                    // Стираем накопившиеся за прошлые запуски файлы.
                    foreach (string f in Directory.GetFiles(AppPaths.TempDir, "etw-*.jsonl"))
                        if (!string.Equals(f, _etwOut, StringComparison.OrdinalIgnoreCase))
                            try { File.Delete(f); } catch { }
                }
                catch { }
                // Creates or truncates the file before the helper starts so PumpEtw can open it at
                // once; the share flags allow other opens for reading, writing and deletion while
                // this one is held.
                using (new FileStream(_etwOut, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
                // Reading restarts at offset 0 with an empty line buffer, and the mode returns to
                // "starting", so the first line of the new run is checked again.
                _etwOffset = 0;
                lock (_lock) { _byteBuf.Clear(); }
                _mode = "starting";

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = AppPaths.EtwMeterPath;
                psi.Arguments = "\"" + _etwOut + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardError = true;
                psi.RedirectStandardOutput = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                Process p = new Process();
                p.StartInfo = psi;
                p.EnableRaisingEvents = true;
                // Stderr lines are logged, while stdout is read and discarded so its redirected
                // pipe keeps being emptied.
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (!string.IsNullOrEmpty(e.Data)) Log.Info("meter", "etw stderr: " + e.Data);
                };
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                // After a successful ETW run the helper is restarted in 5 s. If it exits before
                // any valid line, the fallback starts instead; StartFallback returns early if a
                // sampler process is already recorded.
                p.Exited += delegate(object s, EventArgs e)
                {
                    if (_stopping) return;
                    Log.Info("meter", "EtwMeter exited code " + SafeExitCode(p));
                    if (_mode == "etw")
                    {
                        _etw = null;
                        _etwRestartTimer = new Timer(delegate { if (!_stopping) StartEtw(); }, null, 5000, Timeout.Infinite);
                    }
                    else
                    {
                        StartFallback();
                    }
                };
                p.Start();
                p.BeginErrorReadLine();
                p.BeginOutputReadLine();
                _etw = p;

                // The pump timer is created once and re-armed on restarts, firing immediately and
                // then every 700 ms.
                if (_pumpTimer == null)
                    _pumpTimer = new Timer(delegate { PumpEtw(); }, null, 0, 700);
                else _pumpTimer.Change(0, 700);
            }
            catch (Exception ex)
            {
                Log.Info("meter", "start ETW failed: " + ex.Message);
                StartFallback();
            }
        }

        /// <summary>
        /// Returns "?" when the exit code cannot be read, so logging in the Exited handler does not
        /// throw.
        /// </summary>
        private static string SafeExitCode(Process p)
        {
            try { return p.ExitCode.ToString(); } catch { return "?"; }
        }

        // Читаем только новые байты с offset.
        private void PumpEtw()
        {
            // Runs on the pump timer. Under the lock it reads from the saved offset to the current
            // end of the file, buffers the bytes and cuts out each complete line. JSON parsing
            // happens after the lock is released, and if the file cannot be read the pump tries
            // again on the next tick.
            if (_stopping) return;
            List<string> lines = new List<string>();
            try
            {
                lock (_lock)
                {
                    // ReadWrite+Delete: иначе читатель может войти в окно записи EtwMeter
                    using (FileStream fs = new FileStream(_etwOut, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        long len = fs.Length;
                        if (len < _etwOffset) _etwOffset = 0;   // файл обрезан
                        if (len > _etwOffset)
                        {
                            fs.Seek(_etwOffset, SeekOrigin.Begin);
                            // Reads everything written since the last pump; the offset moves to
                            // the length measured before reading, and only the n bytes actually
                            // read are buffered.
                            byte[] buf = new byte[len - _etwOffset];
                            int n = fs.Read(buf, 0, buf.Length);
                            _etwOffset = len;
                            for (int i = 0; i < n; i++) _byteBuf.Add(buf[i]);
                        }
                    }
                    int start = 0;
                    // Splits on byte 10 (line feed) before UTF-8 decoding, so a multi-byte
                    // character cut between reads is never decoded in halves. For example, the
                    // buffer "{a}\n{b" yields "{a}" and keeps "{b" for the next pump.
                    for (int i = 0; i < _byteBuf.Count; i++)
                    {
                        if (_byteBuf[i] == 10)
                        {
                            string line = Encoding.UTF8.GetString(_byteBuf.GetRange(start, i - start).ToArray()).Trim();
                            start = i + 1;
                            if (line.Length > 0) lines.Add(line);
                        }
                    }
                    // Drops the consumed bytes, leaving any trailing partial line at the start of
                    // the buffer.
                    if (start > 0) _byteBuf.RemoveRange(0, start);
                }
            }
            catch { return; }

            // Until ETW is confirmed, the first parsed line decides the mode. A line with a
            // "total" field sets "etw"; otherwise the helper is stopped, the fallback started and
            // the rest of this batch dropped. Lines that fail to parse are skipped without
            // changing the mode.
            foreach (string line in lines)
            {
                try
                {
                    var evt = Newtonsoft.Json.Linq.JObject.Parse(line);
                    if (_mode != "etw")
                    {
                        if (evt["total"] != null) _mode = "etw"; // первая корректная строка
                        else { StartFallbackSafe(); return; }
                    }
                    if (evt["total"] != null) ApplyTick(evt);
                }
                catch { }
            }
        }

        /// <summary>
        /// Kills the helper and disposes its pump timer before starting the fallback. The helper's
        /// own Exited handler may also call StartFallback, and that second call returns once a
        /// sampler process is recorded.
        /// </summary>
        private void StartFallbackSafe()
        {
            Log.Info("meter", "ETW output invalid, switching to fallback sampler");
            StopEtw();
            StartFallback();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]   // the check of _fallback and its start are one step
        private void StartFallback()
        {
            // Returns at once when stopping or when a sampler process is already recorded.
            // Otherwise it builds a PowerShell loop that prints the Name, ReceivedBytes and
            // SentBytes of the chosen adapters as compressed JSON every 2 s, and arms the 1 s poll
            // that feeds PumpFallback.
            if (_stopping) return;
            lock (_lock) { if (_fallback != null) return; }
            _mode = "fallback";
            Log.Info("meter", "Using fallback mode (totals only, no per-app)");
            // Clearing the baseline makes the first sample after a start or restart yield no tick,
            // instead of a delta against counters from an earlier run.
            _prevIn = null; _prevOut = null;
            try
            {
                // Adapters named in settings count only while Up; when none are configured, every
                // Up adapter that is not virtual is summed.
                List<string> adapters = _store.Data.Settings.Adapters ?? new List<string>();
                string filter;
                if (adapters.Count > 0)
                {
                    // Single quotes are doubled so each name stays inside its PowerShell
                    // single-quoted string; for example, Wi-Fi and Eth'1 give @('Wi-Fi','Eth''1').
                    string list = string.Join("','", System.Linq.Enumerable.Select(adapters, delegate(string a) { return a.Replace("'", "''"); }));
                    filter = "Get-NetAdapter | Where-Object { @('" + list + "') -contains $_.Name -and $_.Status -eq 'Up' } | Get-NetAdapterStatistics";
                }
                else
                {
                    filter = "Get-NetAdapter | Where-Object { $_.Status -eq 'Up' -and -not $_.Virtual } | Get-NetAdapterStatistics";
                }
                string script = "while($true){ " + filter + " | Select-Object Name, ReceivedBytes, SentBytes | ConvertTo-Json -Compress; Start-Sleep -Seconds 2 }";

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "powershell.exe";
                // -EncodedCommand takes Base64 of the UTF-16LE script that Encoding.Unicode
                // produces, so quotes and braces in the script need no command-line escaping.
                psi.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                Process p = new Process();
                p.StartInfo = psi;
                p.EnableRaisingEvents = true;
                // Output lines are appended to _fbuf under the lock, and PumpFallback consumes
                // them on its own timer.
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    lock (_lock) { _fbuf.AppendLine(e.Data); }
                };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { };
                // Acts only if this process is still the recorded sampler, so a process killed by
                // RestartFallback schedules no extra restart. Otherwise it clears the reference
                // and restarts after 5 s, provided the mode is still "fallback".
                p.Exited += delegate(object s, EventArgs e)
                {
                    if (_stopping) return;
                    lock (_lock) { if (_fallback != p) return; _fallback = null; }
                    _fallbackRestartTimer = new Timer(delegate { if (!_stopping && _mode == "fallback") StartFallback(); }, null, 5000, Timeout.Infinite);
                };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The process is recorded only after Start succeeds; if Start throws, _fallback
                // stays null and a later call can try again.
                lock (_lock) { _fallback = p; }

                // The poll timer is created once and re-armed, first firing after 1 s and then
                // every second.
                if (_fallbackPoll == null)
                    _fallbackPoll = new System.Threading.Timer(delegate { PumpFallback(); }, null, 1000, 1000);
                else _fallbackPoll.Change(1000, 1000);
            }
            catch (Exception ex)
            {
                Log.Info("meter", "fallback start failed: " + ex.Message);
            }
        }

        private void PumpFallback()
        {
            // Takes and clears all buffered text under the lock, so the output handler can keep
            // appending while the lines are parsed.
            string text = null;
            lock (_lock)
            {
                if (_fbuf.Length == 0) return;
                text = _fbuf.ToString();
                _fbuf.Clear();
            }
            // накапливаем только целые строки, хвост без \n вернём в буфер
            int cut;
            string work = text;
            while ((cut = work.IndexOf('\n')) >= 0)
            {
                string line = work.Substring(0, cut).Trim();
                work = work.Substring(cut + 1);
                if (line.Length == 0) continue;
                try
                {
                    var tok = Newtonsoft.Json.Linq.JToken.Parse(line);
                    // ConvertTo-Json prints a single object, not an array, when only one adapter
                    // matches, so a lone object is wrapped and summed the same way.
                    Newtonsoft.Json.Linq.JArray arr = tok as Newtonsoft.Json.Linq.JArray;
                    if (arr == null) arr = new Newtonsoft.Json.Linq.JArray(tok);
                    long inTotal = 0, outTotal = 0;
                    foreach (var it in arr)
                    {
                        // Sums the counters of all listed adapters into one cumulative in/out
                        // pair, skipping entries that lack either field.
                        if (it["ReceivedBytes"] != null && it["SentBytes"] != null)
                        {
                            inTotal += ToLong(it["ReceivedBytes"]);
                            outTotal += ToLong(it["SentBytes"]);
                        }
                    }
                    // The first sample only sets the baseline, and later samples yield deltas; for
                    // example, received totals of 10,000,000 then 10,500,000 give dIn = 500,000.
                    if (_prevIn == null) { _prevIn = inTotal; _prevOut = outTotal; continue; }
                    long dIn = inTotal - _prevIn.Value, dOut = outTotal - _prevOut.Value;
                    _prevIn = inTotal; _prevOut = outTotal;
                    // Negative deltas, as when an adapter drops out of the list, are clamped to 0,
                    // and a sample with no traffic produces no tick.
                    long dIn2 = dIn > 0 ? dIn : 0, dOut2 = dOut > 0 ? dOut : 0;
                    if (dIn2 + dOut2 > 0)
                    {
                        // Builds the same JSON shape the ETW helper writes, with a 2000 ms window
                        // matching the script's sleep and an empty apps list, so ApplyTick handles
                        // both sources alike. With dIn2 = 500,000, the download speed becomes
                        // 250,000 B/s.
                        ApplyTick(new Newtonsoft.Json.Linq.JObject
                        {
                            ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            ["win_ms"] = 2000,
                            ["total"] = new Newtonsoft.Json.Linq.JObject { ["in"] = dIn2, ["out"] = dOut2 },
                            ["apps"] = new Newtonsoft.Json.Linq.JArray()
                        });
                    }
                }
                catch { }
            }
            // Inserting at index 0 keeps the unterminated tail ahead of any output that arrived
            // while parsing.
            if (work.Length > 0) lock (_lock) { _fbuf.Insert(0, work); }
        }

        /// <summary>
        /// Tries integer text first and falls back to an invariant-culture double cut toward zero,
        /// so "1234.9" yields 1234; null or unparsable tokens give 0.
        /// </summary>
        private static long ToLong(Newtonsoft.Json.Linq.JToken t)
        {
            if (t == null) return 0;
            long v;
            if (long.TryParse(t.ToString(), out v)) return v;
            double d;
            if (double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) return (long)d;
            return 0;
        }

        private void ApplyTick(Newtonsoft.Json.Linq.JObject e)
        {
            // The window is at least 1 ms, so the speed division never divides by zero, and a
            // missing "total" counts as zero bytes.
            long winMs = Math.Max(1, ToLong(e["win_ms"]));
            var total = e["total"] as Newtonsoft.Json.Linq.JObject;
            long tIn = total != null ? ToLong(total["in"]) : 0;
            long tOut = total != null ? ToLong(total["out"]) : 0;
            SessionIn += tIn; SessionOut += tOut;

            // For example, 3,000,000 bytes in over a 700 ms window gives a DownBps of about
            // 4,285,714.
            Speed = new SpeedInfo { DownBps = tIn * 1000.0 / winMs, UpBps = tOut * 1000.0 / winMs };
            // Copies the list, appends the new point, trims it to HistorySeconds from the oldest
            // end, then swaps the reference.
            var hist = new List<HistoryPoint>(History);
            hist.Add(new HistoryPoint { T = ToLong(e["ts"]), In = tIn, Out = tOut });
            while (hist.Count > HistorySeconds) hist.RemoveAt(0);
            History = hist;

            MeterTick mt = new MeterTick
            {
                Ts = ToLong(e["ts"]), WinMs = winMs, TotalIn = tIn, TotalOut = tOut
            };
            // A missing or non-array "apps" leaves the list empty; a JSON null path becomes null
            // rather than the text of a null token.
            var apps = e["apps"] as Newtonsoft.Json.Linq.JArray;
            if (apps != null)
            {
                foreach (var a in apps)
                {
                    if (a == null) continue;
                    mt.Apps.Add(new AppTick
                    {
                        Pid = (uint)ToLong(a["pid"]),
                        Name = a["name"] == null ? null : a["name"].ToString(),
                        Path = a["path"] == null || a["path"].Type == Newtonsoft.Json.Linq.JTokenType.Null ? null : a["path"].ToString(),
                        In = ToLong(a["in"]),
                        Out = ToLong(a["out"])
                    });
                }
            }
            // Copies the handler to a local so a concurrent change to OnTick cannot null it
            // between the check and the call.
            var h = OnTick;
            if (h != null)
            {
                try { h(mt); } catch (Exception ex) { Log.Info("meter", "tick handler: " + ex.Message); }
            }
        }

        private void StopEtw()
        {
            // Stops the pump before killing the helper; _etw is cleared even if Kill throws.
            if (_pumpTimer != null) { _pumpTimer.Dispose(); _pumpTimer = null; }
            try { if (_etw != null && !_etw.HasExited) _etw.Kill(); } catch { }
            _etw = null;
        }

        public void RestartFallback()
        {
            // Acts only in fallback mode. The old process is killed and cleared under the lock, so
            // its Exited handler finds a different _fallback and returns, and buffered text and
            // the baseline are discarded before a new sampler starts.
            if (_mode != "fallback") return;
            lock (_lock)
            {
                try { if (_fallback != null && !_fallback.HasExited) _fallback.Kill(); } catch { }
                _fallback = null; _fbuf.Clear();
                _prevIn = null; _prevOut = null;
            }
            StartFallback();
        }

        public void Stop()
        {
            // Sets the flag first so exit handlers triggered by the kills below restart nothing,
            // and pending one-shot restart timers return when they fire.
            _stopping = true;
            StopEtw();
            try { if (_fallbackPoll != null) { _fallbackPoll.Dispose(); _fallbackPoll = null; } } catch { }
            lock (_lock)
            {
                try { if (_fallback != null && !_fallback.HasExited) _fallback.Kill(); } catch { }
                _fallback = null;
            }
        }
    }

    // ---------------- СУТКИ / ЦИКЛ ----------------
    public class AppSnapshot
    {
        /// <summary>
        /// Per-app usage for the cycle and the day, with in, out and total kept as separate fields.
        /// </summary>
        public string Key { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long CycleIn { get; set; }
        public long CycleOut { get; set; }
        public long TodayIn { get; set; }
        public long TodayOut { get; set; }
        public long CycleTotal { get; set; }
        public long TodayTotal { get; set; }
        public bool Exempt { get; set; }
    }

    public class CycleInfo
    {
        public string StartIso { get; set; }
        public string EndIso { get; set; }
        public int Days { get; set; }
        public long QuotaBytes { get; set; }
        public long TotalIn { get; set; }
        public long TotalOut { get; set; }
        public long RemainingBytes { get; set; }
        public int DaysLeft { get; set; }
        public double Pct { get; set; }
        public long FreeBytes { get; set; }
    }

    public class TodayInfo
    {
        public string Date { get; set; }
        public long In { get; set; }
        public long Out { get; set; }
        public long FreeBytes { get; set; }
        public long DailyCapBytes { get; set; }
        public long UsedBytes { get; set; }
        public double Pct { get; set; }
    }

    public class SavedInfo
    {
        public long SavedBytes { get; set; }
        public long EnforceSec { get; set; }
        public long RateBytesSec { get; set; }
    }

    public class CaptureInfo
    {
        public bool Active { get; set; }
        public bool Done { get; set; }
        public long In { get; set; }
        public long Out { get; set; }
        public long Sec { get; set; }
    }

    // ---------------- УВЕДОМЛЕНИЯ ----------------
    public class Notifier
    {
        private readonly Store _store;
        private NotifyIcon _tray;

        public Notifier(Store store) { _store = store; }

        /// <summary>
        /// Until a tray icon is attached, or while it is hidden, Send shows nothing.
        /// </summary>
        public void Attach(NotifyIcon tray) { _tray = tray; }

        public bool Enabled()
        {
            // Settings that are missing count as notifications being disabled.
            return _store.Data.Settings != null && _store.Data.Settings.NotifyEnabled;
        }

        /// <summary>
        /// A critical message uses the warning icon, a null title falls back to a fixed app title
        /// and a null body to empty text; display errors are logged, not thrown.
        /// </summary>
        public void Send(string title, string body, bool critical = false)
        {
            if (!Enabled()) return;
            NotifyIcon tray = _tray;
            if (tray == null || !tray.Visible) return;
            try
            {
                tray.BalloonTipTitle = title ?? "IXROVIA Internet Data Manager";
                tray.BalloonTipText = body ?? "";
                tray.BalloonTipIcon = critical ? ToolTipIcon.Warning : ToolTipIcon.Info;
                tray.ShowBalloonTip(6000);
            }
            catch (Exception ex) { Log.Info("notifier", ex.Message); }
        }

        public void Warn(string title, string body) { Send(title, body, true); }
    }

    // ---------------- ИКОНКИ ПРИЛОЖЕНИЙ ----------------
    public static class Icons
    {
        /// <summary>
        /// These are SHGetFileInfo flags: one asks for an icon handle, and the large-icon flag is
        /// zero because large is the default size.
        /// </summary>
        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_LARGEICON = 0x000000000;

        /// <summary>
        /// Mirrors the Unicode SHFILEINFO layout, with a 260-character display name and an
        /// 80-character type name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// Frees the icon handle returned by SHGetFileInfo, which the caller owns.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Returns a PNG data URL of the file's icon, or null. The lower-cased path is hashed with
        /// MD5 into a hex file name under the icon cache, so one path in any letter case maps to
        /// one file. A cached PNG is returned as is; a new one is extracted, and a failed cache
        /// write still returns the image.
        /// </summary>
        public static string GetDataUrl(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return null;
            string key = exePath.ToLowerInvariant();
            string cachePath = null;
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(key));
                    string file = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() + ".png";
                    cachePath = Path.Combine(AppPaths.IconCache, file);
                }
                if (File.Exists(cachePath))
                    return "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(cachePath));

                // Большая иконка приложения
                byte[] png = ExtractPng(exePath);
                if (png == null) return null;
                try { File.WriteAllBytes(cachePath, png); } catch { }
                return "data:image/png;base64," + Convert.ToBase64String(png);
            }
            catch { return null; }
        }

        private static byte[] ExtractPng(string exePath)
        {
            // hIcon is set only after SHGetFileInfo succeeds, so the finally block frees exactly
            // the shell's handle on success and on every failure path.
            IntPtr hIcon = IntPtr.Zero;
            try
            {
                SHFILEINFO sfi = new SHFILEINFO();
                IntPtr r = SHGetFileInfo(exePath, 0, ref sfi, (uint)Marshal.SizeOf(sfi), SHGFI_ICON | SHGFI_LARGEICON);
                if (r == IntPtr.Zero || sfi.hIcon == IntPtr.Zero) return null;
                hIcon = sfi.hIcon;
                // Icon.FromHandle does not take ownership of the handle, so a clone is converted
                // and the original handle is freed in finally.
                using (Icon icon = (Icon)Icon.FromHandle(hIcon).Clone())
                using (Bitmap bmp = icon.ToBitmap())
                using (MemoryStream ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
            catch
            {
                // Фоллбэк — ассоциированная иконка
                try
                {
                    // Reached only when the shell call or the conversion throws; a zero handle has
                    // already returned null without this path.
                    using (Icon icon = Icon.ExtractAssociatedIcon(exePath))
                    {
                        if (icon == null) return null;
                        using (Bitmap bmp = icon.ToBitmap())
                        using (MemoryStream ms = new MemoryStream())
                        {
                            bmp.Save(ms, ImageFormat.Png);
                            return ms.ToArray();
                        }
                    }
                }
                catch { return null; }
            }
            finally
            {
                if (hIcon != IntPtr.Zero) { try { DestroyIcon(hIcon); } catch { } }
            }
        }
    }

    public class MinutePoint
    {
        /// <summary>
        /// T is a timestamp and In/Out are byte counts; Key, Name and Path identify the app.
        /// </summary>
        public long T { get; set; }
        public string Key { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long In { get; set; }
        public long Out { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// Names in the Global\ namespace are shared across all sessions on the machine, so the
        /// single-instance check spans every logged-on user.
        /// </summary>
        private const string MutexName = @"Global\IXROVIA-IDM-SingleInstance";
        private const string ShowEventName = @"Global\IXROVIA-IDM-Show";
        /// <summary>
        /// Internal, unlike the other two names, so code elsewhere in the assembly can use the same
        /// quit event.
        /// </summary>
        internal const string QuitEventName = @"Global\IXROVIA-IDM-Quit";

        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread and unhandled exceptions are logged, but logging does not stop the process
            // from ending on an unhandled exception on another thread.
            Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
            {
                Log.Error("ui", e.Exception.ToString());
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Log.Error("app", Convert.ToString(e.ExceptionObject));
            };

            // Тестовый режим: --selftest [путь] — рендерим и выходим без ЕДИНСТВЕННОГО ЭКЗЕМПЛЯРА
            if (args != null && args.Length > 0 && args[0] == "--selftest")
            {
                // Without a path the snapshot goes to snapshot.json in the temp folder; on failure
                // the exception text goes to the same path plus .error.txt, and the exit code is
                // 1.
                string dest = args.Length > 1 ? args[1] : Path.Combine(AppPaths.TempDir, "snapshot.json");
                try
                {
                    // The form is constructed with a null show event and is never run by
                    // Application.Run.
                    using (MainForm testForm = new MainForm(null))
                    {
                        File.WriteAllText(dest, testForm.SelfTestSnapshot());
                    }
                    Console.WriteLine("selftest ok: " + dest);
                }
                catch (Exception ex)
                {
                    Log.Error("selftest", ex.ToString());
                    File.WriteAllText(dest + ".error.txt", ex.ToString());
                    Environment.ExitCode = 1;
                }
                return;
            }

            // --quit: если уже запущен — завершить; иначе выйти.
            if (args != null && args.Length > 0 && args[0] == "--quit")
            {
                try
                {
                    // Opening fails when no process has created the quit event; the failure is
                    // swallowed, so --quit always exits quietly.
                    using (EventWaitHandle q = EventWaitHandle.OpenExisting(QuitEventName))
                        q.Set();
                }
                catch { }
                return;
            }

            bool createdNew;
            // Ownership is requested at creation, and createdNew tells whether this call created
            // the mutex or another instance already holds the name.
            using (Mutex mtx = new Mutex(true, MutexName, out createdNew))
            {
                if (!createdNew)
                {
                    // Singleton-активация: запрошено показать окно.
                    try
                    {
                        // A second launch signals the running instance to show its window and
                        // exits, silently if the event cannot be opened.
                        using (EventWaitHandle ev = EventWaitHandle.OpenExisting(ShowEventName))
                            ev.Set();
                    }
                    catch { }
                    return;
                }

                EventWaitHandle showEvent = null;
                try
                {
                    // Auto-reset, so each Set releases one wait and then resets; if creation
                    // fails, the app still runs and MainForm receives null.
                    showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                }
                catch (Exception ex) { Log.Info("startup", "show event unavailable: " + ex.Message); }

                try
                {
                    // The mutex stays held until Application.Run returns, because the using block
                    // spans the whole run.
                    Application.Run(new MainForm(showEvent));
                }
                finally
                {
                    if (showEvent != null) { try { showEvent.Dispose(); } catch { } }
                }
            }
        }
    }
}
