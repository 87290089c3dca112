using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace IdmApp.EtwMeter
{
    // bin\EtwMeter.exe <out.jsonl>: per-process network accounting from the kernel's TCP/IP and UDP
    // events (IPv4 and IPv6), one line a second appended to the file the app's Meter reads while it
    // grows. The trace session ends with the program; when it cannot start (no administrator rights,
    // no ETW) the reason goes to standard error and the exit code is non-zero.
    static class Program
    {
        const string SessionName = "IXROVIA-IDM-EtwMeter";
        static readonly Dictionary<int, string[]> Names = new Dictionary<int, string[]>();

        static int Main(string[] args)
        {
            if (args.Length < 1) { Console.Error.WriteLine("usage: EtwMeter.exe <out.jsonl>"); return 1; }
            TraceEventSession session;
            try
            {
                if (TraceEventSession.IsElevated() != true) { Console.Error.WriteLine("EtwMeter: administrator rights are needed for the kernel network trace"); return 2; }
                session = new TraceEventSession(SessionName) { StopOnDispose = true };   // takes over a session a killed run left behind
                session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("EtwMeter: the kernel network trace session could not start: " + ex.GetType().Name + ": " + ex.Message);
                return 3;
            }

            using (session)
            using (var output = new FileStream(args[0], FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                var agg = new MeterAggregator(Describe, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                var kernel = session.Source.Kernel;
                kernel.TcpIpRecv += e => agg.Add(e.ProcessID, e.size, 0);
                kernel.TcpIpSend += e => agg.Add(e.ProcessID, 0, e.size);
                kernel.TcpIpRecvIPV6 += e => agg.Add(e.ProcessID, e.size, 0);
                kernel.TcpIpSendIPV6 += e => agg.Add(e.ProcessID, 0, e.size);
                kernel.UdpIpRecv += e => agg.Add(e.ProcessID, e.size, 0);
                kernel.UdpIpSend += e => agg.Add(e.ProcessID, 0, e.size);
                kernel.UdpIpRecvIPV6 += e => agg.Add(e.ProcessID, e.size, 0);
                kernel.UdpIpSendIPV6 += e => agg.Add(e.ProcessID, 0, e.size);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; session.Stop(); };
                AppDomain.CurrentDomain.ProcessExit += (s, e) => session.Dispose();
                using (new Timer(_ => { try { agg.Flush(output, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()); } catch (Exception ex) { Console.Error.WriteLine("EtwMeter: " + ex.Message); } }, null, 1000, 1000))
                    session.Source.Process();
            }
            return 0;
        }

        // Name and full path of a process, null where it cannot be read; kept per pid.
        static string[] Describe(int pid)
        {
            lock (Names)
            {
                string[] who;
                if (Names.TryGetValue(pid, out who)) return who;
                who = new string[2];
                try
                {
                    using (var p = Process.GetProcessById(pid))
                    {
                        who[0] = pid == 0 ? "System Idle" : p.ProcessName;
                        try { who[1] = p.MainModule.FileName; } catch { }
                    }
                }
                catch { who[0] = pid == 4 ? "System" : "pid " + pid; }
                Names[pid] = who;
                return who;
            }
        }
    }
}
