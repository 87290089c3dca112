/*
 * Runs the native idm-wfp.exe helper directly and through the app. It then checks the helper's
 * exit codes, its output markers and the filters recorded in wfp-filters.txt in the state folder.
 * The status command returns the filter count as its exit code, and the tests compare that count
 * with the filter lines in the file. The last test goes through the bridge: exemptions, blocks and
 * the Data Saver modes become filters in a live helper session, and releaseNow removes them.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IdmApp.Tests
{
    // idm-wfp.exe's commands on the WFP engine stand-in, and the app's Wfp config rules through
    // Firewall.Apply (Data Saver, exemptions, blocks, cap-strict, Release now).
    public class WfpTests
    {
        static string Helper => Path.Combine(AppHost.Repo, "out", "native", "idm-wfp.exe");

        /// <summary>
        /// Only lines that begin with "filter" and a tab are counted; any other lines in the file
        /// are ignored.
        /// </summary>
        static string[] Filters(AppHost app)
        {
            string f = Path.Combine(app.StateDir, "wfp-filters.txt");
            return File.Exists(f) ? File.ReadAllLines(f).Where(l => l.StartsWith("filter\t")).ToArray() : new string[0];
        }

        static string Config(AppHost app, string json)
        {
            string path = Path.Combine(app.Dir, "cfg.json");
            File.WriteAllText(path, json);
            return path;
        }

        [Fact]
        public void EnforceStatusAndClear()
        {
            var app = new AppHost();
            // skipped.exe has no drive path, and the filter count below includes nothing for it.
            string cfg = Config(app, "{\"catchAll\": true, \"allow\": [\"C:\\\\Apps\\\\keep.exe\", \"skipped.exe\"], \"block\": [\"D:\\\\Games\\\\game.exe\"]}");
            var r = app.Run(Helper, "enforce", cfg);
            Assert.Equal(0, r.Code);
            Assert.Contains("IDM_WFP_ENFORCED", r.Out);
            Assert.Equal(0, app.Run(Helper, "enforce", cfg).Code);      // enforcing again replaces, no stacking
            // 7 fixed permits + 2 catch-alls + 2 for keep.exe + 2 for game.exe = 13.
            var st = app.Run(Helper, "status");
            Assert.Equal(13, st.Code);                                   // 7 fixed permits, 2 catch-alls, allow and block in v4 and v6
            Assert.Contains("IDM_WFP_STATE enforced filters=13", st.Out);
            Assert.Equal(13, Filters(app).Length);
            // Paths appear as lower-cased device paths, with C: under harddiskvolume1 and D: under
            // harddiskvolume2.
            Assert.Contains(Filters(app), l => l.Contains("\tpermit\t") && l.EndsWith("appid=\\device\\harddiskvolume1\\apps\\keep.exe"));
            Assert.Contains(Filters(app), l => l.Contains("\t15\tblock\t") && l.EndsWith("appid=\\device\\harddiskvolume2\\games\\game.exe"));
            Assert.Equal(0, app.Run(Helper, "clear").Code);
            // After clear, status exits with 0, which matches zero filters.
            Assert.Equal(0, app.Run(Helper, "status").Code);
            Assert.Empty(Filters(app));
        }

        [Fact]
        public void BlocksApplyWithoutTheCatchAll()
        {
            var app = new AppHost();
            app.Run(Helper, "enforce", Config(app, "{\"catchAll\": false, \"allow\": [\"C:\\\\Apps\\\\keep.exe\"], \"block\": [\"C:\\\\Games\\\\game.exe\"]}"));
            // Without the catch-all, only the two block filters (one each for v4 and v6) remain,
            // and the allow entry adds no permit.
            Assert.Equal(2, app.Run(Helper, "status").Code);
            Assert.All(Filters(app), l => Assert.Contains("\tblock\t", l));
        }

        [Fact]
        public void MissingConfigAndBadCommandFail()
        {
            var app = new AppHost();
            // A config path that does not exist makes enforce exit with 1 and print a failure
            // marker; an unknown command also exits with 1.
            var r = app.Run(Helper, "enforce", Path.Combine(app.Dir, "none.json"));
            Assert.Equal(1, r.Code);
            Assert.Contains("IDM_WFP_FAIL config file missing", r.Out);
            Assert.Equal(1, app.Run(Helper, "bogus").Code);
        }

        [Fact]
        public void AppIdIsTheLowerCasedDevicePath()
        {
            var r = new AppHost().Run(Helper, "appid", "C:\\Apps\\Keep.EXE");
            Assert.Equal(0, r.Code);
            Assert.Contains("IDM_APPID text=\\device\\harddiskvolume1\\apps\\keep.exe", r.Out);
            // size is the UTF-16 byte length including the terminating null: (37 + 1) * 2 = 76.
            Assert.Contains("IDM_APPID size=" + (("\\device\\harddiskvolume1\\apps\\keep.exe".Length + 1) * 2), r.Out);
        }

        [Fact]
        public void LiveSessionFiltersVanishWhenItQuits()
        {
            var app = new AppHost();
            string cfg = Config(app, "{\"catchAll\": true, \"allow\": [], \"block\": []}");
            // enforce-live receives the config and this test process's id, and it stays running,
            // reading commands from standard input.
            using var live = Process.Start(app.Command(Helper, "enforce-live", cfg, Process.GetCurrentProcess().Id.ToString()));
            // The session first reports how many earlier filters it removed, and then prints the
            // live marker.
            Assert.Equal("removed=0", live.StandardOutput.ReadLine());
            Assert.Equal("IDM_WFP_LIVE", live.StandardOutput.ReadLine());
            // With empty allow and block lists, 7 fixed permits + 2 catch-alls = 9.
            Assert.Equal(9, app.Run(Helper, "status").Code);
            // Sending quit ends the session with exit code 0, and its filters go with it.
            live.StandardInput.WriteLine("quit");
            Assert.True(live.WaitForExit(20000));
            Assert.Equal(0, live.ExitCode);
            Assert.Empty(Filters(app));
        }

        [Fact]
        public void DataSaverEnforcesThroughTheLiveSession()
        {
            using var app = BridgeTests.Seeded();
            app.AfterStartupReapply();      // its forced re-apply restarts the live session, and the filters are gone meanwhile
            string keep = (string)app.Call("addExemptApp", new { name = "keep", path = "C:\\Apps\\keep.exe" });
            Assert.NotNull(keep);
            app.Call("blockApp", new { name = "game", path = "C:\\Games\\game.exe" });
            app.Call("setSettings", new { saverEnabled = true });
            var s = app.Snapshot();
            Assert.Equal("wfp-live", (string)s["enforcement"]["engine"]);
            Assert.Equal("saver", (string)s["saver"]["applied"]);
            Assert.True((bool)s["firewallLastOK"]);
            var filters = Filters(app);
            // The app's own executable path, with backslashes and in lower case, as the filter
            // file records it.
            string own = AppHost.Exe.Replace('/', '\\').ToLowerInvariant();
            Assert.Contains(filters, l => l.Contains("\tpermit\t") && l.EndsWith("appid=" + own));
            // One permit each for v4 and v6 gives the count of 2.
            Assert.Equal(2, filters.Count(l => l.Contains("\tpermit\t") && l.EndsWith("appid=\\device\\harddiskvolume1\\apps\\keep.exe")));
            Assert.Equal(2, filters.Count(l => l.Contains("\tblock\t") && l.EndsWith("games\\game.exe")));
            Assert.Equal("direct-WFP (live)", (string)app.Call("diagnose")["detail"]["enforcement"]);

            app.Call("setSettings", new { saverRespectExempts = false });      // cap-strict: exempt apps lose their allow
            Assert.Equal("cap-strict", (string)app.Snapshot()["saver"]["applied"]);
            filters = Filters(app);
            // The exempt app's filters are gone, while the app's own permit stays.
            Assert.DoesNotContain(filters, l => l.EndsWith("keep.exe"));
            Assert.Contains(filters, l => l.EndsWith("appid=" + own));

            app.Call("releaseNow");
            Assert.Empty(Filters(app));
            // Waiting for two more updates lets the periodic re-apply run before the final check.
            Assert.NotNull(app.WaitUpdate(x => true));
            Assert.NotNull(app.WaitUpdate(x => true));
            Assert.Empty(Filters(app));        // the release holds through the next ticks, though Data Saver is still on
        }
    }
}
