using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace IdmApp.Tests
{
    // Runs out/IdmApp.exe under Mono in its own temp folders (data, temp, stand-in state) with
    // stubs/windows first on the PATH, and talks to it as the dashboard page does: messages are
    // POSTed to the WebView2 stand-in and replies and updates are read from its event stream.
    public sealed class AppHost : IDisposable
    {
        /// <summary>
        /// Found once, when the class is first used, by walking up from the test binaries to the
        /// folder holding IDM.slnx. If no such folder exists, the class fails to initialize.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public string Dir { get; }
        public string DataDir => Path.Combine(Dir, "data", "IXROVIA-IDM");
        public string StorePath => Path.Combine(DataDir, "store.json");
        public string StateDir => Path.Combine(Dir, "state");
        public string Output => _output.ToString();
        public string BaseUrl => _base;

        /// <summary>
        /// No client timeout, since the event stream opened by ReadEvents stays open for the host's
        /// whole life. Call bounds its wait for replies itself.
        /// </summary>
        readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        /// <summary>
        /// Messages read from the event stream and not yet taken. The list is also the monitor that
        /// ReadEvents pulses and WaitMessage waits on.
        /// </summary>
        readonly List<JObject> _messages = new List<JObject>();
        readonly StringBuilder _output = new StringBuilder();
        Process _proc;
        string _base;
        /// <summary>
        /// Raised atomically by each Call, so the first id is 1 and concurrent calls never share an
        /// id.
        /// </summary>
        long _nextId;
        DateTime _started;

        public AppHost(string dir = null)
        {
            // Passing an earlier host's Dir reuses its store and state, as
            // DismissDisclaimerAndQuotaSurviveARestart does.
            Dir = dir ?? Directory.CreateTempSubdirectory("idm-test-").FullName;
            Directory.CreateDirectory(DataDir);
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        }

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "IDM.slnx"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("repository root not found");
        }

        // A process of this machine with the app's environment: Mono for .exe files.
        public ProcessStartInfo Command(string file, params string[] args)
        {
            // Only a path to an existing .exe is run through mono; any other file name is started
            // as it is.
            bool managed = file.EndsWith(".exe") && File.Exists(file);
            var psi = new ProcessStartInfo(managed ? "mono" : file)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            if (managed) psi.ArgumentList.Add(file);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["TMPDIR"] = Path.Combine(Dir, "tmp");
            psi.Environment["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
            psi.Environment["IDM_STUB_STATE"] = StateDir;
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["PATH"] = Path.Combine(Repo, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH");
            return psi;
        }

        public (int Code, string Out) Run(string file, params string[] args)
        {
            using var p = Process.Start(Command(file, args));
            // Closing stdin at once means a child that reads input sees its end instead of waiting
            // for more.
            p.StandardInput.Close();
            // All of stdout comes first, then all of stderr, so the two are not interleaved by
            // time.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        public static string Exe => Path.Combine(Repo, "out", "IdmApp.exe");
        public string AppExe { get; private set; } = Exe;

        // Runs the app from a copy of out/ without native/ (no WFP helper: the netsh fallback).
        public AppHost WithoutWfpHelper()
        {
            string copy = Path.Combine(Dir, "app");
            foreach (var f in Directory.GetFiles(Path.Combine(Repo, "out"), "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(Path.Combine(Repo, "out"), f);
                // Every file whose path relative to out/ begins with native is left out, together
                // with everything under native/.
                if (rel.StartsWith("native")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(copy, rel)));
                // File.Copy does not overwrite, so calling this twice on one Dir throws.
                File.Copy(f, Path.Combine(copy, rel));
            }
            AppExe = Path.Combine(copy, "IdmApp.exe");
            return this;
        }

        public AppHost Start()
        {
            if (!File.Exists(StorePath)) Seed(JObject.FromObject(new { Settings = new { ProbeHosts = new[] { "127.0.0.1" } } }));   // never probe outside
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var psi = Command(AppExe);
            psi.Environment["IDM_WEBVIEW_PORT"] = port.ToString();
            var ready = new ManualResetEventSlim();
            _proc = new Process { StartInfo = psi };
            _proc.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (_output) _output.AppendLine(e.Data); if (e.Data.StartsWith("IDM dashboard: ")) ready.Set(); };
            _proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
            _proc.Start();
            _proc.BeginOutputReadLine();
            _proc.BeginErrorReadLine();
            // Allows 90 s for the app to come up; on timeout, everything it printed so far goes
            // into the exception message.
            if (!ready.Wait(90000)) throw new TimeoutException("the app printed no dashboard address:\n" + Output);
            // _started is the base that AfterStartupReapply counts from.
            _started = DateTime.UtcNow;
            _base = "http://127.0.0.1:" + port + "/";
            var connected = new ManualResetEventSlim();
            new Thread(() => ReadEvents(connected)) { IsBackground = true }.Start();
            if (!connected.Wait(20000)) throw new TimeoutException("no event stream");
            return this;
        }

        void ReadEvents(ManualResetEventSlim connected)
        {
            try
            {
                using var reader = new StreamReader(_http.GetStreamAsync(_base + "__webview/events").Result);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Any comment line sets the event; setting it again has no effect.
                    if (line.StartsWith(":")) connected.Set();
                    if (!line.StartsWith("data: ")) continue;
                    // Each data line is parsed alone, so this relies on every message arriving as
                    // JSON on one line.
                    var msg = JObject.Parse(line.Substring(6));
                    // Keeps only the 400 newest messages, dropping the oldest, and wakes every
                    // waiter to look again.
                    lock (_messages) { _messages.Add(msg); if (_messages.Count > 400) _messages.RemoveAt(0); Monitor.PulseAll(_messages); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Removes and returns the first queued message that matches, waiting until one arrives or
        /// ms milliseconds pass; returns null on timeout. Monitor.Wait gives up the lock while
        /// waiting so ReadEvents can add, and the time left is worked out again on each pass. With
        /// ms = 1000, a pulse at 300 ms that brings no match leads to a further wait of about 700
        /// ms.
        /// </summary>
        JObject WaitMessage(Func<JObject, bool> match, int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            lock (_messages)
            {
                while (true)
                {
                    var m = _messages.FirstOrDefault(match);
                    if (m != null) { _messages.Remove(m); return m; }
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return null;
                    Monitor.Wait(_messages, left);
                }
            }
        }

        public JToken Call(string method, params object[] args)
        {
            long id = Interlocked.Increment(ref _nextId);
            var msg = new JObject { ["id"] = id, ["method"] = method, ["args"] = JArray.FromObject(args) };
            _http.PostAsync(_base + "__webview/post", new StringContent(msg.ToString())).Result.EnsureSuccessStatusCode();
            // Waits up to 120 s for the reply. When its ok is false, the app's error text becomes
            // an InvalidOperationException, which UnknownMethodIsAnError checks.
            var reply = WaitMessage(m => m["id"] != null && (long)m["id"] == id, 120000) ?? throw new TimeoutException(method + " got no reply");
            if (!(bool)reply["ok"]) throw new InvalidOperationException((string)reply["error"]);
            return reply["result"];
        }

        public JObject Snapshot() => (JObject)Call("getSnapshot");

        // The app re-applies its firewall state once, 6 s after its dashboard is up; waits until that has run.
        public void AfterStartupReapply()
        {
            // Counts 12 s, twice the 6 s above, from the dashboard line, and returns at once when
            // that time has already passed.
            var left = _started.AddSeconds(12) - DateTime.UtcNow;
            if (left > TimeSpan.Zero) Thread.Sleep(left);
        }

        // The first "update" the app posts, after now, whose snapshot passes the test.
        public JObject WaitUpdate(Func<JObject, bool> test, int ms = 30000)
        {
            // Old updates are dropped first, so a snapshot posted before this call cannot pass.
            lock (_messages) _messages.RemoveAll(m => (string)m["type"] == "update");
            var m = WaitMessage(x => (string)x["type"] == "update" && test((JObject)x["snap"]), ms);
            return m == null ? null : (JObject)m["snap"];
        }

        /// <summary>
        /// Local calendar date in yyyy-MM-dd form: 0 is today and negative values are past days.
        /// </summary>
        public static string Iso(int daysFromToday) => DateTime.Now.Date.AddDays(daysFromToday).ToString("yyyy-MM-dd");

        public void Seed(JObject store) => File.WriteAllText(StorePath, store.ToString());

        // Writes one of the stand-ins' state files (see stubs/windows/_winstate.py).
        public void StandInState(string kind, object value)
        {
            Directory.CreateDirectory(StateDir);
            // Each kind is one file, kind.json in StateDir, replaced whole on every write.
            File.WriteAllText(Path.Combine(StateDir, kind + ".json"), JToken.FromObject(value).ToString());
        }

        public JToken StandInState(string kind) => JToken.Parse(File.ReadAllText(Path.Combine(StateDir, kind + ".json")));

        public JObject StoreFile() => JObject.Parse(File.ReadAllText(StorePath));

        public void Stop()
        {
            // Kill(true) ends the app's whole process tree. Errors are swallowed so Stop can run
            // again, as when a test calls Stop and Dispose follows.
            try { if (_proc != null && !_proc.HasExited) { _proc.Kill(true); _proc.WaitForExit(10000); } } catch { }
            _proc = null;
            // What the app started and left behind (the meter's PowerShell loop, a live WFP session).
            foreach (var pid in Started().Keys)
            {
                // Processes outside the app's tree are still found through the state folder in
                // their environment; any already gone throw and are skipped.
                try { Process.GetProcessById(pid).Kill(true); } catch { }
            }
        }

        // The processes the app (or this host) started with its stand-in state, and their command lines.
        public Dictionary<int, string> Started()
        {
            // Reads Linux /proc, where every numeric folder is a process whose environ holds
            // NUL-ended NAME=value entries. The trailing \0 makes the match exact, so a state
            // folder whose path merely extends this one's does not count. Processes that end or
            // can't be read mid-scan are skipped by the catch.
            var found = new Dictionary<int, string>();
            foreach (var d in Directory.GetDirectories("/proc").Where(d => int.TryParse(Path.GetFileName(d), out _)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(d, "environ")).Contains("IDM_STUB_STATE=" + StateDir + "\0"))
                        found[int.Parse(Path.GetFileName(d))] = File.ReadAllText(Path.Combine(d, "cmdline")).Replace('\0', ' ');
                }
                catch { }
            }
            return found;
        }

        public void Dispose() => Stop();
    }
}
