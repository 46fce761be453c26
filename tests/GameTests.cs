using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

// Game mode, play sessions, match prep, fps, data usage, DNS and the network check ([game]).
public class GameTests
{
    static readonly Dictionary<string, string> NoGame = new Dictionary<string, string>();

    // A copy of `sleep` under a new name: a program the watcher can find by folder or by name.
    static Process Run(string dir, string name, int seconds)
    {
        Directory.CreateDirectory(dir);
        var exe = Path.Combine(dir, name);
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        Process.Start("chmod", "+x " + exe).WaitForExit();
        return Process.Start(new ProcessStartInfo(exe, seconds.ToString()) { UseShellExecute = false, WorkingDirectory = dir });
    }

    static string GpuValues(App app)
    {
        var f = Path.Combine(app.Home, ".mono/registry/CurrentUser/software/microsoft/directx/usergpupreferences/values.xml");
        return File.Exists(f) ? File.ReadAllText(f) : "";
    }

    // A boosted play session from start to end (about 70 s): live in /api/stats, then kept with its
    // minutes, samples and setup; the setup (game priority, a calmed app, the GPU choice) put back exactly.
    [Fact]
    public void PlaySessionIsRecordedAndSetupPutBack()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pgb-game-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        using (var app = new App(new Dictionary<string, string> { { "PGBOOST_TEST_GAME_DIR", dir } }))
        {
            var exe = Path.Combine(dir, "game");
            var key = Path.GetDirectoryName(Path.Combine(app.Home, ".mono/registry/CurrentUser/software/microsoft/directx/usergpupreferences/values.xml"));
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values>\n<value name=\"" + exe + "\"\ntype=\"string\">GpuPreference=1;</value>\n</values>\n");
            var calm = Run(Path.Combine(app.Home, "calm"), "OneDrive", 200);
            var game = Run(dir, "game", 68);
            try
            {
                App.Until(() => app.Get("/api/stats")["game"] == "Test Game", 10);
                Thread.Sleep(3000);
                var live = app.Get("/api/stats")["session"];
                Assert.Equal("test:game", live["gameId"]);
                Assert.True(live["boost"]);
                Assert.True(live["seconds"] >= 2);
                Assert.Equal(ProcessPriorityClass.High, Process.GetProcessById(game.Id).PriorityClass);
                Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetProcessById(calm.Id).PriorityClass);
                Assert.Contains("GpuPreference=2;", GpuValues(app));

                App.Until(() => app.Get("/api/stats")["game"] == null, 85);
                var s = app.Get("/api/sessions")["items"][0];
                Assert.Equal("Test Game", s["game"]);
                Assert.Equal(1, s["minutes"]);
                Assert.True(s["frontSeconds"] >= 60);
                Assert.True(s["cpuAvg"] >= 0 && s["ramAvg"] > 0);
                Assert.Equal(s["frontSeconds"] / 10, s["line"].Length);
                var tune = s["tune"];
                Assert.Equal(1, tune["priority"]);
                Assert.Equal(1, tune["apps"]);
                Assert.True(tune["gpu"]);
                Assert.True(tune["plan"]);
                Assert.Equal(s["id"], app.Get("/api/stats")["latest"]);
                Assert.Contains(((object[])app.Get("/api/log")).Cast<dynamic>(), e => e["action"] == "game" && e["boost"] == true);
                Assert.Equal(ProcessPriorityClass.Normal, Process.GetProcessById(calm.Id).PriorityClass);
                Assert.Contains("GpuPreference=1;", GpuValues(app));
                Assert.DoesNotContain("GpuPreference=2;", GpuValues(app));
                Assert.Equal("381b4222-f694-41f0-9685-ff5bb260df2e", File.ReadAllText(Path.Combine(app.Home, ".powercfg")).Trim());   // Balanced
            }
            finally { calm.Kill(); try { game.Kill(); } catch { } Directory.Delete(dir, true); }
        }
    }

    // Who gets a boost: skipNext skips one game and turns itself off, the game's own switch turns it
    // off, otherwise autoGame; and a session under a minute is not kept.
    [Fact]
    public void BoostChoiceAndShortSessionsDropped()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pgb-game-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        using (var app = new App(new Dictionary<string, string> { { "PGBOOST_TEST_GAME_DIR", dir } }))
        {
            try
            {
                var boosts = new List<bool>();
                Action play = () =>
                {
                    var n = ((object[])app.Get("/api/log")).Length;
                    using (var g = Run(dir, "game", 3))
                    {
                        App.Until(() => ((object[])app.Get("/api/log")).Length > n, 10);
                        g.WaitForExit();
                    }
                    App.Until(() => app.Get("/api/stats")["game"] == null, 5);
                    boosts.Add(app.Get("/api/log")[0]["boost"]);
                };
                app.Post("/api/settings", new { skipNext = true });
                play();
                Assert.False(app.Get("/api/settings")["skipNext"]);
                app.Post("/api/game/boost", new { id = "test:game", on = false });
                play();
                app.Post("/api/game/boost", new { id = "test:game", on = true });
                play();
                app.Post("/api/settings", new { autoGame = false });
                play();
                Assert.Equal(new[] { false, false, true, false }, boosts);
                Assert.Empty(app.Get("/api/sessions")["items"]);
                Assert.Equal("", app.Get("/api/stats")["latest"]);
            }
            finally { Directory.Delete(dir, true); }
        }
    }

    // Match prep calms a running background app and undo puts it back; fps, usage, netuse, DNS
    // and the network check answer here (no ETW, the DNS and data-centre stand-ins).
    [Fact]
    public void MatchFpsUsageDnsNetwork()
    {
        using (var app = new App(NoGame))
        {
            var calm = Run(Path.Combine(app.Home, "calm"), "OneDrive", 120);
            try
            {
                var m = app.Post("/api/match");
                Assert.True(m["apps"] >= 1);
                Assert.True(m["active"]);
                Assert.Equal(10, m["sent"]);
                Assert.Equal(ProcessPriorityClass.BelowNormal, Process.GetProcessById(calm.Id).PriorityClass);
                Assert.True(app.Get("/api/match")["active"]);
                Assert.False(app.Post("/api/match/undo")["active"]);
                Assert.Equal(ProcessPriorityClass.Normal, Process.GetProcessById(calm.Id).PriorityClass);
                Assert.Equal("match-end", app.Get("/api/log")[0]["action"]);
            }
            finally { calm.Kill(); }

            var fps = app.Get("/api/fps");
            Assert.Equal("failed", fps["state"]);
            Assert.Empty(fps["top"]);
            app.Get("/api/netuse");
            Thread.Sleep(1000); // rates need a second look
            Assert.False(app.Get("/api/netuse")["exact"]);

            // Usage: today only, a week, and an out-of-range number of days (taken as 1).
            var day = new Func<int, string>(n => DateTime.Now.AddDays(-n).ToString("yyyy-MM-dd"));
            const int Mb = 1048576;
            File.WriteAllText(Path.Combine(app.Home, ".local/share/PiGamerBoost/usage.json"),
                "{\"" + day(0) + "\":{\"game.exe\":" + 10 * Mb + ",\"steam.exe\":" + Mb + "},\"" + day(1) + "\":{\"chrome.exe\":" + 5 * Mb +
                "},\"" + day(7) + "\":{\"chrome.exe\":" + 20 * Mb + "},\"" + day(8) + "\":{\"game.exe\":" + 100 * Mb + "},\"" + day(-1) + "\":{\"x.exe\":" + Mb + "}}");
            var u0 = app.Get("/api/usage?days=0");
            Assert.Equal(11, u0["totalMb"]);
            Assert.Equal("game", u0["items"][0]["name"]);
            var u7 = app.Get("/api/usage?days=7");
            Assert.Equal(36, u7["totalMb"]);
            Assert.Equal(new[] { "chrome.exe", "game.exe", "steam.exe" }, ((object[])u7["items"]).Select(i => (string)((dynamic)i)["exe"]));
            var bad = app.Get("/api/usage?days=9999");
            Assert.Equal(1, bad["days"]);
            Assert.Equal(16, bad["totalMb"]);

            var dns = app.Get("/api/dns");
            Assert.All((object[])dns["items"], i => Assert.True(((dynamic)i)["ms"] > 0));
            Assert.Equal("unknown", app.Post("/api/dns", new { id = "nope" })["why"]);
            Assert.Equal("nothing", app.Post("/api/dns", new { undo = true })["why"]);

            var deep = app.Get("/api/netdeep");
            Assert.Equal(0, deep["world"]["lost"]);
            Assert.All((object[])deep["centres"], c => Assert.True(((dynamic)c)["ms"] >= 0));
        }
    }

    // Sessions' rules on frame data, which ETW gives only on Windows: the program's own classes,
    // fed frames for a stand-in game pid. Percentiles by index, a dip against the steady rate named
    // by its cause (heat here) with a quiet spell after it, under 60 front seconds nothing kept, and an
    // unreadable history not written over.
    [Fact]
    public void SessionPercentilesDipsAndMinute()
    {
        var data = Path.Combine(Path.GetTempPath(), "pgb-data-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        var asm = Assembly.LoadFrom(App.Exe);
        var all = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("PGBOOST_TEST_GAME_DIR", data); // the game counts as in front
        try
        {
            var sessions = asm.GetType("Sessions");
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(sessions.TypeHandle);
            Environment.SetEnvironmentVariable("PGBOOST_TEST_GAME_DIR", null);
            asm.GetType("GameMode").GetField("pids", all).SetValue(null, new List<int> { 999999 });
            var fps = asm.GetType("Fps");
            var frames = (Dictionary<int, List<double>>)fps.GetField("frames", all).GetValue(null);
            var origin = (DateTime)fps.GetField("origin", all).GetValue(null);
            Func<string, object[], object> call = (n, a) => sessions.GetMethod(n, all).Invoke(null, a);
            Action<int, double> second = (rate, temp) =>
            {
                // `rate` evenly spaced frames in each second around the one Fps reads next.
                int now = (int)((DateTime.Now - origin).TotalMilliseconds / 1000);
                var l = new List<double>();
                for (int s = now - 4; s <= now + 1; s++)
                    for (int i = 0; i < rate; i++) l.Add(s * 1000 + i * 1000.0 / rate);
                lock (fps.GetField("gate", all).GetValue(null)) frames[999999] = l;
                call("Sample", new object[] { 20.0, -1.0, temp, 30, 50.0 });
            };

            call("Begin", new object[] { "G", "test:g", true });
            for (int f = 30; f <= 130; f++) second(f, 60);
            var now = (Dictionary<string, object>)call("Now", new object[0]);
            Assert.Equal(80, now["fpsAvg"]);
            Assert.Equal(35, now["fpsLow"]);   // sorted[(int)(101 * 0.05)]
            Assert.Equal(125, now["fpsHigh"]); // sorted[(int)(101 * 0.95)]
            for (int i = 0; i < 3; i++) second(40, 90);
            var kept = (Dictionary<string, object>)call("End", new object[0]);
            var dips = (List<Dictionary<string, object>>)kept["dips"];
            Assert.Single(dips);
            Assert.Equal(102, dips[0]["at"]);
            Assert.Equal(40, dips[0]["to"]);
            Assert.Equal("heat", dips[0]["cause"]);
            Assert.True((int)dips[0]["from"] > 100);
            Assert.Equal(104, kept["frontSeconds"]);
            Assert.Equal(30, kept["pingAvg"]);

            call("Begin", new object[] { "G", "test:g", true });
            for (int i = 0; i < 59; i++) second(60, 60);
            Assert.Null(call("End", new object[0]));
            Assert.Single((System.Collections.IList)call("All", new object[] { false }));

            // A history that can't be read is left as it is, and the summary still comes back.
            var file = Path.Combine(data, "PiGamerBoost", "sessions.json");
            File.WriteAllText(file, "[{\"id\":\"1\",\"game\":\"Ol");
            call("Begin", new object[] { "G", "test:g", true });
            for (int i = 0; i < 60; i++) second(60, 60);
            Assert.NotNull(call("End", new object[0]));
            Assert.Equal("[{\"id\":\"1\",\"game\":\"Ol", File.ReadAllText(file));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Environment.SetEnvironmentVariable("PGBOOST_TEST_GAME_DIR", null);
            try { Directory.Delete(data, true); } catch { }
        }
    }
}
