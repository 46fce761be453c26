/*
 * Answers whether this PC can run a Steam game. Search turns a typed query into store matches, and
 * Check takes a chosen numeric app id. Check pulls the game's PC minimum and recommended
 * requirement HTML, flattens it with Text and reads RAM and disk sizes out of it with Gb. It sets
 * these against Engine.Sys's RAM and the free space on the largest fixed drive. Both calls go
 * through Online.Json, so a failed request or a non-200 answer comes back as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>"Can I run it": the Steam store's public web API (PGBOOST_STEAM) against this PC.</summary>
static class CanRun
{
    /// <summary>
    /// PGBOOST_STEAM replaces the public store's base address when set; a trailing slash is trimmed
    /// so paths can be appended.
    /// </summary>
    static string Steam
    {
        get
        {
            var s = Environment.GetEnvironmentVariable("PGBOOST_STEAM");
            return (string.IsNullOrEmpty(s) ? "https://store.steampowered.com" : s).TrimEnd('/');
        }
    }

    /// <summary>[{id, name, image}], at most 8 unless all; empty under 2 letters; null when the store could not be asked.</summary>
    public static List<Dictionary<string, object>> Search(string q, bool all = false)
    {
        var list = new List<Dictionary<string, object>>();
        q = (q ?? "").Trim();
        // Under two characters the empty list means nothing was asked, unlike null, which means
        // the store gave no usable answer.
        if (q.Length < 2) return list;
        int code;
        var got = Online.Json<Dictionary<string, object>>("GET", Steam + "/api/storesearch/?term=" + Uri.EscapeDataString(q) + "&l=english&cc=US", null, null, out code);
        object items;
        if (got == null || !got.TryGetValue("items", out items) || !(items is System.Collections.IEnumerable)) return null;
        foreach (var o in (System.Collections.IEnumerable)items)
        {
            var it = o as Dictionary<string, object>;
            // Entries lacking an id or a name are skipped and do not count toward the limit of
            // eight.
            if (it == null || !it.ContainsKey("id") || !it.ContainsKey("name")) continue;
            object img;
            list.Add(new Dictionary<string, object> { { "id", Convert.ToString(it["id"]) }, { "name", it["name"] },
                { "image", it.TryGetValue("tiny_image", out img) ? img : null } });
            if (!all && list.Count == 8) break;
        }
        return list;
    }

    /// <summary>The game's requirements beside this PC, with a verdict; null for an unknown id or when the store could not be asked.</summary>
    public static Dictionary<string, object> Check(string appid)
    {
        // Only 1 to 9 digits pass, which keeps the id fit both for the query string and as the key
        // looked up in the answer.
        if (!Regex.IsMatch(appid ?? "", @"^\d{1,9}$")) return null;
        int code;
        var got = Online.Json<Dictionary<string, object>>("GET", Steam + "/api/appdetails?appids=" + appid + "&l=english", null, null, out code);
        object one, ok, data;
        // The answer is keyed by the app id as a string; an unknown id comes back with success
        // false and gives null.
        if (got == null || !got.TryGetValue(appid, out one) || !(one is Dictionary<string, object>)) return null;
        var d = (Dictionary<string, object>)one;
        if (!d.TryGetValue("success", out ok) || !(ok is bool) || !(bool)ok || !d.TryGetValue("data", out data) || !(data is Dictionary<string, object>)) return null;
        var g = (Dictionary<string, object>)data;
        // Games with no requirements carry an empty list here, not an object.
        object pcReq, v;
        // With an empty list the cast gives null, and both texts become empty.
        var req = g.TryGetValue("pc_requirements", out pcReq) ? pcReq as Dictionary<string, object> : null;
        var min = Text(req != null && req.TryGetValue("minimum", out v) ? v as string : null);
        var rec = Text(req != null && req.TryGetValue("recommended", out v) ? v as string : null);
        // The disk need is the larger of the minimum and recommended figures, while RAM keeps
        // both.
        double needRam = Gb(min, "Memory"), recRam = Gb(rec, "Memory");
        double needDisk = Math.Max(Gb(min, "Storage|Hard Drive|Hard Disk Space|Disk Space"), Gb(rec, "Storage|Hard Drive|Hard Disk Space|Disk Space"));
        var sys = Engine.Sys();
        double haveRam = sys.TryGetValue("ramGb", out v) ? Convert.ToDouble(v) : 0;
        // largest starts at -1 so the first ready fixed drive always wins; each larger drive
        // replaces free with its own free space in GB, rounded to one decimal. A drive that throws
        // is skipped.
        double free = 0, largest = -1;
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady || drive.TotalSize <= largest) continue;
                largest = drive.TotalSize;
                free = Math.Round(drive.AvailableFreeSpace / 1073741824.0, 1);
            }
            catch { }
        }
        string verdict;
        // Any zero figure (requirement line not found, or RAM unknown) gives unknown. Example:
        // needing 8 GB, recommending 16 GB and needing 50 GB of disk, a PC with 120 GB free is ok
        // with 16 GB RAM, min with 12 GB, and no with 6 GB.
        if (needRam <= 0 || needDisk <= 0 || haveRam <= 0) verdict = "unknown";
        else if (haveRam >= Math.Max(needRam, recRam) && free >= needDisk) verdict = "ok";
        else if (haveRam >= needRam && free >= needDisk) verdict = "min";
        else verdict = "no";
        return new Dictionary<string, object>
        {
            { "id", appid }, { "name", g.TryGetValue("name", out v) ? v : "" }, { "image", g.TryGetValue("header_image", out v) ? v : null },
            { "minimum", min }, { "recommended", rec }, { "needRamGb", needRam }, { "recRamGb", recRam }, { "needDiskGb", needDisk },
            { "haveRamGb", haveRam }, { "cpu", sys.TryGetValue("cpu", out v) ? v : null }, { "gpu", sys.TryGetValue("gpu", out v) ? v : null },
            { "freeGb", free }, { "verdict", verdict }
        };
    }

    /// <summary>The store's HTML requirement text as plain lines.</summary>
    static string Text(string html)
    {
        if (string.IsNullOrEmpty(html)) return "";
        // Line breaks and list-item ends become newlines before the other tags are stripped and
        // entities decoded; runs of blank lines collapse to a single newline.
        var t = Regex.Replace(html, @"<br\s*/?>|</li>", "\n", RegexOptions.IgnoreCase);
        t = WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]+>", ""));
        return Regex.Replace(t, @"\n\s*\n+", "\n").Trim();
    }

    /// <summary>"Memory: 8 GB RAM" → 8, "512 MB" → 0.5; 0 when the line is missing.</summary>
    static double Gb(string text, string label)
    {
        // label is an alternation, so the first of its words followed by a colon and a size is
        // used. A comma counts as a decimal point: 1,5 GB gives 1.5, 2 TB gives 2048, and the
        // result is rounded to two places.
        var m = Regex.Match(text, "(?:" + label + @")\s*:\s*([\d.,]+)\s*(GB|MB|TB)", RegexOptions.IgnoreCase);
        double n;
        if (!m.Success || !double.TryParse(m.Groups[1].Value.Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out n)) return 0;
        var unit = m.Groups[2].Value.ToUpperInvariant();
        return Math.Round(unit == "MB" ? n / 1024 : unit == "TB" ? n * 1024 : n, 2);
    }
}
