// TEMPORARY compile skeleton for [core]; replaced by the real classes, then deleted.
using System;
using System.Collections.Generic;
static class Program
{
    public static void Ui(Action a) { throw new NotImplementedException(); }
    public static void Balloon(string text) { throw new NotImplementedException(); }
    public static bool RestartAsAdmin(string args = "") { throw new NotImplementedException(); }
    public static bool OpenShop(string url) { throw new NotImplementedException(); }
    public static string SavePicture(byte[] png, string name) { throw new NotImplementedException(); }
    public static void ShowInFolder(string file) { throw new NotImplementedException(); }
    public static void QuitSoon() { throw new NotImplementedException(); }
    public static void PreviewHud() { throw new NotImplementedException(); }
    [STAThread] static void Main(string[] args) { throw new NotImplementedException(); }
}
static class Engine
{
    public static string DataDir { get { throw new NotImplementedException(); } }
    public static bool IsAdmin { get { throw new NotImplementedException(); } }
    public static bool Dev { get { throw new NotImplementedException(); } }
    public static Dictionary<string, object> Stats() { throw new NotImplementedException(); }
    public static Dictionary<string, object> Sys() { throw new NotImplementedException(); }
    public static List<Dictionary<string, object>> Log() { throw new NotImplementedException(); }
    public static void AddLog(Dictionary<string, object> item) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Boost(string from) { throw new NotImplementedException(); }
    public static string Net(string address) { throw new NotImplementedException(); }
}
static class Hud
{
    public static void Show() { throw new NotImplementedException(); }
    public static void Hide() { throw new NotImplementedException(); }
    public static void Feed(Dictionary<string, object> now) { throw new NotImplementedException(); }
}
class CleanCat
{
    public string Id, Name, Hint;
    public bool Default, Recycle;
    public int MinAgeMinutes;
    public List<string> Dirs = new List<string>();
}
static class Startup
{
    public static List<Dictionary<string, object>> List() { throw new NotImplementedException(); }
    public static bool Set(string id, bool enabled) { throw new NotImplementedException(); }
}
static class AdminTask
{
    public static bool Create(bool atLogon) { throw new NotImplementedException(); }
    public static void Delete() { throw new NotImplementedException(); }
}
