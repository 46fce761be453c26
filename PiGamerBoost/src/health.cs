/*
 * Runs a series of independent system checks and returns a list of rows. Each row is a dictionary
 * from Item with an id, a state of good, info or warn, the user-facing title and text, and
 * optional fix targets. Most checks sit in their own try block, so a failing query only drops that
 * row and the remaining checks still run. A row's link value is a key in Links, which Open
 * resolves and passes to Online.Show. A row's page value names an in-app page instead.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

/// <summary>
/// Checagem das coisas no sistema que costumam fazer o jogo travar no meio,
/// junto de cada uma ser arrumada com um clique quando der.
/// </summary>
internal static class Health
{
    /// <summary>
    /// The ANSI entry point is used so the two 32-character ByValTStr fields of DEVMODE marshal as
    /// single-byte strings, matching the sequential native layout field by field.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
        public int dmPanningWidth, dmPanningHeight;
    }

    /// <summary>Builds one result row: a state, a line of text, and optionally a fix.</summary>
    private static Dictionary<string, object> Item(string id, string state, string title, string text,
                                                   string label, string link, string page)
    {
        Dictionary<string, object> d = new Dictionary<string, object>();
        d["id"] = id; d["state"] = state; d["title"] = title; d["text"] = text;
        // label, link and page may each be null. A row with a link gets its target from Links
        // through Open, and a row with a page points at an in-app page.
        d["label"] = label; d["link"] = link; d["page"] = page;
        return d;
    }

    private static int Reg(RegistryKey root, string path, string name, int fallback)
    {
        try
        {
            using (RegistryKey k = root.OpenSubKey(path))
            {
                // A missing key, a missing value, or a value Convert.ToInt32 rejects all return
                // fallback, so each caller decides what an absent setting means.
                object v = k == null ? null : k.GetValue(name);
                return v == null ? fallback : Convert.ToInt32(v);
            }
        }
        catch { return fallback; }
    }

    public static List<Dictionary<string, object>> Check()
    {
        List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();

        // -- taxa de atualização do monitor --
        try
        {
            DEVMODE cur = new DEVMODE();
            // dmSize has to be set before the call. Mode -1 requests the current settings, and a
            // reported frequency of 1 or less skips this check without adding a row.
            cur.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            if (EnumDisplaySettings(null, -1, ref cur) && cur.dmDisplayFrequency > 1)
            {
                // best starts at the current rate, and the warning fires only if best exceeds it
                // by more than 1. So a current 59 with a best of 60 still counts as top speed,
                // while a current 60 against 144 warns.
                int best = cur.dmDisplayFrequency;
                DEVMODE m = new DEVMODE(); m.dmSize = cur.dmSize;
                // Walks mode indexes from 0 until the call fails, keeping the highest frequency
                // among modes with the current width and height.
                for (int i = 0; EnumDisplaySettings(null, i, ref m); i++)
                    if (m.dmPelsWidth == cur.dmPelsWidth && m.dmPelsHeight == cur.dmPelsHeight && m.dmDisplayFrequency > best)
                        best = m.dmDisplayFrequency;

                string res = cur.dmPelsWidth + "×" + cur.dmPelsHeight;
                // o monitor mais rápido na mesma resolução que a disponível: muita gente
                // compra com 144Hz e a tela volta de fábrica em 60
                if (best > cur.dmDisplayFrequency + 1)
                    list.Add(Item("hz", "warn", "الشاشة مش على أعلى سرعة",
                        "شغالة " + cur.dmDisplayFrequency + " هرتز، وهي بتدعم " + best + " على " + res,
                        "افتح إعدادات الشاشة", "display", null));
                else
                    list.Add(Item("hz", "good", "الشاشة على أعلى سرعة", cur.dmDisplayFrequency + " هرتز على " + res, null, null, null));
            }
        }
        catch { }

        // -- driver de vídeo --
        try
        {
            using (ManagementObjectSearcher s = new ManagementObjectSearcher(
                "select Name, DriverDate, DriverVersion from Win32_VideoController where not Name like '%Basic%' and not Name like '%Virtual%'"))
            foreach (ManagementObject vc in s.Get())
            {
                string gpu = Convert.ToString(vc["Name"]);
                string d = Convert.ToString(vc["DriverDate"]); // yyyymmdd…
                // An adapter whose driver date is shorter than eight characters is skipped, and
                // the next adapter is tried.
                if (d.Length < 8) continue;
                DateTime when = ManagementDateTimeConverter.ToDateTime(d);
                // Age in months is days divided by 30.4, truncated. A driver 200 days old counts
                // as 6 months and warns, while one 180 days old counts as 5 and passes.
                int months = (int)((DateTime.Now - when).TotalDays / 30.4);
                // The vendor key comes from the adapter name, checked in a fixed order. An
                // unrecognised name leaves it null, so a warning row gets neither a label nor a
                // link.
                string vendor = gpu.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 || gpu.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 ? "amd"
                    : gpu.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 || gpu.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0 ? "nvidia"
                    : gpu.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0 ? "intel" : null;
                string date = when.ToString("yyyy-MM");
                if (months >= 6)
                    list.Add(Item("driver", "warn", "تعريف كارت الشاشة قديم",
                        "آخر تحديث " + date + " (من " + months + " شهر)",
                        vendor == null ? null : "صفحة التعريفات الرسمية", vendor, null));
                else
                    list.Add(Item("driver", "good", "تعريف كارت الشاشة حديث", "آخر تحديث " + date, null, null, null));
                break; // one card is all that matters
            }
        }
        catch { }

        // -- Game Mode e barra de jogos --
        bool gameMode = Reg(Registry.CurrentUser, "Software\\Microsoft\\GameBar", "AutoGameModeEnabled", 1) != 0;
        // A missing AutoGameModeEnabled value defaults to 1 and is counted as on.
        list.Add(gameMode ? Item("gamemode", "good", "وضع الألعاب بتاع ويندوز شغال", "ويندوز بيدّي اللعبة الأولوية", null, null, null)
                          : Item("gamemode", "warn", "وضع الألعاب بتاع ويندوز مقفول", "شغّله عشان ويندوز يدّي اللعبة الأولوية", "افتح الإعداد", "gamemode", null));
        // Background capture counts as off when either value is 0. Both default to 0 when absent,
        // so only two non-zero values give a warning.
        bool dvrOff = Reg(Registry.CurrentUser, "System\\GameConfigStore", "GameDVR_Enabled", 0) == 0
                   || Reg(Registry.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\GameDVR", "HistoricalCaptureEnabled", 0) == 0;
        list.Add(dvrOff ? Item("captures", "good", "تسجيل الخلفية مقفول", "مفيش تسجيل بياخد من الأداء وإنت بتلعب", null, null, null)
                        : Item("captures", "warn", "تسجيل الخلفية شغال", "ويندوز بيسجّل لعبك طول الوقت، وده بياخد من الأداء", "افتح الإعداد", "captures", null));

        // -- قرص ويندوز كله والرام --
        try
        {
            // Checks the drive that holds the Windows folder. Under 10% free gives a warning, so
            // 40 GB free on a 500 GB drive (8%) warns, and its fix points at the in-app clean page
            // rather than a link.
            System.IO.DriveInfo di = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)));
            double gb = di.AvailableFreeSpace / (1024.0 * 1024 * 1024);
            double pct = di.AvailableFreeSpace * 100.0 / di.TotalSize;
            string dl = di.Name.TrimEnd('\\');
            if (pct < 10)
                list.Add(Item("disk", "warn", "قرص ويندوز قرّب يتملي", "فاضل " + Math.Round(gb) + " جيجا بس على " + dl, "روح للتنظيف", null, "clean"));
            else
                list.Add(Item("disk", "good", "مساحة قرص ويندوز كويسة", "فاضل " + Math.Round(gb) + " جيجا على " + dl, null, null, null));
        }
        catch { }

        // Unlike most checks, this one and the startup count run outside a try block, so an
        // exception from Engine.Sys or Startup.List reaches the caller of Check. 16 GB or more is
        // good, 8 up to 16 is info, and below 8 warns.
        double ram = Convert.ToDouble(Engine.Sys()["ramGb"]);
        list.Add(ram >= 16 ? Item("ram", "good", "الرام كفاية للألعاب", ram + " جيجا", null, null, null)
                : ram >= 8 ? Item("ram", "info", "الرام مقبولة", ram + " جيجا. الألعاب الجديدة بتحب 16", null, null, null)
                : Item("ram", "warn", "الرام قليلة", ram + " جيجا. معظم الألعاب الجديدة محتاجة 8 على الأقل", null, null, null));

        int enabled = 0;
        // Counts startup entries whose enabled flag is true. More than 8 gives a warning.
        foreach (Dictionary<string, object> st in Startup.List()) if ((bool)st["enabled"]) enabled++;
        list.Add(enabled > 8 ? Item("startup", "warn", "برامج كتير بتفتح مع ويندوز", enabled + " برنامج. اقفل اللي مش محتاجه من القايمة اللي جنبك", null, null, null)
                             : Item("startup", "good", "برامج بدء التشغيل معقولة", enabled + " برنامج بيفتح مع ويندوز", null, null, null));

        // نوع الهارد. لو لعبك على هارد عادي بدل SSD، التحميل بياخد ثواني ويوقف
        // الجرافيك كتير، خصوصا في الألعاب اللي لسه بيحمّل فيها وإنت ماشي جواها
        try
        {
            // Only the first disk with a non-zero HealthStatus is named. A bad disk takes priority
            // over the SSD check, and no row is added when the query returns no disks.
            int total = 0, ssd = 0; string bad = null;
            using (ManagementObjectSearcher dr = new ManagementObjectSearcher(
                @"root\Microsoft\Windows\Storage", "SELECT FriendlyName, MediaType, HealthStatus FROM MSFT_PhysicalDisk"))
                foreach (ManagementObject d in dr.Get())
                {
                    total++;
                    if (Convert.ToInt32(d["MediaType"]) == 4) ssd++;       // 4 = SSD (NVMe بيترجع كده كمان)
                    if (Convert.ToInt32(d["HealthStatus"]) != 0 && bad == null) bad = Convert.ToString(d["FriendlyName"]);
                }
            if (bad != null)
                list.Add(Item("drives", "warn", "فيه قرص بيشتكي", "ويندوز بيقول إن " + bad + " مش سليم. خد نسخة من ملفاتك المهمة النهارده", null, null, null));
            else if (total > 0 && ssd == 0)
                list.Add(Item("drives", "info", "ألعابك على هارد عادي", "قرص SSD بيقصّر وقت التحميل وبيقلّل التهنيج جوه الألعاب المفتوحة", null, null, null));
            else if (total > 0)
                list.Add(Item("drives", "good", "الأقراص سليمة", total + (total == 1 ? " قرص" : " أقراص") + "، منهم " + ssd + " SSD", null, null, null));
        }
        catch { }

        // عدد قطع الرام. قطعة واحدة مبتشغّلش الـ Dual Channel، وده في الألعاب
        // اللي موقفها على المعالج بيفرق في الفريمات
        try
        {
            int sticks = 0;
            using (ManagementObjectSearcher mem = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
                foreach (ManagementObject _ in mem.Get()) sticks++;
            // Counts memory modules. No row is added when none are reported.
            if (sticks == 1)
                list.Add(Item("sticks", "info", "الرام قطعة واحدة", "قطعتين بنفس الحجم بيشتغلوا Dual Channel، وده بيزوّد الفريمات في الألعاب اللي بتعتمد على المعالج", null, null, null));
            else if (sticks > 1)
                list.Add(Item("sticks", "good", "الرام " + sticks + " قطع", "ده اللي بيسمح بـ Dual Channel", null, null, null));
        }
        catch { }

        // اللابتوب على البطارية بيقلّل الأداء من غير ما يقول حاجة
        try
        {
            bool hasBattery = false, onBattery = false;
            using (ManagementObjectSearcher bt = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery"))
                foreach (ManagementObject b in bt.Get())
                {
                    // Any battery that reports discharging marks the machine as on battery. A
                    // machine with no battery instances gets no row.
                    hasBattery = true;
                    int st = Convert.ToInt32(b["BatteryStatus"]);
                    if (st == 1) onBattery = true; // 1 = discharging
                }
            if (hasBattery)
            {
                // Capacities are summed over all battery instances before the ratio is taken, and
                // the result is capped at 100. For example, 45000 full against 50000 designed
                // gives 90%. If either query fails or sums to 0, no health text is shown.
                double full = 0, designed = 0;
                try
                {
                    using (ManagementObjectSearcher cf = new ManagementObjectSearcher(@"root\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity"))
                        foreach (ManagementObject o in cf.Get()) full += Convert.ToDouble(o["FullChargedCapacity"]);
                    using (ManagementObjectSearcher cd = new ManagementObjectSearcher(@"root\WMI", "SELECT DesignedCapacity FROM BatteryStaticData"))
                        foreach (ManagementObject o in cd.Get()) designed += Convert.ToDouble(o["DesignedCapacity"]);
                }
                catch { }
                string wear = full > 0 && designed > 0 ? "صحة البطارية " + Math.Min(100, Math.Round(full * 100 / designed)) + "%" : "";
                if (onBattery)
                    list.Add(Item("battery", "warn", "اللابتوب شغال على البطارية", "الأداء بينزل من غير الشاحن. وصّله قبل ما تلعب" + (wear.Length > 0 ? ". " + wear : ""), null, null, null));
                else
                    list.Add(Item("battery", "good", "الشاحن متوصّل", wear.Length > 0 ? wear : "اللابتوب بيدّي أعلى أداء وهو على الشاحن", null, null, null));
            }
        }
        catch { }

        // حرارة الكارت وقت اللعب، من آخر جلساتك لو كانت مسجّلة
        try
        {
            // Takes the highest tempMax over the first five rows of Sessions.All(). 85 or more
            // warns and points at the sessions page, and no recorded temperature adds no row.
            int hot = 0, seen = 0;
            foreach (Dictionary<string, object> row in Sessions.All())
            {
                if (seen++ >= 5) break; // اللي جي الأقدم، مايعنيش
                object t;
                if (row.TryGetValue("tempMax", out t) && Convert.ToInt32(t) > hot) hot = Convert.ToInt32(t);
            }
            if (hot >= 85)
                list.Add(Item("heat", "warn", "كارت الشاشة بيسخن وإنت بتلعب", "وصل " + hot + "° في آخر جلساتك. نضّف المراوح وغيّر المعجون الحراري لو الجهاز قديم", null, null, "sessions"));
            else if (hot > 0)
                list.Add(Item("heat", "good", "الحرارة وقت اللعب تمام", "أعلى حرارة في آخر جلساتك " + hot + "°", null, null, null));
        }
        catch { }

        return list;
    }

    /// <summary>
    /// Maps each link key used in result rows to the address Open passes on. The three vendor keys
    /// match the values the driver check can produce.
    /// </summary>
    private static readonly Dictionary<string, string> Links = new Dictionary<string, string> {
        { "display", "ms-settings:display-advanced" },
        { "gamemode", "ms-settings:gaming-gamemode" },
        { "captures", "ms-settings:gaming-gamedvr" },
        { "amd", "https://www.amd.com/en/support/download/drivers.html" },
        { "nvidia", "https://www.nvidia.com/en-us/drivers/" },
        { "intel", "https://www.intel.com/content/www/us/en/download-center/home.html" }
    };

    public static bool Open(string key)
    {
        string uri;
        // A null or unknown key returns false without opening anything.
        if (key == null || !Links.TryGetValue(key, out uri)) return false;
        return Online.Show(uri);
    }
}
