// TEMPORARY compile skeleton for [game]; replaced by the real classes, then deleted.
using System;
using System.Collections.Generic;
static class GameMode
{
    public static void Start() { throw new NotImplementedException(); }
    public static string ActiveName { get { throw new NotImplementedException(); } }
    public static bool Manual { get { throw new NotImplementedException(); } }
    public static Dictionary<string, object> Prep() { throw new NotImplementedException(); }
    public static void Unprep() { throw new NotImplementedException(); }
    public static List<int> Pids() { throw new NotImplementedException(); }
    public static bool IsGamePid(int pid) { throw new NotImplementedException(); }
    public static bool InFront() { throw new NotImplementedException(); }
}
static class Tune { public static Dictionary<string, object> Last; }
static class Procs
{
    public class P { public string Name; public long Cpu, Io; }
    public static Dictionary<int, P> Snapshot() { throw new NotImplementedException(); }
    public static string Nice(string name) { throw new NotImplementedException(); }
}
static class Fps
{
    public static void Want() { throw new NotImplementedException(); }
    public static string State { get { throw new NotImplementedException(); } }
    public static List<Dictionary<string, object>> Top() { throw new NotImplementedException(); }
    public static int Detail(List<int> pids, out int worst, out int hitches, out int take) { throw new NotImplementedException(); }
}
static class Traffic
{
    public static void Start() { throw new NotImplementedException(); }
    public static List<Dictionary<string, object>> Live() { throw new NotImplementedException(); }
    public static Dictionary<string, object> Usage(int days) { throw new NotImplementedException(); }
}
