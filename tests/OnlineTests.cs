using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

// The online parts through the program's routes, against the stand-ins (stubs/service.py,
// stubs/steam.py) started here on free ports, so another run's on 8731/8732 can't answer instead:
// one App for most jobs, with a test game, a copy of the Arabic patch folder, an Epic manifest,
// 3-second tickets, a cap of 8 and an update announced with a wrong sha256; the update that
// restarts the program and the run without a service have their own.
public class OnlineTests : IClassFixture<OnlineTests.Box>
{
    public class Box : IDisposable
    {
        public readonly App App;
        public readonly string Root, Game, Patch, EpicItem;
        readonly Stub service, steam;

        public Box()
        {
            Root = Path.Combine(Path.GetTempPath(), "pgb-online-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Game = Path.Combine(Root, "game");
            Directory.CreateDirectory(Path.Combine(Game, "data"));
            // The original contents the patch replaces; the backup and the removal are both
            // checked against them.
            File.WriteAllText(Path.Combine(Game, "data", "strings.txt"), "title=Game\nstart=Start\n");
            File.WriteAllText(Path.Combine(Game, "game.cfg"), "fps=60\n");
            Patch = Path.Combine(Root, "arabic", "test_game");
            foreach (var f in Directory.GetFiles(Path.Combine(App.Root, "stubs", "arabic", "test_game"), "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Patch, f.Substring(Path.Combine(App.Root, "stubs", "arabic", "test_game").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            // Epic's launcher folder (CommonApplicationData; /usr/share under Mono) with one game.
            var epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
            Directory.CreateDirectory(epic);
            Directory.CreateDirectory(Path.Combine(Root, "hk"));
            EpicItem = Path.Combine(epic, Path.GetFileName(Root) + ".item");
            File.WriteAllText(EpicItem, "{\"DisplayName\": \"Hollow Knight\", \"AppName\": \"HollowTest\", \"InstallSize\": 9000000000, \"InstallLocation\": \"" + Path.Combine(Root, "hk") + "\"}");
            File.Copy(App.Exe, Path.Combine(Root, "upd.exe"));
            // The cap of 8 and 3-second tickets are what the account, cap and ticket tests count
            // on.
            service = new Stub("service.py", new Dictionary<string, string> {
                { "PGBOOST_STUB_ARABIC", Path.Combine(Root, "arabic") }, { "PGBOOST_STUB_CAP", "8" }, { "PGBOOST_STUB_TICKET_SECONDS", "3" },
                { "PGBOOST_STUB_UPDATE", Path.Combine(Root, "upd.exe") }, { "PGBOOST_STUB_UPDATE_SHA", new string('0', 64) } });
            steam = new Stub("steam.py", null);
            App = new App(new Dictionary<string, string> { { "PGBOOST_TEST_GAME_DIR", Game }, { "PGBOOST_API", service.Url }, { "PGBOOST_STEAM", steam.Url } });
        }

        public void Dispose()
        {
            App.Dispose();
            service.Dispose();
            steam.Dispose();
            // The loop below climbs from Manifests through Data and EpicGamesLauncher to Epic,
            // deleting without recursion; a folder still holding anything throws, and the break
            // keeps it and its parents.
            try { File.Delete(EpicItem); } catch { }
            // Only the folders this made, when nothing else is left in them.
            for (var d = Path.GetDirectoryName(EpicItem); d.Contains("Epic"); d = Path.GetDirectoryName(d))
                try { Directory.Delete(d); } catch { break; }
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    /// <summary>A stand-in from stubs/ on a free port, with its knobs.</summary>
    public sealed class Stub : IDisposable
    {
        public readonly string Url;
        readonly System.Diagnostics.Process proc;

        public Stub(string file, Dictionary<string, string> env)
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var psi = new System.Diagnostics.ProcessStartInfo("python3", Path.Combine(App.Root, "stubs", file) + " " + port) { UseShellExecute = false };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            proc = System.Diagnostics.Process.Start(psi);
            Url = "http://127.0.0.1:" + port;
            // Holds the constructor in App.Until, with a limit of 10, until a TCP connect to the
            // port succeeds.
            App.Until(() => { try { using (new System.Net.Sockets.TcpClient("127.0.0.1", port)) return true; } catch { return false; } }, 10);
        }

        public void Dispose() { try { proc.Kill(); proc.WaitForExit(2000); } catch { } }
    }

    readonly Box box;
    App app { get { return box.App; } }
    public OnlineTests(Box b) { box = b; }


    // The button on the stand-in's page: a form posting the code back.
    static void Approve(string url)
    {
        // The part before '?' is the form's target and the part after it the body: a link ending
        // in /approve?code=abc posts code=abc to .../approve. A URL without '?' makes Substring
        // throw.
        var req = (HttpWebRequest)WebRequest.Create(url.Substring(0, url.IndexOf('?')));
        req.Method = "POST"; req.Proxy = null; req.ContentType = "application/x-www-form-urlencoded";
        var b = Encoding.ASCII.GetBytes(url.Substring(url.IndexOf('?') + 1));
        using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        using (req.GetResponse()) { }
    }

    /// <summary>A new account (the stand-in's are per sign-in), with its first ticket.</summary>
    void Link()
    {
        app.Post("/api/account/unlink");
        string url = app.Post("/api/account/start")["url"];
        Approve(url);
        App.Until(() => app.Get("/api/account")["linked"], 10);
        Ticket();
    }

    // Tickets live 3 s here; the dashboard's account call renews one that ends within 2 minutes.
    void Ticket() { app.Get("/api/account"); Thread.Sleep(700); }

    static double D(object o) { return Convert.ToDouble(o); }
    /// <summary>
    /// Latin: some lowercase ASCII letter and nothing from the Arabic block U+0600–U+06FF; Arabic
    /// below: some Arabic-block character and no ASCII letter of either case.
    /// </summary>
    static bool Latin(string s) { return s.Any(c => c >= 'a' && c <= 'z') && !s.Any(c => c >= 0x600 && c <= 0x6FF); }
    static bool Arabic(string s) { return s.Any(c => c >= 0x600 && c <= 0x6FF) && !s.Any(c => c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z'); }

    [Fact]
    public void AccountLinksThroughThePageAndUnlinks()
    {
        app.Post("/api/account/unlink");
        var pending = app.Post("/api/account/start");
        Assert.False(pending["linked"]);
        string url = pending["url"];
        App.Until(() => app.Opened().Contains(url), 5);               // the page went to the browser
        Approve(url);
        App.Until(() => app.Get("/api/account")["linked"], 10);
        var st = app.Get("/api/account?fresh=1");
        Assert.StartsWith("player-", (string)st["name"]);
        Assert.Equal("free", st["plan"]);
        Assert.Equal(8, st["cap"]);
        Assert.Null(st["code"]);
        Assert.False(app.Post("/api/account/unlink")["linked"]);

        // A cancelled link stays unlinked even when the page is approved afterwards.
        url = app.Post("/api/account/start")["url"];
        // While a sign-in is pending the account route shows its code; cancel clears it.
        Assert.NotNull(app.Get("/api/account")["code"]);
        Assert.Null(app.Post("/api/account/cancel")["code"]);
        Approve(url);
        Thread.Sleep(4500);
        Assert.False(app.Get("/api/account")["linked"]);
    }

    [Fact]
    public void TranslationStreamsRemembersRepliesAndStopsAtTheCap()
    {
        Link();
        var r = app.Post("/api/translate/try", new { text = "Hello there, friend.\nGo north!", game = "Skyrim" });
        Assert.True(r["ok"]);
        Assert.Equal("fast", r["road"]);
        string text = r["text"];
        // Two input lines give two Arabic lines; the timing check below wants ms minus firstMs of
        // 300 or more.
        Assert.Equal(2, text.Split('\n').Length);
        Assert.True(Arabic(text), text);
        // The answer came in pieces: the first well before the whole.
        Assert.True(r["firstMs"] >= 0 && r["ms"] - r["firstMs"] >= 300, "first " + r["firstMs"] + " of " + r["ms"]);

        // The same words otherwise written are in the game's memory at the service.
        int before = app.Get("/api/translate")["fromMemory"];
        // Case, punctuation and the line break differ, yet Skyrim's memory at the service must
        // give the same text, and fromMemory rises by one.
        r = app.Post("/api/translate/try", new { text = "hello THERE friend - go north", game = "Skyrim" });
        Assert.Equal("memory", r["road"]);
        Assert.Equal(text, r["text"]);
        Assert.Equal(before + 1, app.Get("/api/translate")["fromMemory"]);

        Ticket();
        // The reply note appears later, so it is polled until not empty.
        app.Post("/api/translate/reply", new { text = "يلا بينا نكسب الماتش" });
        App.Until(() => app.Get("/api/translate")["replyNote"] != "", 10);
        Assert.True(Latin(app.Get("/api/translate")["replyNote"]));

        // Each try ends in a different letter, a to j, so none comes from memory; the loop stops
        // at the first "cap" refusal, and a try without why counts as an empty string.
        var whys = new List<string>();
        for (var i = 0; i < 10 && !whys.Contains("cap"); i++)
        {
            var t = (Dictionary<string, object>)app.Post("/api/translate/try", new { text = "line number " + (char)('a' + i) });
            whys.Add(t.ContainsKey("why") ? (string)t["why"] : "");
        }
        Assert.Equal("cap", whys.Last());
        Assert.Equal(app.Get("/api/account?fresh=1")["cap"], app.Get("/api/account?fresh=1")["used"]);
    }

    [Fact]
    public void RefusedTicketFallsBackToTheTokenAndIsRenewed()
    {
        Link();
        // Past the 3-second life, the try still succeeds on the site road with the account token;
        // once Ticket renews, the fast road is back.
        Thread.Sleep(3500);                                       // the ticket has ended at the service
        var r = app.Post("/api/translate/try", new { text = "ticket gone" });
        Assert.True(r["ok"]);
        Assert.Equal("site", r["road"]);
        Ticket();
        Assert.Equal("fast", app.Post("/api/translate/try", new { text = "ticket back" })["road"]);
    }

    /// <summary>
    /// Maps each path below dir, kept with its leading separator (e.g. /data/strings.txt), to its
    /// text or "&lt;dir&gt;"; equal snapshots mean nothing was added, removed or changed.
    /// </summary>
    static Dictionary<string, string> Snapshot(string dir)
    {
        return Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories)
            .ToDictionary(p => p.Substring(dir.Length), p => File.Exists(p) ? File.ReadAllText(p) : "<dir>");
    }

    [Fact]
    public void ArabicPatchInstallsWithBackupsAndRemovesCleanly()
    {
        var was = Snapshot(box.Game);
        var st = app.Get("/api/arabic?id=test:game");
        Assert.Equal("Test Game", st["game"]);
        Assert.True(st["available"]);
        Assert.Null(st["installed"]);

        Assert.True(app.Post("/api/arabic/install", new { id = "test:game" })["ok"]);
        // Install copies the patch's strings.txt over the game's, adds fonts/arabic.txt and keeps
        // the replaced original under .local/share/PiGamerBoost/arabic/test_game in App.Home.
        Assert.Equal(File.ReadAllText(Path.Combine(box.Patch, "data", "strings.txt")), File.ReadAllText(Path.Combine(box.Game, "data", "strings.txt")));
        Assert.True(File.Exists(Path.Combine(box.Game, "fonts", "arabic.txt")));
        Assert.Equal(was["/data/strings.txt"], File.ReadAllText(Path.Combine(app.Home, ".local/share/PiGamerBoost/arabic/test_game/data/strings.txt")));
        Assert.Equal(st["version"], app.Get("/api/arabic?id=test:game")["installed"]);

        Assert.True(app.Post("/api/arabic/remove", new { id = "test:game" })["ok"]);
        // Remove must restore the exact tree, so fonts goes too and strings.txt comes back.
        Assert.Equal(was, Snapshot(box.Game));
        Assert.Null(app.Get("/api/arabic?id=test:game")["installed"]);
        var actions = ((object[])app.Get("/api/log")).Select(x => (string)((Dictionary<string, object>)x)["action"]).ToList();
        Assert.Contains("arabic", actions);
        Assert.Contains("arabic-remove", actions);

        int votes = app.Post("/api/arabic/community", new { id = "test:game" })["votes"];
        Assert.Equal(votes + 1, app.Post("/api/arabic/community", new { id = "test:game" })["votes"]);
    }

    [Fact]
    public void PatchWithAnEntryClimbingOutIsRefused()
    {
        // A file whose name climbs out the Windows way, zipped as the entry "..\climb.txt".
        var bad = Path.Combine(box.Patch, "..\\climb.txt");
        File.WriteAllText(bad, "out");
        try
        {
            var was = Snapshot(box.Game);
            // Refused with why "path" and no trace: the game is unchanged, no climb.txt appears in
            // Root, nothing counts as installed.
            var r = app.Post("/api/arabic/install", new { id = "test:game" });
            Assert.False(r["ok"]);
            Assert.Equal("path", r["why"]);
            Assert.Equal(was, Snapshot(box.Game));
            Assert.False(File.Exists(Path.Combine(box.Root, "climb.txt")));
            Assert.Null(app.Get("/api/arabic?id=test:game")["installed"]);
        }
        finally { File.Delete(bad); }
    }

    [Fact]
    public void UpdateWithAWrongSha256IsRefused()
    {
        // Announced but not ready, since the served file fails its sha256 check; nothing stays in
        // the update folder and apply has nothing to start.
        var st = app.Post("/api/update/check");
        Assert.True(st["available"]);
        Assert.False(st["ready"]);
        var dir = Path.Combine(app.Home, ".local/share/PiGamerBoost/update");
        Assert.True(!Directory.Exists(dir) || Directory.GetFiles(dir).Length == 0);
        Assert.Equal("none", app.Post("/api/update/apply")["result"]);
    }

    [Fact]
    public void StoreOpensOnlyListedProductsAndShopOnlyTheServiceHost()
    {
        var products = (object[])app.Get("/api/store");
        Assert.NotEmpty(products);
        var url = (string)((Dictionary<string, object>)products[0])["url"];
        Assert.True(app.Post("/api/open", new { url })["ok"]);
        App.Until(() => app.Opened().Contains(url), 5);
        // Only listed product URLs open; the same with an x added is refused. Shop links need
        // https and the service's host.
        Assert.False(app.Post("/api/open", new { url = url + "x" })["ok"]);
        Assert.True(app.Post("/api/shop", new { url = "https://127.0.0.1/shop/any" })["ok"]);
        Assert.False(app.Post("/api/shop", new { url = "https://example.com/shop/any" })["ok"]);
        Assert.False(app.Post("/api/shop", new { url = "http://127.0.0.1/shop/any" })["ok"]);
    }

    [Fact]
    public void CanRunSearchesAndChecksAgainstThisPc()
    {
        var found = (object[])app.Get("/api/canrun/search?q=half%20life");
        Assert.Contains(found, x => (string)((Dictionary<string, object>)x)["name"] == "Half-Life 2" && (string)((Dictionary<string, object>)x)["id"] == "220");
        Assert.Empty((object[])app.Get("/api/canrun/search?q=h"));
        // Requirements come back as text without HTML tags.
        var c = app.Get("/api/canrun?appid=367520");
        Assert.Equal("Hollow Knight", c["name"]);
        Assert.Contains("Memory: 4 GB RAM", (string)c["minimum"]);
        Assert.DoesNotContain("<", (string)c["minimum"]);
        Assert.Contains((string)c["verdict"], new[] { "ok", "min", "no" });
        Assert.Equal(404, app.Call("GET", "/api/canrun?appid=999999", null, out _));
    }

    [Fact]
    public void VerdictFollowsRamAndDisk()
    {
        Assert.Equal("unknown", app.Get("/api/canrun?appid=570")["verdict"]);   // no memory line
        // 96 MB is 0.09375 GB; precision 2 rounds it to 0.09.
        Assert.Equal(0.09, D(app.Get("/api/canrun?appid=70")["needRamGb"]), 2);   // 96 MB
        foreach (var id in new[] { "70", "367520", "2537590", "1174180", "1245620" })
        {
            var c = app.Get("/api/canrun?appid=" + id);
            double have = D(c["haveRamGb"]), need = D(c["needRamGb"]), rec = D(c["recRamGb"]), disk = D(c["needDiskGb"]), free = D(c["freeGb"]);
            // No when free disk is below the need or RAM below the minimum; ok when RAM reaches
            // both minimum and recommended; min otherwise. With 16 GB against 4 and 8 that is ok,
            // with 6 GB min.
            var want = free < disk || have < need ? "no" : have >= Math.Max(need, rec) ? "ok" : "min";
            Assert.Equal(want, c["verdict"]);
        }
    }

    [Fact]
    public void EpicGameGetsItsCoverThroughTheStoreSearch()
    {
        // The Epic manifest gives only a name; a cover URL holding 367520, Hollow Knight's appid
        // in the canrun test, shows it came through the store search.
        var g = ((object[])app.Get("/api/games")).Cast<Dictionary<string, object>>().Single(x => (string)x["id"] == "epic:HollowTest");
        Assert.Contains("/367520/", (string)g["coverUrl"]);
    }

    [Fact]
    public void UpdateRestartsTheProgramFromTheNewFile()
    {
        // A copy of the built program's folder, so the update replaces that copy.
        var dir = Path.Combine(Path.GetTempPath(), "pgb-upd-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        var built = Path.GetDirectoryName(App.Exe);
        foreach (var f in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            // f.Substring(built.Length) keeps the leading separator, so appending it to dir gives
            // the same relative path under the copy.
            Directory.CreateDirectory(Path.GetDirectoryName(dir + f.Substring(built.Length)));
            File.Copy(f, dir + f.Substring(built.Length));
        }
        var exe = Path.Combine(dir, "PiGamerBoost.exe");
        // The update: the same program with bytes after its end, so the file on disk tells them apart.
        var served = Path.Combine(dir, "new.exe");
        // Six extra bytes spelling "update" let the restarted file be told from the old one by
        // content alone.
        File.WriteAllBytes(served, File.ReadAllBytes(App.Exe).Concat(Encoding.ASCII.GetBytes("update")).ToArray());
        try
        {
            using (var service = new Stub("service.py", new Dictionary<string, string> { { "PGBOOST_STUB_UPDATE", served } }))
            using (var a = new App(new Dictionary<string, string> { { "PGBOOST_EXE", exe }, { "PGBOOST_API", service.Url } }))
            {
                var st = a.Post("/api/update/check");
                Assert.Equal("9.9.9", st["latest"]);
                Assert.True(st["ready"]);
                Assert.Equal("started", a.Post("/api/update/apply")["result"]);
                // Done when the copy's exe matches the served bytes; then a second address reaches
                // the opener.
                App.Until(() => File.ReadAllBytes(exe).SequenceEqual(File.ReadAllBytes(served)), 10);
                // The new program hands its own dashboard to the browser.
                App.Until(() => a.Opened().Trim().Split('\n').Length == 2, 20);
            }
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void WithoutTheServiceEveryRouteAnswersAtOnce()
    {
        // An empty PGBOOST_API means no service; every online route must give its no-service
        // answer, all within 5 s together, with translation refused for "net".
        using (var a = new App(new Dictionary<string, string> { { "PGBOOST_API", "" } }))
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            foreach (var p in new[] { "/api/account/start", "/api/account/cancel", "/api/account/unlink" })
                Assert.False(a.Post(p)["linked"]);
            Assert.False(a.Get("/api/account?fresh=1")["linked"]);
            Assert.Empty((object[])a.Get("/api/store"));
            Assert.False(a.Post("/api/update/check")["ready"]);
            Assert.False(a.Get("/api/arabic?id=x")["available"]);
            Assert.Equal("net", a.Post("/api/translate/try", new { text = "hello there" })["why"]);
            Assert.True(clock.ElapsedMilliseconds < 5000, clock.ElapsedMilliseconds + " ms");
        }
    }
}
