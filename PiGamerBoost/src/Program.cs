using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

// الوكيل اللي في الـtray: بيشغّل الخادم واللوحة وكل حاجة بتشتغل في الخلفية.
static class Program
{
    const string App = "PiGamerBoost";
    static Control ui;
    static NotifyIcon tray;
    static DateTime lastAutoRam = DateTime.MinValue;

    static string Exe { get { return Assembly.GetExecutingAssembly().Location; } }

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Made on this thread, so Ui's BeginInvoke always lands here.
        ui = new Control();
        _ = ui.Handle;
        try { File.Delete(Exe + ".old"); } catch { }   // left by an update
        if (Array.IndexOf(args, "--always-admin") >= 0) Settings.SetAlwaysAdmin(true);
        if (Settings.Bool("alwaysAdmin") && !Engine.IsAdmin)
        {
            // The elevated copy takes over; with the task gone, go on without it.
            if (AdminTask.Run()) return;
            Settings.ForgetAdminTask();
        }

        var menu = new ContextMenuStrip();
        menu.Items.Add("افتح اللوحة", null, delegate { Online.Show(Server.Url); });
        menu.Items.Add("خروج", null, delegate { QuitSoon(); });
        tray = new NotifyIcon { Icon = SystemIcons.Application, Text = App, ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += delegate { Online.Show(Server.Url); };

        Server.Start(Path.Combine(Path.GetDirectoryName(Exe), "ui"));
        Translator.Start();
        GameMode.Start();
        if (Settings.Bool("dataUsage")) ThreadPool.QueueUserWorkItem(delegate { Traffic.Start(); });
        if (Settings.Bool("autoUpdate")) ThreadPool.QueueUserWorkItem(delegate { Update.Check(); });

        var tick = new System.Windows.Forms.Timer { Interval = 30000 };
        tick.Tick += delegate { try { AutoRam(); Recap(); } catch { } };
        tick.Start();
        var updates = new System.Windows.Forms.Timer { Interval = 12 * 3600 * 1000 };
        updates.Tick += delegate { if (Settings.Bool("autoUpdate")) ThreadPool.QueueUserWorkItem(delegate { Update.Check(); }); };
        updates.Start();

        if (Array.IndexOf(args, "--tray") < 0) Online.Show(Server.Url);
        Application.Run();
    }

    /// <summary>Runs a on the UI thread later; whatever it throws stays inside.</summary>
    public static void Ui(Action a)
    {
        try { ui.BeginInvoke((MethodInvoker)delegate { try { a(); } catch { } }); } catch { }
    }

    public static void Balloon(string text)
    {
        Ui(delegate { tray.ShowBalloonTip(5000, App, text, ToolTipIcon.Info); });
    }

    public static bool RestartAsAdmin(string args = "")
    {
        if (Engine.IsAdmin) return true;
        try { Process.Start(new ProcessStartInfo(Exe, args) { UseShellExecute = true, Verb = "runas" }); }
        catch { return false; }   // refused at the prompt, or failed
        QuitSoon();
        return true;
    }

    /// <summary>Only an https address on the service's own host.</summary>
    public static bool OpenShop(string url)
    {
        Uri u, api;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https"
            || !Uri.TryCreate(Online.Api, UriKind.Absolute, out api)
            || !string.Equals(u.Host, api.Host, StringComparison.OrdinalIgnoreCase)) return false;
        Online.Show(u.AbsoluteUri);
        return true;
    }

    static string Pictures { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), App); } }

    public static string SavePicture(byte[] png, string name)
    {
        name = Regex.Replace(name ?? "", @"[\\/:*?""<>|\x00-\x1f]", "").Trim(' ', '.');
        if (name.Length == 0) name = "share-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        Directory.CreateDirectory(Pictures);
        var file = Path.Combine(Pictures, name + ".png");
        File.WriteAllBytes(file, png);
        return file;
    }

    public static void ShowInFolder(string file)
    {
        try
        {
            var full = Path.GetFullPath(file);
            if (full.StartsWith(Pictures + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(full))
                Process.Start("explorer", "/select,\"" + full + "\"");
        }
        catch { }
    }

    /// <summary>Ends the agent once the route's answer has gone out.</summary>
    public static void QuitSoon()
    {
        ThreadPool.QueueUserWorkItem(delegate
        {
            Thread.Sleep(300);
            Ui(delegate
            {
                if (GameMode.Manual) GameMode.Unprep();
                tray.Visible = false;
                Application.Exit();
            });
        });
    }

    /// <summary>The panel for 5 seconds: the live numbers, or a sample when no game runs.</summary>
    public static void PreviewHud()
    {
        var now = Sessions.Now() ?? new Dictionary<string, object> { { "fps", 144 }, { "temp", 67 } };
        Hud.Show();
        Hud.Feed(now);
        Ui(delegate
        {
            var t = new System.Windows.Forms.Timer { Interval = 5000 };
            t.Tick += delegate { t.Dispose(); if (Sessions.Now() == null) Hud.Hide(); };
            t.Start();
        });
    }

    static void AutoRam()
    {
        if (!Settings.Bool("autoRam") || DateTime.UtcNow - lastAutoRam < TimeSpan.FromMinutes(10)) return;
        var ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
        if ((ci.TotalPhysicalMemory - ci.AvailablePhysicalMemory) * 100.0 / ci.TotalPhysicalMemory < Settings.Int("autoRamPct")) return;
        lastAutoRam = DateTime.UtcNow;
        ThreadPool.QueueUserWorkItem(delegate { Engine.Boost("auto"); });
    }

    // ملخص الأسبوع: مرة كل 7 أيام على الأكثر، والوقت محفوظ في DataDir.
    static void Recap()
    {
        if (!Settings.Bool("weekRecap")) return;
        var f = Path.Combine(Engine.DataDir, "recap.txt");
        var last = DateTime.MinValue;
        var known = File.Exists(f) && DateTime.TryParse(File.ReadAllText(f), null, DateTimeStyles.RoundtripKind, out last);
        if (known && DateTime.UtcNow - last.ToUniversalTime() < TimeSpan.FromDays(7)) return;
        File.WriteAllText(f, DateTime.UtcNow.ToString("o"));
        if (!known) return;   // the first week starts now
        int n = 0, fpsN = 0; double minutes = 0, fps = 0;
        foreach (var s in Sessions.All())
        {
            object v;
            DateTime start;
            if (!s.TryGetValue("start", out v) || !DateTime.TryParse(Convert.ToString(v), null, DateTimeStyles.RoundtripKind, out start)
                || DateTime.UtcNow - start.ToUniversalTime() > TimeSpan.FromDays(7)) continue;
            n++;
            if (s.TryGetValue("minutes", out v)) minutes += Convert.ToDouble(v);
            if (s.TryGetValue("fpsAvg", out v)) { fps += Convert.ToDouble(v); fpsN++; }
        }
        if (n == 0) return;
        Balloon("أسبوعك في اللعب: " + n + " جلسة، " + Math.Round(minutes / 60, 1) + " ساعة"
            + (fpsN > 0 ? "، ومتوسط الفريمات " + Math.Round(fps / fpsN) : ""));
    }
}
