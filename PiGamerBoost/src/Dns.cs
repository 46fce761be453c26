/*
 * Measures how fast several public DNS resolvers, and the one currently in use, answer raw UDP
 * queries, and switches the internet-facing adapter's IPv4 DNS servers to a chosen provider. Card
 * finds the adapter; State reads its current settings, and Measure adds timings from Time and Ask.
 * Set and Undo change the adapter through WMI. Set writes the adapter's registry-stored servers to
 * dns.json the first time it runs, and Undo restores from that file and then deletes it, so the
 * file's presence marks a pending undo. Both run under one lock and require administrator rights.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// بنحاول نختار DNS "قريب" — من غير ما ندّعي إن ده بيصلّح برق المتأخر أو الـLoss،
// عشان ده المشكلة من الآخر غير مرتبط بالـ DNS أصلاً.
static class Dns
{
	// أسماء للاختبار كلها من شركات مختلفة
	static readonly string[] Names = { "store.steampowered.com", "www.epicgames.com", "www.playstation.com" };
	/// <summary>
	/// Random is not thread-safe, so Ask locks on it while drawing query ids.
	/// </summary>
	static readonly Random rng = new Random();
	static readonly object gate = new object();
	static string SavePath { get { return Path.Combine(Engine.DataDir, "dns.json"); } }

	// سيرفرات شهيرة سهل الاختيار منها — ارقامها ثابتة وموثوقة
	static readonly string[][] Providers =
	{
		new[] { "cloudflare", "Cloudflare", "1.1.1.1", "1.0.0.1" },
		new[] { "google", "Google", "8.8.8.8", "8.8.4.4" },
		new[] { "quad9", "Quad9", "9.9.9.9", "149.112.112.112" },
		new[] { "opendns", "OpenDNS", "208.67.222.222", "208.67.220.220" },
	};

	[DllImport("dnsapi.dll")]
	static extern bool DnsFlushResolverCache();

	// الكرت اللي بيفتح فيه الإنترنت — مش أول واحد كيفما ما اتفق
	public static NetworkInterface Card()
	{
		IPAddress local;
		try
		{
			using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{ s.Connect("1.1.1.1", 53); local = ((IPEndPoint)s.LocalEndPoint).Address; }
			foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
				foreach (var u in n.GetIPProperties().UnicastAddresses)
					if (u.Address.Equals(local)) return n;
			}
		}
		catch { }
		return null;
	}

	// السيرفرات اللي ويندوز مديها على الكرت ده من قبل — عشان لما نعمل "رجوع" نرجّعها هي
	static string Fixed(string cardId)
	{
		try
		{
			// An empty NameServer value, or a missing key, means the servers are not set by hand
			// on this adapter.
			using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + cardId))
				return k == null ? "" : Convert.ToString(k.GetValue("NameServer", "")).Trim();
		}
		catch { return ""; }
	}

	static string[] ProviderOf(string ip)
	{
		foreach (var p in Providers) if (p[2] == ip || p[3] == ip) return p;
		return null;
	}

	// بنسأل سيرفر عن الاسم من غير ما نستنى Windows كله يردّ
	static int Ask(string server, string host)
	{
		try
		{
			var q = new List<byte>(); ushort id;
			// The random id lets the reply be matched by its first two bytes.
			lock (rng) { id = (ushort)rng.Next(1, 65535); }
			q.AddRange(new byte[] { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 });
			// Each dot-separated part of the host name is written as a length byte followed by its
			// characters.
			foreach (var part in host.Split('.')) { q.Add((byte)part.Length); foreach (var c in part) q.Add((byte)c); }
			q.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 });
			using (var u = new UdpClient(AddressFamily.InterNetwork))
			{
				u.Client.ReceiveTimeout = 1000;
				u.Connect(IPAddress.Parse(Engine.Net(server)), 53);
				var sw = Stopwatch.StartNew();
				u.Send(q.ToArray(), q.Count);
				IPEndPoint ep = null;
				var r = u.Receive(ref ep);
				sw.Stop();
				// A reply shorter than a header, or one with a different id, counts as failure. A
				// timeout after 1000 ms throws and also returns -1.
				if (r.Length < 12 || r[0] != (byte)(id >> 8) || r[1] != (byte)id) return -1;
				// The time is clamped to at least 1 ms, so a positive result always means success.
				return Math.Max(1, (int)Math.Round(sw.Elapsed.TotalMilliseconds));
			}
		}
		catch { return -1; }
	}

	// بنسأل كذا اسم (الأول بيسخن الطريق وماينفعش) ونصدّق الوسط
	static int Time(string server)
	{
		// This first query's result is thrown away.
		Ask(server, Names[0]);
		var ok = new List<int>();
		foreach (var name in Names)
		{
			var ms = Ask(server, name);
			if (ms > 0) ok.Add(ms);
		}
		if (ok.Count == 0) return -1;
		ok.Sort();
		// This returns the middle successful time: for 20, 35 and 50 ms it returns 35. With two
		// results it takes the larger one.
		return ok[ok.Count / 2];
	}

	public static Dictionary<string, object> Measure()
	{
		var outp = State();
		var items = new List<Dictionary<string, object>>();
		// اللي شغال حالياً (من ISP عادةً) هو كمان تحت الاختبار
		var current = Convert.ToString(outp["currentIp"]);
		// The current server is timed as a separate row only if it is not one of the listed
		// providers' addresses.
		if (current.Length > 0 && ProviderOf(current) == null)
			items.Add(new Dictionary<string, object> { { "id", "" }, { "name", "اللي شغال دلوقتي" }, { "ip", current }, { "ms", Time(current) }, { "current", true } });
		foreach (var p in Providers)
			items.Add(new Dictionary<string, object>
			{
				{ "id", p[0] }, { "name", p[1] }, { "ip", p[2] },
				{ "ms", Time(p[2]) }, { "current", current == p[2] || current == p[3] }
			});
		outp["items"] = items;
		return outp;
	}

	public static Dictionary<string, object> State()
	{
		var outp = new Dictionary<string, object>();
		var card = Card();
		outp["admin"] = Engine.IsAdmin;
		outp["card"] = card == null ? "" : card.Name;
		outp["currentIp"] = "";
		outp["auto"] = true;
		outp["v6"] = false;
		outp["canUndo"] = File.Exists(SavePath);
		if (card == null) return outp;

		// لو فاضي فالكرت ماخد سيرفرات من الراوتر تلقائياً
		outp["auto"] = Fixed(card.Id).Length == 0;
		// اللي شغال فعلاً على الكرت
		foreach (var ip in card.GetIPProperties().DnsAddresses)
		{
			// currentIp keeps the adapter's first IPv4 DNS address. v6 becomes true if any IPv6
			// DNS address is neither site-local nor link-local.
			if (ip.AddressFamily == AddressFamily.InterNetwork) { if (Convert.ToString(outp["currentIp"]).Length == 0) outp["currentIp"] = ip.ToString(); }
			else if (ip.AddressFamily == AddressFamily.InterNetworkV6 && !ip.IsIPv6SiteLocal && !ip.IsIPv6LinkLocal) outp["v6"] = true;
		}
		return outp;
	}

	// بيكتب السيرفرات على الكرت عن طريق WMI — null يرجّعه تلقائي
	static uint Apply(string cardId, string[] servers)
	{
		// Backslashes and single quotes are escaped so the id stays inside the WQL string literal.
		var safeId = (cardId ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
		using (var s = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration where SettingID='" + safeId + "'"))
			foreach (ManagementObject mo in s.Get())
			{
				var p = mo.GetMethodParameters("SetDNSServerSearchOrder");
				p["DNSServerSearchOrder"] = servers;
				// Only the first matching adapter configuration is changed, and its ReturnValue is
				// returned. 9999 means no configuration matched the id.
				return Convert.ToUInt32(mo.InvokeMethod("SetDNSServerSearchOrder", p, null)["ReturnValue"]);
			}
		return 9999;
	}

	static Dictionary<string, object> Result(bool ok, string why)
	{
		var d = new Dictionary<string, object>();
		d["ok"] = ok;
		d["why"] = why;
		return d;
	}

	static void Log(string action, string name)
	{
		var it = new Dictionary<string, object>();
		it["action"] = action;
		it["name"] = name;
		Engine.AddLog(it);
	}

	public static Dictionary<string, object> Set(string id)
	{
		lock (gate)
		{
		string[] p = null;
		foreach (var x in Providers) if (x[0] == id) p = x;
		if (p == null) return Result(false, "unknown");
		if (!Engine.IsAdmin) return Result(false, "admin");
		var c = Card();
		if (c == null) return Result(false, "nocard");
		try
		{
			// الإعداد الأصلي محفوظ مرة واحدة بس، قبل ما نلمسه
			if (!File.Exists(SavePath))
			{
				var o = new Dictionary<string, object>();
				o["card"] = c.Id;
				o["fixed"] = Fixed(c.Id);
				File.WriteAllText(SavePath, new JavaScriptSerializer().Serialize(o));
			}
			var u = Apply(c.Id, new[] { p[2], p[3] });
			// Return values 0 and 1 are treated as success. 91 is reported as "admin" and any
			// other code as "code" plus the number.
			if (u > 1) return Result(false, u == 91 ? "admin" : "code" + u);
			DnsFlushResolverCache();
			Log("dns-set", p[1]);
			return Result(true, "");
		}
		catch (Exception e) { return Result(false, e.GetType().Name); }
		}
	}

	public static Dictionary<string, object> Undo()
	{
		lock (gate)
		{
		if (!File.Exists(SavePath)) return Result(false, "nothing");
		if (!Engine.IsAdmin) return Result(false, "admin");
		try
		{
			var o = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SavePath));
			var cardId = Convert.ToString(o["card"]);
			var fix = Convert.ToString(o["fixed"]);
			// The id must be a braced 36-character hex-and-dash string before it is put into the
			// WMI query.
			if (!Regex.IsMatch(cardId, @"^\{[0-9A-Fa-f\-]{36}\}$")) return Result(false, "badfile");
			var list = new List<string>();
			foreach (var x in fix.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				if (IPAddress.TryParse(x, out var ax) && ax.AddressFamily == AddressFamily.InterNetwork) list.Add(x);
			// Only IPv4 addresses from the saved value are kept. If none remain, null is passed,
			// which returns the adapter to automatic DNS.
			var u = Apply(cardId, list.Count > 0 ? list.ToArray() : null);
			if (u > 1) return Result(false, u == 91 ? "admin" : "code" + u);
			// The saved file is deleted only after WMI reports success, so a failed undo can be
			// retried.
			File.Delete(SavePath);
			DnsFlushResolverCache();
			Log("dns-undo", "");
			return Result(true, "");
		}
		catch (Exception e) { return Result(false, e.GetType().Name); }
		}
	}
}
