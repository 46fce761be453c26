/*
 * Counts network bytes per executable from the kernel's TCP and UDP trace events and keeps two
 * views of them: per-second buckets for a live top-five rate, and a pending total that is merged
 * into a per-day JSON file. Start opens the trace session, sends all eight send and receive events
 * to Add, and starts two threads: one pumps events and the other runs Keep. The event thread,
 * Keep, Live and Usage share every collection and the session, always under gate. Once the setting
 * is off, Keep disposes the session, and Live then returns null until Start runs again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

// Exact network bytes per app from the kernel's TCP/UDP events, recorded
// while dataUsage is on and we are elevated. Days go to usage.json.
static class Traffic
{
    /// <summary>
    /// Guards session, recent, pending and names, which the event thread, the Keep thread and
    /// callers of Live and Usage all touch.
    /// </summary>
    static readonly object gate = new object();
    static TraceEventSession session;
    // second -> exe -> bytes, the last few seconds (for Live)
    static readonly Dictionary<long, Dictionary<string, long>> recent = new Dictionary<long, Dictionary<string, long>>();
    // exe -> bytes not yet merged into the file
    static readonly Dictionary<string, long> pending = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<int, string> names = new Dictionary<int, string>();

    static string FilePath { get { return Path.Combine(Engine.DataDir, "usage.json"); } }

    public static void Start()
    {
        lock (gate)
        {
            // A second call while a session exists returns at once, so only one pair of threads
            // ever runs.
            if (session != null || !Engine.IsAdmin || !Settings.Bool("dataUsage")) return;
            try
            {
                session = new TraceEventSession("PiGamerBoost-Net");
                session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);
                var k = session.Source.Kernel;
                k.TcpIpSend += d => Add(d.ProcessID, d.size);
                k.TcpIpRecv += d => Add(d.ProcessID, d.size);
                k.TcpIpSendIPV6 += d => Add(d.ProcessID, d.size);
                k.TcpIpRecvIPV6 += d => Add(d.ProcessID, d.size);
                k.UdpIpSend += d => Add(d.ProcessID, d.size);
                k.UdpIpRecv += d => Add(d.ProcessID, d.size);
                k.UdpIpSendIPV6 += d => Add(d.ProcessID, d.size);
                k.UdpIpRecvIPV6 += d => Add(d.ProcessID, d.size);
                // The pumping thread uses this local copy rather than the field, because Keep sets
                // the field to null while the thread may still be running.
                var s = session;
                new Thread(() => { try { s.Source.Process(); } catch { } }) { IsBackground = true }.Start();
                new Thread(Keep) { IsBackground = true }.Start();
            }
            catch
            {
                // No ETW (Mono: advapi32 is missing): nothing is recorded.
                try { if (session != null) session.Dispose(); } catch { }
                session = null;
            }
        }
    }

    static void Add(int pid, int size)
    {
        lock (gate)
        {
            string exe;
            if (!names.TryGetValue(pid, out exe))
            {
                // A pid whose process has already exited cannot be looked up, so its bytes go to
                // "System". The name stays cached for that pid until Keep clears names.
                try { exe = Process.GetProcessById(pid).ProcessName + ".exe"; } catch { exe = "System"; }
                names[pid] = exe;
            }
            // Whole seconds in UTC, the same bucket key that Live uses.
            long sec = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            Dictionary<string, long> b;
            if (!recent.TryGetValue(sec, out b))
            {
                // Pruning runs only when a new second opens. With sec = 1000, keys below 997 are
                // dropped and 997 to 1000 remain, which covers Live's two complete seconds.
                foreach (var k in new List<long>(recent.Keys)) if (k < sec - 3) recent.Remove(k);
                recent[sec] = b = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            }
            long n;
            // For a name not yet present, TryGetValue leaves n at 0, so the first event starts the
            // sum from its own size.
            b.TryGetValue(exe, out n); b[exe] = n + size;
            pending.TryGetValue(exe, out n); pending[exe] = n + size;
        }
    }

    // Once a minute: merge into the file; stop when dataUsage went off.
    static void Keep()
    {
        while (true)
        {
            // The sleep comes before the first merge, so bytes from the first minute reach the
            // file only through Usage or the next pass.
            Thread.Sleep(60000);
            bool on = Settings.Bool("dataUsage");
            lock (gate)
            {
                Merge();
                names.Clear(); // pids get reused
                // While the setting is on, the loop goes round again. Otherwise the final Merge
                // has already emptied pending, and disposing the session stops the event flow
                // before Keep exits.
                if (on) continue;
                try { session.Dispose(); } catch { }
                session = null;
                recent.Clear();
                return;
            }
        }
    }

    /// <summary>
    /// A missing file, a file that cannot be read or parsed, or one holding JSON null all give an
    /// empty map, and the next Merge writes over that file with only the new data.
    /// </summary>
    static Dictionary<string, object> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<string, object>();
        }
        catch { }
        return new Dictionary<string, object>();
    }

    // The caller holds gate.
    static void Merge()
    {
        if (pending.Count == 0) return;
        var all = Load();
        // Local date in yyyy-MM-dd form, which sorts ordinally in date order; the CompareOrdinal
        // range checks here and in Usage depend on that.
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        object o;
        // A day entry that is not a JSON object is replaced by an empty day.
        var day = all.TryGetValue(today, out o) && o is Dictionary<string, object> ? (Dictionary<string, object>)o : new Dictionary<string, object>();
        foreach (var kv in pending)
        {
            // Convert.ToInt64 accepts whatever numeric type the deserializer produced for a stored
            // total.
            day[kv.Key] = (day.TryGetValue(kv.Key, out o) ? Convert.ToInt64(o) : 0) + kv.Value;
        }
        all[today] = day;
        pending.Clear();
        var oldest = DateTime.Now.AddDays(-400).ToString("yyyy-MM-dd");
        // Keeps about 400 days: keys that sort before the cutoff date are removed, and so is any
        // key that is not a date but sorts lower.
        foreach (var k in new List<string>(all.Keys)) if (string.CompareOrdinal(k, oldest) < 0) all.Remove(k);
        try { File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(all)); } catch { }
    }

    public static List<Dictionary<string, object>> Live()
    {
        lock (gate)
        {
            // Null means nothing is being recorded, which differs from an empty list, meaning no
            // traffic.
            if (session == null) return null;
            long sec = DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond;
            var sum = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Only the two complete seconds before the current, partial one are summed. With sec =
            // 1000, buckets 998 and 999 count.
            foreach (var kv in recent)
                if (kv.Key >= sec - 2 && kv.Key < sec)
                    foreach (var x in kv.Value) { long n; sum.TryGetValue(x.Key, out n); sum[x.Key] = n + x.Value; }
            var r = new List<Dictionary<string, object>>();
            foreach (var kv in sum)
                r.Add(new Dictionary<string, object> { { "exe", kv.Key }, { "name", Procs.Nice(kv.Key) }, { "mbps", Math.Round(kv.Value / 2.0 / 1048576, 2) } });
            r.Sort((a, b) => ((double)b["mbps"]).CompareTo((double)a["mbps"]));
            // Keeps at most the five busiest executables.
            if (r.Count > 5) r.RemoveRange(5, r.Count - 5);
            return r;
        }
    }

    // Totals over the last `days` days (0 = today only), biggest first.
    public static Dictionary<string, object> Usage(int days)
    {
        var sum = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        lock (gate)
        {
            // Merges first, so bytes not yet written are counted too.
            Merge();
            var to = DateTime.Now.ToString("yyyy-MM-dd");
            // days = 0 makes from equal to to, so only today counts; days = 7 spans eight calendar
            // dates, today included.
            var from = DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd");
            foreach (var d in Load())
            {
                var day = d.Value as Dictionary<string, object>;
                if (string.CompareOrdinal(d.Key, from) < 0 || string.CompareOrdinal(d.Key, to) > 0 || day == null) continue;
                foreach (var x in day) { long n; sum.TryGetValue(x.Key, out n); sum[x.Key] = n + Convert.ToInt64(x.Value); }
            }
        }
        var items = new List<Dictionary<string, object>>();
        // The total is summed from raw bytes before rounding, so totalMb can differ from the sum
        // of the items' mb values.
        long total = 0;
        foreach (var kv in sum)
        {
            total += kv.Value;
            items.Add(new Dictionary<string, object> { { "exe", kv.Key }, { "name", Procs.Nice(kv.Key) }, { "mb", Math.Round(kv.Value / 1048576.0, 1) } });
        }
        items.Sort((a, b) => ((double)b["mb"]).CompareTo((double)a["mb"]));
        return new Dictionary<string, object> { { "days", days }, { "totalMb", Math.Round(total / 1048576.0, 1) }, { "items", items } };
    }
}
