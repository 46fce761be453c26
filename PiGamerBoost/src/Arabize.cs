/*
 * Installs and removes per-game Arabic patches fetched from the program's online service. State
 * merges the service's answer for a game id with the local manifest. Install and Remove take the
 * class lock, so only one patch change runs at a time, and each logs its returned result. Put
 * downloads the zip and checks it against the SHA-256 that State reported and against the game
 * folder's bounds. It then copies every file it will overwrite into a per-game backup folder and
 * records added files, backed-up files and newly made folders in a JSON manifest, which Take reads
 * to undo the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>Arabic patches for installed games: from the service into the game's folder, and back out.</summary>
static class Arabize
{
    static readonly object gate = new object();

    // The id in a file name: "test:game" → "test_game".
    static string Safe(string id) { return Regex.Replace(id ?? "", @"[^\w.-]", "_"); }
    /// <summary>
    /// The manifest sits beside the backup folder of the same name under the data folder's arabic
    /// directory; the manifest's presence is what marks a patch as installed.
    /// </summary>
    static string Manifest(string id) { return Path.Combine(Engine.DataDir, "arabic", Safe(id) + ".json"); }
    static string Backups(string id) { return Path.Combine(Engine.DataDir, "arabic", Safe(id)); }
    static string ServicePath(string id) { return "/arabic/" + Uri.EscapeDataString(id ?? ""); }

    /// <summary>
    /// Null when no manifest exists or it cannot be read, which every caller here treats as not
    /// installed.
    /// </summary>
    static Dictionary<string, object> Installed(string id)
    {
        try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Manifest(id))); }
        catch { return null; }
    }

    static Dictionary<string, object> Result(bool ok, string why)
    {
        return new Dictionary<string, object> { { "ok", ok }, { "why", why } };
    }

    static void Log(string action, string id, bool ok, string why)
    {
        var g = Games.Find(id);
        Engine.AddLog(new Dictionary<string, object> { { "time", DateTime.UtcNow.ToString("o") }, { "action", action },
            { "name", g != null ? g.Name : id }, { "ok", ok }, { "why", why } });
    }

    public static Dictionary<string, object> State(string id)
    {
        int code;
        // An unreachable service or any non-200 answer gives an empty map, so the game reads as
        // unavailable, with version null and size and votes 0; available is true only for a real
        // boolean true.
        var got = Online.Json<Dictionary<string, object>>("GET", ServicePath(id), null, null, out code) ?? new Dictionary<string, object>();
        var g = Games.Find(id);
        // installed is the version saved in the manifest at install time, not what the service
        // offers now.
        var mine = Installed(id);
        object v;
        return new Dictionary<string, object>
        {
            { "id", id }, { "game", g != null ? g.Name : null },
            { "available", got.TryGetValue("available", out v) && v is bool && (bool)v },
            { "version", got.TryGetValue("version", out v) ? v : null }, { "size", got.TryGetValue("size", out v) ? v : 0 },
            { "installed", mine != null && mine.TryGetValue("version", out v) ? v : null },
            { "votes", got.TryGetValue("votes", out v) ? v : 0 }, { "sha256", got.TryGetValue("sha256", out v) ? v : null }
        };
    }

    public static Dictionary<string, object> Install(string id)
    {
        // The lock keeps an install and a removal from working on the same folders at once.
        lock (gate)
        {
            var r = Put(id);
            Log("arabic", id, (bool)r["ok"], (string)r["why"]);
            return r;
        }
    }

    static Dictionary<string, object> Put(string id)
    {
        var g = Games.Find(id);
        // The why codes Put returns are game (no existing install folder), none (service has no
        // patch), net (download did not answer 200), sha (hash mismatch) and path (an entry
        // escapes the folder).
        if (g == null || string.IsNullOrEmpty(g.InstallDir) || !Directory.Exists(g.InstallDir)) return Result(false, "game");
        var st = State(id);
        if (!(bool)st["available"]) return Result(false, "none");
        byte[] zip;
        // The whole zip is read into memory, with a two-minute timeout instead of the default
        // fifteen seconds.
        if (Online.Call("GET", ServicePath(id) + "/zip", null, null, out zip, 120000) != 200) return Result(false, "net");
        string sha;
        using (var s = SHA256.Create()) sha = BitConverter.ToString(s.ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
        // Convert.ToString of a missing hash gives an empty string, which never equals a
        // 64-character hex digest, so a patch without a published hash is refused.
        if (sha != Convert.ToString(st["sha256"]).ToLowerInvariant()) return Result(false, "sha");
        // The trailing separator stops a sibling folder such as Game2 from passing the prefix test
        // meant for Game.
        var root = Path.GetFullPath(g.InstallDir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        using (var z = new ZipArchive(new MemoryStream(zip)))
        {
            // Every entry must land inside the game's folder before anything is touched.
            foreach (var e in z.Entries)
                if (!Path.GetFullPath(Path.Combine(root, e.FullName)).StartsWith(root, StringComparison.OrdinalIgnoreCase)) return Result(false, "path");
            if (Installed(id) != null) Take(id);        // a newer patch over an older one starts from the game's own files
            var added = new List<string>();
            var backed = new List<string>();
            var dirs = new List<string>();
            foreach (var e in z.Entries)
            {
                if (e.Name.Length == 0) continue;    // a folder entry
                var target = Path.GetFullPath(Path.Combine(root, e.FullName));
                var rel = target.Substring(root.Length);
                // Walks up from the file's folder and records each folder that does not exist yet,
                // before CreateDirectory makes them: for target a\b\f.txt under the root with
                // neither folder present, it records a\b and then a.
                for (var d = Path.GetDirectoryName(target); d.Length > root.Length && !Directory.Exists(d); d = Path.GetDirectoryName(d))
                    dirs.Add(d.Substring(root.Length));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target))
                {
                    // The game's current file is copied into the backup folder under the same
                    // relative path before the patch overwrites it.
                    var keep = Path.Combine(Backups(id), rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(keep));
                    File.Copy(target, keep, true);
                    backed.Add(rel);
                }
                else added.Add(rel);
                e.ExtractToFile(target, true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Manifest(id)));
            // The manifest is written only after every entry is extracted; it is the record Take
            // needs to undo the patch.
            File.WriteAllText(Manifest(id), new JavaScriptSerializer().Serialize(new Dictionary<string, object>
                { { "version", st["version"] }, { "added", added }, { "backedUp", backed }, { "dirs", dirs } }));
        }
        return Result(true, "");
    }

    public static Dictionary<string, object> Remove(string id)
    {
        lock (gate)
        {
            var g = Games.Find(id);
            // No game record gives game and no manifest gives none; only otherwise does Take run.
            var r = g == null ? Result(false, "game") : Installed(id) == null ? Result(false, "none") : Take(id);
            Log("arabic-remove", id, (bool)r["ok"], (string)r["why"]);
            return r;
        }
    }

    /// <summary>Deletes what the patch added, puts the backed-up files back, forgets the manifest.</summary>
    static Dictionary<string, object> Take(string id)
    {
        // Take relies on Games.Find returning the game; both callers check for that first.
        var root = Path.GetFullPath(Games.Find(id).InstallDir);
        var m = Installed(id);
        foreach (var rel in List(m, "added")) File.Delete(Path.Combine(root, rel));
        foreach (var rel in List(m, "backedUp")) File.Copy(Path.Combine(Backups(id), rel), Path.Combine(root, rel), true);
        var dirs = List(m, "dirs");
        // Longer relative paths come first, so a\b is tried before a; a folder is removed only
        // when empty, so anything the game wrote there since stays.
        dirs.Sort((a, b) => b.Length.CompareTo(a.Length));   // deepest first
        foreach (var rel in dirs)
            if (Directory.Exists(Path.Combine(root, rel)) && Directory.GetFileSystemEntries(Path.Combine(root, rel)).Length == 0) Directory.Delete(Path.Combine(root, rel));
        // Backups and the manifest go last, so the game still counts as patched until restoration
        // is done.
        if (Directory.Exists(Backups(id))) Directory.Delete(Backups(id), true);
        File.Delete(Manifest(id));
        return Result(true, "");
    }

    static List<string> List(Dictionary<string, object> m, string key)
    {
        var l = new List<string>();
        object v;
        // A missing key or a value that is not enumerable gives an empty list; each item is turned
        // into a string.
        if (m != null && m.TryGetValue(key, out v) && v is System.Collections.IEnumerable)
            foreach (var x in (System.Collections.IEnumerable)v) l.Add(Convert.ToString(x));
        return l;
    }

    /// <summary>Counts a request for a patch for this game.</summary>
    public static Dictionary<string, object> Community(string id)
    {
        int code;
        // An empty string body is sent as-is with a JSON content type; ok only reflects a parsed
        // 200 answer, and votes falls back to 0.
        var got = Online.Json<Dictionary<string, object>>("POST", ServicePath(id) + "/community", null, "", out code);
        object v;
        return new Dictionary<string, object> { { "ok", got != null }, { "votes", got != null && got.TryGetValue("votes", out v) ? v : 0 } };
    }
}
