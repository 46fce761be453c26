// TEMPORARY compile skeleton for [online]; replaced by the real classes, then deleted.
using System;
using System.Collections.Generic;
static class Account
{
    public static Dictionary<string, object> State(bool fresh) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Start() { throw new NotImplementedException(); }
    public static void Cancel() { throw new NotImplementedException(); }
    public static void Unlink() { throw new NotImplementedException(); }
    public static bool Ticket() { throw new NotImplementedException(); }
    public static void KeepTicket() { throw new NotImplementedException(); }
    public static string Fast(string text, string style, string game, string[][] recent, Dictionary<string, string> names, Action<string> each) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Translate(string text, string style, string game, out int code) { throw new NotImplementedException(); }
    public static List<object> Memory(string game, string style) { throw new NotImplementedException(); }
}
static class Arabize
{
    public static Dictionary<string, object> State(string id) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Install(string id) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Remove(string id) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Community(string id) { throw new NotImplementedException(); }
}
static class Update
{
    public static Dictionary<string, object> State() { throw new NotImplementedException(); }
    public static Dictionary<string, object> Check() { throw new NotImplementedException(); }
    public static string Apply() { throw new NotImplementedException(); }
}
static class Store
{
    public static List<Dictionary<string, object>> Products() { throw new NotImplementedException(); }
    public static bool Open(string url) { throw new NotImplementedException(); }
}
static class CanRun
{
    public static List<Dictionary<string, object>> Search(string q, bool all = false) { throw new NotImplementedException(); }
    public static Dictionary<string, object> Check(string appid) { throw new NotImplementedException(); }
}
