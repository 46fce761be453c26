using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

// Small JSON settings store plus the bits tied to them directly: whether
// the tray agent starts with Windows and whether it auto-boosts games.
static class Settings
{
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string RunName = "ZentaVex";

    static readonly object gate = new object();
    static Dictionary<string, object> data;

    static Dictionary<string, object> Defaults()
    {
        var d = new Dictionary<string, object>();
        d["autoGame"] = true;
        d["highPerf"] = true;
        d["gamePriority"] = true;
        d["calmApps"] = true;
        d["pauseServices"] = true;
        d["gpuHigh"] = true;
        d["skipNext"] = false;
        d["autoRam"] = false;
        d["autoRamPct"] = 85;
        d["closeToTray"] = true;
        d["alwaysAdmin"] = false;
        d["taskAtLogon"] = false; // the admin task also starts at logon
        d["overlay"] = true;        // the small in-game panel
        d["overlayFps"] = true;     // show the fps number (graph only when off)
        d["overlayPos"] = 0;        // 0..3 = TR TL BR BL
        d["welcomed"] = false;
        d["dataUsage"] = true;      // record what games download
        d["motion"] = true;         // counters and card entrances
        d["sounds"] = false;        // optional app sounds; never the game's
        d["theme"] = "cyan";        // accent colour
        d["translate"] = true;
        d["translateScreen"] = true;
        d["translateChat"] = true;
        d["autoUpdate"] = true;
        d["weekRecap"] = true;
        d["translateStyle"] = "masri";
        d["translateSize"] = 17;
        d["translatePos"] = "near";    // near the word, or the bottom edge
        d["translateBack"] = false;
        return d;
    }

    static readonly string[] Themes = { "cyan", "violet", "green", "orange", "red", "rank" };
    static readonly string[] Styles = { "masri", "fusha" };
    static readonly string[] Places = { "near", "bottom" };

    static string FilePath { get { return Path.Combine(Engine.DataDir, "settings.json"); } }

    /// <summary>
    /// The caller holds gate. Defaults are loaded first, so every key exists even when the file is
    /// missing, unreadable or partial.
    /// </summary>
    static void Load()
    {
        if (data != null) return;
        data = Defaults();
        try
        {
            if (File.Exists(FilePath))
            {
                var saved = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                if (saved != null) Merge(saved);
            }
        }
        catch { }
    }

    // Overlay the saved values on top of the defaults. Shared by Load and
    // Update, so adding a key never has to be remembered in two places.
    // Types come from the default - a wrong one would make Bool()/Int()
    // throw on the next use.
    static void Merge(Dictionary<string, object> patch)
    {
        foreach (var kv in Defaults())
        {
            object v;
            // Only keys present in Defaults are taken, so unknown or computed keys such as
            // startWithWindows are ignored here.
            if (!patch.TryGetValue(kv.Key, out v) || v == null) continue;
            if (kv.Value is bool && v is bool)
                data[kv.Key] = v;
            else if (kv.Value is string)
            {
                // Only identifiers the UI can actually draw.
                if (Array.IndexOf(kv.Key == "theme" ? Themes
                    : kv.Key == "translatePos" ? Places
                    : Styles, Convert.ToString(v)) >= 0)
                    data[kv.Key] = Convert.ToString(v);
            }
            else if (kv.Value is int)
            {
                int n;
                // Ranges: overlayPos 0..3, translateSize 11..32, and every other int 60..95. For
                // example, autoRamPct 99 is stored as 95. Values that are not whole numbers are
                // dropped.
                int lo = kv.Key == "overlayPos" ? 0 : kv.Key == "translateSize" ? 11 : 60;
                int hi = kv.Key == "overlayPos" ? 3 : kv.Key == "translateSize" ? 32 : 95;
                if (int.TryParse(Convert.ToString(v), out n))
                    data[kv.Key] = Math.Max(lo, Math.Min(hi, n));
            }
        }
    }

    public static bool Bool(string key)
    {
        // The cast throws if the key is not one from Defaults.
        lock (gate) { Load(); return (bool)data[key]; }
    }

    public static string Text(string key)
    {
        lock (gate) { Load(); return (string)data[key]; }
    }

    public static int Int(string key)
    {
        lock (gate) { Load(); return (int)data[key]; }
    }

    static bool RunKeySet()
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                return k != null && k.GetValue(RunName) != null;
        }
        catch { return false; }
    }

    // Whether launching Windows starts the agent. With always-admin on, the
    // user's choice is kept in taskAtLogon; otherwise the Run key holds it.
    static bool StartsWithWindows()
    {
        return (bool)data["alwaysAdmin"] ? (bool)data["taskAtLogon"] : RunKeySet();
    }

    static void Save()
    {
        try
        {
            File.WriteAllText(FilePath,
                new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data));
        }
        catch { }
    }

    public static bool SetAlwaysAdmin(bool on)
    {
        lock (gate)
        {
            Load();
            if (!Engine.IsAdmin) return false;
            // The current choice is read before either branch moves it between the Run key and the
            // task.
            bool logon = StartsWithWindows();
            if (on)
            {
                // If the task cannot be created, nothing is changed or saved.
                if (!AdminTask.Create(logon)) return false;
                data["alwaysAdmin"] = true;
                data["taskAtLogon"] = logon; // keep the user's start-with-Windows choice
                SetRunKey(false); // the logon leg carries the agent now
            }
            else
            {
                AdminTask.Delete();
                data["alwaysAdmin"] = false;
                data["taskAtLogon"] = false;
                SetRunKey(logon);
            }
            Save();
            return true;
        }
    }

    // Drops the always-admin state and hands start-with-Windows back to
    // the Run key.
    public static void ForgetAdminTask()
    {
        lock (gate)
        {
            Load();
            // Read before clearing, so the user's choice carries over to the Run key.
            bool logon = (bool)data["taskAtLogon"];
            data["alwaysAdmin"] = false;
            data["taskAtLogon"] = false;
            SetRunKey(logon);
            Save();
        }
    }

    // With always-admin on, "start with Windows" means the task's logon leg
    // rather than the Run key.
    static void SetStartWithWindows(bool on)
    {
        if ((bool)data["alwaysAdmin"])
        {
            // When not elevated, the request is dropped and taskAtLogon keeps its old value.
            if (Engine.IsAdmin && AdminTask.Create(on)) data["taskAtLogon"] = on;
            return;
        }
        SetRunKey(on);
    }

    static void SetRunKey(bool on)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                if (k == null) return;
                if (on)
                    k.SetValue(RunName, "\"" + Assembly.GetExecutingAssembly().Location + "\" --tray");
                else
                    k.DeleteValue(RunName, false);
            }
        }
        catch { }
    }

    public static Dictionary<string, object> All()
    {
        lock (gate)
        {
            Load();
            // A copy, so callers cannot change the stored values. startWithWindows is computed on
            // each call and never stored.
            var copy = new Dictionary<string, object>(data);
            copy["startWithWindows"] = StartsWithWindows();
            return copy;
        }
    }

    public static Dictionary<string, object> Update(Dictionary<string, object> patch)
    {
        lock (gate)
        {
            Load();
            if (patch != null)
            {
                // The task's logon leg is not a preference the UI may set
                // directly.
                patch.Remove("taskAtLogon");
                // Always-admin goes through SetAlwaysAdmin, or a restart as
                // admin when not elevated.
                object adm; bool hasAdm = patch.TryGetValue("alwaysAdmin", out adm) && adm is bool;
                patch.Remove("alwaysAdmin");
                // Turning always-admin off when not elevated does nothing. SetAlwaysAdmin takes
                // gate again, which the same thread may do.
                if (hasAdm && (bool)adm != (bool)data["alwaysAdmin"])
                {
                    if (Engine.IsAdmin) SetAlwaysAdmin((bool)adm);
                    else if ((bool)adm) Program.RestartAsAdmin("--always-admin");
                }
                Merge(patch);
                object v;
                // startWithWindows is not in Defaults, so Merge skips it and it is applied here.
                if (patch.TryGetValue("startWithWindows", out v) && v is bool)
                    SetStartWithWindows((bool)v);
                if (patch.ContainsKey("dataUsage") && (bool)data["dataUsage"])
                    System.Threading.ThreadPool.QueueUserWorkItem(delegate { Traffic.Start(); });
                try { File.WriteAllText(FilePath, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data)); }
                catch { }
            }
        }
        // Refresh runs after the lock is released.
        if (patch != null && (patch.ContainsKey("translate") || patch.ContainsKey("translateScreen")
            || patch.ContainsKey("translateChat"))) Translator.Refresh();
        return All();
    }
}
