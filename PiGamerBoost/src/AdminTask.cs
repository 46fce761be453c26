using System;
using System.Diagnostics;
using System.Reflection;

// مهمة مجدولة بصلاحية الأدمن، عشان البرنامج يفتح كأدمن من غير ما ويندوز يسأل كل مرة.
static class AdminTask
{
    const string Name = "PiGamerBoost admin";

    /// <summary>True on exit code 0; false where schtasks is missing or refuses.</summary>
    static bool Schtasks(string args)
    {
        try
        {
            using (var p = Process.Start(new ProcessStartInfo("schtasks", args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                p.WaitForExit();
                return p.ExitCode == 0;
            }
        }
        catch { return false; }
    }

    /// <summary>On logon when atLogon, else a task that only runs when asked (a one-off in the past).</summary>
    public static bool Create(bool atLogon)
    {
        return Schtasks("/Create /F /RL HIGHEST /TN \"" + Name + "\" /TR \"\\\"" + Assembly.GetExecutingAssembly().Location + "\\\" --tray\" "
            + (atLogon ? "/SC ONLOGON" : "/SC ONCE /ST 00:00"));
    }

    public static void Delete() { Schtasks("/Delete /F /TN \"" + Name + "\""); }

    public static bool Run() { return Schtasks("/Run /TN \"" + Name + "\""); }
}
