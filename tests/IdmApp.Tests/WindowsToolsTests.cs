/*
 * Exercises the jobs the app carries out through Windows command-line tools. It checks the state
 * those tools record, read through StandInState, together with the app's bridge results. The tests
 * cover the netsh firewall route when the WFP helper is absent, diagnose and fixIssue, the probe
 * of configured hosts, and the scheduled task for autostart. They also cover the fallback adapter
 * meter and the adapter and process lists. Some tests write the tools' initial state before
 * starting the app, and one restarts the app on the same folder to see what it reads back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdmApp.Tests
{
    // The jobs that run through Windows' tools (here their stand-ins): the netsh fallback and
    // Release now, diagnostics and their fixes, autostart, the adapter meter and the system lists.
    public class WindowsToolsTests
    {
        /// <summary>
        /// Returns one profile object, such as Public, from the recorded firewall state.
        /// </summary>
        static JObject Profile(JToken fw, string name) => (JObject)fw["profiles"][name];

        [Fact]
        public void DataSaverFallsBackToNetshAndReleaseRestoresAllowAll()
        {
            // Without the WFP helper the app uses netsh, which shows below as engine netsh with
            // wfpReady false.
            using var app = new AppHost().WithoutWfpHelper();
            app.Seed(BridgeTests.SeededStore());
            app.Start();
            app.AfterStartupReapply();      // its forced re-apply runs a netsh script, and one still running during the release re-adds rules
            app.Call("addExemptApp", new { name = "keep", path = "C:\\Apps\\keep.exe" });
            app.Call("setSettings", new { saverEnabled = true });
            var s = app.Snapshot();
            Assert.Equal("netsh", (string)s["enforcement"]["engine"]);
            Assert.False((bool)s["enforcement"]["wfpReady"]);
            Assert.True((bool)s["firewallLastOK"]);
            var fw = app.StandInState("firewall");
            // Data Saver sets every profile's outbound action to BlockOutbound and adds IDM_
            // rules; the first exempt app's rule is IDM_Ex0, holding its program path.
            Assert.All(new[] { "Domain", "Private", "Public" }, p => Assert.Equal("BlockOutbound", (string)Profile(fw, p)["outbound"]));
            var rules = fw["rules"].Select(r => (string)r["name"]).ToList();
            Assert.Contains("IDM_AllowApp", rules);
            Assert.Contains("IDM_DNS", rules);
            Assert.Equal("C:\\Apps\\keep.exe", (string)fw["rules"].Single(r => (string)r["name"] == "IDM_Ex0")["program"]);
            Assert.Equal("Windows Firewall (netsh)", (string)app.Call("diagnose")["detail"]["enforcement"]);

            // releaseNow sets Public back to AllowOutbound and deletes every rule whose name
            // starts with IDM_.
            app.Call("releaseNow");
            fw = app.StandInState("firewall");
            Assert.Equal("AllowOutbound", (string)Profile(fw, "Public")["outbound"]);
            Assert.DoesNotContain(fw["rules"], r => ((string)r["name"]).StartsWith("IDM_"));
        }

        [Fact]
        public void DiagnoseFindsEachProblemAndFixClearsIt()
        {
            var app = new AppHost();
            app.Seed(BridgeTests.SeededStore());
            // Domain and Public start with the firewall OFF, which diagnose reports as 2 profiles
            // off.
            app.StandInState("firewall", new { profiles = new { Domain = new { state = "OFF", inbound = "BlockInbound", outbound = "AllowOutbound" },
                Private = new { state = "ON", inbound = "BlockInbound", outbound = "AllowOutbound" }, Public = new { state = "OFF", inbound = "BlockInbound", outbound = "AllowOutbound" } }, rules = new object[0] });
            // A policy key for the public profile with EnableFirewall 0 is set up to raise poloff.
            app.StandInState("policy", new JObject { ["HKLM\\SOFTWARE\\Policies\\Microsoft\\WindowsFirewall\\PublicProfile"] = JObject.FromObject(new { DefaultOutboundAction = new { type = "REG_DWORD", value = 1 }, EnableFirewall = new { type = "REG_DWORD", value = 0 } }) });
            // A stopped bfe service is set up to raise services, and the running pneteth driver to
            // raise pnetdriver.
            app.StandInState("services", new { bfe = new { status = "Stopped", startType = "Manual" }, mpssvc = new { status = "Running", startType = "Automatic" } });
            app.StandInState("drivers", new { pneteth = new { state = "Running", start = "system" } });
            using var _ = app.Start();

            var d = app.Call("diagnose");
            Assert.False((bool)d["ok"]);
            // tamper is left out of the comparison, and the remaining ids are sorted so their
            // order does not matter.
            Assert.Equal(new[] { "fwstate", "pnetdriver", "poloff", "services" }, d["issues"].Select(i => (string)i["id"]).Where(i => i != "tamper").OrderBy(i => i));
            Assert.StartsWith("Firewall is OFF on 2 network profile(s)", (string)d["issues"].Single(i => (string)i["id"] == "fwstate")["title"]);
            // With blocking off, diagnose runs no probe.
            Assert.Equal("skipped (blocking off)", (string)d["detail"]["probe"]);

            // Each fix must report fixed, and its issue must be absent from the diagnosis returned
            // with it.
            foreach (var id in new[] { "poloff", "services", "pnetdriver" })
            {
                var fix = app.Call("fixIssue", id);
                Assert.True((bool)fix["fixed"], id + ": " + fix);
                Assert.DoesNotContain(fix["after"]["issues"], i => (string)i["id"] == id);
            }
            Assert.DoesNotContain(app.Call("diagnose")["issues"], i => (string)i["id"] == "fwstate");   // poloff's fix turned the firewall on
            // The services fix started bfe, and the driver fix removed pneteth from the drivers
            // list.
            Assert.Equal("Running", (string)app.StandInState("services")["bfe"]["status"]);
            Assert.Empty((JObject)app.StandInState("drivers"));
            // tamper gets a note in place of a fix.
            Assert.Equal("No automatic fix for this issue", (string)app.Call("fixIssue", "tamper")["note"]);
        }

        [Fact]
        public void DiagnoseProbesTheConfiguredHostsWhileBlocking()
        {
            using var app = new AppHost().WithoutWfpHelper();
            app.Seed(BridgeTests.SeededStore());                    // probeHosts: 127.0.0.1
            app.Start();
            app.Call("setSettings", new { saverEnabled = true });
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 443);
            listener.Start();                                       // the netsh stand-in blocks nothing: the probe gets through
            try
            {
                var d = app.Call("diagnose");
                Assert.Equal("127.0.0.1", (string)d["detail"]["probe"]);
                Assert.Contains(d["issues"], i => (string)i["id"] == "leak");
            }
            finally { listener.Stop(); }
            // Once the listener has stopped, the probe fails, so no leak is reported.
            var after = app.Call("diagnose");
            Assert.Equal("FAIL", (string)after["detail"]["probe"]);
            Assert.DoesNotContain(after["issues"], i => (string)i["id"] == "leak");
        }

        [Fact]
        public void AutostartCreatesAndRemovesTheTask()
        {
            var app = BridgeTests.Seeded();
            // Enabling autostart creates the scheduled task, which schtasks /Query then finds with
            // exit code 0.
            Assert.True((bool)app.Call("setAutostart", true));
            Assert.NotNull(app.StandInState("tasks")["IXROVIA-IDM"]);
            Assert.Equal(0, app.Run("schtasks.exe", "/Query", "/TN", "IXROVIA-IDM").Code);
            // The app is stopped and restarted on the same folder with Autostart false in the
            // store, so a true value read next can only come from the existing task.
            app.Stop();
            var store = app.StoreFile();
            store["Settings"]["Autostart"] = false;
            app.Seed(store);
            using var again = new AppHost(app.Dir).Start();
            Assert.True((bool)again.WaitUpdate(s => (bool)s["settings"]["autostart"])["settings"]["autostart"]);   // read back from the task
            // Disabling autostart deletes the task again.
            Assert.True((bool)again.Call("setAutostart", false));
            Assert.Null(again.StandInState("tasks")["IXROVIA-IDM"]);
        }

        [Fact]
        public void FallbackMeterCountsTheChosenAdapter()
        {
            var store = BridgeTests.SeededStore();
            store["Settings"]["Adapters"] = new JArray();           // first the machine's adapters that are up
            using var app = new AppHost();
            app.Seed(store);
            app.Start();
            Assert.NotNull(app.WaitUpdate(s => (string)s["mode"] == "fallback"));   // EtwMeter.exe finds no ETW here
            // Records the time of the switch in Unix milliseconds; a history point more than 3000
            // later shows that the new loop is sampling.
            long chosen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            app.Call("setSettings", new { adapters = new[] { "lo" } });
            var sampled = app.WaitUpdate(s => s["history"].Any(h => (long)h["t"] > chosen + 3000), 40000);   // the new loop is counting
            Assert.NotNull(sampled);

            // Sends 20000000 bytes over a loopback TCP connection; the server shuts down its send
            // side so that the client's CopyTo reaches end of stream.
            const int bytes = 20000000;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                using (var server = listener.AcceptTcpClient())
                {
                    // The write runs on another task because writing and reading on one thread
                    // would stall once the socket buffers filled.
                    var send = Task.Run(() => { server.GetStream().Write(new byte[bytes]); server.Client.Shutdown(SocketShutdown.Send); });
                    client.GetStream().CopyTo(Stream.Null);
                    send.Wait();
                }
            }
            listener.Stop();
            // Counting starts from the session total of the first sample after the switch.
            long before = (long)sampled["session"]["in"];
            Assert.NotNull(app.WaitUpdate(s => (long)s["session"]["in"] >= before + bytes, 30000));
            Thread.Sleep(6000);                                      // three more samples: a stale loop would add its jumps
            long counted = (long)app.Snapshot()["session"]["in"] - before;
            // The total must be at least the bytes sent and at most twice that: this leaves room
            // for other loopback traffic but fails if a second loop counts the same bytes.
            Assert.InRange(counted, bytes, 2 * bytes);
            // The meter's loop is the app's one -EncodedCommand PowerShell (run.ps1 "encoded" in the stand-in): the old set's has ended.
            Assert.Single(app.Started().Values, c => c.Contains("run.ps1 encoded"));
        }

        [Fact]
        public void ListsAdaptersAndWindowedProcesses()
        {
            using var app = BridgeTests.Seeded();
            var adapters = app.Call("listAdapters").Select(a => (string)a["Name"]).OrderBy(n => n);
            // The adapter names must match the machine's interfaces under /sys/class/net.
            Assert.Equal(Directory.GetDirectories("/sys/class/net").Select(Path.GetFileName).OrderBy(n => n), adapters);
            var procs = app.Call("listProcesses");
            Assert.Contains(procs, p => (string)p["name"] == "mono");        // the app's own window
            Assert.False((bool)app.Call("openExternal", "file:///etc/passwd"));   // only http, https and mailto leave the app
        }
    }
}
