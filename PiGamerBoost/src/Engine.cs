/*
 * Supplies machine details, live load figures, a capped action log and a memory trim to the rest
 * of the program. DataDir creates the per-user data folder on every access, so callers can write
 * into it directly. The class lock guards the processor counter and the log file. AddLog calls Log
 * while already holding that lock, which works because C# locks are re-entrant on the same thread.
 * Boost records its own result through AddLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;

// معلومات الجهاز، سجل اللي اتعمل، وتفضية الرام.
static class Engine
{
    static readonly object gate = new object();
    static PerformanceCounter cpuCounter;

    /// <summary>
    /// Windows psapi call that trims the working set of the process behind the given handle; Boost
    /// passes it each other process's handle.
    /// </summary>
    [DllImport("psapi.dll")]
    static extern bool EmptyWorkingSet(IntPtr process);

    public static string DataDir
    {
        get
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PiGamerBoost");
            Directory.CreateDirectory(d);
            return d;
        }
    }

    public static bool IsAdmin
    {
        // True only when the current token holds the Administrators role, which under UAC means
        // the process was started elevated.
        get { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
    }

    /// <summary>Development mode (PGBOOST_DEV=1): the translation test hooks and routes.</summary>
    public static bool Dev { get { return Environment.GetEnvironmentVariable("PGBOOST_DEV") == "1"; } }

    /// <summary>The address that stands for an internet host in tests (PGBOOST_TEST_NET), else address.</summary>
    public static string Net(string address)
    {
        // An unset or empty variable leaves address unchanged.
        var t = Environment.GetEnvironmentVariable("PGBOOST_TEST_NET");
        return string.IsNullOrEmpty(t) ? address : t;
    }

    public static Dictionary<string, object> Sys()
    {
        var ci = new ComputerInfo();
        string cpu = "", gpu = "";
        // Only the first processor's name is read; a missing value or a failure leaves cpu empty.
        try { cpu = (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", "") as string ?? "").Trim(); } catch { }
        try
        {
            // Only the first video controller reported is kept; a query failure leaves gpu empty.
            using (var s = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                foreach (ManagementObject m in s.Get()) { gpu = Convert.ToString(m["Name"]); break; }
        }
        catch { }
        // RAM is bytes over 2^30 to one decimal: 17,179,869,184 bytes gives 16.0.
        return new Dictionary<string, object>
        {
            { "ramGb", Math.Round(ci.TotalPhysicalMemory / 1073741824.0, 1) }, { "cpu", cpu },
            { "cores", Environment.ProcessorCount }, { "gpu", gpu }, { "os", ci.OSFullName },
            { "version", Assembly.GetExecutingAssembly().GetName().Version.ToString() }, { "admin", IsAdmin }
        };
    }

    public static Dictionary<string, object> Stats()
    {
        float cpu = 0;
        lock (gate)
        {
            try
            {
                // The first reading of a new counter is always 0, so it is taken and dropped.
                if (cpuCounter == null) { cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total"); cpuCounter.NextValue(); }
                // Each later reading averages processor time since the previous one, so its span
                // is the gap between Stats calls.
                cpu = cpuCounter.NextValue();
            }
            catch { }
        }
        var ci = new ComputerInfo();
        // Example: 16 GB total with 4 GB available gives 12 GB used and a ramPct of 75.
        double used = ci.TotalPhysicalMemory - (double)ci.AvailablePhysicalMemory;
        return new Dictionary<string, object>
        {
            { "cpu", (int)Math.Round(cpu) }, { "ramPct", (int)Math.Round(used * 100 / ci.TotalPhysicalMemory) },
            { "ramUsedGb", Math.Round(used / 1073741824.0, 1) }, { "temp", Sensors.GpuTemp() },
            { "game", GameMode.ActiveName }, { "manual", GameMode.Manual },
            { "session", Sessions.Now() }, { "latest", Sessions.LatestId() }
        };
    }

    static string LogPath { get { return Path.Combine(DataDir, "log.json"); } }

    /// <summary>The action log, newest first.</summary>
    public static List<Dictionary<string, object>> Log()
    {
        lock (gate)
        {
            try
            {
                // A missing, unreadable or null log gives an empty list.
                if (File.Exists(LogPath))
                    return new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(LogPath))
                        ?? new List<Dictionary<string, object>>();
            }
            catch { }
            return new List<Dictionary<string, object>>();
        }
    }

    public static void AddLog(Dictionary<string, object> item)
    {
        lock (gate)
        {
            // time is added only when the caller did not set one, as Arabize does.
            if (!item.ContainsKey("time")) item["time"] = DateTime.UtcNow.ToString("o");
            var l = Log();
            l.Insert(0, item);
            // Only the 200 newest entries are kept; a failed write is ignored.
            if (l.Count > 200) l.RemoveRange(200, l.Count - 200);
            try { File.WriteAllText(LogPath, new JavaScriptSerializer().Serialize(l)); } catch { }
        }
    }

    /// <summary>Empties the other processes' working sets; never this one's or the game's.</summary>
    public static Dictionary<string, object> Boost(string from)
    {
        var ci = new ComputerInfo();
        // Free memory is read before and after the pass; the difference is the gain.
        double before = ci.AvailablePhysicalMemory;
        var me = Process.GetCurrentProcess().Id;
        foreach (var p in Process.GetProcesses())
        {
            // One that refuses (or a psapi that isn't there) is skipped.
            try { if (p.Id != me && !GameMode.IsGamePid(p.Id)) EmptyWorkingSet(p.Handle); }
            catch { }
            finally { p.Dispose(); }
        }
        double after = ci.AvailablePhysicalMemory;
        // Bytes become whole MB and never go negative: a rise of 524,288,000 bytes gives 500,
        // while a drop gives 0.
        var gained = (int)Math.Max(0, Math.Round((after - before) / 1048576));
        AddLog(new Dictionary<string, object> { { "action", "boost" }, { "from", from }, { "gainedMb", gained } });
        // ramPct uses the after reading, so it shows the load once the trim is done.
        return new Dictionary<string, object>
        {
            { "gainedMb", gained }, { "ramPct", (int)Math.Round((ci.TotalPhysicalMemory - after) * 100 / ci.TotalPhysicalMemory) }
        };
    }
}
