/*
 * Measures how busy the network line is and which programs are using it, and lets the user close
 * one of them. Sample() keeps the previous adapter byte counters, per-process counters and a
 * timestamp in static fields. Each call compares against that snapshot, so a reading is only ready
 * on a later call made 0.5 to 15 seconds after the one before. When Traffic.Live() returns rows,
 * those are used as they are. Otherwise the code estimates per-app rates from the non-data IO of
 * processes that hold established remote TCP connections. Stop() closes only names that Sample()
 * showed in the last minute and that are not in the protected set, and all shared state is
 * accessed under one lock.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Net.NetworkInformation;

static class NetUse {
    /// <summary>
    /// Serializes Sample() and the checks in Stop(); it guards the snapshots, the titles cache and
    /// the shown map.
    /// </summary>
    private static readonly object gate = new object();
    /// <summary>
    /// Monotonic millisecond source for the sample interval and for how old a shown entry is.
    /// </summary>
    private static readonly Stopwatch clock = Stopwatch.StartNew();
    private static readonly Dictionary<string, string> titles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Previous snapshots; null until the first Sample() call has run.
    /// </summary>
    private static Dictionary<int, Proc> prev;
    private static Dictionary<string, long[]> prevNic;
    private static long prevTicks;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int cls, IntPtr buffer, int length, out int needed);

    [DllImport("iphlpapi.dll")]
    private static extern int GetExtendedTcpTable(IntPtr table, ref int size, bool sort, int family, int tableClass, int reserved);

    [DllImport("kernel32.dll")]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

    /// <summary>
    /// Other is a cumulative counter, so only the difference between two snapshots means anything.
    /// </summary>
    private class Proc { public string Name; public long Other; }

    // pid -> (image name, cumulative non-data IO bytes). One NtQuerySystemInformation
    // call replaces a CIM query per process per sample — that enumeration is what
    // made the tool itself a line hog.
    private static Dictionary<int, Proc> Processes() {
        var list = new Dictionary<int, Proc>();
        int size = 1 << 20, needed;
        IntPtr buf = Marshal.AllocHGlobal(size);
        try {
            int st;
            // While the call returns this status, the buffer is freed and reallocated to the
            // reported size plus 64 KB, which leaves room for processes started between calls.
            while ((st = NtQuerySystemInformation(5, buf, size, out needed)) == unchecked((int)0xC0000004))
                { Marshal.FreeHGlobal(buf); size = needed + (1 << 16); buf = Marshal.AllocHGlobal(size); }
            // Any other failure gives an empty map, and the estimate then finds no process rates.
            if (st != 0) return list;
            long off = 0;
            while (true) {
                // Records are chained by a relative offset to the next one; a zero offset marks
                // the last record.
                IntPtr rec = new IntPtr(buf.ToInt64() + off);
                int nextOff = Marshal.ReadInt32(rec, 0);
                int pid = (int)Marshal.ReadInt64(rec, 80);
                ushort nameBytes = (ushort)Marshal.ReadInt16(rec, 56);
                IntPtr namePtr = Marshal.ReadIntPtr(rec, 64);
                // The length is in bytes, so it is halved to get the count of UTF-16 characters.
                string name = namePtr == IntPtr.Zero ? "" : Marshal.PtrToStringUni(namePtr, nameBytes / 2);
                // Pids of 4 and below, and records without a name, are left out.
                if (pid > 4 && name.Length > 0) list[pid] = new Proc { Name = name, Other = Marshal.ReadInt64(rec, 248) };
                if (nextOff == 0) break;
                off += nextOff;
            }
        } finally { Marshal.FreeHGlobal(buf); }
        return list;
    }

    // pid -> count of ESTABLISHED TCP connections to a real remote. Loopback (v4 and
    // v6) is local VPN/game plumbing, not net-hungry work — it stays out of the list.
    private static Dictionary<int, int> Connections() {
        var map = new Dictionary<int, int>();
        foreach (int family in new[] { 2, 23 }) {
            int size = 0;
            // The first call passes no buffer and only learns the required size.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, 5, 0);
            if (size <= 0) continue;
            IntPtr tbl = Marshal.AllocHGlobal(size + 4096);
            try {
                // The extra 4096 bytes are reported to the second call so connections opened in
                // between still fit.
                size += 4096;
                // The continue still runs the finally, so the table memory is freed.
                if (GetExtendedTcpTable(tbl, ref size, false, family, 5, 0) != 0) continue;
                int count = Marshal.ReadInt32(tbl, 0);
                // Rows follow a 4-byte count: 24 bytes each in the IPv4 table and 56 bytes each in
                // the IPv6 table.
                int row = family == 2 ? 24 : 56;
                for (int i = 0; i < count; i++) {
                    int o = 4 + i * row;
                    int state, pid;
                    bool loop;
                    if (family == 2) {
                        state = Marshal.ReadInt32(tbl, o);
                        // The remote IPv4 address starts at row offset 12, and a first byte of 127
                        // marks loopback.
                        loop = Marshal.ReadByte(tbl, o + 12) == 127;
                        pid = Marshal.ReadInt32(tbl, o + 20);
                    } else {
                        state = Marshal.ReadInt32(tbl, o + 48);
                        pid = Marshal.ReadInt32(tbl, o + 52);
                        loop = true;
                        // An IPv6 remote address counts as loopback when its first 15 bytes are
                        // zero and the last byte is 0 or 1.
                        for (int k = 0; k < 15; k++) if (Marshal.ReadByte(tbl, o + 24 + k) != 0) { loop = false; break; }
                        if (loop) loop = Marshal.ReadByte(tbl, o + 39) <= 1;
                    }
                    if (state == 5 && !loop && pid > 4) { int c; map.TryGetValue(pid, out c); map[pid] = c + 1; }
                }
            } finally { Marshal.FreeHGlobal(tbl); }
        }
        return map;
    }

    // What a name looks like to a human: the file's own description when it has one
    // (ICQ, Intel PROSet, AVG...), the exe name with the noise shaved otherwise.
    private static string Title(int pid, string exe) {
        string cached;
        // Titles are cached per exe name, so the first pid seen under a name decides the title for
        // the life of the process.
        if (titles.TryGetValue(exe, out cached)) return cached;
        string t = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
        // svchost.exe gets a fixed label without opening the process.
        if (string.Equals(exe, "svchost.exe", StringComparison.OrdinalIgnoreCase)) t = "خدمات ويندوز";
        else {
            IntPtr h = OpenProcess(0x1000, false, pid);
            // If the process can't be opened, the exe name without ".exe" stands; for example
            // "game.exe" becomes "game".
            if (h != IntPtr.Zero) {
                try {
                    var sb = new StringBuilder(1024); int size = sb.Capacity;
                    if (QueryFullProcessImageName(h, 0, sb, ref size)) {
                        string d = FileVersionInfo.GetVersionInfo(sb.ToString(0, size)).FileDescription;
                        // A blank description, or one longer than 40 characters, is rejected and
                        // the shaved name is kept.
                        if (!string.IsNullOrWhiteSpace(d) && d.Length <= 40) t = d.Trim();
                    }
                } catch { } finally { CloseHandle(h); }
            }
        }
        titles[exe] = t;
        return t;
    }

    public static Dictionary<string, object> Sample() {
        lock (gate) {
            var r = new Dictionary<string, object>();
            var items = new List<Dictionary<string, object>>();
            r["items"] = items;
            r["ready"] = false;
            // Defaults so callers always find these keys, even when no reading is ready.
            r["down"] = 0d; r["up"] = 0d; r["unknown"] = 0d;
            long now = clock.ElapsedMilliseconds;

            var nics = new Dictionary<string, long[]>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                try {
                    // Only adapters that are up and are neither loopback nor tunnel are counted.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback || ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var st = ni.GetIPStatistics();
                    nics[ni.Id] = new long[] { st.BytesReceived, st.BytesSent };
                } catch { }
            }
            var procs = Processes();

            double dt = (now - prevTicks) / 1000.0;
            // On the first call prevTicks is 0, so dt is the time since start-up; a gap outside
            // 0.5 to 15 s only refreshes the snapshots and leaves ready false.
            if (prev != null && prevNic != null && dt > 0.5 && dt < 15) {
                double down = 0, up = 0;
                foreach (var kv in nics) {
                    long[] old;
                    // Adapters that were not in the previous snapshot are skipped.
                    if (!prevNic.TryGetValue(kv.Key, out old)) continue;
                    double d = (kv.Value[0] - old[0]) / dt, u = (kv.Value[1] - old[1]) / dt;
                    // Takes the single busiest adapter instead of a sum: with Wi-Fi at 2 MB/s and
                    // Ethernet at 0.1 MB/s, only the Wi-Fi figures count. Negative rates are
                    // clamped to 0.
                    if (d + u > down + up) { down = Math.Max(0, d); up = Math.Max(0, u); }
                }
                r["ready"] = true;
                r["down"] = Math.Round(down / 1048576.0, 2);
                r["up"] = Math.Round(up / 1048576.0, 2);

                // Exact per-app network bytes from the traffic service when it's there.
                var exact = Traffic.Live();
                r["exact"] = exact != null;
                if (exact != null) {
                    foreach (var it in exact) {
                        string pe = Convert.ToString(it["exe"]);
                        it["conns"] = 0;
                        // Stamping the name in shown is what lets Stop() accept it later.
                        it["canStop"] = !keep.Contains(pe);
                        shown[pe] = now;
                        items.Add(it);
                    }
                    // The snapshots are stored before the early return so the next interval is
                    // measured from now.
                    prev = procs; prevNic = nics; prevTicks = now;
                    return r;
                }

                var conns = Connections();
                // The tool's own connections are never listed.
                conns.Remove(Process.GetCurrentProcess().Id);

                // Estimate: rate each process by its share of non-data IO, and only
                // ATTRIBUTE that part of the measured line. Per-process counters also
                // see the disk/CPU side of reads served from cache, so they aren't taken
                // at face value. The remainder is labelled as unknown instead of being
                // pinned on whoever moved most.
                var rate = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var conn = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var owner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                double other = 0;
                foreach (var c in conns) {
                    Proc current;
                    if (!procs.TryGetValue(c.Key, out current)) continue;
                    Proc old;
                    // Needs a previous reading under the same name, so a reused pid isn't charged
                    // with another program's counter.
                    if (!prev.TryGetValue(c.Key, out old) || old.Name != current.Name) continue;
                    double ob = Math.Max(0, current.Other - old.Other) / dt;
                    double cur;
                    rate.TryGetValue(current.Name, out cur); rate[current.Name] = cur + ob;
                    int n; conn.TryGetValue(current.Name, out n); conn[current.Name] = n + c.Value;
                    // Keeps the last pid seen for a name; only Title() uses it.
                    owner[current.Name] = c.Key;
                    other += ob;
                }

                double total = down + up;
                // Nothing is attributed unless the line moves more than 30000 bytes/s and some
                // process IO was seen.
                if (total > 30000 && other > 0) {
                    var names = new List<string>(rate.Keys);
                    names.Sort(delegate(string a, string b) { return rate[b].CompareTo(rate[a]); });
                    // Each rate is doubled and then scaled so the doubled rates never add up to
                    // more than the line. Example: with total 200000 and other 150000, scale is
                    // 0.667, and an app at 90000 is shown at 120000 B/s, which is 0.11 MB/s.
                    double scale = Math.Min(1.0, total / (other * 2));
                    foreach (string nm in names) {
                        double bytesPerSec = rate[nm] * 2 * scale;
                        // Names are sorted in descending order, so the first one under 15000 B/s
                        // ends the list; at most 5 rows are shown.
                        if (bytesPerSec < 15000 || items.Count >= 5) break;
                        var it = new Dictionary<string, object>();
                        it["name"] = Title(owner[nm], nm);
                        it["exe"] = nm;
                        it["mbps"] = Math.Round(bytesPerSec / 1048576.0, 2);
                        it["conns"] = conn[nm];
                        it["canStop"] = !keep.Contains(nm);
                        shown[nm] = now;
                        items.Add(it);
                    }
                    // Example: with total 500000 and other 50000, scale is 1 and 100000 is
                    // attributed, so 400000 remains; that is over both 100000 and 30% of the
                    // total, so 0.38 MB/s is labelled unknown.
                    double rest = total - Math.Min(total, other * 2 * scale);
                    if (rest > 100000 && rest > total * 0.3) r["unknown"] = Math.Round(rest / 1048576.0, 2);
                } else if (total > 130000) r["unknown"] = Math.Round(total / 1048576.0, 2);
            }
            // The snapshots are replaced even when the reading isn't ready, so the next call has a
            // baseline.
            prev = procs; prevNic = nics; prevTicks = now;
            return r;
        }
    }

    // Close something Sample() just named. Guarded three ways: only names that were
    // actually on the list recently, nothing in the protected set, and graceful
    // first — CloseMainWindow gives it a chance to put the session down properly.
    public static Dictionary<string, object> Stop(string exe) {
        var r = new Dictionary<string, object>();
        r["ok"] = false; r["closed"] = 0;
        long seen;
        lock (gate) {
            if (string.IsNullOrEmpty(exe) || keep.Contains(exe)) return r;
            // A name counts only if Sample() listed it within the last 60 seconds.
            if (!shown.TryGetValue(exe, out seen) || clock.ElapsedMilliseconds - seen > 60000) return r;
        }
        // GetProcessesByName expects the name without its extension.
        string name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe.Substring(0, exe.Length - 4) : exe;
        int mySession = Process.GetCurrentProcess().SessionId;
        int closed = 0;
        List<Process> live = new List<Process>();
        foreach (Process p in Process.GetProcessesByName(name)) {
            // Only processes in this session are kept; the others, and any whose session can't be
            // read, are disposed.
            try { if (p.SessionId == mySession) { live.Add(p); continue; } }
            catch (Exception e) { r["err"] = "session: " + e.Message; }
            p.Dispose();
        }
        // Every window is asked to close first, so the processes shut down in parallel.
        foreach (Process p in live) { try { if (p.MainWindowHandle != IntPtr.Zero) p.CloseMainWindow(); } catch { } }
        // One shared 3-second deadline, so several windows don't each wait 3 seconds.
        long dead = clock.ElapsedMilliseconds + 3000;
        foreach (Process p in live) {
            try {
                // Math.Max keeps the timeout positive once the deadline has passed.
                if (p.MainWindowHandle != IntPtr.Zero) p.WaitForExit((int)Math.Max(1, dead - clock.ElapsedMilliseconds));
                // Whatever hasn't exited is killed, with a further wait of up to 2 seconds.
                if (!p.HasExited) { p.Kill(); p.WaitForExit(2000); }
                if (p.HasExited) closed++;
            } catch (Exception e) { r["err"] = e.GetType().Name + ": " + e.Message; } finally { p.Dispose(); }
        }
        r["found"] = live.Count;
        r["closed"] = closed;
        // ok is true when at least one process exited; err keeps only the last error seen.
        r["ok"] = closed > 0;
        if (closed > 0) {
            var logged = new Dictionary<string, object>(); logged["action"] = "net-stop";
            string title;
            // Logs the cached title when there is one, and the shaved exe name otherwise.
            lock (gate) { logged["name"] = titles.TryGetValue(exe, out title) ? title : name; }
            Engine.AddLog(logged);
        }
        return r;
    }
    /// <summary>
    /// Matched case-insensitively; it also includes the tool's own exe, so it can't stop itself.
    /// </summary>
    private static readonly HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
        "svchost.exe", "explorer.exe", "PiGamerBoost.exe", "msedgewebview2.exe", "MsMpEng.exe",
        "lsass.exe", "services.exe", "csrss.exe", "winlogon.exe", "wininit.exe", "smss.exe",
        "dwm.exe", "System", "Registry", "SearchHost.exe", "StartMenuExperienceHost.exe",
        "RuntimeBroker.exe", "sihost.exe", "ctfmon.exe", "fontdrvhost.exe", "spoolsv.exe",
        "NisSrv.exe", "SecurityHealthService.exe"
    };
    // Names the user has actually been shown, so Stop() can't be pointed at anything
    // that wasn't one of these rows. Checked by age — only recent truth counts.
    private static readonly Dictionary<string, long> shown = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
}
