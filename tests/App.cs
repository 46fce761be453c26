using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// Runs the main program the way a person does (stubs/start: mono under Xvfb, the stand-ins beside it)
// with its own HOME, and talks to its dashboard routes. The address comes from the opener, as the
// program hands it over at start: a small xdg-open on PATH that writes it down.
public sealed class App : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string Exe = Path.Combine(Root, "PiGamerBoost", "bin", "Release", "net48", "PiGamerBoost.exe");
    public readonly string Home, Url, Token;
    readonly string opened;   // what the opener (xdg-open) was handed, a line each
    readonly Process proc;
    public readonly StringBuilder Output = new StringBuilder();

    static string FindRoot()
    {
        var d = AppDomain.CurrentDomain.BaseDirectory;
        while (d != null && !Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public App(Dictionary<string, string> env = null, string args = "")
    {
        Home = Path.Combine(Path.GetTempPath(), "pgb-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var bin = Path.Combine(Home, "bin");
        Directory.CreateDirectory(bin);
        opened = Path.Combine(Home, "opened.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
        Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
        var psi = new ProcessStartInfo("setsid", "bash " + Path.Combine(Root, "stubs", "start") + " " + args)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
        psi.EnvironmentVariables["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["PGBOOST_EXE"] = Exe;
        if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
        proc = Process.Start(psi);
        proc.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
        proc.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        try
        {
            // The opener's file may exist before the whole address is in it.
            for (var i = 0; i < 600 && Url == null; i++)
            {
                var line = Opened().Split('\n')[0].Trim();
                if (line.Contains("/?t=")) Url = line;
                else if (proc.HasExited) break;
                else Thread.Sleep(100);
            }
            if (Url == null) throw new Exception("the program did not hand its address to the opener:\n" + Output);
            Token = Url.Substring(Url.IndexOf("?t=") + 3);
            Url = Url.Substring(0, Url.IndexOf("/?t="));
        }
        catch { Dispose(); throw; }
    }

    /// <summary>Asks again every 250 ms until done holds, for at most seconds, then asserts it.</summary>
    public static void Until(Func<bool> done, int seconds)
    {
        for (var i = 0; i < seconds * 4 && !done(); i++) Thread.Sleep(250);
        Assert.True(done());
    }

    /// <summary>Every address handed to the opener so far.</summary>
    public string Opened() { return File.Exists(opened) ? File.ReadAllText(opened) : ""; }

    public int Call(string method, string path, string body, out string answer, Dictionary<string, string> headers = null)
    {
        var req = (HttpWebRequest)WebRequest.Create(Url + path);
        req.Method = method;
        req.Timeout = 60000;
        req.Proxy = null;
        req.Headers["X-Boost-Token"] = Token;
        if (headers != null) foreach (var kv in headers) req.Headers[kv.Key] = kv.Value;
        if (body != null)
        {
            var b = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        try
        {
            using (var r = (HttpWebResponse)req.GetResponse())
            using (var rd = new StreamReader(r.GetResponseStream())) { answer = rd.ReadToEnd(); return (int)r.StatusCode; }
        }
        catch (WebException e) when (e.Response is HttpWebResponse r)
        {
            using (var rd = new StreamReader(r.GetResponseStream())) answer = rd.ReadToEnd();
            return (int)r.StatusCode;
        }
    }

    /// <summary>A route's JSON answer; a status other than 200 fails the test.</summary>
    public dynamic Json(string method, string path, object body = null)
    {
        var json = new JavaScriptSerializer();
        var code = Call(method, path, body == null ? (method == "POST" ? "" : null) : body as string ?? json.Serialize(body), out var text);
        if (code != 200) throw new Exception(method + " " + path + " → " + code + " " + text);
        return json.DeserializeObject(text);
    }

    public dynamic Get(string path) { return Json("GET", path); }
    public dynamic Post(string path, object body = null) { return Json("POST", path, body); }

    public void Dispose()
    {
        try { Process.Start("kill", "-TERM -- -" + proc.Id).WaitForExit(); proc.WaitForExit(5000); } catch { }
        try { Directory.Delete(Home, true); } catch { }
    }
}
