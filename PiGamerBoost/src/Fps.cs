/*
 * Want starts one ETW session for the DXGI and D3D9 providers, plus a thread that pumps its events
 * into Seen and an Idle watchdog; any later Want only refreshes the time Idle measures from. Seen
 * keeps about four seconds of present timestamps per process id, and Top and Detail count those
 * that fall in the last complete second. All use of the session, the frame lists and the state
 * goes through one lock, because events arrive on the pump thread while readers call from others.
 * State reads off, on, admin or failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

// Frames per process from the graphics runtime's own Present events (ETW,
// real time). Runs only while something asks for it.
static class Fps
{
    static readonly Guid Dxgi = new Guid("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    static readonly Guid D3d9 = new Guid("783ACA0A-790E-4D7F-8451-AA850511C6B9");
    static readonly object gate = new object();
    static TraceEventSession session;
    /// <summary>
    /// Time of the latest Want; Idle stops the session 30 s after it.
    /// </summary>
    static DateTime asked;
    static string state = "off";
    // pid -> present times (ms), the last few seconds only
    static readonly Dictionary<int, List<double>> frames = new Dictionary<int, List<double>>();
    /// <summary>
    /// Event times and Take are both measured from this moment, so a frame's second is its
    /// milliseconds divided by 1000.
    /// </summary>
    static readonly DateTime origin = DateTime.Now;

    public static string State { get { return state; } }

    public static void Want()
    {
        lock (gate)
        {
            asked = DateTime.UtcNow;
            // failed is never cleared, so a session that could not start is not retried; admin is
            // checked again on each call.
            if (session != null || state == "failed") return;
            if (!Engine.IsAdmin) { state = "admin"; return; }
            try
            {
                // The session has a fixed name, and both providers are enabled with all keywords
                // at informational level.
                session = new TraceEventSession("PiGamerBoost-Fps");
                session.Source.AllEvents += Seen;
                session.EnableProvider(Dxgi, TraceEventLevel.Informational, ulong.MaxValue);
                session.EnableProvider(D3d9, TraceEventLevel.Informational, ulong.MaxValue);
                var s = session;
                // Processing blocks on its own background thread; capturing the session in s keeps
                // the thread's reference after Idle sets the field to null.
                new Thread(() => { try { s.Source.Process(); } catch { } }) { IsBackground = true }.Start();
                new Thread(Idle) { IsBackground = true }.Start();
                state = "on";
            }
            catch
            {
                try { if (session != null) session.Dispose(); } catch { }
                session = null;
                state = "failed"; // under Mono always: no ETW
            }
        }
    }

    // Stops the session 30 s after the last Want().
    static void Idle()
    {
        while (true)
        {
            Thread.Sleep(1000);
            lock (gate)
            {
                // continue leaves the lock before the next sleep, so Seen and the readers wait for
                // at most one check a second.
                if ((DateTime.UtcNow - asked).TotalSeconds < 30) continue;
                try { session.Dispose(); } catch { }
                session = null;
                // Frames go with the session, so the next start begins with empty lists.
                frames.Clear();
                state = "off";
                return;
            }
        }
    }

    // DXGI Present start (42) and D3D9 Present start (1).
    static void Seen(TraceEvent e)
    {
        // Every event other than the two present starts is ignored.
        if (!((e.ProviderGuid == Dxgi && (int)e.ID == 42) || (e.ProviderGuid == D3d9 && (int)e.ID == 1))) return;
        double t = (e.TimeStamp - origin).TotalMilliseconds;
        lock (gate)
        {
            List<double> l;
            if (!frames.TryGetValue(e.ProcessID, out l)) frames[e.ProcessID] = l = new List<double>();
            // Anything more than 4000 ms older than the newest time is dropped: with a frame at
            // 10,500 ms, entries below 6,500 go.
            l.Add(t);
            while (l[0] < t - 4000) l.RemoveAt(0);
        }
    }

    // Events reach us up to a second late, so the last complete second is two
    // before the running one.
    static int Take() { return (int)((DateTime.Now - origin).TotalMilliseconds / 1000) - 2; }

    static List<double> Second(List<double> l, int take)
    {
        // A time belongs to second take when its whole seconds match: 10,999 ms is in second 10,
        // 11,000 ms in second 11.
        return l.FindAll(t => (int)(t / 1000) == take);
    }

    public static List<Dictionary<string, object>> Top()
    {
        var r = new List<Dictionary<string, object>>();
        lock (gate)
        {
            // With 12,345 ms since origin, Take gives 10, so frames from 10,000 to 10,999 ms are
            // counted.
            int take = Take();
            foreach (var kv in frames)
            {
                int n = Second(kv.Value, take).Count;
                if (n == 0) continue;
                string name = "";
                // A process that has already exited gets an empty name but still counts.
                try { name = Process.GetProcessById(kv.Key).ProcessName; } catch { }
                r.Add(new Dictionary<string, object> { { "pid", kv.Key }, { "name", name }, { "fps", n } });
            }
        }
        // Highest frame rate first, at most five kept.
        r.Sort((a, b) => ((int)b["fps"]).CompareTo((int)a["fps"]));
        if (r.Count > 5) r.RemoveRange(5, r.Count - 5);
        return r;
    }

    // The last complete second of these pids: fps (-1 when none), the worst gap
    // between frames, and hitches (gaps of 50 ms or more, over twice the median).
    public static int Detail(List<int> pids, out int worst, out int hitches, out int take)
    {
        worst = 0; hitches = 0;
        take = Take();
        try
        {
            // Frames of all the given pids are merged, so a game drawing from several processes
            // counts as one.
            var all = new List<double>();
            lock (gate)
                foreach (int pid in pids)
                {
                    List<double> l;
                    if (frames.TryGetValue(pid, out l)) all.AddRange(Second(l, take));
                }
            if (all.Count == 0) return -1;
            all.Sort();
            var gaps = new List<double>();
            for (int i = 1; i < all.Count; i++) gaps.Add(all[i] - all[i - 1]);
            // A single frame has no gaps, so worst and hitches stay 0 and the result is 1.
            if (gaps.Count > 0)
            {
                var sorted = new List<double>(gaps); sorted.Sort();
                // For an even count this is the upper middle gap. Example: frames at 0, 16, 33, 50
                // and 120 ms give gaps 16, 17, 17 and 70, a median of 17, worst 70 and one hitch
                // (70 is at least 50 and over 34), and the result is 5.
                double median = sorted[sorted.Count / 2];
                foreach (var g in gaps)
                {
                    if (g > worst) worst = (int)Math.Round(g);
                    if (g >= 50 && g > median * 2) hitches++;
                }
            }
            return all.Count;
        }
        catch { return -1; }
    }
}
