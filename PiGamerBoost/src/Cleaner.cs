/*
 * Finds and removes disposable files in a fixed set of per-user and system cache folders, and
 * empties the recycle bin through the shell API. Cats builds the category list fresh on each call
 * and keeps only folders that pass Safe, so Scan and Clean both work from the folders present at
 * that moment. Scan walks each category without deleting to report its size and file count. Clean
 * walks only the requested ids with deletion on, sums what was actually removed, and logs the
 * total through Engine.AddLog. Disks reports total and free space on fixed drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// بيفضي الخردة اللي بتلزّق على الجهاز:
//   - ملفات مؤقتة  (%TEMP% + Windows\Temp)
//   - كاش المتصفحات (كاش الصفحات مش الباسوردات ولا التاريخ ولا اللوجن)
//   - تقارير الأعطال و WER
//   - كاش اللعب (shader بيخلي تشغيل اللعبة يتأخر)  — مش مفعّل افتراضياً
//   - سلة المحذوفات
// مش بيمس مجلد لعبة ولا برنامج ولا ملفاتك الشخصية.
static class Cleaner
{
	// === SHQueryRecycleBin / SHEmptyRecycleBin ===
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	static extern int SHQueryRecycleBin(string root, ref SHQUERYRBINFO info);
	[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
	static extern int SHEmptyRecycleBin(IntPtr hwnd, string root, uint flags);
	/// <summary>
	/// Before the query, cbSize must be set to the struct's marshalled size.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

	/// <summary>
	/// When this is empty, Cats returns an empty list, so Scan and Clean do nothing.
	/// </summary>
	static string Local { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

	// مسموح فقط بمجلد موجود ومساره ثلاثة أجزاء على الأقل
	static bool Safe(string dir)
	{
		try
		{
			// Relative paths are rejected before GetFullPath, so they are never resolved against
			// the current directory.
			if (string.IsNullOrEmpty(dir) || !Path.IsPathRooted(dir)) return false;
			var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
			var parts = full.Split(Path.DirectorySeparatorChar);
			// Trailing separators are trimmed first, so a drive root like C:\ becomes one part and
			// is rejected. C:\Users has two parts and is also rejected. C:\Users\x\AppData has
			// four parts and passes if it exists.
			return parts.Length >= 3 && Directory.Exists(full);
		}
		catch { return false; }
	}

	/// <summary>
	/// Stored paths are normalized, and any folder that fails Safe is dropped without an error.
	/// </summary>
	static void Add(CleanCat c, params string[] dirs) { foreach (var d in dirs) if (Safe(d)) c.Dirs.Add(Path.GetFullPath(d).TrimEnd('\\')); }

	static List<CleanCat> Cats()
	{
		var l = new List<CleanCat>();
		var app = Local; if (string.IsNullOrEmpty(app)) return l;

		// MinAgeMinutes 120 keeps files written in the last two hours, which running programs may
		// still be using. Every other category uses 0, which means no age filter.
		var temp = new CleanCat { Id = "temp", Name = "ملفات مؤقتة", Hint = "بواقي البرامج والتسطيبات", Default = true, MinAgeMinutes = 120 };
		Add(temp, Path.GetTempPath(), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
		l.Add(temp);

		var br = new CleanCat { Id = "browsers", Name = "كاش المتصفحات", Hint = "مش هيمسح الباسوردات ولا السجل", Default = true };
		string[] bases = { @"Google\Chrome\User Data", @"Microsoft\Edge\User Data", @"BraveSoftware\Brave-Browser\User Data" };
		foreach (var b in bases)
		{
			var ud = Path.Combine(app, b); if (!Directory.Exists(ud)) continue;
			foreach (var prof in Directory.GetDirectories(ud))
			{
				var name = Path.GetFileName(prof);
				// Only folders named Default or starting with "Profile " are treated as profiles.
				// Other entries under User Data are skipped.
				if (name != "Default" && !name.StartsWith("Profile ")) continue;
				Add(br, Path.Combine(prof, @"Cache\Cache_Data"), Path.Combine(prof, "Code Cache"), Path.Combine(prof, "GPUCache"));
			}
		}
		var ff = Path.Combine(app, @"Mozilla\Firefox\Profiles");
		if (Directory.Exists(ff)) foreach (var prof in Directory.GetDirectories(ff)) Add(br, Path.Combine(prof, "cache2"));
		l.Add(br);

		var rep = new CleanCat { Id = "dumps", Name = "تقارير الأعطال", Hint = "ملفات أعطال قديمة للبرامج", Default = true };
		Add(rep, Path.Combine(app, "CrashDumps"), Path.Combine(app, @"Microsoft\Windows\WER\ReportArchive"), Path.Combine(app, @"Microsoft\Windows\WER\ReportQueue"));
		l.Add(rep);

		var sh = new CleanCat { Id = "shaders", Name = "كاش كارت الشاشة", Hint = "أول تشغيل لكل لعبة بعدها هياخد وقت أطول" };
		Add(sh, Path.Combine(app, "D3DSCache"),
			Path.Combine(app, @"AMD\DxCache"), Path.Combine(app, @"AMD\DxcCache"), Path.Combine(app, @"AMD\GLCache"), Path.Combine(app, @"AMD\VkCache"),
			Path.Combine(app, @"NVIDIA\DXCache"), Path.Combine(app, @"NVIDIA\GLCache"));
		l.Add(sh);

		// This category has no Dirs. Scan and Clean use the shell recycle-bin calls for it.
		l.Add(new CleanCat { Id = "recycle", Name = "سلة المحذوفات", Hint = "مش هتقدر ترجّع اللي فيها", Recycle = true });

		// مجلد تجريبي بيتحدد بمتغير بيئة — للاختبار الآلي بس
		var t = Environment.GetEnvironmentVariable("PGBOOST_TEST_DIR");
		// This category is added only while the variable is set, and it is unchecked by default.
		if (!string.IsNullOrEmpty(t)) { var c = new CleanCat { Id = "test", Name = "test", Hint = "", Default = false }; Add(c, t); l.Add(c); }
		return l;
	}

	// بيحسب ويمسح المجلد بما فيه، بدون لمس أي reparse point (يمنع الوصول لمجلدات خارجية)
	static void Walk(string dir, int minAgeMinutes, bool delete, ref long bytes, ref long files)
	{
		DirectoryInfo di;
		// If the root itself is a reparse point, nothing under it is counted or deleted.
		try { di = new DirectoryInfo(dir); if ((di.Attributes & FileAttributes.ReparsePoint) != 0) return; } catch { return; }
		FileInfo[] fs;
		try { fs = di.GetFiles(); } catch { fs = new FileInfo[0]; }
		var cutoff = DateTime.UtcNow.AddMinutes(-minAgeMinutes);
		foreach (var f in fs)
		{
			try
			{
				// With the two-hour cutoff, a file last written 30 minutes ago is skipped and one
				// written 3 hours ago is processed.
				if (minAgeMinutes > 0 && f.LastWriteTimeUtc > cutoff) continue;
				long s = f.Length;
				// The read-only flag is cleared first so Delete does not fail on it.
				if (delete) { if ((f.Attributes & FileAttributes.ReadOnly) != 0) f.Attributes = FileAttributes.Normal; f.Delete(); }
				// When deleting, size and count are added only after Delete succeeds. A locked
				// file throws, is skipped, and is not counted.
				bytes += s; files++;
			}
			catch { }
		}
		DirectoryInfo[] ds;
		try { ds = di.GetDirectories(); } catch { ds = new DirectoryInfo[0]; }
		foreach (var s in ds)
		{
			Walk(s.FullName, minAgeMinutes, delete, ref bytes, ref files);
			// Deleting a subfolder is non-recursive after its contents were walked. It fails
			// silently while the folder still holds skipped or locked files.
			if (delete) { try { if ((s.Attributes & FileAttributes.ReparsePoint) == 0) s.Delete(false); } catch { } }
		}
	}

	public static List<Dictionary<string, object>> Scan()
	{
		var outp = new List<Dictionary<string, object>>();
		foreach (var c in Cats())
		{
			long bytes = 0, files = 0;
			if (c.Recycle)
			{
				var info = new SHQUERYRBINFO(); info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
				// A null root asks about all drives. Size and count stay 0 if the call does not
				// return 0.
				if (SHQueryRecycleBin(null, ref info) == 0) { bytes = info.i64Size; files = info.i64NumItems; }
			}
			else foreach (var d in c.Dirs) Walk(d, c.MinAgeMinutes, false, ref bytes, ref files);
			outp.Add(new Dictionary<string, object>
			{
				{ "id", c.Id }, { "name", c.Name }, { "hint", c.Hint }, { "checked", c.Default },
				{ "mb", Math.Round(bytes / 1048576.0, 1) }, { "files", files }
			});
		}
		return outp;
	}

	public static Dictionary<string, object> Clean(List<string> ids)
	{
		long bytes = 0, files = 0;
		foreach (var c in Cats())
		{
			if (!ids.Contains(c.Id)) continue;
			if (c.Recycle)
			{
				var info = new SHQUERYRBINFO(); info.cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO));
				// 7 = بدون نافذة تأكيد ولا صوت ولا تقدّم — مش rm الفولدر، بس بتفضي السلة فعلياً
				if (SHQueryRecycleBin(null, ref info) == 0 && info.i64NumItems > 0 && SHEmptyRecycleBin(IntPtr.Zero, null, 7) == 0)
				{
					bytes += info.i64Size; files += info.i64NumItems;
				}
			}
			else foreach (var d in c.Dirs) Walk(d, c.MinAgeMinutes, true, ref bytes, ref files);
		}
		var outp = new Dictionary<string, object>
		{
			{ "time", DateTime.UtcNow.ToString("o") }, { "action", "clean" },
			{ "freedMb", Math.Round(bytes / 1048576.0, 1) }, { "files", files }
		};
		Engine.AddLog(outp);
		return outp;
	}

	public static List<Dictionary<string, object>> Disks()
	{
		var l = new List<Dictionary<string, object>>();
		foreach (var d in DriveInfo.GetDrives())
		{
			try
			{
				if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
				l.Add(new Dictionary<string, object>
				{
					{ "name", d.Name.TrimEnd('\\') },
					{ "totalGb", Math.Round(d.TotalSize / 1073741824.0) },
					{ "freeGb", Math.Round(d.AvailableFreeSpace / 1073741824.0) }
				});
			}
			catch { }
		}
		return l;
	}
}

// One kind of junk: the folders it lives in, or the recycle bin.
class CleanCat
{
	/// <summary>
	/// Dirs holds only folders that passed Safe. When Recycle is set it stays empty and the shell
	/// API is used instead.
	/// </summary>
	public string Id, Name, Hint;
	public bool Default, Recycle;
	public int MinAgeMinutes;
	public List<string> Dirs = new List<string>();
}
