/*
 * Keeps one live play record at a time, guarded by a single lock. Begin opens the record, and
 * Sample is called once per tick, with each call counted as one second. Sample adds fps,
 * temperature, load, ping and dip entries. End closes the record, turns its totals into a summary
 * and puts that summary at the head of a JSON history file. Now reads the open record without
 * closing it, All and LatestId read the stored history, and Demo builds a sample summary that is
 * never saved. Sample and Now do nothing until Begin has run, and again after End until the next
 * Begin.
 */
using System;
using System.Collections.Generic;
using Dip = System.Collections.Generic.Dictionary<string, object>;
using System.IO;
using System.Windows.Forms;

// Session history. A "session" counts only the seconds the game is in
// front: minimizing pauses it, and coming back resumes. That keeps several
// sittings under one play session instead of splitting one evening into
// many tiny cards.
static class Sessions
{
    /// <summary>
    /// Serializes access to live and to the history file across Begin, Sample, Now, End and All.
    /// </summary>
    static readonly object gate = new object();
    static Live live;
    static readonly int self = System.Diagnostics.Process.GetCurrentProcess().Id;
    /// <summary>
    /// When this variable is set, Sample and Now treat the game as always in front, so samples are
    /// counted without a foreground window.
    /// </summary>
    static readonly bool testGame = !string.IsNullOrEmpty(
        Environment.GetEnvironmentVariable("PGBOOST_TEST_GAME_DIR"));

    static string FilePath { get { return Path.Combine(Engine.DataDir, "sessions.json"); } }

    /// <summary>
    /// Running totals for one session. Seconds counts every tick, while Front counts only ticks
    /// with the game in front. Line and Heat get one point per 10 front ticks, and the Bucket
    /// fields gather the current 10 ticks.
    /// </summary>
    class Live
    {
        public string Name, GameId;
        public bool Boost;
        public DateTime Start;
        public int Seconds, Front; // wall seconds / seconds the game was in front
        public readonly List<int> Fps = new List<int>();
        public readonly List<int> Line = new List<int>();
        public readonly List<int> Heat = new List<int>();
        public readonly List<Dip> Dips = new List<Dip>();
        public int TempMax, TempN, GpuN, CpuN, RamN, PingN, PingLost, PingSpikes;
        public double TempSum, GpuSum, CpuSum, RamSum, RamMax, PingSum;
        /// <summary>
        /// Starting at -2 makes the first ping reading, even 0, count as new.
        /// </summary>
        public int BucketN, BucketFpsN, BucketTempMax, LastPing = -2;
        public double BucketFps;
        /// <summary>
        /// The previous process snapshot and its Stopwatch timestamp. The counters in a snapshot
        /// are cumulative, so a rate needs two snapshots.
        /// </summary>
        public Dictionary<int, Procs.P> Seen;
        public long SeenAt;
        public double Ema; // recent steady fps
        /// <summary>
        /// Quiet is a countdown of fps ticks during which no new dip may be recorded.
        /// </summary>
        public int EmaN, Quiet;
        public int Hitches, WorstMs;
        /// <summary>
        /// Take starts at -1. A change in the value Fps.Detail returns marks a fresh measurement,
        /// so its hitches are added only once.
        /// </summary>
        public int LastFps = -1, Take = -1;
    }

    /// <summary>
    /// Replaces any open session without saving it.
    /// </summary>
    public static void Begin(string name, string gameId, bool boost)
    {
        lock (gate)
        {
            live = new Live { Name = name, GameId = gameId, Boost = boost, Start = DateTime.UtcNow };
        }
    }

    public static void Sample(double cpu, double gpu, double temp,
                              int ping, double ramPct)
    {
        lock (gate)
        {
            Live s = live;
            if (s == null) return;
            s.Seconds++;

            // Frame timing runs for every game, boosted or not, whenever
            // the agent is elevated.
            int fps = -1;
            // Take starts as s.Take, so bumped stays false when the agent isn't elevated.
            int worst = 0, hitches = 0, take = s.Take;
            if (Engine.IsAdmin)
            {
                Fps.Want();
                fps = Fps.Detail(GameMode.Pids(), out worst, out hitches, out take);
            }
            bool bumped = take != s.Take;
            s.LastFps = fps; // the live card below asks for this between ticks
            s.Take = take;

            // What is the PC doing, so a fps dip can name its cause. Rates
            // come from two process snapshots a few seconds apart.
            string worstName = null, ioName = null;
            double worstCpu = 0, ioMb = 0;
            try
            {
                var now = Procs.Snapshot();
                long t = System.Diagnostics.Stopwatch.GetTimestamp();
                // On the first tick Seen is null, so wall is 0 and no rates are computed. The 0.3
                // s minimum keeps a very short interval from inflating the rates.
                double wall = s.Seen == null
                    ? 0 : (double)(t - s.SeenAt) / System.Diagnostics.Stopwatch.Frequency;
                if (wall > 0.3)
                {
                    var byName = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    var byIo = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in now)
                    {
                        // Ourselves and the game are not "what else is running".
                        if (kv.Key == 0 || kv.Key == self || GameMode.IsGamePid(kv.Key)) continue;
                        Procs.P was;
                        // A pid whose name has changed is treated as a new process and skipped for
                        // this tick.
                        if (s.Seen.TryGetValue(kv.Key, out was) && was.Name == kv.Value.Name)
                        {
                            double burned;
                            byName.TryGetValue(was.Name, out burned);
                            byName[was.Name] = burned + (kv.Value.Cpu - was.Cpu);
                            double moved;
                            byIo.TryGetValue(was.Name, out moved);
                            byIo[was.Name] = moved + (kv.Value.Io - was.Io);
                        }
                    }
                    // Measured against the whole machine: one busy core of a
                    // dual-core counts as 50%.
                    foreach (var kv in byName)
                    {
                        // The divisor treats Cpu as 100 ns ticks. For example, 2e7 ticks over 2 s
                        // on 4 processors gives 2e7 / (2 × 1e7 × 4) × 100 = 25%.
                        double pct = kv.Value / (wall * 1e7 * Environment.ProcessorCount) * 100;
                        if (pct > worstCpu) { worstCpu = pct; worstName = kv.Key; }
                    }
                    foreach (var kv in byIo)
                    {
                        // Bytes moved divided by seconds, then by 1048576, gives MiB per second.
                        double mbs = kv.Value / wall / 1048576;
                        if (mbs > ioMb) { ioMb = mbs; ioName = kv.Key; }
                    }
                }
                // The new snapshot is kept even when rates were skipped. If Snapshot throws, the
                // old one stays and no dip cause can name a process.
                s.Seen = now;
                s.SeenAt = t;
            }
            catch { }

            // Everything below measures the game, so none of it runs while
            // the game is minimized.
            if (!GameMode.InFront() && !testGame) return;
            // Front also serves as the "at" time of a dip.
            s.Front++;
            if (bumped)
            {
                s.Hitches += hitches;
                if (worst > s.WorstMs) s.WorstMs = worst;
            }

            if (fps > 0)
            {
                s.Fps.Add(fps);
                s.BucketFps += fps;
                s.BucketFpsN++;

                // A dip is a second that falls well below the steady rate.
                // A hitch of 100 ms or more counts as a dip too.
                bool dipped = s.EmaN >= 10 && s.Ema >= 30
                              && (fps < s.Ema * 0.6 || (bumped && hitches > 0 && worst >= 100));
                // A dip needs at least 10 steady samples and an Ema of 30 or more. With Ema 100,
                // any second under 60 fps is a dip. Quiet only counts down on ticks with fps, so
                // after a dip four fps ticks pass before the next dip can be recorded.
                if (s.Quiet > 0) s.Quiet--;
                // At most 40 dips are kept per session. Later ones still stay out of Ema.
                if (dipped && s.Quiet == 0 && s.Dips.Count < 40)
                {
                    s.Quiet = 5; // one hitch usually lasts a few seconds
                    var d = new Dip();
                    d["at"] = s.Front;
                    d["from"] = (int)Math.Round(s.Ema);
                    d["to"] = fps;
                    d["ms"] = worst;

                    // The CPU cause needs at least one full processor's share, and never less than
                    // 8%. On 4 processors that means 25%; on 16 processors it is 8%. The causes
                    // are checked in order: CPU, then disk at 25 MiB/s, then heat at 85, then RAM
                    // at 93%.
                    double cores = 100.0 / Environment.ProcessorCount;
                    if (worstName != null && worstCpu >= Math.Max(8, cores))
                    {
                        d["cause"] = "cpu"; d["who"] = Procs.Nice(worstName);
                        d["n"] = (int)Math.Round(worstCpu);
                    }
                    else if (ioName != null && ioMb >= 25)
                    {
                        d["cause"] = "disk"; d["who"] = Procs.Nice(ioName);
                        d["n"] = (int)Math.Round(ioMb);
                    }
                    else if (temp >= 85) { d["cause"] = "heat"; d["n"] = (int)temp; }
                    else if (ramPct >= 93) { d["cause"] = "ram"; d["n"] = (int)ramPct; }
                    else d["cause"] = "game"; // nothing in the system changed
                    s.Dips.Add(d);
                }
                else if (!dipped)
                {
                    // Dipped seconds are left out, so a dip doesn't drag the steady rate down.
                    // That includes dips skipped by Quiet or the cap. The first sample seeds Ema
                    // directly.
                    s.Ema = s.EmaN == 0 ? fps : s.Ema * 0.9 + fps * 0.1;
                    s.EmaN++;
                }
            }
            // A temperature of 0 or below means no reading, so it is left out of the average and
            // the maxima.
            if (temp > 0)
            {
                s.TempSum += temp;
                s.TempN++;
                if (temp > s.TempMax) s.TempMax = (int)temp;
                if (temp > s.BucketTempMax) s.BucketTempMax = (int)temp;
            }
            // A negative GPU value means no reading and is skipped.
            if (gpu >= 0) { s.GpuSum += gpu; s.GpuN++; }
            s.CpuSum += cpu; s.CpuN++;
            s.RamSum += ramPct; s.RamN++;
            if (ramPct > s.RamMax) s.RamMax = ramPct;
            // Ping keeps its last value between polls. A repeated value is taken as the same poll,
            // and 0 counts toward nothing.
            if (ping != s.LastPing || ping == -1)
            {
                // Count each new poll once; -1 is a dropped poll and always counts.
                if (ping > 0)
                {
                    s.PingSum += ping; s.PingN++;
                    if (ping > 150) s.PingSpikes++;
                }
                else if (ping == -1)
                    s.PingLost++;
                s.LastPing = ping;
            }
            // Every 10 front ticks closes one chart point. A bucket with no fps reading records 0.
            if (++s.BucketN >= 10)
            {
                s.Line.Add(s.BucketFpsN > 0 ? (int)Math.Round(s.BucketFps / s.BucketFpsN) : 0);
                s.Heat.Add(s.BucketTempMax);
                s.BucketN = 0; s.BucketFps = 0; s.BucketFpsN = 0; s.BucketTempMax = 0;
            }
        }
    }

    // Summary and how long the current sitting has been running.
    public static Dictionary<string, object> Now()
    {
        lock (gate)
        {
            Live s = live;
            if (s == null) return null;
            var o = new Dictionary<string, object>();
            o["gameId"] = s.GameId;
            o["boost"] = s.Boost;
            o["seconds"] = s.Seconds;
            // This is the current foreground state, not a stored field.
            o["front"] = GameMode.InFront() || testGame;
            o["fps"] = s.LastFps;
            // Percentiles are read from the sorted copy. With 40 samples, fpsLow is index 2 and
            // fpsHigh is index 38.
            if (s.Fps.Count >= 30)
            {
                var sorted = new List<int>(s.Fps); sorted.Sort();
                double sum = 0;
                foreach (int v in sorted) sum += v;
                o["fpsAvg"] = (int)Math.Round(sum / sorted.Count);
                o["fpsLow"] = sorted[(int)(sorted.Count * 0.05)];
                o["fpsHigh"] = sorted[(int)(sorted.Count * 0.95)];
                o["hitches"] = s.Hitches;
            }
            if (s.TempMax > 0) o["tempMax"] = s.TempMax;
            return o;
        }
    }

    /// <summary>
    /// Averages points into max groups with integer division, and returns the same list when it is
    /// already short enough. With 300 points and a max of 120, step is 2.5, so the first group
    /// covers indices 0–1 and the second covers 2–4.
    /// </summary>
    static List<int> Shrink(List<int> points, int max)
    {
        if (points.Count <= max) return points;
        var outp = new List<int>();
        double step = (double)points.Count / max;
        for (int i = 0; i < max; i++)
        {
            int from = (int)(i * step), to = Math.Max(from + 1, (int)((i + 1) * step));
            int sum = 0, n = 0;
            for (int j = from; j < to && j < points.Count; j++) { sum += points[j]; n++; }
            outp.Add(n > 0 ? sum / n : 0);
        }
        return outp;
    }

    public static Dictionary<string, object> End()
    {
        lock (gate)
        {
            Live s = live;
            // Cleared before the length check, so a short session is dropped rather than left
            // open.
            live = null;
            if (s == null || s.Front < 60) return null; // under a minute in front is not a session

            var o = new Dictionary<string, object>();
            // Built from the start time's ticks. LatestId reads it back from the newest entry.
            o["id"] = s.Start.Ticks.ToString();
            o["game"] = s.Name;
            o["gameId"] = s.GameId;
            o["boost"] = s.Boost;
            o["start"] = s.Start.ToString("o");
            // Rounded to the nearest minute but never below 1.
            o["minutes"] = Math.Max(1, (int)Math.Round(s.Seconds / 60.0));
            o["frontMinutes"] = Math.Max(1, (int)Math.Round(s.Front / 60.0));
            o["frontSeconds"] = s.Front;
            if (s.Fps.Count >= 30)
            {
                var sorted = new List<int>(s.Fps); sorted.Sort();
                double sum = 0;
                foreach (int v in sorted) sum += v;
                o["fpsAvg"] = (int)Math.Round(sum / sorted.Count);
                o["fpsLow"] = sorted[(int)(sorted.Count * 0.05)];
                o["fpsHigh"] = sorted[(int)(sorted.Count * 0.95)];
            }
            if (s.TempN > 0) { o["tempMax"] = s.TempMax; o["tempAvg"] = (int)Math.Round(s.TempSum / s.TempN); }
            if (s.GpuN > 0) o["gpuAvg"] = (int)Math.Round(s.GpuSum / s.GpuN);
            if (s.CpuN > 0) o["cpuAvg"] = (int)Math.Round(s.CpuSum / s.CpuN);
            if (s.RamN > 0) { o["ramMax"] = (int)Math.Round(s.RamMax); o["ramAvg"] = (int)Math.Round(s.RamSum / s.RamN); }
            if (s.PingN > 0) o["pingAvg"] = (int)Math.Round(s.PingSum / s.PingN);
            o["pingLost"] = s.PingLost;
            o["pingSpikes"] = s.PingSpikes;
            // Whatever Tune last recorded is attached when it is present.
            var t = Tune.Last;
            if (t != null) o["tune"] = t;
            o["line"] = Shrink(s.Line, 120);
            o["heat"] = Shrink(s.Heat, 120);
            // Hitches and dips are stored only when there are enough fps samples for the
            // percentiles as well.
            if (s.Fps.Count >= 30)
            {
                o["hitches"] = s.Hitches;
                o["worstMs"] = s.WorstMs;
                o["dips"] = s.Dips;
            }

            // The newest session goes first and only 300 are kept. A history that can't be read
            // is left as it is, and that or a failed write still returns the summary.
            List<Dictionary<string, object>> all;
            // A strict read means an unreadable history is never overwritten by a list holding one
            // entry.
            try { all = All(true); }
            catch { return o; }
            all.Insert(0, o);
            // The newest entry is at index 0, so trimming the tail drops the oldest.
            if (all.Count > 300) all.RemoveRange(300, all.Count - 300);
            try
            {
                File.WriteAllText(FilePath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(all));
            }
            catch { }
            return o;
        }
    }

    // `strict` passes a failed read on instead of answering an empty list.
    public static List<Dictionary<string, object>> All(bool strict = false)
    {
        // Shares the lock with End, so a read never overlaps a write from this class.
        lock (gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var r = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(FilePath));
                    // A file that deserializes to null is answered with an empty list.
                    return r ?? new List<Dictionary<string, object>>();
                }
            }
            catch { if (strict) throw; }
            return new List<Dictionary<string, object>>();
        }
    }

    public static string LatestId()
    {
        // Uses the non-strict read, so a missing or unreadable history gives an empty string.
        var all = All();
        return all.Count > 0 ? Convert.ToString(all[0]["id"]) : "";
    }

    // One session with every shape the dashboard can show - what "play a demo"
    // opens. Not stored.
    public static Dictionary<string, object> Demo()
    {
        var o = new Dictionary<string, object>();
        // The fixed seed makes every call produce the same series. Only the start time moves, and
        // it stays 15 minutes before now.
        var rnd = new Random(7);
        var line = new List<int>(); var heat = new List<int>();
        for (int i = 0; i < 90; i++)
        {
            // Points 53 through 57 drop by 34 to draw a visible dip.
            int dip = i > 52 && i < 58 ? 34 : 0;
            line.Add(96 + (int)(Math.Sin(i / 6.0) * 9) + rnd.Next(-5, 6) - dip);
            // Capped at 79 to match the tempMax given below.
            heat.Add(Math.Min(79, 58 + i / 4 + rnd.Next(0, 3)));
        }
        o["id"] = "demo"; o["demo"] = true; o["game"] = "\u0645\u062b\u0627\u0644: \u0644\u0639\u0628\u0629 \u062a\u062c\u0631\u064a\u0628\u064a\u0629"; o["gameId"] = "";
        o["start"] = DateTime.UtcNow.AddMinutes(-15).ToString("o");
        o["minutes"] = 15; o["frontMinutes"] = 15; o["fpsAvg"] = 94; o["fpsLow"] = 61; o["fpsHigh"] = 108;
        o["tempMax"] = 79; o["tempAvg"] = 71; o["gpuAvg"] = 97; o["cpuAvg"] = 46;
        o["ramMax"] = 81; o["ramAvg"] = 74; o["pingAvg"] = 46;
        o["pingLost"] = 0; o["pingSpikes"] = 2;
        o["line"] = line; o["heat"] = heat;
        o["hitches"] = 9; o["worstMs"] = 148;
        var dips = new List<Dip>();
        // The "at" values are front seconds, like recorded dips, and fall inside the 15 minutes.
        foreach (int at in new[] { 180, 530, 555 })
        { var d = new Dip(); d["at"] = at; d["from"] = 96; d["to"] = 41; d["ms"] = 148; d["cause"] = "cpu"; d["who"] = "chrome"; d["n"] = 23; dips.Add(d); }
        { var d = new Dip(); d["at"] = 700; d["from"] = 95; d["to"] = 52; d["ms"] = 96; d["cause"] = "game"; dips.Add(d); }
        o["dips"] = dips;
        return o;
    }
}
