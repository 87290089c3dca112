/*
 * Drives the app through AppHost and checks its usage rules from the update snapshots and the
 * saved store file. Each test seeds a store from BridgeTests.SeededStore, starts the app, calls
 * bridge methods, then waits for an update whose snapshot meets a condition. The State section is
 * read from disk right after a dismissDisclaimer call, because that call makes the app save its
 * store. As a result, warning flags are checked as persisted, not as held in memory.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdmApp.Tests
{
    // The rules the jobs rest on: cycle rollover, free-window accounting, the blocking modes of the
    // daily cap and the exhausted cycle, pause, and the threshold warnings.
    public class RulesTests
    {
        [Fact]
        public void CycleRollsForwardAndStartsEmpty()
        {
            var app = new AppHost();
            var store = BridgeTests.SeededStore();
            store["Settings"]["CycleAnchor"] = AppHost.Iso(-15);
            store["Settings"]["CycleDays"] = 7;                      // [-15,-9], [-8,-2], then [-1,5]
            // A warning flag from the previous cycle is seeded so the test can show that rollover
            // clears WarnedPctCycle.
            store["State"] = JObject.FromObject(new { WarnedPctCycle = new JObject { ["80"] = true } });
            app.Seed(store);
            using var _ = app.Start();
            // Day -1 is the start of the third 7-day period after the anchor (-15 + 2 * 7 = -1),
            // and that period ends at -1 + 6 = 5.
            var s = app.WaitUpdate(x => (string)x["cycle"]["startIso"] == AppHost.Iso(-1));
            Assert.NotNull(s);
            Assert.Equal(AppHost.Iso(5), (string)s["cycle"]["endIso"]);
            // The new cycle has had no metered traffic, so inbound plus outbound is zero.
            Assert.Equal(0, (long)s["cycle"]["totalIn"] + (long)s["cycle"]["totalOut"]);
            Assert.Equal(10000, (long)s["cycle"]["freeBytes"]);     // today's free data lies in the new cycle
            // The call makes the app write its store, so the cleared flags can be read from the
            // file.
            app.Call("dismissDisclaimer");
            Assert.Empty((JObject)app.StoreFile()["State"]["WarnedPctCycle"]);
        }

        [Fact]
        public void FreeWindowTrafficIsCountedApart()
        {
            var app = new AppHost();
            var store = BridgeTests.SeededStore();
            var now = DateTime.Now;
            // Metering is limited to the loopback adapter, so the test's own HTTP requests to the
            // app are the traffic being counted.
            store["Settings"]["Adapters"] = new JArray("lo");
            // The window runs from two hours before now to two hours after, so traffic during the
            // test falls inside it.
            store["Settings"]["FreeWindow"] = JObject.FromObject(new { Enabled = true, Start = now.AddHours(-2).ToString("HH:mm"), End = now.AddHours(2).ToString("HH:mm") });
            app.Seed(store);
            using var _ = app.Start();
            using var http = new HttpClient();
            // Wraps a predicate so that each poll first fetches index.html from the app, which
            // adds loopback bytes before the snapshot is tested.
            Func<JObject, bool> traffic(Func<JObject, bool> test) => s => { http.GetStringAsync(app.BaseUrl + "renderer/index.html").Wait(); return test(s); };

            // The 40000 argument gives this wait a longer limit than the default, because enough
            // free bytes must build up from the requests.
            var free = app.WaitUpdate(traffic(s => (long)s["today"]["freeBytes"] > 10000), 40000);
            Assert.NotNull(free);
            // 400000 is the seeded cycle total, and it stays unchanged while the window is open.
            Assert.Equal(400000, (long)free["cycle"]["totalIn"] + (long)free["cycle"]["totalOut"]);   // free data stays out of the cycle
            // Free bytes are counted both under today and under the cycle, so the two totals match
            // while today lies inside the cycle.
            Assert.Equal((long)free["today"]["freeBytes"], (long)free["cycle"]["freeBytes"]);

            // Once the window is off, the same requests must raise the cycle's inbound total above
            // 300000.
            app.Call("setSettings", new { freeWindow = new { enabled = false } });
            Assert.NotNull(app.WaitUpdate(traffic(s => (long)s["cycle"]["totalIn"] > 300000), 40000));
        }

        [Fact]
        public void DailyCapAndExhaustedCycleChooseTheBlockingMode()
        {
            using var app = BridgeTests.Seeded();                     // 260000 used today, 400000 of 1000000 this cycle
            // The seeded 260000 used today already exceeds a 100000 cap, so blocking turns on with
            // reason daily.
            app.Call("setDailyCap", 100000);
            var s = app.WaitUpdate(x => (bool)x["blocked"]["active"]);
            Assert.Equal("daily", (string)s["blocked"]["reason"]);
            // With the seeded dailyCapRespectExempts, the cap blocks in cap-soft mode; setting it
            // to false switches to cap-strict.
            Assert.Equal("cap-soft", (string)app.WaitUpdate(x => (string)x["saver"]["applied"] != "off")["saver"]["applied"]);
            app.Call("setSettings", new { dailyCapRespectExempts = false });
            // The test relies on setSettings applying the mode before it returns, so an immediate
            // Snapshot already shows the change.
            Assert.Equal("cap-strict", (string)app.Snapshot()["saver"]["applied"]);

            // Pausing for 5 lifts the block; pausedUntil must lie more than 240000 ms (4 * 60000)
            // past now, which leaves room for elapsed time within 5 minutes.
            app.Call("pauseBlocking", 5);
            s = app.WaitUpdate(x => (string)x["saver"]["applied"] == "off");
            Assert.False((bool)s["blocked"]["active"]);
            Assert.True((long)s["pausedUntil"] > (long)s["now"] + 4 * 60000);
            // Resuming restores cap-strict, because dailyCapRespectExempts is still false.
            app.Call("resumeBlocking");
            Assert.Equal("cap-strict", (string)app.Snapshot()["saver"]["applied"]);

            // A cap of 0 removes the daily block; the 300000 quota set next is below the 400000
            // already used this cycle.
            app.Call("setDailyCap", 0);
            app.Call("setQuota", 300000);                            // used up, but blocking on exhaustion is off
            Assert.False((bool)app.WaitUpdate(x => !(bool)x["blocked"]["active"])["blocked"]["active"]);
            // Turning exhaustion blocking on makes the exhausted cycle block with reason cycle.
            app.Call("setSettings", new { blockOnCycleExhaust = true });
            s = app.Snapshot();
            Assert.Equal("cycle", (string)s["blocked"]["reason"]);
            Assert.Equal("cap-strict", (string)s["saver"]["applied"]);
        }

        [Fact]
        public void ThresholdWarningsFireOncePerLevel()
        {
            using var app = BridgeTests.Seeded();
            // Sets percent levels of 30 and 50 and bytes-left levels of 700000 and 100000; each
            // level crossed is recorded once as a key under State.
            app.Call("setSettings", new { thresholdsPct = new[] { 30, 50 }, warnBytesLeft = new[] { 700000L, 100000L } });
            app.Call("setDailyCap", 500000);                         // today 52 %
            // Two updates pass so that the warning checks run against the new settings before the
            // store is saved.
            app.WaitUpdate(x => true);
            app.WaitUpdate(x => true);
            app.Call("dismissDisclaimer");                           // saves the store
            var st = app.StoreFile()["State"];
            // 400000 of 1000000 is 40 %, which passes 30 but not 50.
            Assert.Equal(new[] { "30" }, ((JObject)st["WarnedPctCycle"]).Properties().Select(p => p.Name));   // cycle at 40 %
            // 1000000 - 400000 = 600000 left, which is below 700000 but still above 100000.
            Assert.Equal(new[] { "700000" }, ((JObject)st["WarnedLeft"]).Properties().Select(p => p.Name));   // 600000 left
            // 260000 of 500000 is 52 %, which passes both 30 and 50.
            Assert.Equal(new[] { "30", "50" }, ((JObject)st["WarnedPctDaily"]).Properties().Select(p => p.Name));

            app.Call("setQuota", 500000);                            // a new quota warns again: 80 %
            app.WaitUpdate(x => true);
            app.WaitUpdate(x => true);
            app.Call("dismissDisclaimer");
            // 400000 of 500000 is 80 %, so both cycle levels are now recorded.
            Assert.Equal(new[] { "30", "50" }, ((JObject)app.StoreFile()["State"]["WarnedPctCycle"]).Properties().Select(p => p.Name));

            app.Call("setQuota", 0);                                 // no cycle quota: the daily cap still warns
            // With no quota, setting the cap again must still leave both daily levels recorded, so
            // daily warnings do not depend on a cycle quota.
            app.Call("setDailyCap", 500000);
            app.WaitUpdate(x => true);
            app.WaitUpdate(x => true);
            app.Call("dismissDisclaimer");
            Assert.Equal(new[] { "30", "50" }, ((JObject)app.StoreFile()["State"]["WarnedPctDaily"]).Properties().Select(p => p.Name));
        }
    }
}
