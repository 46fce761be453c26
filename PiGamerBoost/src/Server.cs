/*
 * Serves the app's local browser UI through a small hand-written HTTP/1.1 handler, and supplies
 * GPU temperature readings. Sensors sets up the ADL driver library once, keeping its native
 * context and a reused PM log buffer, and otherwise falls back to running nvidia-smi, reusing the
 * last value between runs. Server.Start binds a loopback listener on a port the OS picks and
 * creates a random token. Each accepted connection then goes to a pool thread running Handle,
 * which parses the request, checks the Host header, and routes to Api (JSON, token in a header),
 * to cover images (token in the query) or to Static files under the UI root. Start must run before
 * Url, Port, Token or the root folder are used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// GPU temperature source where -1 means no reading; all state is static, so setup happens once per
/// process.
/// </summary>
static class Sensors
{
    /// <summary>
    /// AdapterInfoSize is the stride of each adapter record and PmLogSize the length of the PM log
    /// buffer; Read reads the temperature at TemperatureEdge * 8 + 8 = 72 bytes.
    /// </summary>
    const int AdapterInfoSize = 1572, PmLogSize = 2052, TemperatureEdge = 8;

    delegate IntPtr AdlAlloc(int size);
    /// <summary>
    /// The ADL library gets memory through this delegate, which is kept in a static field so it
    /// stays reachable while native code may call it.
    /// </summary>
    static readonly AdlAlloc alloc = size => Marshal.AllocCoTaskMem(size);

    /// <summary>
    /// adl is the native context and pmlog a single buffer reused by every Read; both are created
    /// during the first Amd call and kept.
    /// </summary>
    static IntPtr adl, pmlog;
    static bool amdTried, amdOk;
    /// <summary>
    /// Stays -1 until setup finds an adapter whose Read returns a positive value.
    /// </summary>
    static int adapter = -1;
    static string nvidiaSmi;
    static bool nvidiaTried;
    /// <summary>
    /// Counts Nvidia calls so the tool runs only on every third one; nvidiaLast holds the value
    /// returned in between.
    /// </summary>
    static int nvidiaSkip;
    static double nvidiaLast = -1;

    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Main_Control_Create")]
    static extern int ADL2_Main_Control_Create(AdlAlloc alloc, int connectedOnly, out IntPtr context);
    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Adapter_NumberOfAdapters_Get")]
    static extern int ADL2_Adapter_NumberOfAdapters_Get(IntPtr context, out int count);
    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_Adapter_AdapterInfo_Get")]
    static extern int ADL2_Adapter_AdapterInfo_Get(IntPtr context, IntPtr info, int size);
    [DllImport("atiadlxx.dll", EntryPoint = "ADL2_New_QueryPMLogData_Get")]
    static extern int ADL2_New_QueryPMLogData_Get(IntPtr context, int adapterIndex, IntPtr data);

    /// <summary>قراءة حرارة كرت الشاشة: سائق AMD (ADL) أولاً، وإلا Nvidia.</summary>
    public static double GpuTemp()
    {
        // A result of 0 or -1 from Amd falls through to Nvidia, so a machine with no working ADL
        // setup is read through nvidia-smi.
        var a = Amd();
        return a > 0 ? a : Nvidia();
    }

    /// <summary>
    /// The first call does all setup and marks amdTried, so a failed setup is never tried again;
    /// later calls only Read the chosen adapter.
    /// </summary>
    static double Amd()
    {
        try
        {
            if (!amdTried)
            {
                amdTried = true;
                // Each early return leaves amdOk false, which disables the ADL path for the rest
                // of the process.
                if (!File.Exists(Path.Combine(Environment.SystemDirectory, "atiadlxx.dll"))) return -1;
                if (ADL2_Main_Control_Create(alloc, 1, out adl) != 0) return -1;
                if (ADL2_Adapter_NumberOfAdapters_Get(adl, out var n) != 0 || n <= 0) return -1;
                // info is a temporary array of n records that is freed in finally; pmlog must be
                // allocated first because the loop below calls Read, which writes into it.
                var info = Marshal.AllocCoTaskMem(n * AdapterInfoSize);
                pmlog = Marshal.AllocCoTaskMem(PmLogSize);
                try
                {
                    if (ADL2_Adapter_AdapterInfo_Get(adl, info, n * AdapterInfoSize) != 0) return -1;
                    // Stops at the first adapter that gives a valid temperature; e.g. with n = 3
                    // where only the second one answers, adapter becomes that record's index.
                    for (var i = 0; i < n && adapter < 0; i++)
                    {
                        // The index passed to Read is the int at offset 4 of record i.
                        var a = Marshal.ReadInt32(info, i * AdapterInfoSize + 4);
                        if (Read(a) > 0) adapter = a;
                    }
                }
                finally { Marshal.FreeCoTaskMem(info); }
                amdOk = adapter >= 0;
            }
            // Any exception inside the try also sets amdOk false, so from then on GpuTemp goes
            // straight to Nvidia.
            return amdOk ? Read(adapter) : -1;
        }
        catch { amdOk = false; return -1; }
    }

    /// <summary>
    /// Returns the temperature for one adapter as a double, or -1 when the query fails or the value
    /// is out of range.
    /// </summary>
    static double Read(int index)
    {
        // The shared buffer is zeroed on every call so that values from an earlier read cannot
        // leak into this one.
        for (var i = 0; i < PmLogSize; i += 4) Marshal.WriteInt32(pmlog, i, 0);
        // The first int is set to the buffer size before the query.
        Marshal.WriteInt32(pmlog, 0, PmLogSize);
        if (ADL2_New_QueryPMLogData_Get(adl, index, pmlog) != 0) return -1;
        // A zero int at offset 68 is treated as no data.
        if (Marshal.ReadInt32(pmlog, 68) == 0) return -1;
        var t = Marshal.ReadInt32(pmlog, TemperatureEdge * 8 + 8);
        // Only 1 to 129 is accepted; e.g. 0 or 130 give -1.
        return t > 0 && t < 130 ? t : -1;
    }

    /// <summary>كرت Nvidia: أداة nvidia-smi؛ تشتغل كل 3 عينات لتخفيف الضغط.</summary>
    static double Nvidia()
    {
        try
        {
            // The tool is looked up once in the system directory; if it is missing, nvidiaSmi
            // stays null and every later call returns -1 straight away.
            if (!nvidiaTried)
            {
                nvidiaTried = true;
                var p = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");
                if (File.Exists(p)) nvidiaSmi = p;
            }
            if (nvidiaSmi == null) return -1;
            // The counter is tested before it increments, so calls 0, 3, 6 and so on start the
            // tool and the rest return nvidiaLast, which is -1 until the first run.
            if (nvidiaSkip++ % 3 != 0) return nvidiaLast;
            var psi = new System.Diagnostics.ProcessStartInfo(nvidiaSmi, "--query-gpu=temperature.gpu --format=csv,noheader,nounits")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (var pr = System.Diagnostics.Process.Start(psi))
            {
                // The line is read before waiting; the wait is capped at 1500 ms, and the process
                // is not killed when it runs longer.
                var l = pr.StandardOutput.ReadLine();
                pr.WaitForExit(1500);
                // Blank or non-numeric output, or a value outside 1 to 129, stores -1. Any
                // exception clears nvidiaSmi, which turns this path off for good.
                nvidiaLast = double.TryParse((l ?? "").Trim(), out var t) && t > 0 && t < 130 ? t : -1;
            }
            return nvidiaLast;
        }
        catch { nvidiaSmi = null; return -1; }
    }
}

/// <summary>خادم الواجهة: صفحة داخل الجهاز فقط (127.0.0.1) + رمز عشوائي يمنع المواقع الخبيثة من استدعاء الميزات.</summary>
static class Server
{
    /// <summary>
    /// Both are set by Start and are empty before it runs; Url, the Host check and the token checks
    /// all depend on them.
    /// </summary>
    public static int Port;
    public static string Token;
    /// <summary>
    /// Full path of the UI folder with exactly one trailing separator, so the prefix test in Static
    /// cannot match a sibling folder whose name starts the same way.
    /// </summary>
    static string root;
    static TcpListener listener;

    /// <summary>
    /// Returns at once; requests are accepted on a background thread that does not keep the process
    /// alive.
    /// </summary>
    public static void Start(string uiRoot)
    {
        root = Path.GetFullPath(uiRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // 24 random bytes become 48 lowercase hex characters once BitConverter's dashes are
        // removed.
        var bytes = new byte[24];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        // Port 0 lets the OS choose a free port, which is only known after listener.Start, so Port
        // is read afterwards.
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(() =>
        {
            while (true)
            {
                // Each connection is handled on the thread pool; if Accept throws, the loop pauses
                // 50 ms and keeps accepting.
                try { var c = listener.AcceptTcpClient(); ThreadPool.QueueUserWorkItem(Handle, c); }
                catch { Thread.Sleep(50); }
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Opening page address; the token travels in the query so the page can pass it on to the API
    /// calls.
    /// </summary>
    public static string Url { get { return "http://127.0.0.1:" + Port + "/?t=" + Token; } }

    /// <summary>
    /// Whitelist of servable extensions, matched case-insensitively; a file with any other
    /// extension gets 404 even if it exists.
    /// </summary>
    static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        {".html","text/html; charset=utf-8"},{".css","text/css; charset=utf-8"},{".js","application/javascript; charset=utf-8"},
        {".png","image/png"},{".webp","image/webp"},{".jpg","image/jpeg"},{".svg","image/svg+xml"},{".woff2","font/woff2"},{".ico","image/x-icon"}
    };

    /// <summary>
    /// Handles one request per connection; the client is disposed on exit, and any exception ends
    /// the connection without a response.
    /// </summary>
    static void Handle(object o)
    {
        using (var client = (TcpClient)o)
        {
            try
            {
                // 5-second send and receive timeouts keep a stalled client from holding a pool
                // thread forever.
                client.ReceiveTimeout = 5000; client.SendTimeout = 5000;
                var stream = client.GetStream();
                // The whole header block must fit in 16384 bytes; if no blank line is found before
                // the buffer fills or the peer closes, nothing is sent.
                var buf = new byte[16384];
                int n = 0, headerEnd = -1;
                while (n < buf.Length && headerEnd < 0)
                {
                    int r = stream.Read(buf, n, buf.Length - n);
                    if (r <= 0) break;
                    n += r;
                    // headerEnd marks the first byte of the CRLF CRLF pair, so the body starts at
                    // headerEnd + 4.
                    for (var i = 3; i < n; i++)
                        if (buf[i - 3] == 13 && buf[i - 2] == 10 && buf[i - 1] == 13 && buf[i] == 10) { headerEnd = i - 3; break; }
                }
                if (headerEnd < 0) return;
                // Request line plus header lines; header names are matched case-insensitively and
                // a repeated header keeps its last value.
                var head = Encoding.ASCII.GetString(buf, 0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var first = head[0].Split(' ');
                if (first.Length < 2) return;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var i = 1; i < head.Length; i++)
                {
                    var p = head[i].IndexOf(':');
                    if (p > 0) headers[head[i].Substring(0, p).Trim()] = head[i].Substring(p + 1).Trim();
                }
                if (!headers.TryGetValue("Host", out var h) || h != "127.0.0.1:" + Port) { Send(stream, 403, "text/plain", "forbidden"); return; }
                var len = 0;
                // If Content-Length is missing or not a number, len stays 0 and any body is
                // ignored.
                if (headers.TryGetValue("Content-Length", out var cl)) int.TryParse(cl, out len);
                // The size limit is checked on the raw target, so only targets starting with
                // /api/share? get the 8,500,000-byte limit; everything else is capped at 65536.
                if (len < 0 || len > (first[1].StartsWith("/api/share?") ? 8_500_000 : 65536)) { Send(stream, 413, "text/plain", "too large"); return; }
                var body = new byte[len];
                // Body bytes that came in with the headers are copied first, then the rest is
                // read; a peer that closes early gets no response.
                var have = Math.Min(len, n - (headerEnd + 4));
                Buffer.BlockCopy(buf, headerEnd + 4, body, 0, have);
                while (have < len)
                {
                    int r = stream.Read(body, have, len - have);
                    if (r <= 0) return;
                    have += r;
                }
                var path = first[1];
                var q = "";
                var qi = path.IndexOf('?');
                // The path is cut at the first '?'.
                if (qi >= 0) { q = path.Substring(qi + 1); path = path.Substring(0, qi); }
                var qs = new Dictionary<string, string>();
                // Only values are percent-decoded; keys are used as written, pairs without '=' or
                // with an empty key are skipped, and a repeated key keeps its last value.
                foreach (var kv in q.Split('&'))
                {
                    var e = kv.IndexOf('=');
                    if (e > 0) qs[kv.Substring(0, e)] = Uri.UnescapeDataString(kv.Substring(e + 1));
                }

                if (path.StartsWith("/api/"))
                {
                    // API calls need the token in the X-Boost-Token header; the JSON body is
                    // decoded from UTF-8.
                    if (!headers.TryGetValue("X-Boost-Token", out var t) || t != Token) { Send(stream, 403, "text/plain", "forbidden"); return; }
                    Api(stream, first[0], path, Encoding.UTF8.GetString(body), qs);
                }
                else if (path == "/cover")
                {
                    string id;
                    // Cover images take the token from the t query parameter and need an id.
                    if (!qs.TryGetValue("t", out var t) || t != Token || !qs.TryGetValue("id", out id))
                    { Send(stream, 403, "text/plain", "forbidden"); return; }
                    var g = Games.Find(id);
                    // 404 when the game or its cover file is missing; the bytes are always
                    // labelled image/jpeg.
                    if (g == null || g.CoverPath == null || !File.Exists(g.CoverPath)) { Send(stream, 404, "text/plain", "none"); return; }
                    Send(stream, 200, "image/jpeg", File.ReadAllBytes(g.CoverPath));
                }
                else Static(stream, path);
            }
            catch { }
        }
    }

    /// <summary>
    /// Picks the handler by exact method and path; an unknown route or wrong method leaves result
    /// null and gets 404. A malformed JSON body throws, and Handle's catch closes the connection
    /// without a response.
    /// </summary>
    static void Api(Stream s, string method, string path, string body, Dictionary<string, string> qs)
    {
        var json = new JavaScriptSerializer();
        object result = null;
        // Each handler's return value is serialized as-is; many POST routes just answer ok true
        // once the action has been queued.
        if (method == "GET" && path == "/api/stats") result = Engine.Stats();
        else if (method == "GET" && path == "/api/sys") result = Engine.Sys();
        else if (method == "GET" && path == "/api/log") result = Engine.Log();
        else if (method == "GET" && path == "/api/dns") result = Dns.Measure();
        else if (method == "POST" && path == "/api/boost") result = Engine.Boost("app");
        else if (method == "POST" && path == "/api/elevate") result = new Dictionary<string, object> { { "ok", Program.RestartAsAdmin() } };
        else if (method == "GET" && path == "/api/games")
        {
            // sizeGb divides by 2^30 and rounds to one decimal; e.g. 5368709120 bytes gives 5.0.
            var list = new List<Dictionary<string, object>>();
            foreach (var g in Games.All())
                list.Add(new Dictionary<string, object> { { "id", g.Id }, { "name", g.Name }, { "store", g.Store },
                    { "sizeGb", Math.Round(g.SizeBytes / 1073741824.0, 1) }, { "cover", g.CoverPath != null },
                    { "coverUrl", g.CoverUrl ?? "" }, { "boost", !GamePrefs.NoBoost(g.Id) } });
            result = list;
        }
        else if (method == "POST" && path == "/api/launch")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object id;
            // ok is false when the body has no id; otherwise it is whatever Games.Launch returns.
            result = new Dictionary<string, object> { { "ok", o != null && o.TryGetValue("id", out id) && Games.Launch(Convert.ToString(id)) } };
        }
        else if (method == "GET" && path == "/api/translate") result = Translator.State();
        else if (method == "POST" && path == "/api/translate/region") { Translator.PickSoon(); result = new Dictionary<string, object> { { "ok", true } }; }
        else if (method == "POST" && path == "/api/translate/find") { Translator.FindSoon(); result = new Dictionary<string, object> { { "ok", true } }; }
        else if (method == "POST" && path == "/api/translate/screen")
        {
            var o = string.IsNullOrEmpty(body) ? null : json.Deserialize<Dictionary<string, object>>(body);
            object outp;
            // The out field is used only when Engine.Dev is set; otherwise ScreenSoon gets null.
            Translator.ScreenSoon(Engine.Dev && o != null && o.TryGetValue("out", out outp) ? Convert.ToString(outp) : null);
            result = new Dictionary<string, object> { { "ok", true } };
        }
        else if (method == "POST" && path == "/api/translate/chatregion") { Translator.ChatPickSoon(); result = new Dictionary<string, object> { { "ok", true } }; }
        else if (Engine.Dev && method == "POST" && path == "/api/translate/chat") { Translator.ChatSoon(); result = new Dictionary<string, object> { { "ok", true } }; }
        else if (method == "POST" && path == "/api/translate/reply")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object t;
            Translator.ReplySoon(o != null && o.TryGetValue("text", out t) ? Convert.ToString(t) : "");
            result = new Dictionary<string, object> { { "ok", true } };
        }
        else if (method == "POST" && path == "/api/translate/auto")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object b;
            // Only a JSON boolean turns it on; a missing field or a string like "true" passes
            // false.
            Translator.AutoSoon(o != null && o.TryGetValue("on", out b) && b is bool && (bool)b);
            result = new Dictionary<string, object> { { "ok", true } };
        }
        else if (method == "POST" && path == "/api/translate/try")
        {
            var o = string.IsNullOrEmpty(body) ? null : json.Deserialize<Dictionary<string, object>>(body);
            object t, g;
            // A missing text becomes an empty string and a missing game becomes null.
            result = Translator.Try(o != null && o.TryGetValue("text", out t) ? Convert.ToString(t) : "", o != null && o.TryGetValue("game", out g) ? Convert.ToString(g) : null);
        }
        else if (method == "POST" && path == "/api/translate/test")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object f, outp;
            result = Translator.Test(o != null && o.TryGetValue("file", out f) ? Convert.ToString(f) : "", o != null && o.TryGetValue("out", out outp) ? Convert.ToString(outp) : "");
        }
        else if (method == "GET" && path == "/api/arabic") result = Arabize.State(qs.TryGetValue("id", out var arId) ? arId : "");
        else if (method == "POST" && (path == "/api/arabic/install" || path == "/api/arabic/remove" || path == "/api/arabic/community"))
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            var id = o != null && o.TryGetValue("id", out var arg) ? Convert.ToString(arg) : "";
            result = path == "/api/arabic/install" ? Arabize.Install(id) : path == "/api/arabic/remove" ? Arabize.Remove(id) : Arabize.Community(id);
        }
        else if (method == "POST" && path == "/api/game/boost")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object id, on;
            // The id must be non-empty and on must be a JSON boolean; if either check fails
            // nothing is saved and ok is false.
            var ok = o != null && o.TryGetValue("id", out id) && o.TryGetValue("on", out on) && on is bool && Convert.ToString(id).Length > 0;
            if (ok) GamePrefs.SetBoost(Convert.ToString(o["id"]), (bool)o["on"]);
            result = new Dictionary<string, object> { { "ok", ok } };
        }
        else if (method == "GET" && path == "/api/update") result = Update.State();
        else if (method == "POST" && path == "/api/update/check") result = Update.Check() ?? Update.State();
        else if (method == "POST" && path == "/api/update/apply") result = new Dictionary<string, object> { { "result", Update.Apply() } };
        else if (method == "GET" && path == "/api/settings") result = Settings.All();
        else if (method == "POST" && path == "/api/settings") result = Settings.Update(json.Deserialize<Dictionary<string, object>>(body));
        else if (method == "GET" && path == "/api/clean") result = Cleaner.Scan();
        else if (method == "GET" && path == "/api/disks") result = Cleaner.Disks();
        else if (method == "POST" && path == "/api/clean")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            var ids = new List<string>();
            // ids must be a JSON array, and each element is turned into a string; anything else
            // leaves the list empty.
            if (o != null && o.TryGetValue("ids", out var v) && v is System.Collections.IEnumerable e)
                foreach (var x in e) ids.Add(Convert.ToString(x));
            result = Cleaner.Clean(ids);
        }
        else if (method == "GET" && path == "/api/health") result = Health.Check();
        else if (method == "GET" && path == "/api/netuse") result = NetUse.Sample();
        else if (method == "POST" && path == "/api/netuse/stop")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object exe;
            result = NetUse.Stop(o != null && o.TryGetValue("exe", out exe) ? Convert.ToString(exe) : "");
        }
        else if (method == "POST" && path == "/api/dns")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            // An undo key with any value takes priority over id.
            if (o != null && o.ContainsKey("undo")) result = Dns.Undo();
            else { object id; result = Dns.Set(o != null && o.TryGetValue("id", out id) ? Convert.ToString(id) : ""); }
        }
        else if (method == "GET" && path == "/api/canrun/search") result = CanRun.Search(qs.TryGetValue("q", out var q) ? q : "");
        else if (method == "GET" && path == "/api/canrun") result = CanRun.Check(qs.TryGetValue("appid", out var aid) ? aid : "");
        else if (method == "GET" && path == "/api/startup") result = Startup.List();
        else if (method == "POST" && (path == "/api/startup" || path == "/api/link"))
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object id, en;
            // A body that is not a JSON object gives ok false; /api/link passes key to Health.Open
            // and /api/startup needs id plus a boolean enabled.
            result = o == null ? new Dictionary<string, object> { { "ok", false } }
                : path == "/api/link" ? new Dictionary<string, object> { { "ok", o.TryGetValue("key", out var k) && Health.Open(Convert.ToString(k)) } }
                : new Dictionary<string, object> { { "ok", o.TryGetValue("id", out id) && o.TryGetValue("enabled", out en) && en is bool && Startup.Set(Convert.ToString(id), (bool)en) } };
        }
        else if (method == "GET" && path == "/api/store") result = Store.Products();
        else if (method == "POST" && path == "/api/open")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object u;
            result = new Dictionary<string, object> { { "ok", o != null && o.TryGetValue("url", out u) && Store.Open(Convert.ToString(u)) } };
        }
        else if (method == "GET" && path == "/api/account") result = Account.State(qs.ContainsKey("fresh"));
        else if (method == "POST" && path == "/api/account/start") result = Account.Start();
        else if (method == "POST" && (path == "/api/account/cancel" || path == "/api/account/unlink")) { if (path == "/api/account/cancel") Account.Cancel(); else Account.Unlink(); result = Account.State(false); }
        else if (method == "POST" && path == "/api/shop") { var o = json.Deserialize<Dictionary<string, object>>(body); object u; result = new Dictionary<string, object> { { "ok", o != null && o.TryGetValue("url", out u) && Program.OpenShop(Convert.ToString(u)) } }; }
        else if (method == "GET" && path == "/api/netdeep") result = NetDeep.Run();
        else if (method == "GET" && path == "/api/match") result = MatchPrep.State();
        else if (method == "POST" && path == "/api/match") result = MatchPrep.Prepare();
        else if (method == "POST" && path == "/api/match/undo") result = MatchPrep.Finish();
        else if (method == "GET" && path == "/api/sessions") result = new Dictionary<string, object> { { "items", Sessions.All() }, { "admin", Engine.IsAdmin } };
        else if (method == "GET" && path == "/api/sessions/demo") result = Sessions.Demo();
        else if (method == "POST" && path == "/api/share")
        {
            string fn;
            object file = null;
            // The body is raw base64 rather than JSON; a decode or save failure is swallowed and
            // reported as ok false with an empty file.
            try { file = Program.SavePicture(Convert.FromBase64String(body), qs.TryGetValue("name", out fn) ? fn : ""); } catch { }
            result = new Dictionary<string, object> { { "ok", file != null }, { "file", file ?? "" } };
        }
        else if (method == "POST" && path == "/api/share/show")
        {
            var o = json.Deserialize<Dictionary<string, object>>(body);
            object f;
            if (o != null && o.TryGetValue("file", out f)) Program.ShowInFolder(Convert.ToString(f));
            result = new Dictionary<string, object> { { "ok", true } };
        }
        else if (method == "GET" && path == "/api/usage")
        {
            int d;
            // days must be an integer from 0 to 400; missing or invalid input, or e.g. 500, falls
            // back to 1.
            if (!qs.TryGetValue("days", out var ds) || !int.TryParse(ds, out d) || d < 0 || d > 400) d = 1;
            result = Traffic.Usage(d);
        }
        else if (method == "POST" && path == "/api/quit") { Program.QuitSoon(); result = new Dictionary<string, object> { { "ok", true } }; }
        else if (method == "GET" && path == "/api/fps") { Fps.Want(); result = new Dictionary<string, object> { { "state", Fps.State }, { "admin", Engine.IsAdmin }, { "top", Fps.Top() } }; }
        else if (method == "POST" && path == "/api/overlay/preview") { Program.PreviewHud(); result = new Dictionary<string, object> { { "ok", true } }; }
        else if (method == "POST" && path == "/api/notify/test") { Program.Balloon("ده شكل إشعارات البرنامج"); result = new Dictionary<string, object> { { "ok", true } }; }
        // Null also covers a handler that itself returned null, which also gets 404.
        if (result == null) { Send(s, 404, "text/plain", "not found"); return; }
        Send(s, 200, "application/json; charset=utf-8", json.Serialize(result));
    }

    /// <summary>
    /// Serves a file from the UI folder, or 404 when the path leaves the folder, the file is
    /// missing or its extension is not in Mime.
    /// </summary>
    static void Static(Stream s, string path)
    {
        if (path == "/") path = "/index.html";
        // The path is percent-decoded, its leading slashes are removed and the rest is resolved
        // against root; e.g. /css/app.css maps to root/css/app.css, and /../x resolves outside
        // root.
        var full = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/').Replace('/', Path.DirectorySeparatorChar)));
        string type;
        // The prefix test is case-insensitive, to match Windows paths.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full) ||
            !Mime.TryGetValue(Path.GetExtension(full), out type)) { Send(s, 404, "text/plain", "not found"); return; }
        Send(s, 200, type, File.ReadAllBytes(full));
    }

    /// <summary>
    /// Text bodies are sent as UTF-8, so Content-Length counts bytes, not characters.
    /// </summary>
    static void Send(Stream s, int code, string type, string body)
    {
        Send(s, code, type, Encoding.UTF8.GetBytes(body));
    }

    static void Send(Stream s, int code, string type, byte[] body)
    {
        // Only 200, 404 and 403 have reason phrases; 413 goes out as Error.
        var status = code == 200 ? "OK" : code == 404 ? "Not Found" : code == 403 ? "Forbidden" : "Error";
        // Every response carries no-store, nosniff and Connection: close, which fits the
        // one-request-per-connection model in Handle.
        var hdr = Encoding.ASCII.GetBytes(
            "HTTP/1.1 " + code + " " + status + "\r\nContent-Type: " + type +
            "\r\nContent-Length: " + body.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
        s.Write(hdr, 0, hdr.Length);
        s.Write(body, 0, body.Length);
    }
}
