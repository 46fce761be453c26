using System;
using System.Collections.Generic;

/// <summary>The service's shop: its products, and opening only their own pages.</summary>
static class Store
{
    static readonly object gate = new object();
    static List<Dictionary<string, object>> products;
    static DateTime at;

    /// <summary>[{id, name, price, url, image}], kept 10 minutes; empty when the service can't be reached.</summary>
    public static List<Dictionary<string, object>> Products()
    {
        lock (gate)
        {
            if (products != null && (DateTime.UtcNow - at).TotalMinutes < 10) return products;
            int code;
            var got = Online.Json<List<Dictionary<string, object>>>("GET", "/store", null, null, out code);
            if (got == null) return new List<Dictionary<string, object>>();
            products = got; at = DateTime.UtcNow;
            return got;
        }
    }

    /// <summary>Only the url of a listed product.</summary>
    public static bool Open(string url)
    {
        foreach (var p in Products())
        {
            object u;
            if (p.TryGetValue("url", out u) && Convert.ToString(u) == url) return Online.Show(url);
        }
        return false;
    }
}
