using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

// Every process's running totals, for rates between two snapshots.
static class Procs
{
    public class P { public string Name; public long Cpu, Io; }

    [StructLayout(LayoutKind.Sequential)]
    struct IoCounters { public ulong ReadOps, WriteOps, OtherOps, Read, Write, Other; }

    [DllImport("kernel32.dll")]
    static extern bool GetProcessIoCounters(IntPtr process, out IoCounters counters);

    // pid -> image name, CPU time in 100 ns ticks, and bytes moved. A process
    // that can't be read is left out.
    public static Dictionary<int, P> Snapshot()
    {
        var r = new Dictionary<int, P>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                var x = new P { Name = p.ProcessName + ".exe", Cpu = p.TotalProcessorTime.Ticks };
                try
                {
                    IoCounters io;
                    if (GetProcessIoCounters(p.Handle, out io)) x.Io = (long)(io.Read + io.Write + io.Other);
                }
                catch { } // 0 when unknown
                r[p.Id] = x;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return r;
    }

    public static string Nice(string name)
    {
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
    }
}
