/*
 * Keeps a set of game ids, compared without case, for which boost is turned off, and stores it as
 * a noBoost list in gameprefs.json. NoBoost and SetBoost both run under one lock and call Load
 * first. SetBoost rewrites the whole file from the set in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>Per-game settings the user chose for one game.</summary>
internal static class GamePrefs
{
    static string FilePath { get { return Path.Combine(Engine.DataDir, "gameprefs.json"); } }

    private static HashSet<string> noBoost;
    private static readonly object gate = new object();

    static void Load()
    {
        // The file is read only once per process. If reading or parsing fails, the set stays empty
        // or partial and is not read again.
        if (noBoost != null) return;
        noBoost = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(FilePath)) return;
            Dictionary<string, object> d = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
            object nb;
            if (d != null && d.TryGetValue("noBoost", out nb) && nb is System.Collections.IEnumerable)
                foreach (object o in (System.Collections.IEnumerable)nb)
                    noBoost.Add(Convert.ToString(o));
        }
        catch { }
    }

    public static bool NoBoost(string gameId)
    {
        lock (gate) { Load(); return gameId != null && noBoost.Contains(gameId); }
    }

    public static void SetBoost(string gameId, bool on)
    {
        lock (gate)
        {
            Load();
            if (on) noBoost.Remove(gameId); else noBoost.Add(gameId);
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["noBoost"] = new List<string>(noBoost);
            // A failed write is ignored, so the change lives only in memory until a later SetBoost
            // writes successfully.
            try { File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(d)); }
            catch { }
        }
    }
}
