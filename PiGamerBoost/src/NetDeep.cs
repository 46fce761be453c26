using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

static class NetDeep {
    // End-to-end RTT to the gateway (lowest-hop truth: radio + LAN) and to Cloudflare.
    // Enough samples that a small loss rate still shows up.
    private static Dictionary<string, object> Pings(string host, int count) {
        // This uses the same arithmetic as MatchPrep. With 15 samples, each taking 150 ms plus up
        // to a 1 s timeout, a dead host costs about 17 s. If all samples are lost, "ping" and
        // "jitter" are absent.
        var r = new Dictionary<string, object>();
        int lost = 0;
        var samples = new List<long>();
        using (var pinger = new Ping()) {
            for (int i = 0; i < count; i++) {
                try {
                    var reply = pinger.Send(host, 1000);
                    if (reply != null && reply.Status == IPStatus.Success) samples.Add(reply.RoundtripTime); else lost++;
                } catch { lost++; }
                Thread.Sleep(150);
            }
        }
        r["sent"] = count;
        r["lost"] = lost;
        if (samples.Count > 0) {
            double sum = 0, jit = 0;
            foreach (var s in samples) sum += s;
            for (int i = 1; i < samples.Count; i++) jit += Math.Abs(samples[i] - samples[i - 1]);
            r["ping"] = (int)Math.Round(sum / samples.Count);
            r["jitter"] = samples.Count > 1 ? (int)Math.Round(jit / (samples.Count - 1)) : 0;
        }
        return r;
    }

    // Cloud region endpoints near this market — game endpoints change, these don't.
    // Each answers "which way do I go".
    private static readonly string[][] Centres = {
        new[] { "البحرين", "dynamodb.me-south-1.amazonaws.com" },
        new[] { "الإمارات", "dynamodb.me-central-1.amazonaws.com" },
        new[] { "ميلانو", "dynamodb.eu-south-1.amazonaws.com" },
        new[] { "فرانكفورت", "dynamodb.eu-central-1.amazonaws.com" },
        new[] { "باريس", "dynamodb.eu-west-3.amazonaws.com" },
        new[] { "لندن", "dynamodb.eu-west-2.amazonaws.com" }
    };
    private static readonly object gate = new object();

    // Time to the HTTPS port, not to an ICMP echo (which their servers won't answer).
    // DNS and connect are separate so a dead resolver can't blame the edge; the best
    // of three so one scheduling hiccup can't.
    private static int Reach(string host) {
        try {
            IPAddress ip = null;
            foreach (var a in System.Net.Dns.GetHostAddresses(Engine.Net(host))) {
                if (a.AddressFamily == AddressFamily.InterNetwork) { ip = a; break; }
            }
            // Only IPv4 addresses are tried, so a host that resolves to IPv6 alone returns -1.
            if (ip == null) return -1;
            long best = -1;
            // The stopwatch starts after DNS, so lookup time is never counted. Each attempt waits
            // up to 1.5 s. A failed attempt is ignored, and -1 is returned only when all three
            // fail.
            for (int i = 0; i < 3; i++) {
                using (var sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
                    var sw = Stopwatch.StartNew();
                    var ar = sock.BeginConnect(ip, 443, null, null);
                    if (ar.AsyncWaitHandle.WaitOne(1500) && sock.Connected) {
                        long ms = sw.ElapsedMilliseconds;
                        if (best < 0 || ms < best) best = ms;
                    }
                }
            }
            return (int)best;
        } catch { return -1; }
    }

    // Wi-Fi signal and band/channel from the system tool — the numbers that say why
    // the air is poor, which no per-adapter counter can. Read once; it's not live data.
    private static void Wifi(Dictionary<string, object> link) {
        try {
            var psi = new ProcessStartInfo("netsh.exe", "wlan show interfaces") {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true
            };
            string text;
            using (var p = Process.Start(psi)) { text = p.StandardOutput.ReadToEnd(); p.WaitForExit(3000); }
            // The first "NN%" anywhere in the output is taken as the signal. The channel line is
            // matched under either its English or its Arabic label.
            var m = System.Text.RegularExpressions.Regex.Match(text, @":\s*(\d{1,3})%");
            if (m.Success) link["signal"] = int.Parse(m.Groups[1].Value);
            var m2 = System.Text.RegularExpressions.Regex.Match(text, @"^\s*(Channel|القناة)\s*:\s*(\d{1,3})\s*$",
                System.Text.RegularExpressions.RegexOptions.Multiline);
            if (m2.Success) {
                int ch = int.Parse(m2.Groups[2].Value);
                link["channel"] = ch;
                // Channel 14 and below is reported as "2.4", and anything higher as "5". For
                // example, channel 36 gives "5".
                link["band"] = ch <= 14 ? "2.4" : "5";
            }
        } catch { }
    }

    public static Dictionary<string, object> Run() {
        // gate serialises scans, so a second caller waits for the whole of the first scan.
        lock (gate) {
            var r = new Dictionary<string, object>();
            // Where the line stands first — it's fast, and remote reach can sit out
            // its full timeouts below. Wi-Fi signal is added inside, when applicable.
            var link = new Dictionary<string, object>();
            string gateway = null;
            NetworkInterface card = Dns.Card();
            if (card != null) {
                bool wifi = card.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
                link["wifi"] = wifi;
                // Speed is in bits per second, so 866700000 becomes 867.
                link["mbps"] = card.Speed > 0 ? Math.Round(card.Speed / 1000000.0) : 0;
                foreach (var g in card.GetIPProperties().GatewayAddresses) {
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) { gateway = g.Address.ToString(); break; }
                }
                if (wifi) Wifi(link);
            }
            r["link"] = link;

            // Nothing may hang the scan: each sequence gets its own bounded clock, so
            // a dark resolver costs the reach section ~7s instead of freezing the page.
            Dictionary<string, object> home = null, world = null;
            int[] centres = new int[Centres.Length];
            var workers = new List<Thread>();
            if (gateway != null) workers.Add(new Thread(() => { home = Pings(gateway, 15); }));
            workers.Add(new Thread(() => { world = Pings(Engine.Net("1.1.1.1"), 15); }));
            for (int i = 0; i < Centres.Length; i++) { int k = i; workers.Add(new Thread(() => { centres[k] = Reach(Centres[k][1]); })); }
            foreach (var t in workers) { t.IsBackground = true; t.Start(); }
            // Joins run one after another, each waiting up to 12 s. Background threads left
            // running can't keep the process alive. An unfinished ping leaves "home" or "world"
            // out of the result. An unfinished Reach leaves its slot at 0, while -1 marks a failed
            // reach.
            foreach (var t in workers) t.Join(12000);
            if (home != null) r["home"] = home;
            if (world != null) r["world"] = world;
            var list = new List<object>();
            for (int i = 0; i < Centres.Length; i++) {
                var c = new Dictionary<string, object>();
                c["name"] = Centres[i][0];
                c["ms"] = centres[i];
                list.Add(c);
            }
            r["centres"] = list;
            return r;
        }
    }
}
