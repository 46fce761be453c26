/*
 * Builds a list of installed games from Steam app manifests, Epic launcher manifests and an
 * optional test entry, sorts it largest first, and caches it for 60 seconds under a lock. Find and
 * Launch both go through All, so they see the cached list. Steam entries get a local cover from
 * the client's library cache. Epic entries get a remote cover address from CoverByName, which
 * remembers its lookups in covers.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/// <summary>One installed game and how to launch it.</summary>
internal class GameInfo
{
    public string Id;
    public string Name;
    public string Store;
    public string CoverPath;   // local image found on disk
    public string CoverUrl;    // remote image
    public string LaunchUri;   // steam:// or com.epicgames.launcher://
    public string InstallDir;
    public long SizeBytes;
}

/// <summary>Finds installed Steam and Epic games by reading manifests on disk.</summary>
internal static class Games
{
    private static readonly object gate = new object();
    private static List<GameInfo> cache; private static DateTime cachedAt;

    public static List<GameInfo> All()
    {
        lock (gate)
        {
            // Within 60 seconds of the last scan, the same list instance is returned, so every
            // caller shares it. A Steam or Epic scan that throws keeps whatever entries it had
            // already added.
            if (cache != null && (DateTime.UtcNow - cachedAt).TotalSeconds < 60) return cache;
            List<GameInfo> list = new List<GameInfo>();
            try { Steam(list); } catch { }
            try { Epic(list); } catch { }
            // Entrada de teste, sem depender do que está instalado
            string td = Environment.GetEnvironmentVariable("PGBOOST_TEST_GAME_DIR");
            if (!string.IsNullOrEmpty(td))
                list.Add(new GameInfo { Id = "test:game", Name = "Test Game", Store = "Test", InstallDir = td });
            // Sorts by SizeBytes in descending order, so entries with size 0, such as the test
            // entry, end up last.
            list.Sort(delegate(GameInfo a, GameInfo b) { return b.SizeBytes.CompareTo(a.SizeBytes); });
            cache = list; cachedAt = DateTime.UtcNow;
            return list;
        }
    }

    public static GameInfo Find(string id)
    {
        // Ids are compared with case-sensitive ordinal equality, so they must include their store
        // prefix, such as "steam:" or "epic:". If nothing matches, the result is null.
        foreach (GameInfo g in All()) if (g.Id == id) return g;
        return null;
    }

    public static bool Launch(string id)
    {
        GameInfo g = Find(id);
        if (g == null) return false;
        // An entry without a LaunchUri, such as the test entry, has nothing to open, so this
        // returns false.
        return g.LaunchUri != null && Online.Show(g.LaunchUri);
    }

    private static string Val(string text, string key)
    {
        // Matches a quoted key, then whitespace, then a quoted value, as in the manifest's
        // key-value text. The first match wins, and a missing key gives an empty string, which
        // callers test by Length.
        Match m = Regex.Match(text, "\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "";
    }

    private static void Steam(List<GameInfo> list)
    {
        string root = Registry.GetValue("HKEY_CURRENT_USER\\Software\\Valve\\Steam", "SteamPath", null) as string;
        if (string.IsNullOrEmpty(root)) return;
        root = root.Replace('/', '\\');

        List<string> libs = new List<string> { root };
        string vdf = Path.Combine(root, "steamapps\\libraryfolders.vdf");
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
            {
                // Paths in the vdf file have escaped backslashes, so each doubled backslash is
                // collapsed to one. A path already in libs, compared without case, is not added
                // twice.
                string p = m.Groups[1].Value.Replace("\\\\", "\\");
                if (!libs.Exists(delegate (string x) { return string.Equals(x, p, StringComparison.OrdinalIgnoreCase); })) libs.Add(p);
            }

        foreach (string lib in libs)
        {
            string apps = Path.Combine(lib, "steamapps");
            if (!Directory.Exists(apps)) continue;
            foreach (string acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
            {
                // A manifest that can't be read right now is skipped, and the scan goes on.
                string text;
                try { text = File.ReadAllText(acf); }
                catch { continue; }
                string id = Val(text, "appid");
                string name = Val(text, "name");
                if (id.Length == 0 || name.Length == 0) continue;
                if (id == "228980" || id == "480") continue; // Steamworks Common / Spacewar
                if (name.StartsWith("Steam Linux Runtime") || name.StartsWith("Proton") || name.Contains("Redistributable")) continue;

                // A missing or unparsable SizeOnDisk leaves size at 0, and such manifests are
                // dropped along with the tools and runtimes filtered just above.
                long size; long.TryParse(Val(text, "SizeOnDisk"), out size);
                if (size == 0) continue;

                list.Add(new GameInfo
                {
                    Id = "steam:" + id, Name = name, Store = "Steam", SizeBytes = size,
                    CoverPath = SteamCover(root, id),
                    LaunchUri = "steam://rungameid/" + id,
                    InstallDir = Path.Combine(apps, "common", Val(text, "installdir"))
                });
            }
        }
    }

    /// <summary>
    /// Returns the first image found: first the flat file name, then three patterns in order, each
    /// searched recursively in the per-game folder. No hit, or any I/O error, gives null.
    /// </summary>
    private static string SteamCover(string root, string id)
    {
        try
        {
            string cache = Path.Combine(root, "appcache\\librarycache");
            // older client: one file alongside the others
            string flat = Path.Combine(cache, id + "_library_600x900.jpg");
            if (File.Exists(flat)) return flat;
            // newer client: a folder of hashed files per game
            string folder = Path.Combine(cache, id);
            if (Directory.Exists(folder))
                foreach (string pat in new string[] { "library_600x900*.jpg", "library_capsule*.jpg", "header.jpg" })
                {
                    string[] hits = Directory.GetFiles(folder, pat, SearchOption.AllDirectories);
                    if (hits.Length > 0) return hits[0];
                }
        }
        catch { }
        return null;
    }

    // nome -> ID da Steam, perguntado à vitrine uma vez só, depois guardado em arquivo
    private static string CoverByName(string name)
    {
        string cachePath = Path.Combine(Engine.DataDir, "covers.json");
        // The key keeps only lowercase letters and digits, so "Half-Life 2" becomes "halflife2". A
        // name that reduces to fewer than two characters is never looked up.
        string key = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]", "");
        if (key.Length < 2) return null;
        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
        Dictionary<string, string> map = new Dictionary<string, string>();
        try { if (File.Exists(cachePath)) map = js.Deserialize<Dictionary<string, string>>(File.ReadAllText(cachePath)) ?? map; } catch { }
        string appid;
        if (!map.TryGetValue(key, out appid))
        {
            List<Dictionary<string, object>> r;
            try { r = CanRun.Search(name, true); } catch { return null; }
            // A null search result returns without writing the cache, so the same name is searched
            // again next time.
            if (r == null) return null;
            appid = "";
            foreach (Dictionary<string, object> g in r)
                if (Regex.Replace(Convert.ToString(g["name"]).ToLowerInvariant(), "[^a-z0-9]", "") == key)
                { appid = Convert.ToString(g["id"]); break; }
            // An empty id is stored when no result's normalised name equals the key, so a name
            // that found no match is not searched again.
            map[key] = appid;
            try { File.WriteAllText(cachePath, js.Serialize(map)); } catch { }
        }
        // Only an id of one to nine digits becomes a cover address. The empty id stored for misses
        // fails this test and gives null.
        if (!Regex.IsMatch(appid, @"^\d{1,9}$")) return null;
        return "https://cdn.cloudflare.steamstatic.com/steam/apps/" + appid + "/library_600x900.jpg";
    }

    private static void Epic(List<GameInfo> list)
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic\\EpicGamesLauncher\\Data\\Manifests");
        if (!Directory.Exists(dir)) return;

        System.Web.Script.Serialization.JavaScriptSerializer js = new System.Web.Script.Serialization.JavaScriptSerializer();
        foreach (string item in Directory.GetFiles(dir, "*.item"))
        {
            Dictionary<string, object> d;
            try { d = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(item)); }
            catch { continue; }
            object name, app, size, loc;
            if (!d.TryGetValue("DisplayName", out name) || !d.TryGetValue("AppName", out app)) continue;
            string appName = Convert.ToString(app);
            if (appName.StartsWith("UE_")) continue; // engine asset

            // InstallSize is optional. If it is missing or unparsable the size stays 0, but unlike
            // in the Steam scan the game is still kept.
            long bytes = 0; if (d.TryGetValue("InstallSize", out size)) long.TryParse(Convert.ToString(size), out bytes);
            string folder = d.TryGetValue("InstallLocation", out loc) ? Convert.ToString(loc) : null;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue; // still installing

            // The app name goes through Uri.EscapeDataString, so any reserved characters in it
            // stay inside the path segment of the launch URI.
            list.Add(new GameInfo
            {
                Id = "epic:" + appName, Name = Convert.ToString(name), Store = "Epic",
                SizeBytes = bytes, InstallDir = folder, CoverUrl = CoverByName(Convert.ToString(name)),
                LaunchUri = "com.epicgames.launcher://apps/" + Uri.EscapeDataString(appName) + "?action=launch&silent=true"
            });
        }
    }
}
