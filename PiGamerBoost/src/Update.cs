using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>Updates from the service: check, download beside the data, then swap the exe and restart.</summary>
static class Update
{
    static readonly object gate = new object();
    static string latest, notes;
    static bool ready;

    static Version Mine { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
    static string Exe { get { return Assembly.GetExecutingAssembly().Location; } }
    static string Downloaded { get { return Path.Combine(Engine.DataDir, "update", Path.GetFileName(Exe)); } }

    static bool Newer(string v)
    {
        Version n;
        return Version.TryParse(v ?? "", out n) && n > Mine;
    }

    public static Dictionary<string, object> State()
    {
        lock (gate)
            return new Dictionary<string, object> { { "version", Mine.ToString(3) }, { "latest", latest },
                { "available", Newer(latest) }, { "ready", ready && File.Exists(Downloaded) }, { "notes", notes } };
    }

    /// <summary>Asks the service; a newer version is downloaded and kept only when its sha256 matches. Null when the service could not be asked.</summary>
    public static Dictionary<string, object> Check()
    {
        int code;
        var got = Online.Json<Dictionary<string, object>>("GET", "/update", null, null, out code);
        if (got == null) return null;
        object v, u, sha, n;
        lock (gate)
        {
            latest = got.TryGetValue("version", out v) ? Convert.ToString(v) : null;
            notes = got.TryGetValue("notes", out n) ? Convert.ToString(n) : null;
            if (!Newer(latest) || !got.TryGetValue("url", out u) || !got.TryGetValue("sha256", out sha)) { ready = false; return State(); }
            var want = Convert.ToString(sha).ToLowerInvariant();
            if (ready && File.Exists(Downloaded) && Sha(Downloaded) == want) return State();
            ready = false;
            byte[] file;
            if (Online.Call("GET", Convert.ToString(u), null, null, out file, 120000) != 200) return State();
            Directory.CreateDirectory(Path.GetDirectoryName(Downloaded));
            File.WriteAllBytes(Downloaded, file);
            ready = Sha(Downloaded) == want;
            if (!ready) File.Delete(Downloaded);      // a wrong file is never kept
            return State();
        }
    }

    static string Sha(string file)
    {
        using (var s = SHA256.Create())
            return BitConverter.ToString(s.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>The downloaded file takes the exe's place and starts; this one quits.</summary>
    public static string Apply()
    {
        lock (gate)
        {
            if (!ready || !File.Exists(Downloaded)) return "none";
            File.Delete(Exe + ".old");
            File.Move(Exe, Exe + ".old");             // a running exe can be moved, not overwritten
            File.Move(Downloaded, Exe);
            ready = false;
            Process.Start(Exe);
            Program.QuitSoon();
            return "started";
        }
    }
}
