/*
 * Shared plumbing for the app: folder locations, an append-only log, a child-process runner with a
 * timeout, date arithmetic for usage cycles, and a JSON store kept in the user data folder. Log
 * writes to the temp folder until UserDataDir is set, and Proc and Store report their failures
 * through it instead of throwing. Store fills every missing section with defaults on load, so
 * callers can read Data.Settings, State, Usage and Apps without null checks. Save writes through a
 * temporary file and, when it fails, re-arms SaveSoon's timer to retry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace IdmApp
{
    // ---------------- ПУТИ ----------------
    public static class AppPaths
    {
        /// <summary>
        /// Runs on every read of the property that uses it, so callers always get an existing
        /// folder, even if it was deleted while the app runs.
        /// </summary>
        static string Dir(string path) { Directory.CreateDirectory(path); return path; }

        public static string ExePath => typeof(AppPaths).Assembly.Location;
        public static string Root => Path.GetDirectoryName(ExePath);
        public static string TempDir => Dir(Path.Combine(Path.GetTempPath(), "FABRIKAM-IDM"));
        public static string UserData => Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROVIA-IDM"));
        public static string WebViewData => Dir(Path.Combine(UserData, "WebView2"));
        public static string IconCache => Dir(Path.Combine(UserData, "icons"));
        /// <summary>
        /// These two are plain paths and are not created or checked here; Wfp.Available tests the
        /// helper before use.
        /// </summary>
        public static string EtwMeterPath => Path.Combine(Root, "bin", "EtwMeter.exe");
        public static string WfpPath => Path.Combine(Root, "native", "idm-wfp.exe");
    }

    // ---------------- ЖУРНАЛ ----------------
    public static class Log
    {
        /// <summary>
        /// Serialises appends within this process, since timer callbacks and background tasks can
        /// log at the same time.
        /// </summary>
        static readonly object Gate = new object();
        public static string UserDataDir { get; set; }

        public static void Info(string tag, string text) { Write("INFO", tag, text); }
        public static void Error(string tag, string text) { Write("ERROR", tag, text); }

        static void Write(string level, string tag, string text)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + level + " [" + tag + "] " + text + Environment.NewLine;
                // Any I/O error is swallowed, so logging never throws into its caller.
                lock (Gate) File.AppendAllText(Path.Combine(UserDataDir ?? AppPaths.TempDir, "idm.log"), line, new UTF8Encoding(false));
            }
            catch { }
        }
    }

    // ---------------- ПРОЦЕССЫ ----------------
    public class ProcResult
    {
        /// <summary>
        /// The defaults describe a run that never finished: exit code -1, empty output and Failed
        /// true.
        /// </summary>
        public int ExitCode { get; set; } = -1;
        public string StdOut { get; set; } = "";
        public string StdErr { get; set; } = "";
        public bool Failed { get; set; } = true;   // не запустился, таймаут или ненулевой код
    }

    public static class Proc
    {
        public static ProcResult Run(string file, string args, int timeoutMs, string input)
        {
            var r = new ProcResult();
            try
            {
                var psi = new ProcessStartInfo(file, args ?? "")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = input != null
                };
                var sbOut = new StringBuilder();
                var sbErr = new StringBuilder();
                using (var p = new Process { StartInfo = psi })
                {
                    // Lines arrive on pool threads, so each builder is locked both here and where
                    // it is read; null Data marks the end of the stream.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sbOut) sbOut.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sbErr) sbErr.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
                    // On timeout the process is killed and r is returned with its defaults, so any
                    // output captured so far is dropped.
                    if (!p.WaitForExit(timeoutMs))
                    {
                        try { p.Kill(); } catch { }
                        Log.Info("proc", file + " timed out");
                        return r;
                    }
                    // The untimed wait after a successful timed one lets the async readers drain,
                    // so StdOut and StdErr are complete when they are read.
                    p.WaitForExit();
                    r.ExitCode = p.ExitCode;
                }
                lock (sbOut) r.StdOut = sbOut.ToString();
                lock (sbErr) r.StdErr = sbErr.ToString();
                // Only exit code 0 counts as success; a start failure lands in the catch with
                // ExitCode -1.
                r.Failed = r.ExitCode != 0;
            }
            catch (Exception ex) { Log.Info("proc", file + ": " + ex.Message); }
            return r;
        }

        public static ProcResult Shell(string commandLine, int timeoutMs)
        {
            return Run("cmd.exe", "/c " + commandLine, timeoutMs, null);
        }
    }

    // ---------------- ДАТЫ И ЦИКЛ ----------------
    public class CycleWindowInfo
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string StartIso { get; set; }
        public string EndIso { get; set; }
    }

    public static class Quota
    {
        public static string TodayIso() { return IsoDate(DateTime.Now); }
        public static string IsoDate(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        public static DateTime ParseIsoDate(string iso)
        {
            DateTime d;
            // Only the first ten characters are parsed, so a timestamp with a time part still
            // yields its date; unparsable input gives today rather than an error.
            string s = (iso ?? "").Trim();
            if (s.Length > 10) s = s.Substring(0, 10);
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.Today;
        }

        public static string IsoShift(string iso, int days) { return IsoDate(ParseIsoDate(iso).AddDays(days)); }

        public static int CycleLengthDays(Settings s)
        {
            // CycleDays may hold the string custom, a number or a numeric string; custom takes
            // CustomDays, anything unparsable gives 30, and the result is at least 1, so 0 or -5
            // become 1.
            object v = s.CycleDays;
            int n;
            if (v is string && string.Equals((string)v, "custom", StringComparison.OrdinalIgnoreCase)) n = s.CustomDays;
            else if (!int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) n = 30;
            return Math.Max(1, n);
        }

        // [anchor, anchor + days - 1]
        public static CycleWindowInfo CycleWindow(string anchorIso, int days)
        {
            var start = ParseIsoDate(anchorIso);
            // End is inclusive: with days = 30 the window runs from the anchor to 29 days later,
            // and days below 1 give a one-day window.
            var end = start.AddDays(Math.Max(1, days) - 1);
            return new CycleWindowInfo { Start = start, End = end, StartIso = IsoDate(start), EndIso = IsoDate(end) };
        }
    }

    // ---------------- ХРАНИЛИЩЕ ----------------
    public class Store
    {
        static readonly JsonSerializerSettings Json = new JsonSerializerSettings { Formatting = Formatting.Indented, DateParseHandling = DateParseHandling.None };
        readonly string _file;
        readonly object _lock = new object();
        Timer _saveTimer;

        public StoreData Data { get; private set; }

        public Store(string userDataDir)
        {
            Directory.CreateDirectory(userDataDir);
            _file = Path.Combine(userDataDir, "store.json");
            // A corrupt file leaves Data null, so defaults are used below; the bad file stays on
            // disk until the next Save overwrites it.
            try { if (File.Exists(_file)) Data = JsonConvert.DeserializeObject<StoreData>(File.ReadAllText(_file), Json); }
            catch (Exception ex) { Log.Info("store", "load failed, using defaults: " + ex.Message); }
            if (Data == null) Data = new StoreData();
            if (Data.Settings == null) Data.Settings = new Settings();
            if (Data.State == null) Data.State = new AppState();
            if (Data.Usage == null) Data.Usage = new Usage();
            if (Data.Apps == null) Data.Apps = new List<ExemptApp>();
        }

        public bool Save()
        {
            try
            {
                lock (_lock)
                {
                    // Serialising into .tmp first means a failure while writing leaves the
                    // previous store.json untouched.
                    string tmp = _file + ".tmp";
                    File.WriteAllText(tmp, JsonConvert.SerializeObject(Data, Json), new UTF8Encoding(false));
                    if (File.Exists(_file)) File.Delete(_file);
                    File.Move(tmp, _file);
                }
                return true;
            }
            catch (Exception ex) { Log.Info("store", "save failed: " + ex.Message); SaveSoon(); return false; }
        }

        // Сохраняет через 1.5 с после последнего вызова.
        public void SaveSoon()
        {
            lock (_lock)
            {
                // The timer is one-shot and created once; later calls only push its due time back,
                // and its callback runs Save on a pool thread.
                if (_saveTimer == null) _saveTimer = new Timer(delegate { Save(); }, null, 1500, Timeout.Infinite);
                else _saveTimer.Change(1500, Timeout.Infinite);
            }
        }
    }
}
