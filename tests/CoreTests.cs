/*
 * Drives the program end to end through its local HTTP routes: each test calls App's Get, Post or
 * Call and checks the parsed JSON, the files written, or the addresses handed to the desktop's
 * opener. The Box fixture is built once and shared by every CoreTests test, so state one test
 * changes (settings, startup entries, the cleaned folder, the log) is seen by the others. Tests
 * that switch something on switch it back, and log checks read entry 0 right after their own
 * action. CoreSafeAndQuitTests starts its own App because it quits the program.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The main program's core jobs, through its routes as it runs from stubs/start: one App for the
// jobs, with a junk folder, a test game and a Steam library made here, and the user's registry
// (Mono keeps it in files under HOME) written before the program first opens those keys.
public class CoreTests : IClassFixture<CoreTests.Box>
{
    /// <summary>
    /// Made once by xUnit for the whole CoreTests class and passed to each test's constructor, so
    /// every test talks to the same running App and sees what earlier tests changed.
    /// </summary>
    public class Box : IDisposable
    {
        public readonly App App;
        public readonly string Junk;

        public Box()
        {
            var root = Path.Combine(Path.GetTempPath(), "pgb-core-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Junk = Path.Combine(root, "junk");
            Directory.CreateDirectory(Path.Combine(Junk, "sub", "deeper"));
            Directory.CreateDirectory(Path.Combine(Junk, "sub2"));
            File.WriteAllBytes(Path.Combine(Junk, "a.bin"), new byte[1048576]);
            File.WriteAllBytes(Path.Combine(Junk, "sub", "b.bin"), new byte[524288]);
            File.WriteAllText(Path.Combine(Junk, "sub", "deeper", "c.txt"), "hi");
            var ro = Path.Combine(Junk, "sub2", "ro.txt");
            File.WriteAllText(ro, "ro");
            // The flag is set after writing; the clean test still expects all four files gone, so
            // the cleaner has to get past this attribute.
            File.SetAttributes(ro, FileAttributes.ReadOnly);
            Directory.CreateDirectory(Path.Combine(root, "game"));
            // These variables make Junk the program's clean entry with id "test" and the empty
            // game folder the game "test:game".
            App = new App(new Dictionary<string, string> { { "PGBOOST_TEST_DIR", Junk }, { "PGBOOST_TEST_GAME_DIR", Path.Combine(root, "game") } });

            // Every Windows has the Run key; two entries of its own, and the bytes Task Manager
            // leaves: 06 enabled (even), 03 disabled, none for Spotify.
            Reg(@"Software\Microsoft\Windows\CurrentVersion\Run", Str("Spotify", @"C:\Spotify\Spotify.exe /minimized"),
                Str("Even", "even.exe"), Str("Three", "three.exe"));
            Reg(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
                Bytes("Even", 6), Bytes("Three", 3));
            // A Steam library as the client leaves it: the root, a second library in the vdf (with
            // the root listed again), manifests, a cover, and Steamworks Common to skip.
            var steam = Path.Combine(App.Home, "steam");
            var lib2 = Path.Combine(App.Home, "lib2");
            Reg(@"Software\Valve\Steam", Str("SteamPath", steam));
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            Directory.CreateDirectory(Path.Combine(lib2, "steamapps"));
            Directory.CreateDirectory(Path.Combine(steam, "appcache", "librarycache"));
            Func<string, string> vdf = p => p.Replace("/", "\\\\");
            // Library "0" repeats the root that SteamPath already names; the games test expects
            // Portal only once, so no library may be read twice.
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                "\"libraryfolders\"\n{\n\t\"0\" { \"path\"\t\t\"" + vdf(steam) + "\" }\n\t\"1\" { \"path\"\t\t\"" + vdf(lib2) + "\" }\n}\n");
            Acf(steam, "400", "Portal", 4500000000);
            // The redistributable has a manifest like any game, yet /api/games must leave it out.
            Acf(steam, "228980", "Steamworks Common Redistributables", 1000);
            Acf(lib2, "1145360", "Hades", 15000000000);
            // Only Portal (400) gets a cover, so the games list shows cover true for 400 and false
            // for Hades, and /cover answers 404 for Hades.
            File.WriteAllBytes(Path.Combine(steam, "appcache", "librarycache", "400_library_600x900.jpg"), Cover);
        }

        public static readonly byte[] Cover = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4 };

        static void Acf(string lib, string id, string name, long size)
        {
            File.WriteAllText(Path.Combine(lib, "steamapps", "appmanifest_" + id + ".acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"" + id + "\"\n\t\"name\"\t\t\"" + name + "\"\n\t\"installdir\"\t\t\"" + name + "\"\n\t\"SizeOnDisk\"\t\t\"" + size + "\"\n}\n");
        }

        /// <summary>
        /// One string value in the XML the Mono registry reads; HtmlEncode keeps characters such as
        /// '&amp;', '&lt;' or quotes from breaking that XML.
        /// </summary>
        static string Str(string name, string value) { return "<value name=\"" + name + "\" type=\"string\">" + WebUtility.HtmlEncode(value) + "</value>"; }
        static string Bytes(string name, byte first) { var b = new byte[12]; b[0] = first; return "<value name=\"" + name + "\" type=\"bytearray\">" + Convert.ToBase64String(b) + "</value>"; }

        void Reg(string key, params string[] values)
        {
            // Lowercases the key and turns backslashes into slashes, so Software\Valve\Steam
            // becomes .mono/registry/CurrentUser/software/valve/steam under App.Home; values.xml
            // is overwritten, so a key's values all go in one call.
            var dir = Path.Combine(App.Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>\n" + string.Join("\n", values) + "\n</values>\n");
        }

        public void Dispose() { App.Dispose(); try { Directory.Delete(Path.GetDirectoryName(Junk), true); } catch { } }
    }

    readonly App app;
    readonly string junk;
    public CoreTests(Box box) { app = box.App; junk = box.Junk; }

    /// <summary>
    /// Returns the first item whose field equals value, or null; callers index the result directly,
    /// so a missing id ends the test with an exception.
    /// </summary>
    static dynamic Find(dynamic list, string key, string value)
    {
        foreach (var x in list) if ((string)x[key] == value) return x;
        return null;
    }

    /// <summary>
    /// Takes object because a lambda can't be passed to a dynamically bound call; callers cast the
    /// route result to object so this binds at compile time.
    /// </summary>
    static bool Any(object list, Func<dynamic, bool> f)
    {
        foreach (dynamic x in (System.Collections.IEnumerable)list) if (f(x)) return true;
        return false;
    }

    [Fact]
    public void StatsSysBoostAndLog()
    {
        var stats = app.Get("/api/stats");
        foreach (var k in new[] { "cpu", "ramPct", "ramUsedGb", "temp", "game", "manual", "session", "latest" })
            Assert.True(stats.ContainsKey(k), k);
        Assert.InRange((int)stats["ramPct"], 1, 100);
        var sys = app.Get("/api/sys");
        Assert.True((decimal)sys["ramGb"] > 0);
        Assert.True((bool)sys["admin"]);   // root, under Mono
        var boost = app.Post("/api/boost");
        Assert.True((int)boost["gainedMb"] >= 0);
        // Entry 0 is the newest, so this read must follow the boost directly.
        var first = app.Get("/api/log")[0];
        Assert.Equal("boost", first["action"]);
        Assert.Equal("app", first["from"]);
        Assert.True(DateTime.TryParse((string)first["time"], out _));
        Assert.True((bool)app.Post("/api/elevate")["ok"]);   // already elevated
    }

    [Fact]
    public void SettingsAreClampedAndStartWithWindowsUsesTheRunKey()
    {
        // Every field but sounds is out of range or of the wrong kind: 120 becomes 95, -4 becomes
        // 0, 5 becomes 11, an unknown theme falls back to cyan, and the string "yes" for a flag
        // gives false.
        var s = app.Post("/api/settings", new { sounds = true, autoRamPct = 120, overlayPos = -4, translateSize = 5, theme = "pink", welcomed = "yes" });
        Assert.True((bool)s["sounds"]);
        Assert.Equal(95, s["autoRamPct"]);
        Assert.Equal(0, s["overlayPos"]);
        Assert.Equal(11, s["translateSize"]);
        Assert.Equal("cyan", s["theme"]);
        Assert.False((bool)s["welcomed"]);
        Assert.True((bool)app.Get("/api/settings")["sounds"]);   // kept

        // On, it adds a Run entry ending in the quoted PiGamerBoost.exe path and --tray; off
        // removes every entry ending in --tray.
        Assert.True((bool)app.Post("/api/settings", new { startWithWindows = true })["startWithWindows"]);
        Assert.True(Any((object)app.Get("/api/startup"), x => ((string)x["command"]).EndsWith("PiGamerBoost.exe\" --tray")));
        Assert.False((bool)app.Post("/api/settings", new { startWithWindows = false })["startWithWindows"]);
        Assert.False(Any((object)app.Get("/api/startup"), x => ((string)x["command"]).EndsWith("--tray")));

        // Always-admin moves start-with-Windows onto the admin task (schtasks' stand-in keeps it) and back.
        var tasks = Path.Combine(app.Home, ".schtasks.json");
        app.Post("/api/settings", new { startWithWindows = true });
        var on = app.Post("/api/settings", new { alwaysAdmin = true });
        Assert.True((bool)on["alwaysAdmin"] && (bool)on["startWithWindows"]);
        Assert.Contains("\"schedule\": \"ONLOGON\"", File.ReadAllText(tasks));
        Assert.False(Any((object)app.Get("/api/startup"), x => ((string)x["command"]).EndsWith("--tray")));
        var off = app.Post("/api/settings", new { alwaysAdmin = false });
        Assert.True(!(bool)off["alwaysAdmin"] && (bool)off["startWithWindows"]);
        // Turning always-admin off deletes the task, leaving an empty JSON object, and puts the
        // Run entry back.
        Assert.Equal("{}", File.ReadAllText(tasks));
        Assert.True(Any((object)app.Get("/api/startup"), x => ((string)x["command"]).EndsWith("PiGamerBoost.exe\" --tray")));
        // Leaves the shared App with no startup entry of its own, as other tests expect.
        app.Post("/api/settings", new { startWithWindows = false });
    }

    [Fact]
    public void CleanEmptiesTheTestFolderButKeepsIt()
    {
        var test = Find(app.Get("/api/clean"), "id", "test");
        // a.bin (1,048,576 bytes), sub/b.bin (524,288), c.txt and ro.txt (2 bytes each): 1,572,868
        // bytes round to 1.5 MB.
        Assert.Equal(4, test["files"]);
        Assert.Equal(1.5m, test["mb"]);
        var r = app.Post("/api/clean", new { ids = new[] { "test" } });
        Assert.Equal(4, r["files"]);
        Assert.Equal(1.5m, r["freedMb"]);
        Assert.True(Directory.Exists(junk));
        // The folder stays, but its subfolders sub, sub/deeper and sub2 go with the files.
        Assert.Empty(Directory.GetFileSystemEntries(junk));
        Assert.Equal("clean", app.Get("/api/log")[0]["action"]);
        Assert.NotEmpty(app.Get("/api/disks"));
    }

    [Fact]
    public void StartupListsAndSwitchesEntries()
    {
        var list = app.Get("/api/startup");
        Assert.True((bool)Find(list, "id", "HKCU\\Spotify")["enabled"]);   // no StartupApproved value
        Assert.True((bool)Find(list, "id", "HKCU\\Even")["enabled"]);
        Assert.False((bool)Find(list, "id", "HKCU\\Three")["enabled"]);

        Assert.True((bool)app.Post("/api/startup", new { id = "HKCU\\Spotify", enabled = false })["ok"]);
        Assert.False((bool)Find(app.Get("/api/startup"), "id", "HKCU\\Spotify")["enabled"]);
        var log = app.Get("/api/log")[0];
        Assert.Equal("startup", log["action"]);
        Assert.Equal("Spotify", log["name"]);
        Assert.True((bool)app.Post("/api/startup", new { id = "HKCU\\Three", enabled = true })["ok"]);
        Assert.True((bool)Find(app.Get("/api/startup"), "id", "HKCU\\Three")["enabled"]);

        // Refused: a name not in the Run key, an id without the HKCU\ prefix, and an enabled that
        // is a string rather than a bool.
        Assert.False((bool)app.Post("/api/startup", new { id = "HKCU\\Nobody", enabled = false })["ok"]);
        Assert.False((bool)app.Post("/api/startup", new { id = "Spotify", enabled = false })["ok"]);
        Assert.False((bool)app.Post("/api/startup", new { id = "HKCU\\Spotify", enabled = "no" })["ok"]);
    }

    [Fact]
    public void HealthAndLinks()
    {
        var h = app.Get("/api/health");
        Assert.NotNull(Find(h, "id", "ram"));
        Assert.NotNull(Find(h, "id", "startup"));
        // Only known keys open a page; "evil" isn't one.
        Assert.False((bool)app.Post("/api/link", new { key = "evil" })["ok"]);
        Assert.True((bool)app.Post("/api/link", new { key = "amd" })["ok"]);
        Opened("https://www.amd.com/en/support/download/drivers.html");
    }

    [Fact]
    public void GamesCoversAndBoostChoice()
    {
        var games = app.Get("/api/games");
        // Ids are compared in order, and the redistributable's 228980 must be absent.
        Assert.Equal(new[] { "steam:1145360", "steam:400", "test:game" }, ((object[])games).Select(g => (string)((dynamic)g)["id"]).ToArray());
        Assert.True((bool)Find(games, "id", "steam:400")["cover"]);
        Assert.False((bool)Find(games, "id", "steam:1145360")["cover"]);

        // The cover route takes the token as the t query value; Proxy null keeps the request off
        // any system proxy.
        var cover = new WebClient { Proxy = null }.DownloadData(app.Url + "/cover?t=" + app.Token + "&id=steam:400");
        Assert.Equal(Box.Cover, cover);
        Assert.Equal(404, Status("/cover?t=" + app.Token + "&id=steam:1145360"));

        Assert.True((bool)app.Post("/api/launch", new { id = "steam:400" })["ok"]);
        Opened("steam://rungameid/400");
        Assert.False((bool)app.Post("/api/launch", new { id = "test:game" })["ok"]);   // nothing to launch it with
        Assert.False((bool)app.Post("/api/launch", new { id = "steam:999" })["ok"]);

        Assert.True((bool)app.Post("/api/game/boost", new { id = "steam:400", on = false })["ok"]);
        Assert.False((bool)Find(app.Get("/api/games"), "id", "steam:400")["boost"]);
        Assert.True((bool)app.Post("/api/game/boost", new { id = "steam:400", on = true })["ok"]);
        Assert.True((bool)Find(app.Get("/api/games"), "id", "steam:400")["boost"]);
        // A string instead of a bool is refused.
        Assert.False((bool)app.Post("/api/game/boost", new { id = "steam:400", on = "off" })["ok"]);
    }

    [Fact]
    public void NetUseShareNotifyAndOverlay()
    {
        // The first call only starts measuring; two seconds later the second must report ready.
        app.Get("/api/netuse");
        Thread.Sleep(2000);
        var n = app.Get("/api/netuse");
        Assert.True((bool)n["ready"]);
        Assert.True(n.ContainsKey("down") && n.ContainsKey("up"));

        byte[] png;
        using (var bmp = new Bitmap(8, 8))
        using (var ms = new MemoryStream()) { bmp.Save(ms, ImageFormat.Png); png = ms.ToArray(); }
        // The slash and colon are dropped, so the shot is saved as myshot1.png in
        // Pictures/PiGamerBoost under App.Home, byte for byte.
        var r = app.Post("/api/share?name=" + Uri.EscapeDataString("my/shot:1"), Convert.ToBase64String(png));
        var file = (string)r["file"];
        Assert.Equal(Path.Combine(app.Home, "Pictures", "PiGamerBoost", "myshot1.png"), file);
        Assert.Equal(png, File.ReadAllBytes(file));
        // Without a name the file gets a share- prefix; a body that isn't base64 is refused.
        Assert.StartsWith("share-", Path.GetFileName((string)app.Post("/api/share?x=1", Convert.ToBase64String(png))["file"]));
        Assert.False((bool)app.Post("/api/share?x=1", "not base64!")["ok"]);
        Assert.True((bool)app.Post("/api/share/show", new { file })["ok"]);
        Opened(Path.GetDirectoryName(file));

        Assert.True((bool)app.Post("/api/notify/test")["ok"]);
        Assert.True((bool)app.Post("/api/overlay/preview")["ok"]);
    }

    int Status(string path) { return app.Call("GET", path, null, out _); }

    /// <summary>Waits until the desktop's opener has been handed this address.</summary>
    void Opened(string address)
    {
        // Opening happens on the program's own time, so this polls up to 50 times at 100 ms before
        // the final assert; Opened() lists addresses one per line.
        for (var i = 0; i < 50 && !app.Opened().Split('\n').Contains(address); i++) Thread.Sleep(100);
        Assert.Contains(address, app.Opened().Split('\n'));
    }

    /// <summary>One raw request, so the Host header can be anything.</summary>
    string Raw(string host, string path, string token)
    {
        // A bare TCP connection, because HttpWebRequest writes the Host header from the URL; only
        // the status line, such as "HTTP/1.1 403 Forbidden", is read back.
        var port = new Uri(app.Url).Port;
        using (var c = new TcpClient("127.0.0.1", port))
        {
            var s = c.GetStream();
            var req = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\nHost: " + host + "\r\n" + (token != null ? "X-Boost-Token: " + token + "\r\n" : "") + "\r\n");
            s.Write(req, 0, req.Length);
            return new StreamReader(s).ReadLine();
        }
    }

    [Fact]
    public void TokenHostAndBodyLimits()
    {
        var port = new Uri(app.Url).Port;
        Assert.Contains(" 200 ", Raw("127.0.0.1:" + port, "/api/sys", app.Token));
        Assert.Contains(" 403 ", Raw("localhost:" + port, "/api/sys", app.Token));   // DNS rebinding
        Assert.Contains(" 403 ", Raw("127.0.0.1:" + port, "/api/sys", null));
        Assert.Equal(403, app.Call("GET", "/api/sys", null, out _, new Dictionary<string, string> { { "X-Boost-Token", "x" + app.Token } }));
        Assert.Equal(403, Status("/cover?t=bad&id=steam:400"));

        // 64 KB for every route but /api/share?...
        Assert.Equal(413, app.Call("POST", "/api/settings", new string(' ', 65537), out _));
        // 65,536 bytes ("{}" plus 65,534 spaces) pass while 65,537 don't, so the limit includes
        // 65,536.
        Assert.Equal(200, app.Call("POST", "/api/settings", "{}" + new string(' ', 65534), out _));
        // The raised limit needs a query: plain /api/share is held to 64 KB, while ?name=big lets
        // 70,000 bytes through.
        Assert.Equal(413, app.Call("POST", "/api/share", new string('A', 70000), out _));
        Assert.Equal(200, app.Call("POST", "/api/share?name=big", new string('A', 70000), out _));
    }
}

// A test folder at the top of the tree never passes Cleaner's Safe rule; and quitting ends the agent.
public class CoreSafeAndQuitTests
{
    [Fact]
    public void TopLevelFolderIsNotCleanedAndQuitEnds()
    {
        // A folder right under the root: two parts, like C:\Windows.
        var top = Path.Combine(Path.GetPathRoot(Path.GetTempPath()), "pgb-core-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        var file = Path.Combine(top, "keep.txt");
        Directory.CreateDirectory(top);
        File.WriteAllText(file, "keep");
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-1));
        try
        {
            using (var app = new App(new Dictionary<string, string> { { "PGBOOST_TEST_DIR", top } }))
            {
                var test = ((object[])app.Get("/api/clean")).Cast<dynamic>().Single(c => (string)c["id"] == "test");
                Assert.Equal(0, test["files"]);
                Assert.Equal(0, app.Post("/api/clean", new { ids = new[] { "test" } })["files"]);
                Assert.True(File.Exists(file));

                // After quit, three seconds are allowed for the program to stop; the next call
                // then fails with a WebException.
                Assert.True((bool)app.Post("/api/quit")["ok"]);
                Thread.Sleep(3000);
                Assert.ThrowsAny<WebException>(() => app.Call("GET", "/api/sys", null, out _));
            }
        }
        finally { Directory.Delete(top, true); }
    }
}
