using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IdmApp.EtwMeter
{
    // Sums the bytes of the network events per process over one window and writes the window as one
    // JSON line: {"ts", "win_ms", "total": {"in", "out"}, "apps": [{"pid", "name", "path", "in", "out"}]},
    // the fields the app's Meter reads (PumpEtw, ApplyTick).
    public class MeterAggregator
    {
        class Counter { public long In; public long Out; }

        readonly object _lock = new object();
        readonly Func<int, string[]> _describe;     // pid -> { name, full path or null }
        Dictionary<int, Counter> _window = new Dictionary<int, Counter>();
        long _windowStart;

        public MeterAggregator(Func<int, string[]> describe, long startMs)
        {
            _describe = describe;
            _windowStart = startMs;
        }

        public void Add(int pid, long received, long sent)
        {
            lock (_lock)
            {
                Counter c;
                if (!_window.TryGetValue(pid, out c)) _window[pid] = c = new Counter();
                c.In += received;
                c.Out += sent;
            }
        }

        // Closes the window at nowMs and appends its line to the stream.
        public void Flush(Stream output, long nowMs)
        {
            Dictionary<int, Counter> window;
            long start;
            lock (_lock)
            {
                window = _window;
                start = _windowStart;
                _window = new Dictionary<int, Counter>();
                _windowStart = nowMs;
            }
            long totalIn = 0, totalOut = 0;
            var apps = new JArray();
            foreach (var kv in window)
            {
                totalIn += kv.Value.In;
                totalOut += kv.Value.Out;
                var who = _describe(kv.Key) ?? new string[2];
                apps.Add(new JObject { ["pid"] = kv.Key, ["name"] = who[0], ["path"] = who[1], ["in"] = kv.Value.In, ["out"] = kv.Value.Out });
            }
            var line = new JObject
            {
                ["ts"] = nowMs,
                ["win_ms"] = Math.Max(1, nowMs - start),
                ["total"] = new JObject { ["in"] = totalIn, ["out"] = totalOut },
                ["apps"] = apps
            };
            byte[] bytes = Encoding.UTF8.GetBytes(line.ToString(Formatting.None) + "\n");
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
        }
    }
}
