/*
 * Checks the throttle bridge calls by reading the QoS policy list from qos.json in the app's state
 * folder. The test seeds cycle usage for three apps, one of them exempt and one without a path,
 * and writes a link speed of 100000000 for every network interface. It then enables the throttle,
 * changes it, disables it, re-enables it and resets it, checking the policies after each call.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdmApp.Tests
{
    // setThrottle / resetThrottle through the bridge: QoS policies in the stand-in state folder.
    public class ThrottleTests
    {
        /// <summary>
        /// A missing qos.json file counts as an empty policy list.
        /// </summary>
        static JArray Policies(AppHost app)
        {
            string f = Path.Combine(app.StateDir, "qos.json");
            return File.Exists(f) ? JArray.Parse(File.ReadAllText(f)) : new JArray();
        }

        [Fact]
        public void ThrottleLimitsTheNonExemptAppsAndIsRemoved()
        {
            var app = new AppHost();
            var store = BridgeTests.SeededStore();
            store["Usage"]["Cycle"]["Apps"] = new JObject
            {
                ["p:c:\\apps\\b.exe"] = JObject.FromObject(new { Name = "b", Path = "C:\\Apps\\b.exe", In = 10, Out = 0 }),
                ["p:c:\\apps\\c.exe"] = JObject.FromObject(new { Name = "c", Path = "C:\\Apps\\c.exe", In = 10, Out = 0 }),
                ["n:nopath"] = JObject.FromObject(new { Name = "nopath", In = 10, Out = 0 })
            };
            store["Apps"] = JArray.FromObject(new[] { new { Id = "x1", Name = "c", Path = "C:\\Apps\\c.exe", Exempt = true } });
            app.Seed(store);
            Directory.CreateDirectory(app.StateDir);
            // Every interface gets a 100000000 link speed, so ratePct 20 yields 20000000 bps and
            // ratePct 50 yields 50000000.
            File.WriteAllText(Path.Combine(app.StateDir, "link-speeds.json"),
                new JObject(Directory.GetDirectories("/sys/class/net").Select(d => new JProperty(Path.GetFileName(d), 100000000))).ToString());
            app.Start();

            app.Call("setThrottle", new { enabled = true, ratePct = 20 });
            var p = Policies(app);
            // a.exe comes from the seeded store; the exempt c.exe and the path-less entry get no
            // policy.
            Assert.Equal(new[] { "C:\\Apps\\a.exe", "C:\\Apps\\b.exe" }, p.Select(x => (string)x["appPath"]).OrderBy(x => x));
            Assert.All(p, x => { Assert.StartsWith("IDM_", (string)x["name"]); Assert.Equal(20000000, (long)x["bps"]); Assert.Equal("ActiveStore", (string)x["store"]); });

            // Changing only ratePct keeps throttling on and updates the same two policies instead
            // of adding new ones.
            app.Call("setThrottle", new { ratePct = 50 });
            p = Policies(app);
            Assert.Equal(2, p.Count);
            Assert.All(p, x => Assert.Equal(50000000, (long)x["bps"]));

            // Nothing changed: the per-second tick starts no script.
            string log = Path.Combine(app.Dir, "tmp", "FABRIKAM-IDM", "idm-throttle-last.log");
            var before = File.GetLastWriteTimeUtc(log);
            // 3.5 s spans several once-a-second ticks; an unchanged write time on the log shows
            // that no script ran.
            Thread.Sleep(3500);
            Assert.Equal(before, File.GetLastWriteTimeUtc(log));

            app.Call("setThrottle", new { enabled = false });
            Assert.Empty(Policies(app));
            app.Call("setThrottle", new { enabled = true });
            Assert.Equal(2, Policies(app).Count);
            // Reset both removes the policies and turns the setting off.
            app.Call("resetThrottle");
            Assert.Empty(Policies(app));
            Assert.False((bool)app.Snapshot()["throttle"]["enabled"]);
            app.Stop();
        }
    }
}
