/*
 * Tests EtwMeter in two ways. MeterAggregator is fed per-process byte counts directly and flushed
 * into a memory stream as JSON lines. The built executable is run through AppHost, where it must
 * fail with a message starting "EtwMeter: ".
 */
using System.IO;
using System.Linq;
using IdmApp.EtwMeter;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IdmApp.Tests
{
    // bin\EtwMeter.exe: its per-window aggregation fed with events (no trace session), and the
    // program itself here, where no ETW session can start.
    public class EtwMeterTests
    {
        [Fact]
        public void WindowsBecomeLinesWithTotalsAndPerAppSums()
        {
            // The lookup gives pid 7 a name and path, and every other pid a name with a null path.
            // The first flush at 11000 reports win_ms 1000, so 10000 serves as the first window's
            // start.
            var agg = new MeterAggregator(pid => pid == 7 ? new[] { "chrome", "C:\\Apps\\chrome.exe" } : new[] { "pid " + pid, null }, 10000);
            agg.Add(7, 1000, 0);
            agg.Add(7, 0, 200);
            agg.Add(9, 50, 5);
            agg.Add(7, 300, 0);
            using var file = new MemoryStream();
            agg.Flush(file, 11000);
            agg.Add(9, 1, 2);
            agg.Flush(file, 11500);
            agg.Flush(file, 12000);

            var lines = System.Text.Encoding.UTF8.GetString(file.ToArray()).Split('\n').Where(l => l.Length > 0).Select(JObject.Parse).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Equal(11000, (long)lines[0]["ts"]);
            Assert.Equal(1000, (long)lines[0]["win_ms"]);
            // In: 1000 + 50 + 300 = 1350; out: 200 + 5 = 205; pid 7 alone has 1000 + 300 = 1300 in
            // and 200 out.
            Assert.Equal(1350, (long)lines[0]["total"]["in"]);
            Assert.Equal(205, (long)lines[0]["total"]["out"]);
            var chrome = lines[0]["apps"].Single(a => (int)a["pid"] == 7);
            Assert.Equal(("chrome", "C:\\Apps\\chrome.exe", 1300L, 200L), ((string)chrome["name"], (string)chrome["path"], (long)chrome["in"], (long)chrome["out"]));
            Assert.Equal(JTokenType.Null, lines[0]["apps"].Single(a => (int)a["pid"] == 9)["path"].Type);
            Assert.Equal(500, (long)lines[1]["win_ms"]);                      // the next window starts where the last ended
            Assert.Equal(1, (long)lines[1]["total"]["in"]);
            Assert.Empty(lines[2]["apps"]);                                   // a quiet second still writes its line
            Assert.Equal(0, (long)lines[2]["total"]["out"]);
        }

        [Fact]
        public void WithoutEtwItExitsWithItsReason()
        {
            var app = new AppHost();
            var (code, output) = app.Run(Path.Combine(AppHost.Repo, "out", "bin", "EtwMeter.exe"), Path.Combine(app.Dir, "etw.jsonl"));
            Assert.NotEqual(0, code);
            Assert.Contains("EtwMeter: ", output);
        }
    }
}
