/*
 * Tests the app's bridge methods end to end. Each test starts a fresh app on SeededStore through
 * AppHost, calls methods by name and checks the reply or the next getSnapshot, with expected
 * values worked from the seeded numbers. The restart test stops one host and starts another on the
 * same folder. The last test runs --selftest through AppHost.Run without Start.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdmApp.Tests
{
    // One short test a bridge job, each on a fresh app whose store holds known usage. The meter
    // watches an adapter that does not exist, so no live traffic changes the numbers.
    public class BridgeTests
    {
        /// <summary>
        /// The cycle began five days ago and holds 300,000 in and 100,000 out against a 1,000,000
        /// quota. Daily rows exist for today, two days back and forty days back.
        /// </summary>
        public static JObject SeededStore() => JObject.FromObject(new
        {
            Settings = new { CycleAnchor = AppHost.Iso(-5), CycleDays = 30, QuotaBytes = 1000000, Adapters = new[] { "idm-test-none" }, ProbeHosts = new[] { "127.0.0.1" } },
            Usage = new
            {
                Cycle = new { Start = AppHost.Iso(-5), TotalIn = 300000, TotalOut = 100000 },
                Daily = new JObject
                {
                    [AppHost.Iso(0)] = JObject.FromObject(new { In = 200000, Out = 50000, FreeIn = 7000, FreeOut = 3000, EnforceSec = 3600,
                        Apps = new JObject { ["p:c:\\apps\\a.exe"] = JObject.FromObject(new { Name = "a", Path = "C:\\Apps\\a.exe", In = 150000, Out = 50000 }) } }),
                    [AppHost.Iso(-2)] = JObject.FromObject(new { In = 100000, Out = 50000,
                        Apps = new JObject { ["p:c:\\apps\\b.exe"] = JObject.FromObject(new { Name = "b", Path = "C:\\Apps\\b.exe", In = 100000, Out = 50000 }) } }),
                    [AppHost.Iso(-40)] = JObject.FromObject(new { In = 999, Out = 1, FreeIn = 500 })
                }
            }
        });

        public static AppHost Seeded()
        {
            var app = new AppHost();
            app.Seed(SeededStore());
            return app.Start();
        }

        [Fact]
        public void GetSnapshotComputesTheCycleAndToday()
        {
            using var app = Seeded();
            var s = app.Snapshot();
            Assert.Equal(AppHost.Iso(-5), (string)s["cycle"]["startIso"]);
            // A 30-day cycle starting on day -5 ends on day -5 + 30 - 1 = 24.
            Assert.Equal(AppHost.Iso(24), (string)s["cycle"]["endIso"]);
            // 1,000,000 - (300,000 + 100,000) = 600,000 left, and 400,000 of 1,000,000 is 40 %.
            Assert.Equal(600000, (long)s["cycle"]["remainingBytes"]);
            Assert.Equal(40.0, (double)s["cycle"]["pct"]);
            Assert.Equal(10000, (long)s["cycle"]["freeBytes"]);          // the day 40 days back is outside the cycle
            // Today's 200,000 in and 50,000 out plus its 7,000 + 3,000 free bytes.
            Assert.Equal(260000, (long)s["today"]["usedBytes"]);
            Assert.Equal(new[] { "a" }, s["apps"].Select(a => (string)a["name"]));   // cycle and today apps only
        }

        [Fact]
        public void SetQuotaChangesRemainingAndPercent()
        {
            using var app = Seeded();
            Assert.True((bool)app.Call("setQuota", 2000000));
            var c = app.Snapshot()["cycle"];
            // 2,000,000 - 400,000 = 1,600,000, and 400,000 of 2,000,000 is 20 %.
            Assert.Equal(1600000, (long)c["remainingBytes"]);
            Assert.Equal(20.0, (double)c["pct"]);
        }

        [Fact]
        public void SetCycleTakesCustomDaysAndAnchor()
        {
            using var app = Seeded();
            app.Call("setCycle", new { cycleDays = "custom", customDays = 10, anchorIso = AppHost.Iso(-3) });
            var c = app.Snapshot()["cycle"];
            Assert.Equal(AppHost.Iso(-3), (string)c["startIso"]);
            // Starting on day -3, ten days end on day -3 + 10 - 1 = 6.
            Assert.Equal(AppHost.Iso(6), (string)c["endIso"]);
            Assert.Equal(10, (int)c["days"]);
            app.Call("setCycle", new { cycleDays = 7 });
            // Only the length changes here; the anchor stays on day -3, so seven days end on day
            // 3.
            Assert.Equal(AppHost.Iso(3), (string)app.Snapshot()["cycle"]["endIso"]);
        }

        [Fact]
        public void ResetCycleZeroesCycleAndToday()
        {
            using var app = Seeded();
            app.Call("resetCycle");
            var s = app.Snapshot();
            Assert.Equal(0, (long)s["cycle"]["totalIn"] + (long)s["cycle"]["totalOut"]);
            Assert.Equal(0, (long)s["today"]["usedBytes"]);
            // Days -3 to -1 hold only the row from two days back, whose 100,000 in is untouched by
            // the reset.
            Assert.Equal(100000, (long)app.Call("getRangeUsage", AppHost.Iso(-3), AppHost.Iso(-1))["in"]);   // earlier days stay
        }

        [Fact]
        public void SetDailyCapGivesTodaysPercent()
        {
            using var app = Seeded();
            app.Call("setDailyCap", 520000);
            var t = app.Snapshot()["today"];
            Assert.Equal(520000, (long)t["dailyCapBytes"]);
            // 260,000 used today against a 520,000 cap is 50 %.
            Assert.Equal(50.0, (double)t["pct"]);
        }

        [Fact]
        public void SetSettingsPatchesByCamelCaseName()
        {
            using var app = Seeded();
            app.Call("setSettings", new { speedUnit = "kbs", dailyCapExcludeFree = true, thresholdsPct = new[] { 60 } });
            var s = app.Snapshot();
            Assert.Equal("kbs", (string)s["settings"]["speedUnit"]);
            Assert.Equal(new[] { 60 }, s["settings"]["thresholdsPct"].Select(x => (int)x));
            Assert.Equal(250000, (long)s["today"]["usedBytes"]);          // free bytes left out
            Assert.Equal(1000000, (long)s["settings"]["quotaBytes"]);     // untouched fields stay
        }

        [Fact]
        public void CaptureStartAndStop()
        {
            using var app = Seeded();
            app.Call("captureStart");
            Assert.True((bool)app.Snapshot()["capture"]["active"]);
            System.Threading.Thread.Sleep(1200);
            app.Call("captureStop");
            var c = app.Snapshot()["capture"];
            Assert.False((bool)c["active"]);
            Assert.True((bool)c["done"]);
            // sec must reach at least 1 after the 1.2 s sleep.
            Assert.True((long)c["sec"] >= 1);
        }

        [Fact]
        public void ResetSavedMeterStartsTheLedgerAgain()
        {
            using var app = Seeded();
            Assert.True((long)app.Snapshot()["saved"]["savedBytes"] > 0);
            app.Call("resetSavedMeter");
            Assert.Equal(0, (long)app.Snapshot()["saved"]["savedBytes"]);
        }

        [Fact]
        public void GetRangeUsageSumsTheDaysInRange()
        {
            using var app = Seeded();
            // The range runs from day -3 to the end of today, so it holds the rows of day -2 and
            // today: 100,000 + 200,000 in and 50,000 + 50,000 out.
            var r = app.Call("getRangeUsage", AppHost.Iso(-3), AppHost.Iso(0) + "T23:59:59.000Z");
            Assert.Equal(300000, (long)r["in"]);
            Assert.Equal(100000, (long)r["out"]);
            Assert.Equal(2, (int)r["daysWithData"]);
            Assert.Equal(3600, (long)r["enforceSec"]);
            // Today's 250,000 bytes per 86,400 - 3,600 = 82,800 s, times 3,600 s, rounds to
            // 10,870.
            Assert.Equal((long)Math.Round(250000.0 / (86400 - 3600) * 3600), (long)r["savedBytes"]);
            // App a: 150,000 + 50,000 = 200,000; app b: 100,000 + 50,000 = 150,000; the larger
            // total comes first.
            Assert.Equal(new[] { 200000L, 150000L }, r["apps"].Select(a => (long)a["total"]));
        }

        [Fact]
        public void GetDailyStatusListsTheDaysInRange()
        {
            using var app = Seeded();
            var r = (JObject)app.Call("getDailyStatus", AppHost.Iso(-3), AppHost.Iso(0));
            // Only days with a row appear. The names are sorted here, so the order of the reply
            // does not matter.
            Assert.Equal(new[] { AppHost.Iso(-2), AppHost.Iso(0) }, r.Properties().Select(p => p.Name).OrderBy(n => n));
            // t is today's in plus out without the free bytes, and es is its EnforceSec.
            Assert.Equal(250000, (long)r[AppHost.Iso(0)]["t"]);
            Assert.Equal(3600, (long)r[AppHost.Iso(0)]["es"]);
        }

        [Fact]
        public void DismissDisclaimerAndQuotaSurviveARestart()
        {
            // No using: this host is stopped by hand so a second one can start on the same Dir and
            // read what the first saved.
            var app = Seeded();
            Assert.False((bool)app.Snapshot()["disclaimerShown"]);
            app.Call("setQuota", 5000000);
            app.Call("dismissDisclaimer");
            app.Stop();
            using var again = new AppHost(app.Dir).Start();
            var s = again.Snapshot();
            Assert.True((bool)s["disclaimerShown"]);
            Assert.Equal(5000000, (long)s["cycle"]["quotaBytes"]);
        }

        [Fact]
        public void GetLegalReadsTheEmbeddedDocumentsOnly()
        {
            using var app = Seeded();
            var eula = app.Call("getLegal", "eula");
            Assert.True((bool)eula["ok"]);
            Assert.Equal("End User License Agreement (EULA)", (string)eula["title"]);
            Assert.StartsWith("IXROVIA Internet Data Manager - End User License Agreement", (string)eula["text"]);
            Assert.Contains("Newtonsoft.Json", (string)app.Call("getLegal", "notices")["text"]);
            // A relative path gets the same refusal as any name outside the known documents.
            var unknown = app.Call("getLegal", "../store.json");
            Assert.False((bool)unknown["ok"]);
            Assert.Equal("Unknown document.", (string)unknown["error"]);
        }

        [Fact]
        public void UnknownMethodIsAnError()
        {
            using var app = Seeded();
            var e = Assert.Throws<InvalidOperationException>(() => app.Call("noSuchMethod"));
            Assert.Contains("Unknown bridge method", e.Message);
        }

        [Fact]
        public void SelftestWritesASnapshot()
        {
            var app = new AppHost();
            app.Seed(SeededStore());
            string dest = Path.Combine(app.Dir, "out.json");
            // Run waits for the process to exit, so dest is complete when read; the output becomes
            // the failure message when the code is not 0.
            var (code, output) = app.Run(AppHost.Exe, "--selftest", dest);
            Assert.True(code == 0, output);
            Assert.Equal(1000000, (long)JObject.Parse(File.ReadAllText(dest))["cycle"]["quotaBytes"]);
        }
    }
}
