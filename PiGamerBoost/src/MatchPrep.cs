using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

/// <summary>
/// Boost and game prep run before the ping loop, so the figures below describe the line after prep.
/// Any exception from them aborts the whole call before anything is measured.
/// </summary>
static class MatchPrep {
    // One tap for the whole match setup: boost + quieter plumbing + where the
    // line actually stands. Everything here is boost work, not a new feature.
    public static Dictionary<string, object> Prepare() {
        var r = new Dictionary<string, object>();
        r["gainedMb"] = Engine.Boost("match")["gainedMb"];

        // Same setup the game-start button runs — prepare once, one definition.
        var game = GameMode.Prep();
        r["apps"] = game["apps"];
        r["services"] = game["services"];

        const int count = 10;
        int lost = 0;
        var samples = new List<long>();
        using (var pinger = new Ping()) {
            // Ten pings 200 ms apart, each waiting up to 1 s, block the calling thread for between
            // 2 and 12 s.
            for (int i = 0; i < count; i++) {
                try {
                    var reply = pinger.Send(Engine.Net("1.1.1.1"), 1000);
                    if (reply != null && reply.Status == IPStatus.Success) samples.Add(reply.RoundtripTime); else lost++;
                } catch { lost++; }
                System.Threading.Thread.Sleep(200); // spread out, not a burst of 10
            }
        }
        r["sent"] = count;
        r["lost"] = lost;
        // If every ping is lost, "ping" and "jitter" are missing from the result rather than set
        // to 0.
        if (samples.Count > 0) {
            double sum = 0, jit = 0;
            foreach (var s in samples) sum += s;
            // Jitter is the mean gap between consecutive successful replies, and a lost reply is
            // skipped. For example, 20, 30 and 25 ms give a ping of 25 and a jitter of (10 + 5) /
            // 2 = 7.5, which rounds to 8.
            for (int i = 1; i < samples.Count; i++) jit += Math.Abs(samples[i] - samples[i - 1]);
            r["ping"] = (int)Math.Round(sum / samples.Count);
            r["jitter"] = samples.Count > 1 ? (int)Math.Round(jit / (samples.Count - 1)) : 0;
        }

        // Live hogs only: someone's idle updater isn't a match hazard, it's noise.
        var hogs = new List<object>();
        try {
            object itemsObj;
            if (NetUse.Sample().TryGetValue("items", out itemsObj) && itemsObj is System.Collections.IEnumerable) {
                foreach (var it in (System.Collections.IEnumerable)itemsObj) {
                    var d = it as Dictionary<string, object>;
                    // Sample reports "mbps" in megabytes per second, so this keeps rows at 0.3
                    // MB/s or more. Any failure leaves the list empty instead of failing the prep.
                    if (d != null && Convert.ToDouble(d["mbps"]) >= 0.3) hogs.Add(d);
                }
            }
        } catch { }
        r["hogs"] = hogs;
        r["active"] = GameMode.Manual;
        var logged = new Dictionary<string, object>(); logged["action"] = "match";
        Engine.AddLog(logged);
        return r;
    }

    // The scoreboard is up: put back what the old game had to keep down.
    public static Dictionary<string, object> Finish() {
        // Unprep and the log entry run only while manual game mode is on, so a repeated Finish
        // just returns the state.
        if (GameMode.Manual) {
            GameMode.Unprep();
            var logged = new Dictionary<string, object>(); logged["action"] = "match-end";
            Engine.AddLog(logged);
        }
        return State();
    }

    public static Dictionary<string, object> State() {
        var r = new Dictionary<string, object>();
        r["active"] = GameMode.Manual;
        return r;
    }
}
