using System;
using System.Collections.Generic;
using Microsoft.Win32;

// البرامج اللي بتفتح مع ويندوز: مفتاح Run في المستخدم والجهاز، والتشغيل/الإيقاف
// زي ما مدير المهام بيعمله (StartupApproved).
static class Startup
{
    const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string Approved = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";

    public static List<Dictionary<string, object>> List()
    {
        var l = new List<Dictionary<string, object>>();
        foreach (var machine in new[] { false, true })
        {
            var hive = machine ? Registry.LocalMachine : Registry.CurrentUser;
            try
            {
                using (var k = hive.OpenSubKey(RunKey))
                using (var a = hive.OpenSubKey(Approved))
                {
                    if (k == null) continue;
                    foreach (var n in k.GetValueNames())
                    {
                        // No value, or an even first byte: enabled; 3 is what a switch-off writes.
                        var b = a == null ? null : a.GetValue(n) as byte[];
                        l.Add(new Dictionary<string, object>
                        {
                            { "id", (machine ? "HKLM\\" : "HKCU\\") + n }, { "name", n }, { "command", Convert.ToString(k.GetValue(n)) },
                            { "enabled", b == null || b.Length == 0 || b[0] % 2 == 0 }, { "machine", machine }
                        });
                    }
                }
            }
            catch { }
        }
        return l;
    }

    /// <summary>False for an unknown id or a refused write (HKLM wants admin).</summary>
    public static bool Set(string id, bool enabled)
    {
        var machine = id.StartsWith("HKLM\\");
        if (!machine && !id.StartsWith("HKCU\\")) return false;
        var name = id.Substring(5);
        var hive = machine ? Registry.LocalMachine : Registry.CurrentUser;
        try
        {
            using (var k = hive.OpenSubKey(RunKey))
                if (k == null || k.GetValue(name) == null) return false;
            // 2 and eleven zeros; or 3, three zeros and the FILETIME of the switch-off.
            var b = new byte[12];
            b[0] = (byte)(enabled ? 2 : 3);
            if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(b, 4);
            using (var a = hive.CreateSubKey(Approved)) a.SetValue(name, b, RegistryValueKind.Binary);
        }
        catch { return false; }
        Engine.AddLog(new Dictionary<string, object> { { "action", "startup" }, { "name", name }, { "enabled", enabled } });
        return true;
    }
}
