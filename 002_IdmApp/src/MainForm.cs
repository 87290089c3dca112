/*
 * Hosts a WebView2 dashboard page served from the install folder and connects it to the metering,
 * firewall, throttle, notification and diagnostics components, all of which share one Store. Meter
 * callbacks are posted to the UI thread. There they feed burst detection and are added to
 * per-cycle and per-day usage. A one-second WinForms timer rolls the cycle over, raises threshold
 * warnings, re-evaluates the blocking mode, counts enforced seconds and pushes a JSON snapshot to
 * the page. The page calls back with {method, args, id} web messages, which HandleBridge
 * dispatches and PostResponse answers. Closing the window only hides it to the tray; only
 * QuitAsync releases rules, clears throttling and exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IdmApp
{
    // The dashboard shell: hosts the web UI inside WebView2, bridges a small RPC surface between JS and
    // the native engine, and drives the periodic snapshot + minute sampling + threshold checks.
    public class MainForm : Form
    {
        /// <summary>
        /// Sent as "version" in every snapshot built by BuildSnapshot.
        /// </summary>
        private const string Version = "1.0.0";
        /// <summary>
        /// Virtual host name mapped onto the install folder. Both the start URL in InitWebViewAsync
        /// and the same-origin test in OnNavigationStarting are built from it, so they change
        /// together.
        /// </summary>
        private const string AppHost = "idm.local";

        /// <summary>
        /// Every component below is built over this one store, and this form reads and mutates
        /// _store.Data directly on the UI thread.
        /// </summary>
        private readonly Store _store;
        private readonly Meter _meter;
        private readonly Firewall _firewall;
        private readonly Throttle _throttle;
        private readonly Notifier _notifier;
        private readonly Diagnostics _diagnostics;
        /// <summary>
        /// Created by CreateTray inside InitAsync, so it is still null before the form is first
        /// shown; UpdateTrayText checks for that.
        /// </summary>
        private NotifyIcon _tray;

        private readonly WebView2 _webView;
        /// <summary>
        /// One-second UI-thread timer created by StartTicks once the web view setup has finished.
        /// </summary>
        private System.Windows.Forms.Timer _tick;

        /// <summary>
        /// Set once by QuitAsync before it calls Close. It lets OnFormClosing let the close
        /// through, and it makes any later QuitAsync call return at once.
        /// </summary>
        private bool _quitting;
        /// <summary>
        /// Guards the Shown handler so that InitAsync runs only on the first show.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// ISO date of the last day seen. The timer and OnMeterTick both compare it with the
        /// current date to reset per-day warning state, and whichever notices the change first
        /// updates it.
        /// </summary>
        private string _currentToday;
        /// <summary>
        /// Unix milliseconds of the last all-apps burst alert. It starts at zero, so the first
        /// alert is never held back by the cooldown.
        /// </summary>
        private long _lastSpendAlert;
        /// <summary>
        /// Guards reads and replacements of _blockingQueue, so concurrent ApplyBlocking callers
        /// each append to the latest tail.
        /// </summary>
        private readonly object _queueLock = new object();
        /// <summary>
        /// Tail of the chain of blocking applies. It starts completed, so the first ApplyBlocking
        /// call runs immediately on _ui.
        /// </summary>
        private Task _blockingQueue = Task.CompletedTask;
        private TaskScheduler _ui;   // blocking runs on the UI thread, which owns the store

        // For spend-watch: rolling per-app samples over the last minute.
        private readonly List<MinutePoint> _minuteBuf = new List<MinutePoint>();
        /// <summary>
        /// Unix milliseconds of the last per-app burst alert, keyed by AppKeyFor. The
        /// case-insensitive comparer makes keys that differ only in case share one cooldown.
        /// </summary>
        private readonly Dictionary<string, long> _burstCooldown = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Burst alerts with the newest first, trimmed to six by AddBurst; a snapshot sends at most
        /// five of them.
        /// </summary>
        private readonly List<JObject> _recentBursts = new List<JObject>();
        /// <summary>
        /// Passed in by the caller and may be null, in which case InitAsync starts no listener
        /// thread for it.
        /// </summary>
        private readonly System.Threading.EventWaitHandle _showEvent;
        /// <summary>
        /// Named auto-reset event opened in InitAsync and disposed by QuitAsync.
        /// </summary>
        private System.Threading.EventWaitHandle _quitEvent;
        private readonly HashSet<string> _iconSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the components and wires the meter callback. All asynchronous startup is deferred
        /// to the first Shown event, which runs on the UI thread after the window handle exists.
        /// </summary>
        public MainForm(System.Threading.EventWaitHandle showEvent)
        {
            _showEvent = showEvent;
            Text = "IXROVIA Internet Data Manager";
            ClientSize = new Size(1280, 860);
            MinimumSize = new Size(980, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(11, 14, 20);
            DoubleBuffered = true;
            // Prefers icon.ico from the install folder and otherwise uses the executable's own
            // icon; any failure leaves the default form icon.
            try
            {
                var ico = System.IO.Path.Combine(AppPaths.Root, "icon.ico");
                if (System.IO.File.Exists(ico)) Icon = new Icon(ico);
                else Icon = Icon.ExtractAssociatedIcon(AppPaths.ExePath);
            }
            catch { }

            // Points the log at the user-data folder before any component below is constructed.
            Log.UserDataDir = AppPaths.UserData;
            _store = new Store(AppPaths.UserData);
            _meter = new Meter(_store);
            _firewall = new Firewall(_store);
            _throttle = new Throttle(_store);
            _notifier = new Notifier(_store);
            // Diagnostics receives callbacks rather than this form: one to queue a forced
            // re-apply, and others for the enforcement state, a label for the engine in use and
            // the last firewall error text.
            _diagnostics = new Diagnostics(_store,
                () => ApplyBlocking(true),
                () => _firewall.IsEnforcing(),
                () => _firewall.Wfp.LiveActive() ? "direct-WFP (live)" : (_firewall.Wfp.LastEnforceOk ? "direct-WFP (static)" : "Windows Firewall (netsh)"),
                () => _firewall.LastError);
            // Seeded with today so the first timer tick does not mistake startup for a day change.
            _currentToday = Quota.TodayIso();

            _webView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_webView);

            // Whatever thread raises OnTick, BeginInvoke moves the work onto the UI thread so
            // store updates never race the timer. CheckBursts runs before OnMeterTick for each
            // tick. Exceptions inside are logged, and calls arriving before the handle exists or
            // after disposal are dropped by the outer catch.
            _meter.OnTick = tick =>
            {
                try { if (IsDisposed) return; BeginInvoke(new Action(() => { try { CheckBursts(tick); OnMeterTick(tick); } catch (Exception ex) { Log.Info("tick", ex.Message); } })); }
                catch { }
            };

            // Routes the window's close button into hide-to-tray unless a quit is in progress.
            FormClosing += OnFormClosing;
            // InitAsync is started without being awaited; the flag keeps it from running twice.
            Shown += (s, e) => { if (!_initialized) { _initialized = true; InitAsync(); } };
        }

        // ---------------------------------------------------------------------- init

        private async Task InitAsync()
        {
            // Captured here, on the UI thread, for ApplyBlocking's continuations, so every
            // blocking apply runs on the thread that owns the store. ApplyBlocking needs this
            // value, so nothing should call it before this line.
            _ui = TaskScheduler.FromCurrentSynchronizationContext();
            // The tray exists before the first await, so the tray menu and the notifier are
            // available while the rest of startup is still running.
            CreateTray();

            // A second launch signals this event instead of starting another instance; bring the
            // dashboard out of the tray when it fires.
            if (_showEvent != null)
            {
                // A dedicated background thread blocks on the event without a timeout.
                // IsBackground keeps it from holding the process open, and the loop ends on
                // disposal or when waiting or BeginInvoke throws.
                new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            if (!_showEvent.WaitOne()) continue;
                            if (IsDisposed) break;
                            // ShowFromTray touches the form, so it is posted to the UI thread
                            // rather than called from this thread.
                            BeginInvoke(new Action(ShowFromTray));
                        }
                        catch { break; }
                    }
                }) { IsBackground = true }.Start();
            }

            // Signalling this event shuts the app down fully (releasing the firewall first).
            try
            {
                // Auto-reset means each Set wakes one wait and rearms it. The name from
                // Program.QuitEventName lets another process open and signal this event.
                _quitEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset,
                    Program.QuitEventName);
                new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            if (!_quitEvent.WaitOne()) continue;
                            if (IsDisposed) break;
                            // QuitAsync is fire-and-forget here; its _quitting check makes
                            // repeated signals harmless.
                            BeginInvoke(new Action(() => { _ = QuitAsync(); }));
                        }
                        catch { break; }
                    }
                }) { IsBackground = true }.Start();
            }
            catch (Exception ex) { Log.Info("startup", "quit event unavailable: " + ex.Message); }

            // Reconcile the run-at-startup setting against the real task state, off the UI thread.
            try
            {
                // The task query runs on the thread pool. The await resumes on the UI thread, so
                // the stored flag is overwritten with the real state there and saved only when the
                // two differ.
                var active = await Task.Run(() => Autostart.AutostartActive());
                if (_store.Data.Settings.Autostart != active) { _store.Data.Settings.Autostart = active; _store.Save(); }
            }
            catch { }

            // Clear any firewall rules an earlier run left behind before starting a fresh session.
            try { await _firewall.PanicRelease(true, AppPaths.ExePath); }
            catch (Exception ex) { Log.Info("startup", "panic release: " + ex.Message); }

            // The meter starts before the page exists. Usage therefore accumulates from the start,
            // while SendSnapshot and PostResponse return early until CoreWebView2 is set.
            _meter.Start();
            // StartTicks follows the web view setup, so the first snapshot is built after the
            // message handlers are attached.
            await InitWebViewAsync();
            StartTicks();

            // Re-apply firewall rules a few seconds after launch (network may not be ready yet at logon).
            _ = Task.Run(async () =>
            {
                // The delay runs on the thread pool. ApplyBlocking only appends to the queue, so
                // the firewall work itself still runs on _ui.
                await Task.Delay(6000).ConfigureAwait(false);
                try { await ApplyBlocking(true).ConfigureAwait(false); } catch { }
            });
        }

        /// <summary>
        /// Creates the WebView2 environment, locks down browser features, maps the virtual host,
        /// attaches the two handlers and loads the page. Any failure shows an error box and ends
        /// the message loop.
        /// </summary>
        private async Task InitWebViewAsync()
        {
            try
            {
                // Optional remote debugging, enabled through an environment variable. Uses its own
                // user-data folder when enabled so it never contends with the normal data directory.
                var opts = new CoreWebView2EnvironmentOptions();
                // Normal WebView2 user-data folder. The debug branch swaps it for a sibling folder
                // with a "-debug" suffix.
                string udf = AppPaths.WebViewData;
                // The variable's value is passed through verbatim as the port number in the
                // browser arguments.
                string dbgPort = Environment.GetEnvironmentVariable("IXROVIA_IDM_DEBUG_PORT");
                if (!string.IsNullOrEmpty(dbgPort))
                {
                    opts.AdditionalBrowserArguments = "--remote-debugging-port=" + dbgPort;
                    udf = AppPaths.WebViewData + "-debug";
                }
                // A null browser folder makes WebView2 use the installed runtime, with the chosen
                // user-data folder and options.
                var env = await CoreWebView2Environment.CreateAsync(null, udf, opts);
                await _webView.EnsureCoreWebView2Async(env);

                var core = _webView.CoreWebView2;
                // Disables the default context menu, the dev tools and the status bar, so the page
                // behaves like an app window.
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Serve the bundled renderer from a virtual host so the page and its relative links stay same-origin.
                core.SetVirtualHostNameToFolderMapping(AppHost, AppPaths.Root, CoreWebView2HostResourceAccessKind.DenyCors);
                // Both handlers are attached before Navigate, so the first navigation and the
                // first messages from the page are not missed.
                core.WebMessageReceived += OnWebMessage;
                core.NavigationStarting += OnNavigationStarting;
                // The query value is the current Unix time in milliseconds, so each launch
                // requests a different URL for the same file.
                core.Navigate("https://" + AppHost + "/renderer/index.html?v=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            }
            catch (Exception e)
            {
                // The full exception goes to the log, while the message box shows only its
                // Message.
                Log.Info("webview", e.ToString());
                MessageBox.Show("Microsoft Edge WebView2 Runtime is required but could not be started.\r\n\r\n"
                                + "Install it from https://developer.microsoft.com/microsoft-edge/webview2/ and start the app again.\r\n\r\nDetails: " + e.Message,
                                "IXROVIA Internet Data Manager", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
            }
        }

        // The app's own document must stay in the WebView. Any other navigation - a stray anchor or a
        // window.open from content - is handed to the default browser instead of taking over the window.
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                // The slash after the host is part of the test, so a host name that merely begins
                // with AppHost does not count as the app's own origin.
                if (e.Uri.StartsWith("https://" + AppHost + "/", StringComparison.OrdinalIgnoreCase)) return;
                // about: pages such as a blank page are allowed to load in place.
                if (e.Uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
                // Every other navigation is cancelled and passed to OpenExternal, which opens only
                // http, https and mailto addresses; other schemes are dropped without notice.
                e.Cancel = true;
                OpenExternal(e.Uri);
            }
            catch { }
        }

        // ---------------------------------------------------------------------- tray

        private void CreateTray()
        {
            // Tray menu: open the dashboard, pause blocking for 15 minutes, or quit. Quit runs the
            // same QuitAsync as the quit event.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open Dashboard", null, (s, e) => ShowFromTray());
            menu.Items.Add(new ToolStripSeparator());
            // PauseBlocking only records the pause end and calls Force on the firewall. The next
            // timer tick's ApplyBlocking then sees "off" from DesiredBlockMode.
            menu.Items.Add("Pause blocking for 15 minutes", null, (s, e) => PauseBlocking(15));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quit", null, (s, e) => _ = QuitAsync());

            // The tray icon uses the same fallback order as the window icon; if both sources fail,
            // the NotifyIcon is created with a null icon.
            Icon tIcon = null;
            try
            {
                var trayIco = System.IO.Path.Combine(AppPaths.Root, "icon.ico");
                if (System.IO.File.Exists(trayIco)) tIcon = new Icon(trayIco);
            }
            catch { }
            if (tIcon == null)
            {
                try { tIcon = Icon.ExtractAssociatedIcon(AppPaths.ExePath); } catch { tIcon = null; }
            }

            _tray = new NotifyIcon
            {
                Icon = tIcon,
                Text = "IXROVIA Internet Data Manager",
                Visible = true,
                ContextMenuStrip = menu
            };
            _tray.DoubleClick += (s, e) => ShowFromTray();
            // The notifier is handed the tray icon once it exists; every Warn and Send in this
            // form goes through that notifier.
            _notifier.Attach(_tray);
        }

        /// <summary>
        /// Used by the tray double-click, the menu item and the second-launch event. It shows the
        /// form, restores it from minimized, then activates it and brings it to the front.
        /// </summary>
        private void ShowFromTray()
        {
            try
            {
                Show();
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
                BringToFront();
            }
            catch { }
        }

        /// <summary>
        /// Outside a quit, closing cancels and hides, so the meter, timer and firewall enforcement
        /// keep running in the tray. QuitAsync sets _quitting before calling Close, so that close
        /// goes through.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_quitting) return;
            e.Cancel = true;
            Hide();
        }

        // ---------------------------------------------------------------------- periodic work

        private void StartTicks()
        {
            // Captured by the tick lambda and kept for the timer's lifetime. It counts enforced
            // seconds so that a save is scheduled on every thirtieth one.
            int enforceSaveCount = 0;
            // A WinForms timer raises Tick on the UI thread. The tick work, the meter callback and
            // the bridge handlers therefore all run on that thread and only interleave at awaits.
            _tick = new System.Windows.Forms.Timer { Interval = 1000 };
            _tick.Tick += (s, e) =>
            {
                try
                {
                    // The rollover runs first, so the threshold check, the blocking decision and
                    // the snapshot in this same tick see the new cycle.
                    CycleRolloverIfNeeded();
                    ThresholdCheck();

                    // Second day-change check besides OnMeterTick's; whichever runs first after
                    // midnight updates _currentToday. If the meter tick wins, this branch is
                    // skipped, and DesiredBlockMode re-derives CapActive from the new day's usage
                    // anyway.
                    var nowInfo = GetToday();
                    if (_currentToday != nowInfo.Date)
                    {
                        _currentToday = nowInfo.Date;
                        _store.Data.State.WarnedPctDaily.Clear();
                        _store.Data.State.CapActive = null;
                    }

                    // Queues a non-forced apply every second. The returned task is not awaited, so
                    // a slow apply lets several of these links pile up behind it.
                    ApplyBlocking(false);

                    // Measured time during which enforcement was actually live, per calendar day. Used to compute
                    // the "saved" ledger.
                    try
                    {
                        // A second is counted only while a mode other than "off" is applied and
                        // the firewall reports that it is enforcing. One tick is taken as one
                        // second, so ticks the timer misses are not counted.
                        if (!string.IsNullOrEmpty(_firewall.AppliedMode) && _firewall.AppliedMode != "off" && _firewall.IsEnforcing())
                        {
                            if (!_store.Data.Usage.Daily.TryGetValue(nowInfo.Date, out var dl))
                            {
                                dl = new DayUsage();
                                _store.Data.Usage.Daily[nowInfo.Date] = dl;
                            }
                            dl.EnforceSec += 1;
                            // Example: after 90 enforced seconds, saves have been scheduled three
                            // times.
                            if (++enforceSaveCount % 30 == 0) _store.SaveSoon();
                        }
                    }
                    catch { }

                    SendSnapshot();
                    UpdateTrayText();
                }
                catch (Exception ex) { Log.Info("timer", ex.Message); }
            };
            _tick.Start();
        }

        /// <summary>
        /// Builds the tray tooltip from the current speed, cycle use against quota, and today's
        /// use.
        /// </summary>
        private void UpdateTrayText()
        {
            try
            {
                if (_tray == null) return;
                var sp = _meter.Speed ?? new SpeedInfo();
                var c = GetCycle();
                var t = GetToday();
                string text = "IDM  down " + FormatBits(sp.DownBps) + "  up " + FormatBits(sp.UpBps)
                            + "  |  cycle " + Fmt.GB(c.TotalIn + c.TotalOut) + " / " + Fmt.GB(c.QuotaBytes)
                            + "  |  today " + Fmt.GB(t.In + t.Out);
                // Keeps the tooltip within the 63 characters NotifyIcon accepts. The tail is cut
                // first, so the "today" figure is the part lost when the numbers are long.
                if (text.Length > 63) text = text.Substring(0, 63);
                _tray.Text = text;
            }
            catch { }
        }

        /// <summary>
        /// Converts bytes per second into the unit chosen in settings. For 1,250,000 B/s: "mbps"
        /// gives 10.0 Mbps, "kbs" gives 10000 Kbps, and "mbs" gives 1.2 MB/s (divided by
        /// 1,048,576). A null setting counts as "mbps", and any unrecognised value falls through to
        /// Mbps.
        /// </summary>
        private string FormatBits(double bps)
        {
            var unit = _store.Data.Settings.SpeedUnit ?? "mbps";
            if (unit == "mbs") return (bps / 1048576.0).ToString("0.0") + " MB/s";
            if (unit == "kbs") return (bps * 8.0 / 1000.0).ToString("0") + " Kbps";
            return (bps * 8.0 / 1000000.0).ToString("0.0") + " Mbps";
        }

        // ---------------------------------------------------------------------- meter handling

        private static string AppKeyFor(AppTick a)
        {
            // The key prefers the lowercased full path, so for example C:\App\x.exe and
            // c:\app\X.EXE share one entry. Without a path the lowercased name is used, and as a
            // last resort the process id, which changes each time the process restarts.
            if (!string.IsNullOrEmpty(a.Path)) return "p:" + a.Path.ToLowerInvariant();
            if (!string.IsNullOrEmpty(a.Name)) return "n:" + a.Name.ToLowerInvariant();
            return "p:" + a.Pid.ToString();
        }

        /// <summary>
        /// Returns the existing usage entry for the key, or adds one with "Unknown" when the name
        /// is empty. A non-empty name or path on the incoming tick overwrites the stored one, so
        /// the entry keeps the latest seen.
        /// </summary>
        private static AppUsage EnsureAppEntry(Dictionary<string, AppUsage> dict, string key, AppTick info)
        {
            if (!dict.TryGetValue(key, out var e))
            {
                e = new AppUsage { Name = string.IsNullOrEmpty(info.Name) ? "Unknown" : info.Name, Path = info.Path };
                dict[key] = e;
            }
            if (!string.IsNullOrEmpty(info.Path)) e.Path = info.Path;
            if (!string.IsNullOrEmpty(info.Name)) e.Name = info.Name;
            return e;
        }

        /// <summary>
        /// Adds one meter tick to the stored counters. Outside the free window, each app's bytes go
        /// into both the cycle and today's per-app tables, and the tick totals go into the cycle
        /// and day totals. Inside it, only the day's FreeIn and FreeOut grow. Totals come from
        /// TotalIn and TotalOut rather than from summing the apps, so the two views need not add
        /// up.
        /// </summary>
        private void OnMeterTick(MeterTick e)
        {
            var data = _store.Data;
            var nowIso = Quota.IsoDate(DateTime.Now);
            // Covers a null _currentToday so the comparison below cannot misfire.
            if (_currentToday == null) _currentToday = nowIso;
            // Unlike the timer's day-change branch, this one also clears WarnedLeft, so a
            // low-remaining warning can fire again on a new day. It leaves CapActive alone.
            if (nowIso != _currentToday)
            {
                _currentToday = nowIso;
                data.State.WarnedPctDaily.Clear();
                data.State.WarnedLeft.Clear();
            }

            var s = data.Settings;
            // An unset cycle anchor is pinned to today when the first usage arrives, so the cycle
            // window stays fixed from then on.
            if (string.IsNullOrEmpty(s.CycleAnchor)) s.CycleAnchor = Quota.TodayIso();

            // Evaluated once per tick, so a single tick is filed entirely inside or entirely
            // outside the free window.
            bool inFreeWindow = IsFreeWindow();

            if (!inFreeWindow)
            {
                foreach (var a in e.Apps ?? new List<AppTick>())
                {
                    var k = AppKeyFor(a);
                    var appC = EnsureAppEntry(data.Usage.Cycle.Apps, k, a);
                    appC.In += a.In;
                    appC.Out += a.Out;

                    // Today's record is created lazily, here or below, so days without traffic get
                    // no entry unless other code adds one.
                    if (!data.Usage.Daily.TryGetValue(nowIso, out var day))
                    {
                        day = new DayUsage();
                        data.Usage.Daily[nowIso] = day;
                    }
                    var appD = EnsureAppEntry(day.Apps, k, a);
                    appD.In += a.In;
                    appD.Out += a.Out;
                }
            }

            if (inFreeWindow)
            {
                if (!data.Usage.Daily.TryGetValue(nowIso, out var day))
                {
                    day = new DayUsage();
                    data.Usage.Daily[nowIso] = day;
                }
                // Free-window bytes are kept apart from In and Out. GetCycle and GetToday add them
                // back only where the settings ask for it.
                day.FreeIn += e.TotalIn;
                day.FreeOut += e.TotalOut;
            }
            else
            {
                data.Usage.Cycle.TotalIn += e.TotalIn;
                data.Usage.Cycle.TotalOut += e.TotalOut;
                if (data.Usage.Daily.TryGetValue(nowIso, out var day))
                {
                    day.In += e.TotalIn;
                    day.Out += e.TotalOut;
                }
                else data.Usage.Daily[nowIso] = new DayUsage { In = e.TotalIn, Out = e.TotalOut };
            }

            // SaveSoon is used on this frequent path, while resets and one-off actions elsewhere
            // call Save.
            _store.SaveSoon();
        }

        /// <summary>
        /// Compares zero-padded "HH:mm" strings ordinally, which orders them like times of day;
        /// Start and End must use the same form. The start is inclusive and the end exclusive. When
        /// Start sorts after End, the window crosses midnight: with 23:00 to 06:00, 23:30 and 05:59
        /// are inside while 06:00 and 12:00 are not. Equal start and end means no window at all.
        /// </summary>
        private bool IsFreeWindow()
        {
            var fw = _store.Data.Settings.FreeWindow;
            if (fw == null || !fw.Enabled || string.IsNullOrEmpty(fw.Start) || string.IsNullOrEmpty(fw.End) || fw.Start == fw.End) return false;
            string now = DateTime.Now.ToString("HH:mm");
            if (string.CompareOrdinal(fw.Start, fw.End) > 0)
                return string.CompareOrdinal(now, fw.Start) >= 0 || string.CompareOrdinal(now, fw.End) < 0;
            return string.CompareOrdinal(now, fw.Start) >= 0 && string.CompareOrdinal(now, fw.End) < 0;
        }

        // ---------------------------------------------------------------------- derived state (shared with the UI)

        public CycleInfo GetCycle()
        {
            // Builds the cycle figures from the anchor and cycle length. An unset anchor makes the
            // window start today for this call only.
            var s = _store.Data.Settings;
            int days = Quota.CycleLengthDays(s);
            var w = Quota.CycleWindow(string.IsNullOrEmpty(s.CycleAnchor) ? Quota.TodayIso() : s.CycleAnchor, days);
            long quota = s.QuotaBytes;
            var cu = _store.Data.Usage.Cycle;
            long used = cu.TotalIn + cu.TotalOut;
            // Remaining never goes below zero, so DesiredBlockMode's "<= 0" test means fully used.
            long remaining = Math.Max(0L, quota - used);
            // Counts down to midnight after the window's last day. Example: last day tomorrow and
            // the time now 18:00 leaves 30 hours, and the ceiling of 1.25 makes 2 days left. The
            // value never drops below 1, even on the last evening.
            long msLeft = Math.Max(0L, (long)(w.End.Date.AddDays(1) - DateTime.Now).TotalMilliseconds);
            int daysLeft = Math.Max(1, (int)Math.Ceiling(msLeft / 86400000.0));
            // Pct is capped at 100 and is 0 when no quota is set, so threshold checks against a
            // zero quota never pass a positive threshold.
            double pct = quota > 0 ? Math.Min(100, used * 100.0 / quota) : 0;

            // Daily keys are ISO dates, so an ordinal range test picks the days from the window's
            // first to its last inclusive.
            long freeBytes = 0;
            foreach (var kv in _store.Data.Usage.Daily)
                if (string.CompareOrdinal(kv.Key, w.StartIso) >= 0 && string.CompareOrdinal(kv.Key, w.EndIso) <= 0)
                    freeBytes += kv.Value.FreeIn + kv.Value.FreeOut;

            return new CycleInfo { StartIso = w.StartIso, EndIso = w.EndIso, Days = days, QuotaBytes = quota, TotalIn = cu.TotalIn, TotalOut = cu.TotalOut, RemainingBytes = remaining, DaysLeft = daysLeft, Pct = pct, FreeBytes = freeBytes };
        }

        /// <summary>
        /// Builds today's figures from the daily record, or from zeros if there is none yet.
        /// </summary>
        public TodayInfo GetToday()
        {
            var s = _store.Data.Settings;
            string date = Quota.IsoDate(DateTime.Now);
            if (!_store.Data.Usage.Daily.TryGetValue(date, out var day)) day = new DayUsage();
            long freeBytes = day.FreeIn + day.FreeOut;
            // Free-window bytes count toward the daily cap unless DailyCapExcludeFree is set. With
            // 2 GB metered normally and 1 GB in the free window, used is 3 GB by default and 2 GB
            // with the setting on.
            long used = day.In + day.Out + (s.DailyCapExcludeFree ? 0L : freeBytes);
            long cap = s.DailyCapBytes;
            // Pct is capped at 100 and is 0 when no daily cap is set.
            double pct = cap > 0 ? Math.Min(100, used * 100.0 / cap) : 0;
            return new TodayInfo { Date = date, In = day.In, Out = day.Out, FreeBytes = freeBytes, DailyCapBytes = cap, UsedBytes = used, Pct = pct };
        }

        /// <summary>
        /// Merges the cycle and today per-app tables by key, the same key AppKeyFor produced. Name
        /// and path come from the cycle entry when there is one, else from today's. The list is
        /// sorted by cycle total, largest first, and each row is marked with MatchExempt.
        /// </summary>
        public List<AppSnapshot> GetAppsSnapshot()
        {
            var apps = _store.Data.Usage.Cycle.Apps ?? new Dictionary<string, AppUsage>();
            string nowIso = Quota.IsoDate(DateTime.Now);
            _store.Data.Usage.Daily.TryGetValue(nowIso, out var day);
            var today = day != null ? day.Apps : new Dictionary<string, AppUsage>();

            // The ordinal comparer matches the dictionaries' own lookups, since AppKeyFor has
            // already lowercased the keys.
            var keys = new HashSet<string>(apps.Keys, StringComparer.Ordinal);
            keys.UnionWith(today.Keys);
            var list = new List<AppSnapshot>();
            foreach (var k in keys)
            {
                if (!apps.TryGetValue(k, out var cy)) cy = null;
                if (!today.TryGetValue(k, out var td)) td = null;
                // Only possible for a key whose stored value is null in both tables; such keys are
                // skipped.
                if (cy == null && td == null) continue;
                var e = cy ?? td;
                long ci = (cy != null ? cy.In : 0L) + (cy != null ? cy.Out : 0L);
                long ti = (td != null ? td.In : 0L) + (td != null ? td.Out : 0L);
                list.Add(new AppSnapshot
                {
                    Key = k,
                    Name = string.IsNullOrEmpty(e.Name) ? "Unknown" : e.Name,
                    Path = e.Path,
                    CycleIn = cy != null ? cy.In : 0L,
                    CycleOut = cy != null ? cy.Out : 0L,
                    TodayIn = td != null ? td.In : 0L,
                    TodayOut = td != null ? td.Out : 0L,
                    CycleTotal = ci,
                    TodayTotal = ti,
                    Exempt = MatchExempt(e)
                });
            }
            list.Sort((a, b) => b.CycleTotal.CompareTo(a.CycleTotal));
            return list;
        }

        /// <summary>
        /// Walks the exempt list in order and returns the Exempt flag of the first matching entry,
        /// so an earlier non-exempt entry can outrank a later exempt one. Entries with a path match
        /// only by path, case-insensitively. Entries without a path match by name,
        /// case-insensitively.
        /// </summary>
        private bool MatchExempt(AppUsage info)
        {
            foreach (var a in _store.Data.Apps ?? new List<ExemptApp>())
            {
                if (!string.IsNullOrEmpty(a.Path) && !string.IsNullOrEmpty(info.Path) && string.Equals(a.Path, info.Path, StringComparison.OrdinalIgnoreCase)) return a.Exempt;
                if (string.IsNullOrEmpty(a.Path) && !string.IsNullOrEmpty(a.Name) &&
                    string.Equals(a.Name, info.Name ?? "", StringComparison.OrdinalIgnoreCase)) return a.Exempt;
            }
            return false;
        }

        /// <summary>
        /// Sends each warning at most once until its key is cleared. Cycle warnings are keyed by
        /// threshold or byte value in WarnedPctCycle and WarnedLeft, and daily ones in
        /// WarnedPctDaily. Nothing is checked when neither a quota nor a daily cap is set.
        /// </summary>
        private void ThresholdCheck()
        {
            var data = _store.Data;
            var s = data.Settings;
            var cycle = GetCycle();
            var today = GetToday();
            if (s.QuotaBytes == 0 && s.DailyCapBytes == 0) return;

            foreach (var t in s.ThresholdsPct ?? new List<int>())
            {
                string key = t.ToString();
                // Example: thresholds 50 and 80 with cycle Pct at 83 fire both warnings on the
                // first check, and neither fires again until setQuota, a cycle reset or a rollover
                // clears the set.
                if (cycle.Pct >= t && !data.State.WarnedPctCycle.ContainsKey(key))
                {
                    data.State.WarnedPctCycle[key] = true;
                    _notifier.Warn("Data usage warning", "You used " + Math.Floor(cycle.Pct) + "% of your " + Fmt.GB(s.QuotaBytes) + " cycle quota. " + Fmt.GB(cycle.RemainingBytes) + " left.");
                }
            }

            foreach (var leftB in s.WarnBytesLeft ?? new List<long>())
            {
                string key = leftB.ToString();
                // Fires only while some quota remains. With a 1 GB entry and 800 MB left it fires
                // once; at zero remaining it stays silent, and the cycle-exhaust warning in
                // DesiredBlockMode takes over.
                if (cycle.RemainingBytes <= leftB && cycle.RemainingBytes > 0 && !data.State.WarnedLeft.ContainsKey(key))
                {
                    data.State.WarnedLeft[key] = true;
                    _notifier.Warn("Low data remaining", "Only " + Fmt.GB(cycle.RemainingBytes) + " left in this cycle.");
                }
            }

            // Daily percentage warnings reuse the same thresholds as the cycle, and only when a
            // daily cap is set.
            if (s.DailyCapBytes > 0)
            {
                foreach (var t in s.ThresholdsPct ?? new List<int>())
                {
                    string key = t.ToString();
                    if (today.Pct >= t && !data.State.WarnedPctDaily.ContainsKey(key))
                    {
                        data.State.WarnedPctDaily[key] = true;
                        _notifier.Warn("Daily cap warning", "You reached " + Math.Floor(today.Pct) + "% of your " + Fmt.GB(s.DailyCapBytes) + " daily cap.");
                    }
                }
            }
        }

        /// <summary>
        /// Stores an absolute end time in Unix milliseconds; 15 minutes gives now plus 900,000. A
        /// zero or negative count gives an end time that is already past, which DesiredBlockMode
        /// clears on its next run.
        /// </summary>
        private void PauseBlocking(int minutes)
        {
            _store.Data.Settings.PausedUntil = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + minutes * 60000L;
            _firewall.Force();
            _notifier.Send("Blocking paused", "Data Saver & caps are suspended for " + minutes + " minutes.", false);
        }

        // ---------------------------------------------------------------------- spend watch

        private void CheckBursts(MeterTick e)
        {
            // Keeps a rolling one-minute buffer of per-app samples and alerts when one app, or all
            // apps together, exceed PerMinMB. Nothing is buffered while the feature is off, and
            // points that are still left age out on the next enabled tick.
            var bs = _store.Data.Settings.Burst;
            if (bs == null || !bs.Enabled) return;
            // Samples are stamped with the meter's own timestamp when it gives one. The cooldowns
            // below use the wall clock instead.
            long tMs = e.Ts > 0 ? e.Ts : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var a in e.Apps ?? new List<AppTick>()) _minuteBuf.Add(new MinutePoint { T = tMs, Key = AppKeyFor(a), Name = a.Name, Path = a.Path, In = a.In, Out = a.Out });
            long cutoff = tMs - 60000;
            // Drops samples older than 60 seconds, measured from this tick's timestamp.
            _minuteBuf.RemoveAll(x => x.T < cutoff);

            var per = new Dictionary<string, MinutePoint>(StringComparer.Ordinal);
            foreach (var x in _minuteBuf)
            {
                if (!per.TryGetValue(x.Key, out var b)) { b = new MinutePoint { Key = x.Key, Name = x.Name, Path = x.Path }; per[x.Key] = b; }
                b.In += x.In; b.Out += x.Out;
            }

            // The limit is in MiB with a floor of 1. A setting of 50 gives 52,428,800 bytes, and
            // the same limit is used for the all-apps total. The cooldown is in minutes with a
            // floor of 1.
            long perAppLimit = Math.Max(1, bs.PerMinMB) * 1024L * 1024L;
            long cooldownMs = Math.Max(1, bs.CooldownMin) * 60000L;
            long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            long totalBytes = 0;
            foreach (var b in per.Values) totalBytes += b.In + b.Out;
            // The all-apps alert has one shared cooldown. Example: with a 50 MiB limit, three apps
            // moving 20 MiB each give 60 MiB in total, which triggers this alert even though no
            // single app triggers its own.
            if (totalBytes > perAppLimit && (nowMs - _lastSpendAlert) > cooldownMs)
            {
                _lastSpendAlert = nowMs;
                // The reported size is rounded to whole MiB.
                AddBurst(new JObject { ["ts"] = nowMs, ["name"] = "All apps", ["mb"] = Math.Round(totalBytes / 1048576.0), ["kind"] = "total" });
                _notifier.Warn("Unusual data activity", "Your PC moved " + Fmt.MB(totalBytes) + " in the last minute.");
            }

            foreach (var kv in per)
            {
                long bytes = kv.Value.In + kv.Value.Out;
                if (bytes <= perAppLimit) continue;
                // Each app key has its own cooldown, so different apps can alert in the same tick.
                if (_burstCooldown.TryGetValue(kv.Key, out var last) && (nowMs - last) < cooldownMs) continue;
                _burstCooldown[kv.Key] = nowMs;
                AddBurst(new JObject { ["ts"] = nowMs, ["name"] = string.IsNullOrEmpty(kv.Value.Name) ? "Unknown app" : kv.Value.Name, ["mb"] = Math.Round(bytes / 1048576.0), ["kind"] = "app" });
                _notifier.Warn("App using a lot of data", (string.IsNullOrEmpty(kv.Value.Name) ? "An app" : kv.Value.Name) + " transferred " + Fmt.MB(bytes) + " in the last minute.");
            }
        }

        /// <summary>
        /// Adds the newest alert at the front and trims the oldest, so at most six alerts are kept.
        /// </summary>
        private void AddBurst(JObject item)
        {
            _recentBursts.Insert(0, item);
            while (_recentBursts.Count > 6) _recentBursts.RemoveAt(_recentBursts.Count - 1);
        }

        // ---------------------------------------------------------------------- blocking

        private string DesiredBlockMode()
        {
            // Picks the blocking mode. A live pause gives "off"; an exhausted cycle, then a
            // used-up daily cap, gives "cap-strict" or "cap-soft"; failing those, Data Saver gives
            // "saver" or "cap-strict"; otherwise null means no blocking. It has side effects: it
            // clears an expired pause, records and announces CapActive only when the reason
            // changes, and tracks the free-window notice. It runs on every blocking apply and
            // every snapshot, so these gates keep it from repeating notifications.
            var data = _store.Data;
            var s = data.Settings;
            var st = data.State;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // "off" is distinct from null, and BuildSnapshot's pause test keeps it from counting
            // as desired blocking.
            if (s.PausedUntil > 0 && now < s.PausedUntil) { st.CapActive = null; return "off"; }
            // When the pause has expired, the pause field is reset and Force is called on the
            // firewall before the caps are evaluated.
            if (s.PausedUntil > 0 && now >= s.PausedUntil) { s.PausedUntil = 0; _firewall.Force(); }

            var cycle = GetCycle();
            var today = GetToday();
            // Strictness for cycle exhaustion follows the daily-cap exempt setting, so exempt apps
            // keep working after the quota runs out only when DailyCapRespectExempts is on.
            bool strict = !s.DailyCapRespectExempts;
            if (s.BlockOnCycleExhaust && s.QuotaBytes > 0 && cycle.RemainingBytes <= 0)
            {
                if (st.CapActive == null || st.CapActive.Reason != "cycle")
                {
                    st.CapActive = new CapActive { Reason = "cycle", Since = now, Strict = strict };
                    _notifier.Warn("Internet blocked", "Cycle quota (" + Fmt.GB(s.QuotaBytes) + ") is exhausted. Blocking is active until the next cycle (" + cycle.DaysLeft + " days left) or until you pause it.");
                }
                return strict ? "cap-strict" : "cap-soft";
            }

            // Caps are checked before the free window, so an exceeded cap keeps blocking during
            // free hours. Whether free bytes count toward the cap follows GetToday.
            if (s.DailyCapBytes > 0 && today.UsedBytes >= s.DailyCapBytes)
            {
                if (s.DailyCapRespectExempts)
                {
                    if (st.CapActive == null || st.CapActive.Reason != "daily")
                    {
                        st.CapActive = new CapActive { Reason = "daily", Since = now, Strict = false };
                        _notifier.Warn("Daily cap reached", "Your " + Fmt.GB(s.DailyCapBytes) + " daily cap is used. Non-exempt apps are blocked until " + today.Date + " ends (or pause it).");
                    }
                    return "cap-soft";
                }
                if (st.CapActive == null || st.CapActive.Reason != "daily")
                {
                    st.CapActive = new CapActive { Reason = "daily", Since = now, Strict = true };
                    _notifier.Warn("Internet blocked", "Your " + Fmt.GB(s.DailyCapBytes) + " daily cap is used. Blocking until " + today.Date + " ends (or pause it).");
                }
                return "cap-strict";
            }

            // No cap condition holds, so any earlier cap state is dropped. At midnight this is
            // what lifts a daily-cap block.
            st.CapActive = null;

            if (s.SaverEnabled)
            {
                // The free window suspends only Data Saver, and only while it is enabled.
                // FreeNightIdle makes each open and close notice fire once per transition.
                if (IsFreeWindow())
                {
                    if (!st.FreeNightIdle)
                    {
                        st.FreeNightIdle = true;
                        _notifier.Send("Free night window open", "Your ISP free data window is open - data saver is paused until the window closes.", false);
                    }
                    return null;
                }
                else if (st.FreeNightIdle)
                {
                    st.FreeNightIdle = false;
                    _notifier.Send("Free window closed", "Data saver is active again.", false);
                }
                // With exempts disregarded, Data Saver blocks as strictly as a cap.
                return s.SaverRespectExempts ? "saver" : "cap-strict";
            }
            return null;
        }

        /// <summary>
        /// Copies the enabled exempt entries. Then, for each metered app with an .exe path not
        /// already covered, it adds that app when its lowercased name starts with the name of an
        /// entry of four characters or more. Entries added this way can match later apps in turn,
        /// because the loop runs over the growing list. Example: an exempt "editor" pulls in
        /// "editorhelper"; a three-letter name such as "app" never extends. Nothing is written back
        /// to the store.
        /// </summary>
        private List<ExemptApp> ExpandExemptFamily()
        {
            var expanded = (_store.Data.Apps ?? new List<ExemptApp>()).Where(a => a.Exempt)
                .Select(a => new ExemptApp { Name = a.Name, Path = a.Path, Exempt = true }).ToList();
            var known = new HashSet<string>((from x in expanded select x.Path ?? "").Where(p => p.Length > 0).Select(p => p.ToLowerInvariant()), StringComparer.OrdinalIgnoreCase);

            foreach (var a in GetAppsSnapshot())
            {
                string p = a.Path ?? "";
                if (p.Length == 0) continue;
                string lp = p.ToLowerInvariant();
                if (!lp.EndsWith(".exe") || known.Contains(lp)) continue;
                string ln = (a.Name ?? "").ToLowerInvariant();
                if (ln.Length == 0) continue;
                for (int i = 0; i < expanded.Count; i++)
                {
                    string en = (expanded[i].Name ?? "").ToLowerInvariant();
                    if (en.Length >= 4 && ln.StartsWith(en, StringComparison.Ordinal))
                    {
                        expanded.Add(new ExemptApp { Name = a.Name, Path = p, Exempt = true });
                        known.Add(lp);
                        break;
                    }
                }
            }
            return expanded;
        }

        /// <summary>
        /// Appends one apply to a single chain that runs on _ui, so applies never start while an
        /// earlier link is still in progress. Unwrap makes the returned task finish when the async
        /// body finishes. Awaiting it therefore also waits for every earlier queued apply.
        /// Exceptions are logged inside the link, so the chain never faults and later links always
        /// run.
        /// </summary>
        public Task ApplyBlocking(bool force = false)
        {
            lock (_queueLock)
            {
                _blockingQueue = _blockingQueue.ContinueWith(async _ =>
                {
                    try { await WithTimeout(ApplyBlockingCore(force), 90000).ConfigureAwait(false); }
                    catch (Exception ex) { Log.Info("applyBlocking", ex.Message); }
                }, _ui).Unwrap();
                return _blockingQueue;
            }
        }

        /// <summary>
        /// Waits until the task completes or the time passes, 90 seconds for ApplyBlocking. On
        /// timeout it returns without cancelling the task, which carries on by itself. Faults from
        /// a task that did finish are rethrown to the caller.
        /// </summary>
        private static async Task WithTimeout(Task task, int ms)
        {
            var sleep = Task.Delay(ms);
            if (await Task.WhenAny(task, sleep).ConfigureAwait(false) != task) return;
            await task.ConfigureAwait(false);
        }

        /// <summary>
        /// Recomputes the mode, optionally calls Force, and hands the firewall the mode, the
        /// expanded exempt list, this executable and a copied list of per-app blocks. Then it
        /// applies or clears throttling.
        /// </summary>
        private async Task ApplyBlockingCore(bool force)
        {
            var data = _store.Data;
            var s = data.Settings;
            string mode = DesiredBlockMode();
            if (force) _firewall.Force();

            var expanded = ExpandExemptFamily();
            bool elevated = data.State.Elevated ?? false;
            // Resuming on the captured context after the firewall call keeps the following
            // GetAppsSnapshot read of the store on the UI thread.
            await _firewall.Apply(mode, expanded, AppPaths.ExePath, elevated, (s.BlockedApps ?? new List<BlockedApp>()).ToList()).ConfigureAwait(true);

            // Throttle failures are logged separately and do not affect the firewall state already
            // applied.
            try
            {
                if ((s.Throttle ?? new ThrottleSettings()).Enabled) { await _throttle.Apply(GetAppsSnapshot(), elevated).ConfigureAwait(false); }
                else await _throttle.Clear(elevated).ConfigureAwait(false);
            }
            catch (Exception ex) { Log.Info("throttle", ex.Message); }
        }

        /// <summary>
        /// Moves the anchor forward one whole window at a time until today falls inside the current
        /// window, with at most 800 steps. Example: with a 30-day cycle and the app unused for 65
        /// days, two steps are taken and the anchor lands on the day after the second window's end.
        /// Any change resets cycle usage, cycle warnings, the cap state and capture baselines, then
        /// queues a forced apply.
        /// </summary>
        private void CycleRolloverIfNeeded()
        {
            var s = _store.Data.Settings;
            int days = Quota.CycleLengthDays(s);
            string anchor = string.IsNullOrEmpty(s.CycleAnchor) ? Quota.TodayIso() : s.CycleAnchor;
            bool changed = false;
            string today = Quota.TodayIso();
            for (int i = 0; i < 800; i++)
            {
                var w = Quota.CycleWindow(anchor, days);
                if (string.CompareOrdinal(today, w.EndIso) <= 0) break;
                anchor = Quota.IsoShift(w.EndIso, 1);
                changed = true;
            }
            if (!changed) return;
            s.CycleAnchor = anchor;
            // The new usage record starts today, while the anchor stays aligned to the cycle grid.
            _store.Data.Usage.Cycle = new CycleUsage { Start = today };
            _store.Data.State.WarnedPctCycle.Clear();
            _store.Data.State.WarnedLeft.Clear();
            _store.Data.State.CapActive = null;
            var cap = _store.Data.State.Capture;
            // Cycle totals restart at zero, so a running capture's baselines are zeroed as well to
            // keep its difference meaningful.
            if (cap != null && cap.Running) { cap.BaseIn = 0; cap.BaseOut = 0; }
            _store.SaveSoon();
            ApplyBlocking(true);
        }

        // ---------------------------------------------------------------------- snapshot

        private SavedInfo DataSavedInfo()
        {
            // Estimates the bytes that blocking kept from being used. Non-exempt cycle bytes are
            // divided by the cycle seconds when blocking was not enforced (at least 60) to give a
            // rate, and the rate is multiplied by the enforced seconds. The base marks from
            // resetSavedMeter are then subtracted. Example: 3,000,000,000 bytes over 36,000 s with
            // 6,000 enforced gives 100,000 B/s and 600,000,000 bytes saved. Any failure returns an
            // empty SavedInfo.
            try
            {
                var cy = GetCycle();
                long enforceSec = 0;
                string todayIso = Quota.IsoDate(DateTime.Now);
                // Enforced seconds are summed from the cycle start through today, inclusive, by
                // ISO key order.
                foreach (var kv in _store.Data.Usage.Daily)
                    if (string.CompareOrdinal(kv.Key, cy.StartIso) >= 0 && string.CompareOrdinal(kv.Key, todayIso) <= 0)
                        enforceSec += kv.Value.EnforceSec;

                // This program and the meter executable always count as exempt, along with every
                // enabled exempt entry that has a path.
                var exemptPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AppPaths.ExePath.ToLowerInvariant(), AppPaths.EtwMeterPath.ToLowerInvariant() };
                foreach (var a in _store.Data.Apps ?? new List<ExemptApp>()) if (a.Exempt && !string.IsNullOrEmpty(a.Path)) exemptPaths.Add(a.Path.ToLowerInvariant());
                long exemptBytes = 0;
                foreach (var a in GetAppsSnapshot())
                {
                    // An app counts as exempt through MatchExempt, which can match by name, or
                    // through the path set.
                    bool isExempt = a.Exempt || (!string.IsNullOrEmpty(a.Path) && exemptPaths.Contains(a.Path.ToLowerInvariant()));
                    if (isExempt) exemptBytes += a.CycleTotal;
                }

                var start = Quota.ParseIsoDate(cy.StartIso);
                long totalSec = Math.Max(1L, (long)Math.Round((DateTime.Now - start).TotalSeconds));
                long remainingSec = Math.Max(60L, totalSec - enforceSec);
                double rate = (double)Math.Max(0L, cy.TotalIn + cy.TotalOut - exemptBytes) / remainingSec;

                long markB = _store.Data.State.SavedBaseBytes;
                long markS = _store.Data.State.SavedBaseSec;
                long saved = Math.Max(0L, (long)Math.Round(rate * enforceSec) - markB);
                return new SavedInfo { SavedBytes = saved, EnforceSec = Math.Max(0L, enforceSec - markS), RateBytesSec = (long)Math.Round(rate) };
            }
            catch { return new SavedInfo(); }
        }

        /// <summary>
        /// Without a capture, returns an empty info. While one runs, reports the growth of the
        /// cycle totals since its baselines and the seconds since it started. After it stops,
        /// returns the frozen figures.
        /// </summary>
        private CaptureInfo CaptureStateInfo()
        {
            var cap = _store.Data.State.Capture;
            if (cap == null) return new CaptureInfo();
            if (cap.Running)
            {
                var cu = _store.Data.Usage.Cycle;
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return new CaptureInfo
                {
                    Active = true,
                    Done = false,
                    In = Math.Max(0L, cu.TotalIn - cap.BaseIn),
                    Out = Math.Max(0L, cu.TotalOut - cap.BaseOut),
                    Sec = Math.Max(0L, (nowMs - cap.BaseT) / 1000L)
                };
            }
            return new CaptureInfo { Active = false, Done = true, In = cap.DoneIn, Out = cap.DoneOut, Sec = cap.DoneSec };
        }

        /// <summary>
        /// Camel-case names match the field names the page reads and sends. Nulls are written so
        /// every field is present, and date parsing is off so date-like strings stay strings. The
        /// same settings read settings patches back into objects.
        /// </summary>
        private static readonly JsonSerializerSettings Serializer = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Include,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Builds the full page state in one JSON object. It is not read-only: it calls
        /// DesiredBlockMode, with that method's side effects, and stores BlockingDesired.
        /// </summary>
        private JObject BuildSnapshot()
        {
            var d = _store.Data;
            var s = d.Settings;
            var st = d.State;
            long nowL = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // "off" during a pause is non-null, so the pause test is what keeps a paused state
            // from counting as desired blocking.
            bool desired = DesiredBlockMode() != null && !(s.PausedUntil > nowL);
            st.BlockingDesired = desired;
            // Per-app blocks count as blocking even when no mode applies. It feeds firewallLastOK,
            // which is true when nothing needs enforcing and otherwise mirrors IsEnforcing.
            bool effectivelyBlocking = desired || (s.BlockedApps != null && s.BlockedApps.Count > 0);

            var cy = GetCycle();
            var td = GetToday();
            var apps = GetAppsSnapshot();
            var speed = _meter.Speed ?? new SpeedInfo();
            var saved = DataSavedInfo();
            var captureNow = CaptureStateInfo();

            var history = new JArray();
            foreach (var h in _meter.History ?? new List<HistoryPoint>()) history.Add(new JObject { ["t"] = h.T, ["in"] = h.In, ["out"] = h.Out });
            var appsArr = new JArray();
            // A missing path is sent as an explicit JSON null rather than left out.
            foreach (var a in apps) appsArr.Add(new JObject { ["key"] = a.Key, ["name"] = a.Name, ["path"] = a.Path == null ? JValue.CreateNull() : (JToken)a.Path, ["cycleIn"] = a.CycleIn, ["cycleOut"] = a.CycleOut, ["todayIn"] = a.TodayIn, ["todayOut"] = a.TodayOut, ["cycleTotal"] = a.CycleTotal, ["todayTotal"] = a.TodayTotal, ["exempt"] = a.Exempt });

            // Up to five of the six stored alerts are sent. They are deep-cloned so the stored
            // objects never become children of a snapshot array.
            int burstCount = Math.Min(5, _recentBursts.Count);
            var bursts = new JArray();
            for (int i = 0; i < burstCount; i++) bursts.Add(_recentBursts[i].DeepClone());

            return new JObject
            {
                ["now"] = nowL,
                ["version"] = Version,
                ["mode"] = _meter.Mode,
                ["elevated"] = d.State.Elevated ?? false,
                ["integrity"] = new JObject { ["manifest"] = Integrity.HasManifest, ["ok"] = Integrity.Ok, ["modified"] = new JArray(Integrity.Problems.ToArray()) },
                ["speed"] = new JObject { ["downBps"] = speed.DownBps, ["upBps"] = speed.UpBps },
                ["history"] = history,
                ["session"] = new JObject { ["in"] = _meter.SessionIn, ["out"] = _meter.SessionOut },
                ["cycle"] = new JObject
                {
                    ["startIso"] = cy.StartIso,
                    ["endIso"] = cy.EndIso,
                    ["days"] = cy.Days,
                    ["quotaBytes"] = cy.QuotaBytes,
                    ["totalIn"] = cy.TotalIn,
                    ["totalOut"] = cy.TotalOut,
                    ["remainingBytes"] = cy.RemainingBytes,
                    ["daysLeft"] = cy.DaysLeft,
                    ["pct"] = cy.Pct,
                    ["freeBytes"] = cy.FreeBytes
                },
                ["today"] = new JObject
                {
                    ["date"] = td.Date,
                    ["in"] = td.In,
                    ["out"] = td.Out,
                    ["freeBytes"] = td.FreeBytes,
                    ["dailyCapBytes"] = td.DailyCapBytes,
                    ["usedBytes"] = td.UsedBytes,
                    ["pct"] = td.Pct
                },
                ["apps"] = appsArr,
                ["saver"] = new JObject { ["enabled"] = s.SaverEnabled, ["respectExempts"] = s.SaverRespectExempts, ["applied"] = _firewall.AppliedMode == null ? JValue.CreateNull() : (JToken)_firewall.AppliedMode },
                ["throttle"] = new JObject { ["enabled"] = (s.Throttle != null && s.Throttle.Enabled), ["ratePct"] = (s.Throttle != null ? s.Throttle.RatePct : 20) },
                ["bursts"] = bursts,
                ["blocked"] = new JObject
                {
                    ["active"] = st.CapActive != null,
                    ["reason"] = st.CapActive == null ? JValue.CreateNull() : (JToken)st.CapActive.Reason,
                    ["since"] = st.CapActive == null ? JValue.CreateNull() : (JToken)st.CapActive.Since
                },
                ["pausedUntil"] = s.PausedUntil,
                ["saved"] = new JObject { ["savedBytes"] = saved.SavedBytes, ["enforceSec"] = saved.EnforceSec, ["rateBytesSec"] = saved.RateBytesSec },
                ["capture"] = new JObject { ["active"] = captureNow.Active, ["done"] = captureNow.Done, ["in"] = captureNow.In, ["out"] = captureNow.Out, ["sec"] = captureNow.Sec },
                ["settings"] = JObject.FromObject(s, JsonSerializer.Create(Serializer)),
                ["appsList"] = JArray.FromObject(d.Apps ?? new List<ExemptApp>(), JsonSerializer.Create(Serializer)),
                ["firewallLastOK"] = !effectivelyBlocking || _firewall.IsEnforcing(),
                ["firewallError"] = _firewall.LastError == null ? JValue.CreateNull() : (JToken)_firewall.LastError,
                ["enforcement"] = new JObject
                {
                    ["engine"] = _firewall.Wfp.LiveActive() ? "wfp-live" : (_firewall.WfpUsedLast ? "wfp" : "netsh"),
                    ["wfpReady"] = _firewall.Wfp.Available(),
                    ["wfpError"] = _firewall.Wfp.LastError == null ? JValue.CreateNull() : (JToken)_firewall.Wfp.LastError
                },
                ["disclaimerShown"] = st.DisclaimerShown
            };
        }

        /// <summary>
        /// Pushes the snapshot as an "update" message. It returns quietly until the web view core
        /// exists, and build or post errors are only logged.
        /// </summary>
        private void SendSnapshot()
        {
            try
            {
                var core = _webView?.CoreWebView2;
                if (core == null) return;
                var msg = new JObject { ["type"] = "update", ["snap"] = BuildSnapshot() };
                core.PostWebMessageAsJson(msg.ToString(Formatting.None));
            }
            catch (Exception e) { Log.Info("snapshot", e.Message); }
        }

        // ---------------------------------------------------------------------- bridge (JS -> C#)

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Expects a JSON object with "method", optional "args" and optional "id". The id is
            // read before dispatch so that later failures can still be answered. A message without
            // an id gets no reply, and its errors are only logged. Date parsing is off so ISO
            // strings reach the handlers unchanged.
            long? id = null;
            try
            {
                JObject msg;
                using (var r = new JsonTextReader(new StringReader(e.WebMessageAsJson)))
                {
                    r.DateParseHandling = DateParseHandling.None;
                    msg = JObject.Load(r);
                }
                string method = msg["method"] == null ? "" : msg["method"].ToString();
                var args = msg["args"] as JArray ?? new JArray();
                if (msg["id"] != null) id = msg["id"].Value<long>();

                // Resuming on the captured context keeps PostResponse on the UI thread.
                object result = await HandleBridge(method, args).ConfigureAwait(true);
                if (id != null) PostResponse(id.Value, true, result, null);
            }
            catch (Exception ex)
            {
                Log.Info("bridge", ex.ToString());
                if (id != null) PostResponse(id.Value, false, null, ex.Message);
            }
        }

        /// <summary>
        /// Replies with {id, ok, result} on success or {id, ok:false, error} on failure. A null
        /// result becomes JSON null, and a JToken is sent as it is. Any other object is serialized
        /// with the camel-case settings, so booleans, strings and result objects all arrive as
        /// JSON.
        /// </summary>
        private void PostResponse(long id, bool ok, object result, string error)
        {
            try
            {
                var core = _webView.CoreWebView2;
                if (core == null) return;
                var resp = new JObject { ["id"] = id, ["ok"] = ok };
                if (ok)
                {
                    JToken resultToken;
                    if (result == null) resultToken = JToken.Parse("null");
                    else resultToken = result is JToken ? (JToken)result : JToken.FromObject(result, JsonSerializer.Create(Serializer));
                    resp["result"] = resultToken;
                }
                else resp["error"] = error;
                core.PostWebMessageAsJson(resp.ToString(Formatting.None));
            }
            catch (Exception ex) { Log.Info("bridge", "post failed: " + ex.Message); }
        }

        /// <summary>
        /// Returns the argument at the index if it is a JSON object, and null for anything else or
        /// when it is out of range.
        /// </summary>
        private static JObject ArgObj(JArray args, int i)
        {
            if (args == null || args.Count <= i) return null;
            return args[i] as JObject;
        }

        /// <summary>
        /// Returns null for a missing or null argument. A date token is turned into a round-trip
        /// UTC string, with an unspecified kind taken as UTC. Any other token comes back as its
        /// text, so an object argument yields its JSON.
        /// </summary>
        private static string ArgStr(JArray args, int i)
        {
            if (args == null || args.Count <= i || args[i] == null || args[i].Type == JTokenType.Null) return null;
            if (args[i].Type == JTokenType.Date)
            {
                var dt = args[i].Value<DateTime>();
                if (dt.Kind == DateTimeKind.Unspecified) dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                return dt.ToUniversalTime().ToString("o");
            }
            return args[i].ToString();
        }

        /// <summary>
        /// Parses the argument's text as a whole number. Missing, non-numeric or fractional input
        /// such as "1.5", or a value beyond the long range, gives 0.
        /// </summary>
        private static long ArgLong(JArray args, int i)
        {
            if (args == null || args.Count <= i || args[i] == null) return 0;
            long v; return long.TryParse(args[i].ToString(), out v) ? v : 0;
        }

        /// <summary>
        /// Dispatches one page call by name on the UI thread and returns what PostResponse sends
        /// back. An unknown name throws, which the page receives as an error reply.
        /// </summary>
        private async Task<object> HandleBridge(string method, JArray args)
        {
            switch (method)
            {
                case "logDebug":
                    Log.Info("renderLog", ArgStr(args, 0) ?? "");
                    return null;
                case "getSnapshot":
                    // Building a snapshot here has the same side effects as the timer's snapshot.
                    return BuildSnapshot();

                case "setSettings":
                {
                    var patch = ArgObj(args, 0);
                    if (patch != null)
                    {
                        // Only a change to one of the four blocking keys forces an immediate
                        // apply. Other changes, such as the free window, take effect on the next
                        // tick's ordinary apply.
                        ApplySettingsPatch(patch);
                        // An "adapters" key in the patch restarts the meter's fallback.
                        if (patch["adapters"] != null) _meter.RestartFallback();
                        bool blockingChanged = patch["saverEnabled"] != null || patch["saverRespectExempts"] != null ||
                                               patch["dailyCapRespectExempts"] != null || patch["blockOnCycleExhaust"] != null;
                        if (blockingChanged) await ApplyBlocking(true).ConfigureAwait(true);
                    }
                    return true;
                }

                case "setQuota":
                {
                    // Negative values become 0, which turns the quota off. Cycle warnings are
                    // cleared so they can fire again against the new quota.
                    long q = Math.Max(0L, ArgLong(args, 0));
                    _store.Data.Settings.QuotaBytes = q;
                    _store.Data.State.WarnedPctCycle.Clear();
                    _store.Data.State.WarnedLeft.Clear();
                    _store.SaveSoon();
                    return true;
                }

                case "setCycle":
                {
                    var p = ArgObj(args, 0);
                    if (p != null)
                    {
                        // cycleDays is stored as a string or as a number, depending on what the
                        // page sent; Quota.CycleLengthDays reads it.
                        if (p["cycleDays"] != null) _store.Data.Settings.CycleDays = p["cycleDays"].Type == JTokenType.String ? p["cycleDays"].ToString() : (object)p["cycleDays"].Value<long>();
                        // customDays has a floor of 1.
                        if (p["customDays"] != null) _store.Data.Settings.CustomDays = Math.Max(1, p["customDays"].Value<int>());
                        // The anchor goes through ArgStr only for the empty check; the token's raw
                        // text is what gets stored.
                        if (!string.IsNullOrEmpty(ArgStr(new JArray(p["anchorIso"]), 0))) _store.Data.Settings.CycleAnchor = p["anchorIso"].ToString();
                        _store.SaveSoon();
                    }
                    return true;
                }

                case "resetCycle":
                {
                    // Starts a new cycle from today without moving the anchor. Today's daily
                    // record is replaced outright, which drops its per-app, free and
                    // enforced-second figures as well. The state is saved at once, then a forced
                    // apply lifts any cycle block.
                    string todayIso = Quota.IsoDate(DateTime.Now);
                    _store.Data.Usage.Cycle = new CycleUsage { Start = todayIso };
                    _store.Data.Usage.Daily[todayIso] = new DayUsage();
                    _store.Data.State.WarnedPctCycle.Clear();
                    _store.Data.State.WarnedLeft.Clear();
                    _store.Data.State.CapActive = null;
                    _store.Save();
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return true;
                }

                case "setDailyCap":
                    // Negative values become 0, which turns the cap off. The daily warnings are
                    // cleared for the new cap.
                    _store.Data.Settings.DailyCapBytes = Math.Max(0L, ArgLong(args, 0));
                    _store.Data.State.WarnedPctDaily.Clear();
                    _store.SaveSoon();
                    return true;

                case "setThrottle":
                {
                    var p = ArgObj(args, 0);
                    var s = _store.Data.Settings;
                    if (s.Throttle == null) s.Throttle = new ThrottleSettings();
                    if (p != null)
                    {
                        // Merges a partial patch into the current throttle settings by
                        // round-tripping them through JSON; arrays in the patch replace whole
                        // arrays. Force and a forced apply then take the new settings.
                        var merged = JObject.FromObject(s.Throttle, JsonSerializer.Create(Serializer));
                        merged.Merge(p, new Newtonsoft.Json.Linq.JsonMergeSettings { MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace });
                        s.Throttle = merged.ToObject<ThrottleSettings>(JsonSerializer.Create(Serializer));
                    }
                    _store.SaveSoon();
                    _throttle.Force();
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return true;
                }

                case "resetThrottle":
                    // Resets to the same defaults the snapshot reports when no throttle settings
                    // exist.
                    _store.Data.Settings.Throttle = new ThrottleSettings { Enabled = false, RatePct = 20 };
                    _store.SaveSoon();
                    _throttle.Force();
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return true;

                case "resetSavedMeter":
                {
                    // Adds the current saved figures to the base marks, so DataSavedInfo subtracts
                    // them afterwards. Example: 500 MB saved so far raises the mark by 500 MB, and
                    // the display restarts from about zero.
                    var snap = DataSavedInfo();
                    _store.Data.State.SavedBaseBytes += snap.SavedBytes;
                    _store.Data.State.SavedBaseSec += snap.EnforceSec;
                    _store.Save();
                    return true;
                }

                case "captureStart":
                {
                    var cu = _store.Data.Usage.Cycle;
                    // A new capture uses the current cycle totals and time as its baselines and
                    // replaces any earlier capture.
                    _store.Data.State.Capture = new CaptureState { Running = true, BaseIn = cu.TotalIn, BaseOut = cu.TotalOut, BaseT = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                    _store.SaveSoon();
                    return true;
                }

                case "captureStop":
                {
                    // Freezes the running figures into the Done fields; stopping when no capture
                    // is running changes nothing.
                    var cap = _store.Data.State.Capture;
                    if (cap != null && cap.Running)
                    {
                        var cs = CaptureStateInfo();
                        _store.Data.State.Capture = new CaptureState { Running = false, DoneIn = cs.In, DoneOut = cs.Out, DoneSec = cs.Sec, DoneT = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
                        _store.SaveSoon();
                    }
                    return true;
                }

                case "setBurst":
                {
                    var p = ArgObj(args, 0);
                    var s = _store.Data.Settings;
                    if (s.Burst == null) s.Burst = new BurstSettings();
                    if (p != null)
                    {
                        // Same JSON round-trip merge as setThrottle. Burst detection reads the new
                        // values on the next meter tick, so no apply is needed.
                        var merged = JObject.FromObject(s.Burst, JsonSerializer.Create(Serializer));
                        merged.Merge(p, new Newtonsoft.Json.Linq.JsonMergeSettings { MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace });
                        s.Burst = merged.ToObject<BurstSettings>(JsonSerializer.Create(Serializer));
                    }
                    _store.SaveSoon();
                    return true;
                }

                case "addExemptApp":
                {
                    var p = ArgObj(args, 0);
                    // Reads name and path with ArgStr, so missing fields come through as null.
                    string name = ArgStr(new JArray(p == null ? null : p["name"]), 0);
                    string path = ArgStr(new JArray(p == null ? null : p["path"]), 0);
                    var list = _store.Data.Apps;
                    // A path match is case-insensitive. Entries without a path match only other
                    // path-less entries, by exact, case-sensitive name.
                    var existing = list.FirstOrDefault(x => (!string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(x.Path) && string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase)) ||
                                                            (string.IsNullOrEmpty(path) && string.IsNullOrEmpty(x.Path) && x.Name == name));
                    if (existing != null) existing.Exempt = true;
                    else
                    {
                        // New ids are "a", then the current Unix milliseconds in hex, then the
                        // first four hex digits of a new GUID.
                        string id = "a" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x") + Guid.NewGuid().ToString("N").Substring(0, 4);
                        list.Add(new ExemptApp { Id = id, Name = name, Path = string.IsNullOrEmpty(path) ? null : path, Exempt = true });
                    }
                    _store.SaveSoon();
                    await ApplyBlocking(true).ConfigureAwait(true);
                    // Returns the id of the matched entry, or of the entry just added at the end
                    // of the list.
                    return existing != null ? existing.Id : list[list.Count - 1].Id;
                }

                case "toggleExempt":
                {
                    string id = ArgStr(args, 0);
                    // Only a JSON boolean true sets the flag; a missing argument or the string
                    // "true" clears it. An unknown id changes nothing and still replies true.
                    bool exempt = args.Count > 1 && args[1].Type == JTokenType.Boolean && args[1].Value<bool>();
                    var x = (_store.Data.Apps ?? new List<ExemptApp>()).FirstOrDefault(q => q.Id == id);
                    if (x != null) { x.Exempt = exempt; _store.SaveSoon(); await ApplyBlocking(true).ConfigureAwait(true); }
                    return true;
                }

                case "removeExemptApp":
                {
                    string id = ArgStr(args, 0);
                    // Builds a filtered copy of the list; an unknown id leaves the list as it was.
                    _store.Data.Apps = (_store.Data.Apps ?? new List<ExemptApp>()).Where(q => q.Id != id).ToList();
                    _store.SaveSoon();
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return true;
                }

                case "listProcesses":
                    // The PowerShell query runs on the thread pool so the UI stays responsive.
                    return await Task.Run(() => ListProcesses()).ConfigureAwait(true);

                case "pauseBlocking":
                    // The minute count is truncated to int; see PauseBlocking for zero or negative
                    // values.
                    PauseBlocking((int)ArgLong(args, 0));
                    return true;

                case "resumeBlocking":
                    // Clearing the pause directly makes DesiredBlockMode skip both pause branches
                    // on the forced apply.
                    _store.Data.Settings.PausedUntil = 0;
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return true;

                case "releaseNow":
                    // Clears the cap state and all per-app blocks, saves at once, and removes the
                    // rules. The saver and cap settings stay as they are, so the next tick's
                    // ApplyBlocking evaluates DesiredBlockMode again.
                    _store.Data.State.CapActive = null;
                    _store.Data.Settings.BlockedApps = new List<BlockedApp>();
                    _store.Save();
                    await _firewall.PanicRelease(_store.Data.State.Elevated ?? false, AppPaths.ExePath).ConfigureAwait(true);
                    _notifier.Send("Firewall released", "IXROVIA IDM removed its firewall rules.", false);
                    return true;

                case "diagnose":
                    return await _diagnostics.Check().ConfigureAwait(true);

                case "fixIssue":
                {
                    // Any fix is followed by a forced apply, so the firewall matches the repaired
                    // state.
                    var res = await _diagnostics.Fix(ArgStr(args, 0) ?? "").ConfigureAwait(true);
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return res;
                }

                case "blockApp":
                {
                    var p = ArgObj(args, 0);
                    string name = ArgStr(new JArray(p == null ? null : p["name"]), 0);
                    string path = ArgStr(new JArray(p == null ? null : p["path"]), 0);
                    var s = _store.Data.Settings;
                    if (s.BlockedApps == null) s.BlockedApps = new List<BlockedApp>();
                    // A block needs a non-empty path, and a path already blocked, compared
                    // case-insensitively, is ignored without re-applying.
                    if (!string.IsNullOrEmpty(path) && !s.BlockedApps.Any(a => !string.IsNullOrEmpty(a.Path) && string.Equals(a.Path, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Ids follow the same scheme as exempt entries, but with a "b" prefix.
                        s.BlockedApps.Add(new BlockedApp { Id = "b" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString("x") + Guid.NewGuid().ToString("N").Substring(0, 4), Name = name, Path = path });
                        _store.SaveSoon();
                        await ApplyBlocking(true).ConfigureAwait(true);
                    }
                    return true;
                }

                case "unblockApp":
                {
                    string id = ArgStr(args, 0);
                    // Builds a filtered copy; an unknown id leaves the list as it was.
                    _store.Data.Settings.BlockedApps = (_store.Data.Settings.BlockedApps ?? new List<BlockedApp>()).Where(a => a.Id != id).ToList();
                    _store.SaveSoon();
                    await ApplyBlocking(true).ConfigureAwait(true);
                    return true;
                }

                case "listAdapters":
                    return await Task.Run(() => ListAdapters()).ConfigureAwait(true);

                case "setAutostart":
                {
                    // Only a JSON boolean true enables it. The setting is stored before the task
                    // is changed, and InitAsync reconciles the two on the next start.
                    bool en = args.Count > 0 && args[0].Type == JTokenType.Boolean && args[0].Value<bool>();
                    _store.Data.Settings.Autostart = en;
                    _store.SaveSoon();
                    return await Autostart.ManageAutostart(en, _store.Data.State.Elevated ?? false, AppPaths.Root, AppPaths.ExePath).ConfigureAwait(true);
                }

                case "getRangeUsage":
                    return GetRangeUsage(ArgStr(args, 0), ArgStr(args, 1));
                case "getDailyStatus":
                    return GetDailyStatus(ArgStr(args, 0), ArgStr(args, 1));

                case "dismissDisclaimer":
                    // Saved at once, so the disclaimer stays dismissed even if the app stops
                    // before the next deferred save.
                    _store.Data.State.DisclaimerShown = true;
                    _store.Save();
                    return true;

                case "browseExe":
                {
                    // A modal dialog owned by this form, shown on the UI thread. Cancel returns
                    // null; otherwise the name is the file name without its extension.
                    using (var dlg = new OpenFileDialog
                    {
                        Title = "Choose a program",
                        Filter = "Executable (*.exe)|*.exe",
                        CheckFileExists = true
                    })
                    {
                        if (dlg.ShowDialog(this) != DialogResult.OK) return null;
                        return new JObject
                        {
                            ["name"] = System.IO.Path.GetFileNameWithoutExtension(dlg.FileName),
                            ["path"] = dlg.FileName
                        };
                    }
                }

                case "getIcon":
                    return Icons.GetDataUrl(ArgStr(args, 0));

                case "openExternal":
                    return OpenExternal(ArgStr(args, 0));

                case "getLegal":
                    return GetLegal(ArgStr(args, 0));

                default:
                    throw new InvalidOperationException("Unknown bridge method: " + method);
            }
        }

        /// <summary>
        /// Serializes the current settings to camel-case JSON and merges the patch in. Nested
        /// objects merge key by key, arrays are replaced, and a null in the patch overwrites the
        /// stored value. The result is read back into a new Settings object that replaces the old
        /// one. Example: {"speedUnit":"kbs"} changes only SpeedUnit, and
        /// {"freeWindow":{"enabled":true}} keeps the stored start and end.
        /// </summary>
        private void ApplySettingsPatch(JObject patch)
        {
            var merged = JObject.FromObject(_store.Data.Settings, JsonSerializer.Create(Serializer));
            merged.Merge(patch, new Newtonsoft.Json.Linq.JsonMergeSettings
            {
                MergeArrayHandling = Newtonsoft.Json.Linq.MergeArrayHandling.Replace,
                MergeNullValueHandling = Newtonsoft.Json.Linq.MergeNullValueHandling.Merge
            });
            _store.Data.Settings = merged.ToObject<Settings>(JsonSerializer.Create(Serializer));
            _store.SaveSoon();
        }

        // ---------------------------------------------------------------------- system queries

        private static string RunPs(string script, int timeoutMs)
        {
            // Writes the script to a temporary .ps1 file named with the current Unix milliseconds
            // and runs PowerShell on it. It then deletes the file and returns trimmed stdout. Any
            // failure returns an empty string, which the callers treat as an empty result.
            try
            {
                string file = System.IO.Path.Combine(AppPaths.TempDir, "idm-q-" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + ".ps1");
                System.IO.File.WriteAllText(file, script, new UTF8Encoding(false));
                var res = Proc.Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + file + "\"", timeoutMs, null);
                try { System.IO.File.Delete(file); } catch { }
                return (res.StdOut ?? "").Trim();
            }
            catch { return ""; }
        }

        private JArray ListProcesses()
        {
            var list = new JArray();
            try
            {
                // Only processes with a main window title are listed.
                string json = RunPs("Get-Process | Where-Object { $_.MainWindowTitle -ne \"\" } | Select-Object ProcessName, Id, Path | ConvertTo-Json -Compress", 60000);
                if (string.IsNullOrEmpty(json)) return list;
                var parsed = JToken.Parse(json);
                // ConvertTo-Json returns a single object rather than an array when there is only
                // one result, so that case is wrapped.
                var items = parsed as JArray ?? new JArray(parsed);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    if (item == null || item["ProcessName"] == null) continue;
                    string name = item["ProcessName"].ToString();
                    string path = item["Path"] == null || item["Path"].Type == JTokenType.Null ? null : item["Path"].ToString();
                    // Duplicates are removed case-insensitively by path, or by name when the path
                    // cannot be read. Several instances of one program therefore appear once.
                    string key = !string.IsNullOrEmpty(path) ? path : name;
                    if (seen.Add(key)) list.Add(new JObject { ["name"] = name, ["path"] = path == null ? JValue.CreateNull() : (JToken)path });
                }
            }
            catch (Exception ex) { Log.Info("processes", ex.Message); }
            return list;
        }

        private JArray ListAdapters()
        {
            var list = new JArray();
            try
            {
                // Adapter objects are passed to the page as PowerShell produced them, with its
                // Name, InterfaceDescription, Status and LinkSpeed property names; items without a
                // Name are skipped.
                string json = RunPs("Get-NetAdapter | Select-Object Name, InterfaceDescription, Status, LinkSpeed | ConvertTo-Json -Compress", 60000);
                if (string.IsNullOrEmpty(json)) return list;
                var parsed = JToken.Parse(json);
                var items = parsed as JArray ?? new JArray(parsed);
                foreach (var item in items)
                {
                    if (item != null && item["Name"] != null) list.Add(item);
                }
            }
            catch (Exception ex) { Log.Info("adapters", ex.Message); }
            return list;
        }

        // ---------------------------------------------------------------------- history ranges

        private static string DayKey(string iso)
        {
            // Cuts a timestamp down to its date part when it looks like one, so
            // "yyyy-MM-ddTHH:mm..." becomes "yyyy-MM-dd". Other strings come back trimmed but
            // otherwise unchanged, and null becomes "".
            string s = (iso ?? "").Trim();
            if (s.Length > 10 && s[4] == '-' && s[7] == '-') return s.Substring(0, 10);
            return s;
        }

        /// <summary>
        /// Totals stored days between the two date keys, inclusive by ordinal order. The result
        /// holds traffic, estimated savings, enforced seconds, the number of days with traffic and
        /// the top twelve apps. The defaults stay in place until every figure is computed, so an
        /// exception returns them together with an "error" field.
        /// </summary>
        private JObject GetRangeUsage(string fromIso, string toIso)
        {
            var result = new JObject { ["in"] = 0, ["out"] = 0, ["savedBytes"] = 0, ["enforceSec"] = 0, ["daysWithData"] = 0, ["noData"] = true, ["apps"] = new JArray() };
            try
            {
                string fromKey = DayKey(fromIso);
                string toKey = DayKey(toIso);
                long totalIn = 0, totalOut = 0, savedBytes = 0, enforceSec = 0;
                int daysWithData = 0;
                bool noData = true;

                var exemptPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { AppPaths.ExePath.ToLowerInvariant(), AppPaths.EtwMeterPath.ToLowerInvariant() };
                foreach (var a in _store.Data.Apps ?? new List<ExemptApp>()) if (a.Exempt && !string.IsNullOrEmpty(a.Path)) exemptPaths.Add(a.Path.ToLowerInvariant());

                var perApp = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _store.Data.Usage.Daily)
                {
                    string key = kv.Key;
                    if (string.IsNullOrEmpty(key) || string.CompareOrdinal(key, fromKey) < 0 || string.CompareOrdinal(key, toKey) > 0) continue;
                    var day = kv.Value;
                    // Days that only have free-window bytes do not count as days with data,
                    // because In and Out exclude those bytes.
                    if (day.In != 0 || day.Out != 0) { daysWithData++; noData = false; }
                    totalIn += day.In;
                    totalOut += day.Out;

                    if (day.EnforceSec > 0)
                    {
                        enforceSec += day.EnforceSec;
                        long exemptBytes = 0;
                        foreach (var app in day.Apps.Values)
                            if (app != null && !string.IsNullOrEmpty(app.Path) && exemptPaths.Contains(app.Path.ToLowerInvariant()))
                                exemptBytes += app.In + app.Out;
                        // Each day's saving uses a whole day of 86,400 seconds minus its enforced
                        // seconds, at least 60. Example: 864,000,000 non-exempt bytes with 43,200
                        // enforced seconds gives 20,000 B/s over the open half, and 864,000,000
                        // bytes saved. Exemption here is by path only.
                        long openSec = Math.Max(60L, 86400L - day.EnforceSec);
                        double rate = (double)Math.Max(0L, day.In + day.Out - exemptBytes) / openSec;
                        savedBytes += (long)Math.Round(rate * day.EnforceSec);
                    }

                    foreach (var ak in day.Apps)
                    {
                        var app = ak.Value;
                        if (app == null) continue;
                        // Apps are grouped across days by path, else name, else stored key,
                        // case-insensitively.
                        string appId = !string.IsNullOrEmpty(app.Path) ? app.Path : (!string.IsNullOrEmpty(app.Name) ? app.Name : ak.Key);
                        if (!perApp.TryGetValue(appId, out var entry))
                        {
                            entry = new JObject { ["name"] = string.IsNullOrEmpty(app.Name) ? "Unknown" : app.Name, ["path"] = string.IsNullOrEmpty(app.Path) ? JValue.CreateNull() : (JToken)app.Path, ["total"] = 0L };
                            perApp[appId] = entry;
                        }
                        entry["total"] = entry["total"].Value<long>() + app.In + app.Out;
                    }
                }

                var top = new JArray(perApp.Values
                    .Where(x => x["total"].Value<long>() > 0)
                    .OrderByDescending(x => x["total"].Value<long>())
                    .Take(12)
                    .Select(x => x.DeepClone()));

                result["in"] = totalIn;
                result["out"] = totalOut;
                result["savedBytes"] = savedBytes;
                result["enforceSec"] = enforceSec;
                result["daysWithData"] = daysWithData;
                result["noData"] = noData;
                result["apps"] = top;
            }
            catch (Exception ex) { result["error"] = ex.Message; }
            return result;
        }

        /// <summary>
        /// Maps each stored date key in the inclusive range to its traffic in bytes ("t") and its
        /// enforced seconds ("es"). Errors are swallowed, so a failure returns whatever was built
        /// before it.
        /// </summary>
        private JObject GetDailyStatus(string fromIso, string toIso)
        {
            var result = new JObject();
            try
            {
                string fromKey = DayKey(fromIso);
                string toKey = DayKey(toIso);
                foreach (var kv in _store.Data.Usage.Daily)
                {
                    if (string.IsNullOrEmpty(kv.Key) || string.CompareOrdinal(kv.Key, fromKey) < 0 || string.CompareOrdinal(kv.Key, toKey) > 0) continue;
                    result[kv.Key] = new JObject { ["t"] = kv.Value.In + kv.Value.Out, ["es"] = kv.Value.EnforceSec };
                }
            }
            catch { }
            return result;
        }

        // ---------------------------------------------------------------------- external links and documents

        private bool OpenExternal(string url)
        {
            // Accepts only absolute http, https and mailto addresses and opens them with the
            // shell's default handler. It returns false for anything rejected or for a launch that
            // fails.
            try
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
                if (uri.Scheme != "https" && uri.Scheme != "http" && uri.Scheme != "mailto") return false;
                Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        private JObject GetLegal(string kind)
        {
            try
            {
                // The page's kind is looked up case-insensitively. The file is read from embedded
                // resources under the "IdmApp.Legal." prefix, as UTF-8 with byte-order-mark
                // detection.
                if (!LegalDocs.TryGetValue(kind ?? "", out var file))
                    return new JObject { ["ok"] = false, ["error"] = "Unknown document." };
                using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("IdmApp.Legal." + file))
                {
                    if (stream == null)
                        return new JObject { ["ok"] = false, ["error"] = "Document not embedded. Reinstall the app to restore its legal documents." };
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        // The title comes from LegalTitles with the same key, so each kind must be
                        // present in both tables.
                        return new JObject { ["ok"] = true, ["title"] = LegalTitles[kind], ["text"] = reader.ReadToEnd() };
                    }
                }
            }
            catch (Exception ex) { return new JObject { ["ok"] = false, ["error"] = ex.Message }; }
        }

        /// <summary>
        /// Returns the compact JSON text of a snapshot, with the same side effects as any other
        /// BuildSnapshot call.
        /// </summary>
        internal string SelfTestSnapshot()
        {
            return BuildSnapshot().ToString(Formatting.None);
        }

        // ---------------------------------------------------------------------- shutdown

        public async Task QuitAsync()
        {
            // The flag is set first, so OnFormClosing lets the later Close through and a second
            // QuitAsync call returns at once.
            if (_quitting) return;
            _quitting = true;
            // The timer stops first, so no new ticks queue applies or snapshots. The data is then
            // saved and the meter stopped before the rules are released.
            try { _tick?.Stop(); } catch { }
            try { _store.Save(); } catch { }
            try { _meter.Stop(); } catch { }

            // Releases the firewall rules using the stored elevation state.
            try { await _firewall.PanicRelease(_store.Data.State.Elevated ?? false, AppPaths.ExePath).ConfigureAwait(true); }
            catch { }

            try { _throttle.Close(); _throttle.Force(); } catch { }

            // Clearing is tried up to four times, with a 400 ms pause after each failure; if every
            // attempt fails, about 1.6 seconds of pauses pass before shutdown goes on.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                bool cleared = false;
                try { cleared = await _throttle.Clear(_store.Data.State.Elevated ?? false).ConfigureAwait(true); }
                catch { }
                if (cleared) break;
                try { await Task.Delay(400); } catch { }
            }

            try
            {
                if (_quitEvent != null)
                {
                    _quitEvent.Dispose();
                    _quitEvent = null;
                }
            }
            catch { }
            try
            {
                if (_tray != null)
                {
                    // Hiding the tray icon before disposing it takes it off the notification area
                    // straight away.
                    _tray.Visible = false;
                    _tray.Dispose();
                }
            }
            catch { }
            try { if (_webView != null) _webView.Dispose(); } catch { }
            // Close goes through because _quitting is set; Application.Exit then ends the message
            // loop.
            try { Close(); } catch { }
            Application.Exit();
        }

        /// <summary>
        /// Maps the document kinds the page may request to their embedded file names.
        /// </summary>
        private static readonly Dictionary<string, string> LegalDocs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eula", "EULA.txt" },
            { "privacy", "Privacy-Policy.txt" },
            { "terms", "Terms-of-Service.txt" },
            { "notices", "Third-Party-Notices.txt" }
        };

        /// <summary>
        /// Keyed exactly like LegalDocs. GetLegal indexes this table directly, so a kind missing
        /// here makes the request fail with an error reply.
        /// </summary>
        private static readonly Dictionary<string, string> LegalTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "eula", "End User License Agreement (EULA)" },
            { "privacy", "Privacy Policy" },
            { "terms", "Terms of Service" },
            { "notices", "Third-Party Notices" }
        };
    }
}
