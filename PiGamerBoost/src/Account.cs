using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// The program's own online service at PGBOOST_API. No address means unreachable: every call
/// answers 0 at once.
/// </summary>
static class Online
{
    public static string Api { get { return (Environment.GetEnvironmentVariable("PGBOOST_API") ?? "").TrimEnd('/'); } }

    /// <summary>A request to a full address, or to a path on the service; body is sent as JSON.</summary>
    public static HttpWebRequest Open(string method, string url, string bearer, object body, int timeoutMs = 15000)
    {
        var req = (HttpWebRequest)WebRequest.Create(url.StartsWith("/") ? Api + url : url);
        req.Method = method;
        req.Timeout = timeoutMs;
        req.UserAgent = "PiGamerBoost/" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
        if (bearer != null) req.Headers["Authorization"] = "Bearer " + bearer;
        if (body != null)
        {
            var b = Encoding.UTF8.GetBytes(body as string ?? new JavaScriptSerializer().Serialize(body));
            req.ContentType = "application/json; charset=utf-8";
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        return req;
    }

    /// <summary>The status (0 when nothing answered) and the answer's bytes (null unless 200).</summary>
    public static int Call(string method, string url, string bearer, object body, out byte[] answer, int timeoutMs = 15000)
    {
        answer = null;
        if (url.StartsWith("/") && Api.Length == 0) return 0;
        try
        {
            using (var r = (HttpWebResponse)Open(method, url, bearer, body, timeoutMs).GetResponse())
            using (var s = r.GetResponseStream())
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                answer = m.ToArray();
                return (int)r.StatusCode;
            }
        }
        catch (WebException e) when (e.Response is HttpWebResponse h) { return (int)h.StatusCode; }
        catch { return 0; }
    }

    /// <summary>The JSON answer, or null with code the status.</summary>
    public static T Json<T>(string method, string url, string bearer, object body, out int code) where T : class
    {
        byte[] b;
        code = Call(method, url, bearer, body, out b);
        try { return code == 200 ? new JavaScriptSerializer().Deserialize<T>(Encoding.UTF8.GetString(b)) : null; }
        catch { return null; }
    }

    /// <summary>The desktop's opener (the default browser); Mono's shell start on Linux never runs xdg-open, so it is asked by name.</summary>
    public static bool Show(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; }
        catch { }
        try { Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false }); return true; }
        catch { return false; }
    }
}

/// <summary>The person's account at the service: sign-in by code, the ticket for the fast road, translation.</summary>
static class Account
{
    static readonly object gate = new object();
    static string token, ticket, code, url;
    static bool loaded, renewing;
    static DateTime ticketUntil, meAt;
    static Dictionary<string, object> me;
    static int poll;                 // bumped to stop a running poll

    static string FilePath { get { return Path.Combine(Engine.DataDir, "account.json"); } }

    static string Token
    {
        get
        {
            lock (gate)
            {
                if (!loaded)
                {
                    loaded = true;
                    try { token = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath))["token"] as string; }
                    catch { }
                }
                return token;
            }
        }
    }

    /// <summary>Keeps the token (null forgets it) in account.json; the ticket and the last answer go with the old one.</summary>
    static void Keep(string t)
    {
        lock (gate) { token = t; loaded = true; ticket = null; me = null; meAt = DateTime.MinValue; }
        try
        {
            if (t == null) File.Delete(FilePath);
            else File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "token", t } }));
        }
        catch { }
    }

    public static Dictionary<string, object> State(bool fresh)
    {
        var t = Token;
        if (t != null && (fresh || (DateTime.UtcNow - meAt).TotalMinutes >= 5))
        {
            int c;
            var got = Online.Json<Dictionary<string, object>>("GET", "/me", t, null, out c);
            if (c == 401) { Keep(null); t = null; }          // the service no longer knows this token
            else lock (gate) { if (got != null) me = got; meAt = DateTime.UtcNow; }
        }
        KeepTicket();
        var r = new Dictionary<string, object>();
        lock (gate)
        {
            object v;
            r["linked"] = t != null;
            r["name"] = me != null && me.TryGetValue("name", out v) ? v : null;
            r["plan"] = me != null && me.TryGetValue("plan", out v) ? v : null;
            r["used"] = me != null && me.TryGetValue("used", out v) ? v : 0;
            r["cap"] = me != null && me.TryGetValue("cap", out v) ? v : 0;
            r["code"] = code;
            r["url"] = url;
        }
        return r;
    }

    /// <summary>Asks for a code, opens the page that approves it, and waits for the approval in the background.</summary>
    public static Dictionary<string, object> Start()
    {
        int c;
        var got = Online.Json<Dictionary<string, object>>("POST", "/link", null, "", out c);
        object gc, gu;
        if (got != null && got.TryGetValue("code", out gc) && got.TryGetValue("url", out gu))
        {
            var my = Interlocked.Increment(ref poll);
            var linkCode = Convert.ToString(gc);
            lock (gate) { code = linkCode; url = Convert.ToString(gu); }
            Online.Show(Convert.ToString(gu));
            new Thread(() => Poll(my, linkCode)) { IsBackground = true }.Start();
        }
        return State(false);
    }

    /// <summary>Every 2 s for up to 10 minutes, until approved or stopped.</summary>
    static void Poll(int my, string linkCode)
    {
        var until = DateTime.UtcNow.AddMinutes(10);
        while (poll == my && DateTime.UtcNow < until)
        {
            Thread.Sleep(2000);
            if (poll != my) return;
            int c;
            var got = Online.Json<Dictionary<string, object>>("GET", "/link/" + Uri.EscapeDataString(linkCode), null, null, out c);
            object t;
            if (got != null && got.TryGetValue("token", out t) && t is string)
            {
                if (poll != my) return;
                Keep((string)t);
                lock (gate) code = url = null;
                KeepTicket();
                return;
            }
        }
        lock (gate) if (poll == my) code = url = null;
    }

    public static void Cancel()
    {
        Interlocked.Increment(ref poll);
        lock (gate) code = url = null;
    }

    public static void Unlink() { Keep(null); }

    /// <summary>A short-lived ticket for the fast road, kept with its expiry.</summary>
    public static bool Ticket()
    {
        var t = Token;
        if (t == null) return false;
        int c;
        var got = Online.Json<Dictionary<string, object>>("POST", "/ticket", t, "", out c);
        object tk, life;
        if (got == null || !got.TryGetValue("ticket", out tk) || !got.TryGetValue("expiresIn", out life)) return false;
        lock (gate) { ticket = Convert.ToString(tk); ticketUntil = DateTime.UtcNow.AddSeconds(Convert.ToDouble(life)); }
        return true;
    }

    /// <summary>Renews the ticket on a pool thread when it is missing or ends within 2 minutes; never blocks.</summary>
    public static void KeepTicket()
    {
        lock (gate)
        {
            if (renewing || Token == null || ticket != null && ticketUntil > DateTime.UtcNow.AddMinutes(2)) return;
            renewing = true;
        }
        ThreadPool.QueueUserWorkItem(delegate
        {
            try { Ticket(); }
            catch { }
            finally { lock (gate) renewing = false; }
        });
    }

    /// <summary>The fast road: the answer streams in as plain text, each piece handed to each.</summary>
    public static string Fast(string text, string style, string game, string[][] recent, Dictionary<string, string> names, Action<string> each)
    {
        string t;
        lock (gate) t = ticket;
        if (t == null || Online.Api.Length == 0) return null;
        try
        {
            var body = new Dictionary<string, object> { { "text", text }, { "style", style }, { "game", game }, { "recent", recent }, { "names", names } };
            using (var r = (HttpWebResponse)Online.Open("POST", "/fast", t, body).GetResponse())
            using (var s = r.GetResponseStream())
            {
                var dec = Encoding.UTF8.GetDecoder();
                var buf = new byte[4096];
                var chars = new char[4097];
                var all = new StringBuilder();
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    all.Append(chars, 0, dec.GetChars(buf, 0, n, chars, 0));
                    if (each != null) each(all.ToString());
                }
                return all.ToString();
            }
        }
        catch (WebException e)
        {
            // A refused ticket is dropped, so the next KeepTicket asks for another.
            var h = e.Response as HttpWebResponse;
            if (h != null && h.StatusCode == HttpStatusCode.Unauthorized) lock (gate) if (ticket == t) ticket = null;
            return null;
        }
        catch { return null; }
    }

    /// <summary>The plain road with the token: the answer's fields, or null with code the status.</summary>
    public static Dictionary<string, object> Translate(string text, string style, string game, out int code)
    {
        var body = new Dictionary<string, object> { { "text", text }, { "style", style }, { "game", game } };
        return Online.Json<Dictionary<string, object>>("POST", "/translate", Token, body, out code);
    }

    /// <summary>What the service answered before for this game and style, as {k, a}.</summary>
    public static List<object> Memory(string game, string style)
    {
        int c;
        return Online.Json<List<object>>("GET", "/memory?game=" + Uri.EscapeDataString(game ?? "") + "&style=" + Uri.EscapeDataString(style ?? ""), Token, null, out c);
    }
}
