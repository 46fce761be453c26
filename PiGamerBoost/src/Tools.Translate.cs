using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// Translates ONLY the chosen region of the screen. One key draws a Cairo Arabic band
/// under it.
internal static class Translator
{
    static HotWin win;
    static TransBox box;
    static bool busy;
    static bool bound;
    static int used, calls;                  // measured, not assumed
    static bool auto;
    static bool reading;
    static int blanks;
    static DateTime autoSince;
    static DateTime lastCall;
    static FrameBox frame;
    static SheetBox sheet;
    static ReplyBox reply;
    static int screens;
    static int fromMemory;
    /// <summary>
    /// `Try` sets this and clears it in a finally, so a reused pool thread never carries one
    /// request's game into the next.
    /// </summary>
    [ThreadStatic] static string gameFor;    // the game a tried sentence came from, on that thread only

    const int WM_HOTKEY = 0x0312;
    const uint MOD_ALT = 0x1, MOD_CTRL = 0x2, MOD_SHIFT = 0x4, MOD_NOREPEAT = 0x4000;
    const uint VK_A = 0x41, VK_C = 0x43, VK_E = 0x45, VK_F = 0x46, VK_R = 0x52, VK_S = 0x53, VK_T = 0x54;

    static readonly Dictionary<string, Rectangle> regions = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
    static Rectangle region                  // the active game's own spot, else the shared one
    {
        get { return RegionFor(GameMode.ActiveName); }
    }
    /// <summary>
    /// The game passed to `Try` takes precedence, but only on that thread.
    /// </summary>
    static string Game
    {
        get { return gameFor ?? GameMode.ActiveName ?? ""; }
    }
    static Rectangle RegionFor(string game)
    {
        Rectangle r;
        if (!string.IsNullOrEmpty(game) && regions.TryGetValue(game, out r)) return r;
        if (regions.TryGetValue("", out r)) return r;     // the shared spot, for another game
        // In development with a test picture, a fixed spot lets the flow run without anything
        // being picked.
        return string.IsNullOrEmpty(fakeSource) ? Rectangle.Empty : new Rectangle(100, 100, 700, 120);
    }
    /// The spots as "x,y,w,h", the chat spots and the learned names, into translate.json.
    /// Each game keeps its own spot, "" is the shared one.
    static void SaveRegions()
    {
        var map = new Dictionary<string, object>();
        foreach (var kv in regions) map[kv.Key] = new[] { kv.Value.X, kv.Value.Y, kv.Value.Width, kv.Value.Height };
        var all = new Dictionary<string, object>();
        all["regions"] = map;
        var chatMap = new Dictionary<string, object>();
        foreach (var kv in chats) chatMap[kv.Key] = new[] { kv.Value.X, kv.Value.Y, kv.Value.Width, kv.Value.Height };
        all["chats"] = chatMap;
        lock (names)
        {
            // Each game's names are copied under the lock, because `Learn` adds to them from pool
            // threads while the serializer walks the copy.
            var copy = new Dictionary<string, Dictionary<string, string>>();
            foreach (var kv in names) copy[kv.Key] = new Dictionary<string, string>(kv.Value);
            all["names"] = copy;
        }
        // A failed write is ignored, and the spots stay in memory for this run only.
        try { File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(all)); }
        catch { }
    }
    static string FilePath { get { return Path.Combine(Engine.DataDir, "translate.json"); } }

    public static void Start()
    {
        win = new HotWin();
        win.CreateHandle(new CreateParams { Caption = "" });   // Mono's X11 windows need a caption, even an empty one
        box = new TransBox();
        frame = new FrameBox();
        sheet = new SheetBox();
        reply = new ReplyBox();
        reply.Done += Reply;
        // Reading `Handle` creates each window now, on the thread that calls `Start`.
        _ = box.Handle;      // the windows built before any message arrives
        _ = frame.Handle;
        _ = sheet.Handle;
        try
        {
            if (File.Exists(FilePath))
            {
                var dict = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath));
                object o;
                if (dict.TryGetValue("regions", out o) && o is Dictionary<string, object>)
                {
                    foreach (var kv in (Dictionary<string, object>)o)      // one spot per game
                    {
                        var v = new List<int>();
                        // The serializer returns the saved numbers as a list of boxed values.
                        // Fewer than four numbers throws into the catch below.
                        foreach (var n in (System.Collections.IEnumerable)kv.Value) v.Add(Convert.ToInt32(n));
                        var r = new Rectangle(v[0], v[1], v[2], v[3]);
                        // A saved spot that is no longer inside the virtual screen, for example on
                        // an unplugged monitor, is dropped.
                        if (SystemInformation.VirtualScreen.Contains(r)) regions[kv.Key] = r;
                    }
                }
                else if (dict.ContainsKey("x"))                            // the older single spot
                    regions[""] = new Rectangle(Convert.ToInt32(dict["x"]), Convert.ToInt32(dict["y"]),
                        Convert.ToInt32(dict["w"]), Convert.ToInt32(dict["h"]));
                if (dict.TryGetValue("chats", out o) && o is Dictionary<string, object>)
                    foreach (var kv in (Dictionary<string, object>)o)
                    {
                        var v = new List<int>();
                        foreach (var n in (System.Collections.IEnumerable)kv.Value) v.Add(Convert.ToInt32(n));
                        var r = new Rectangle(v[0], v[1], v[2], v[3]);
                        if (SystemInformation.VirtualScreen.Contains(r)) chats[kv.Key] = r;
                    }
                if (dict.TryGetValue("names", out o) && o is Dictionary<string, object>)
                    foreach (var kv in (Dictionary<string, object>)o)
                    {
                        var one = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        var inner = kv.Value as Dictionary<string, object>;
                        if (inner != null) foreach (var p in inner) one[p.Key] = Convert.ToString(p.Value);
                        names[kv.Key] = one;
                    }
            }
        }
        catch { regions.Clear(); }
        // `Watch` skips any tick that comes while a read is still going.
        watch.Interval = 450;
        watch.Tick += delegate { Watch(); };
        Bind();
    }

    static void Bind()
    {
        if (win == null) return;
        // All eight ids are cleared first, so a key switched off in settings stops answering.
        UnregisterHotKey(win.Handle, 1);
        UnregisterHotKey(win.Handle, 2);
        UnregisterHotKey(win.Handle, 3);
        UnregisterHotKey(win.Handle, 4);
        UnregisterHotKey(win.Handle, 5);
        UnregisterHotKey(win.Handle, 6);
        UnregisterHotKey(win.Handle, 7);
        UnregisterHotKey(win.Handle, 8);
        bound = false;
        if (sheet != null && sheet.Up) sheet.Away();
        if (!Settings.Bool("translate")) { SetAuto(false, false); return; }   // switched off
        // Only the first key's result is kept. It is what the dashboard shows as bound.
        bound = RegisterHotKey(win.Handle, 1, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_T);
        Account.KeepTicket();
        RegisterHotKey(win.Handle, 2, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_R);
        RegisterHotKey(win.Handle, 3, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_A);
        RegisterHotKey(win.Handle, 4, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_F);
        if (Settings.Bool("translateScreen")) RegisterHotKey(win.Handle, 5, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_S);
        if (Settings.Bool("translateChat"))
        {
            RegisterHotKey(win.Handle, 6, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_C);
            RegisterHotKey(win.Handle, 7, MOD_CTRL | MOD_ALT | MOD_NOREPEAT, VK_E);
            RegisterHotKey(win.Handle, 8, MOD_CTRL | MOD_ALT | MOD_SHIFT | MOD_NOREPEAT, VK_C);
        }
    }
    /// Binds the keys again after the settings change.
    public static void Refresh() { Program.Ui(Bind); }
    /// What the dashboard shows: on, bound, how many translations were used.
    public static Dictionary<string, object> State()
    {
        var r = new Dictionary<string, object>();
        r["on"] = Settings.Bool("translate");
        r["style"] = Settings.Text("translateStyle");
        r["keys"] = bound;
        r["used"] = used;
        r["calls"] = calls;
        r["auto"] = auto;
        r["dev"] = Engine.Dev;
        r["shown"] = lastShown;
        r["fromMemory"] = fromMemory;
        var game = GameMode.ActiveName ?? "";
        lock (names) r["names"] = names.ContainsKey(game) ? names[game].Count : 0;
        Dictionary<string, string> byName;
        lock (memory) r["memory"] = memory.TryGetValue(game + "|" + Settings.Text("translateStyle"), out byName) ? byName.Count : 0;
        r["fullscreen"] = Covered();
        r["chat"] = Settings.Bool("translateChat");
        r["chatNote"] = chatNote;
        r["replyNote"] = replyNote;
        var at = ChatFor(GameMode.ActiveName);
        r["chatRegion"] = at.IsEmpty ? null : new[] { at.X, at.Y, at.Width, at.Height };
        r["screen"] = Settings.Bool("translateScreen");
        r["screens"] = screens;
        r["screenNote"] = screenNote;
        var where = region;
        r["region"] = where.IsEmpty ? null : new[] { where.X, where.Y, where.Width, where.Height };
        r["own"] = (!string.IsNullOrEmpty(GameMode.ActiveName) && regions.ContainsKey(GameMode.ActiveName))
            ? GameMode.ActiveName : null;
        return r;
    }

    static void Key(int id)
    {
        Account.KeepTicket();                     // the sign-in, without the dashboard open
        // The screen key comes before the check below, so a second press can put its own sheet
        // away.
        if (id == 5) { Screenful(null); return; } // a whole screen
        if (sheet.Up) sheet.Away();               // any other key puts the screenful away first
        if (id == 6) { Chat(); return; }          // the game's text box
        if (id == 7) { reply.Open(); return; }    // write back in the game
        if (id == 8) { PickChat(false); return; } // move the usual one
        if (id == 4) { Find(); return; }          // work the words out by itself
        // With no spot yet, either key draws one, and only the translate key goes on to translate.
        if (id == 2 || region.IsEmpty) { Pick(id == 1); return; }   // move it (, or never set)
        if (id == 3) { SetAuto(!auto, true); return; }
        Run();
    }
    public static void PickSoon() { Program.Ui(delegate { Pick(false); }); }
    public static void ChatPickSoon() { Program.Ui(delegate { PickChat(false); }); }
    public static void ChatSoon() { Program.Ui(Chat); }
    public static void ReplySoon(string arabic) { Program.Ui(delegate { Reply(arabic); }); }
    /// The game's own text box, or the shared one.
    static Rectangle ChatFor(string game)
    {
        Rectangle r;
        if (!string.IsNullOrEmpty(game) && chats.TryGetValue(game, out r)) return r;
        if (chats.TryGetValue("", out r)) return r;
        return string.IsNullOrEmpty(fakeSource) ? Rectangle.Empty : new Rectangle(60, 500, 520, 200);
    }
    /// Draw the rectangle around the place the game writes what people say, then read it
    /// right away or keep it for the key.
    static void PickChat(bool thenRead)
    {
        box.HideQuiet();
        var p = new RegionPicker { Hint = "اسحب بالماوس حوالين شات اللعبة    •    Esc للإلغاء" };
        p.Done += delegate(Rectangle r)
        {
            var game = GameMode.ActiveName ?? "";
            chats[game] = r;
            // The first spot ever drawn also becomes the shared one, and later picks leave the
            // shared one as it is.
            if (!chats.ContainsKey("")) chats[""] = r;
            SaveRegions();
            if (thenRead) Chat(); else box.Say("مكان الشات اتحفظ. دوس Ctrl + Alt + C عشان تترجم اللي فيه", r, false);
        };
        p.Show(); p.Activate();
    }
    /// The words in the game's text box into the Cairo box under it.
    static void Chat()
    {
        var at = ChatFor(GameMode.ActiveName);
        if (at.IsEmpty) { PickChat(true); return; }        // never shown it, so show it
        // `busy` lets only one of `Chat`, `Run`, `Find` and `Screenful` work at a time. Each
        // clears it on the UI thread when done.
        if (busy) return;
        busy = true;
        box.HideQuiet();
        Bitmap shot;
        // Gives the just-hidden box a moment to leave the screen before the capture.
        try { Thread.Sleep(40); shot = Capture(at); }
        catch { busy = false; return; }
        box.Say("…", at, false);
        var game = GameMode.ActiveName ?? "";
        ThreadPool.QueueUserWorkItem(delegate
        {
            string why = null;
            var say = new StringBuilder();
            try
            {
                var seen = Ocr.Read(shot);
                if (seen == null) why = "ocr";
                else
                {
                    // One person's turn is their name then what they said, so a row with no
                    // colon near its start goes back on the row before it instead of
                    // starting a piece of its own.
                    var lined = new List<ScreenPiece>();
                    foreach (var raw in seen.Replace("\r", "").Split('\n'))
                    {
                        var row = raw.Trim();
                        var letters = 0;
                        foreach (var ch in row) if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z') letters++;
                        if (letters < 2) continue;                 // an icon read back as noise
                        var colon = row.IndexOf(':');
                        // A colon further in than 32 characters is read as part of the sentence,
                        // not a speaker marker. The first kept row always starts a piece, colon or
                        // not.
                        if (lined.Count > 0 && (colon < 0 || colon > 32))
                        { lined[lined.Count - 1].Text += " " + row; continue; }
                        lined.Add(new ScreenPiece { Text = row });
                    }
                    // Keeps the last 8 pieces, the newest lines of the chat.
                    if (lined.Count > 8) lined.RemoveRange(0, lined.Count - 8);   // only the latest
                    if (lined.Count == 0) why = "empty";
                    else
                    {
                        why = Arabic(lined, game);
                        foreach (var one in lined) if (one.Arabic != null) say.Append(say.Length > 0 ? "\n" : "").Append(one.Arabic);
                    }
                }
            }
            catch { why = "net"; }
            shot.Dispose();
            // When nothing came back and no reason was given, the answer was out of order with the
            // rows.
            chatNote = say.Length > 0 ? say.ToString() : "(" + (why ?? "order") + ")";
            Program.Ui(delegate
            {
                busy = false;
                if (say.Length > 0) box.Say(say.ToString(), at, false);
                else box.Say(why == "empty" ? "ملقيناش كلام في مكان الشات. دوس Ctrl + Alt + Shift + C وحدده تاني" : (why != null ? Why(why) : "الترجمة مارجعتش مترتبة المرة دي. دوس Ctrl + Alt + C تاني"), at, true);
            });
        });
    }
    /// Arabic back to English, one line, put on the clipboard to paste into the game's chat.
    static void Reply(string arabic)
    {
        // The position is worked out before the empty check: 600 wide, centred, 68% of the way
        // down the screen of the foreground window.
        var foreground = Screen.FromHandle(GetForegroundWindow()).Bounds;
        var mid = new Rectangle(foreground.X + foreground.Width / 2 - 300,
            foreground.Y + (int)(foreground.Height * 0.68f), 600, 10);
        if (string.IsNullOrEmpty(arabic)) return;
        if (arabic.Length > 300) arabic = arabic.Substring(0, 300);   // a chat line, not a letter
        box.Say("…", mid, false);
        ThreadPool.QueueUserWorkItem(delegate
        {
            string english = null;
            try
            {
                // `calls` counts every attempt, while `used` counts only answers that came back.
                Interlocked.Increment(ref calls);
                if (Engine.Dev && Environment.GetEnvironmentVariable("PGBOOST_TRANSLATE_FAKE") == "1")
                    english = "test reply, " + arabic.Length + " letters";
                else
                {
                    english = Account.Fast(arabic, "reply", "", new string[0][], new Dictionary<string, string>(), null);
                    if (english != null) Interlocked.Increment(ref used);
                }
            }
            catch { }
            if (english != null)
            {
                english = english.Replace("\r", "").Trim().Split('\n')[0].Trim();   // one line, not a story
                bool latin = false, arabicKept = false;
                foreach (var ch in english)
                { if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z') latin = true; if (ch >= 0x600 && ch <= 0x6FF) arabicKept = true; }
                // An answer counts only if it has Latin letters and no character from U+0600 to
                // U+06FF. An answer still carrying Arabic is treated as no answer.
                if (!latin || arabicKept) english = null;
            }
            replyNote = english ?? "(none)";
            Program.Ui(delegate
            {
                if (english == null) { box.Say("مقدرناش نترجم ردّك دلوقتي. اتأكد إن حسابك داخل وجرّب تاني", mid, true); return; }
                // `Clipboard.SetText` needs an STA thread and throws on pool threads. It also
                // throws when another process holds the clipboard, which the catch covers.
                try { Clipboard.SetText(english); }
                catch { box.Say("مقدرناش ننسخ الرد. جرّب تاني", mid, true); return; }
                box.Say("ردّك اتنسخ. افتح شات اللعبة ودوس Ctrl + V\n" + english, mid, false);
            });
        });
    }
    /// Events hand over the file to print the picture into.
    public static void ScreenSoon(string outPng) { Program.Ui(delegate { Screenful(outPng); }); }
    /// Whole lines of English, anywhere on the screen, each with its box, in reading order.
    static List<ScreenPiece> Pieces(List<Ocr.Line> lines)
    {
        var kept = new List<Ocr.Line>();
        foreach (var l in lines)
        {
            int letters = 0;
            foreach (var ch in l.Text) if (ch >= 'a' && ch <= 'z' || ch >= 'A' && ch <= 'Z') letters++;
            // Keeps lines with at least 3 Latin letters that make up at least 60% of the non-space
            // characters. Example: "Go north!" has 7 of 8, so it stays. "HP 100/100" has 2
            // letters, so it goes.
            if (letters >= 3 && letters * 10 >= l.Text.Replace(" ", "").Length * 6) kept.Add(l);
        }
        kept.Sort(delegate(Ocr.Line a, Ocr.Line b) { return a.Box.Y.CompareTo(b.Box.Y); });
        var pieces = new List<ScreenPiece>();
        while (kept.Count > 0)
        {
            var head = kept[0];
            var p = new ScreenPiece { Text = head.Text, Box = head.Box, Line = head.Box.Height, Rows = 1 };
            kept.RemoveAt(0);
            // A speech or a button label rarely fits one row, so the rows it broke into
            // are the same thing and get translated in one go, or a word loses its start.
            for (int j = 0; j < kept.Count; j++)
            {
                var q = kept[j];
                float gap = q.Box.Y - head.Box.Bottom, step = head.Box.Height;
                // Valid only because `kept` is sorted by top, so everything after this row is
                // lower still.
                if (gap > step * 3) break;                     // far below: nothing of this one
                var ends = head.Text.TrimEnd();
                bool ended = ".!?:\"”".IndexOf(ends[ends.Length - 1]) >= 0;
                // An unfinished head still needs four or more words, or a next row starting in
                // lower case, before a row joins it.
                bool alsoOnTheLeft = !ended && (ends.Split(' ').Length >= 4 || char.IsLower(q.Text[0]));
                // `belowIt` means the row starts more than half a line under the head's top and
                // leaves less than 0.9 line heights of gap. `sameSize` allows heights from 0.75 to
                // 1.33 times the head's. Example: a head at y 100 with height 20 takes a 22-high
                // row at y 125.
                bool belowIt = q.Box.Y > head.Box.Y + step * 0.5f && gap < step * 0.9f;
                bool sameSize = q.Box.Height > step * 0.75f && q.Box.Height < step * 1.33f;
                bool overlap = q.Box.X < p.Box.Right && q.Box.Right > p.Box.X;
                if (belowIt && sameSize && overlap && alsoOnTheLeft)
                { p.Text += " " + q.Text; p.Box = RectangleF.Union(p.Box, q.Box); p.Rows++; head = q; kept.RemoveAt(j--); }
            }
            pieces.Add(p);
        }
        return pieces;
    }
    /// Translates the pieces and pays for each distinct sentence once. Null on a full
    /// success, otherwise why it stopped (cap, net, link, off) with some fields kept.
    static string Arabic(List<ScreenPiece> pieces, string game)
    {
        return Arabic(pieces, game, null);
    }
    /// One answer line cleared of the English echoed in front of it as "English = Arabic".
    static string Tidy(string row, string english)
    {
        var line = row.Trim();
        var echo = line.IndexOf(" = ", StringComparison.Ordinal);
        // The echo is removed only when the text before " = " normalises to the sent English.
        // `echo > 0` keeps a line that starts with " = ".
        if (echo > 0 && Norm(line.Substring(0, echo)) == Norm(english)) line = line.Substring(echo + 3).Trim();
        // Empty becomes null, so the piece counts as untranslated.
        return line.Length == 0 ? null : line;
    }
    /// The progressive version. progress is called as each line of the answer comes back,
    /// with the Arabic ready so far, so the words show what is there instead of waiting.
    static string Arabic(List<ScreenPiece> pieces, string game, Action progress)
    {
        var style = Settings.Text("translateStyle");
        string why = null;
        var todo = new List<ScreenPiece>();
        foreach (var p in pieces)
        {
            string hit;
            lock (cache) if (cache.TryGetValue(style + "|" + p.Text, out hit)) { p.Arabic = hit; continue; }
            todo.Add(p);
        }
        // Up to 40 pieces in a request, at most 1.1 KB, and up to 3 requests.
        for (int round = 0; todo.Count > 0 && round < 3; round++)
        {
            var part = new List<ScreenPiece>();
            var joined = new StringBuilder();
            // Texts over 1000 characters are dropped and keep no Arabic. A batch closes before it
            // would pass 1100 characters counting the newlines. Example: 600 + 1 + 450 = 1051
            // fits, and a following 100 waits for the next round.
            while (todo.Count > 0 && part.Count < 40)
            {
                if (todo[0].Text.Length > 1000) { todo.RemoveAt(0); continue; }   // not worth a request
                if (joined.Length + todo[0].Text.Length + 1 > 1100) break;
                if (joined.Length > 0) joined.Append('\n');
                joined.Append(todo[0].Text);
                part.Add(todo[0]);
                todo.RemoveAt(0);
            }
            if (part.Count == 0) break;
            var batch = joined.ToString();
            Interlocked.Increment(ref calls);
            // Each line of the answer is clear as soon as it comes, the rest keeps coming in.
            Action<string> each = null;
            if (progress != null)
            {
                int shown = 0;     // how many of the pieces already have their answer back
                each = delegate(string soFar)
                {
                    var lines = soFar.Replace("\r", "").Split('\n');
                    // The last line may still be arriving, so only lines followed by a newline
                    // count, capped at the batch size. Example: "a\nb\nc" with three pieces gives
                    // 2 ready, and "c" waits for the next call or the final pass.
                    var ready = Math.Min(lines.Length - 1, part.Count);   // the last may be mid-typing
                    if (ready <= shown) return;
                    for (int k = shown; k < ready; k++)
                        part[k].Arabic = Tidy(lines[k], part[k].Text);
                    shown = ready;
                    progress();
                };
            }
            string text;
            if (Engine.Dev && Environment.GetEnvironmentVariable("PGBOOST_TRANSLATE_FAKE") == "1")
            {
                var fake = new StringBuilder();
                for (int k = 0; k < part.Count; k++)
                {
                    fake.Append(k > 0 ? "\n" : "").Append("تجربة ").Append(part[k].Text.Length).Append(" حرف");
                    if (each != null) { Thread.Sleep(120); each(fake.ToString()); }
                }
                text = fake.ToString();
            }
            else
            {
                // The streamed call is tried first. If it returns null, the plain request is tried
                // without names or streaming.
                text = Account.Fast(batch, style, "", new string[0][], NamesFor(game, batch), each);
                if (text == null)
                {
                    object answer; int code;
                    var got = Account.Translate(batch, style, "", out code);
                    if (got == null || !got.TryGetValue("text", out answer) || Convert.ToString(answer).Trim().Length == 0)
                    {
                        // The same status mapping as in `Words`. 503 and 404 mean off, 429 cap,
                        // 401 link, and anything else net. The break ends the remaining rounds,
                        // but batches already answered keep their Arabic.
                        why = code == 503 || code == 404 ? "off" : (code == 429 ? "cap" : (code == 401 ? "link" : "net"));
                        break;
                    }
                    text = Convert.ToString(answer);
                }
                Interlocked.Increment(ref used);
            }
            var backed = text.Replace("\r", "").Trim().Split('\n');
            // A broken answer is not laid over the wrong sentences.
            if (backed.Length != part.Count) { foreach (var p in part) p.Arabic = null; continue; }
            for (int k = 0; k < backed.Length; k++)
            {
                var cleaned = Tidy(backed[k], part[k].Text);
                part[k].Arabic = cleaned;
                if (cleaned != null) lock (cache)
                    {
                        if (cache.Count > 400) cache.Clear();
                        cache[style + "|" + part[k].Text] = cleaned;
                    }
            }
        }
        return why;
    }
    /// One Arabic line over each piece of English on the screen, where the words were.
    static void Screenful(string outPng)
    {
        // A key after the lines are already up puts them away.
        if (sheet.Up) { sheet.Away(); return; }
        if (busy) return;
        busy = true;
        box.HideQuiet();
        // Event mode prints it into a file and puts nothing on the screen.
        bool test = Engine.Dev && !string.IsNullOrEmpty(outPng);
        var screen = Screen.FromHandle(GetForegroundWindow()).Bounds;
        Bitmap shot;
        try { Thread.Sleep(40); shot = Capture(screen); }
        catch { busy = false; return; }
        var top = new Rectangle(screen.X + screen.Width / 2 - 300, screen.Y + (int)(screen.Height * 0.04f), 600, 10);
        if (!test) box.Say("بنترجم الشاشة…", top, false, true);
        var game = GameMode.ActiveName ?? "";
        ThreadPool.QueueUserWorkItem(delegate
        {
            string why = null;
            Bitmap pic = null;
            // `before` lets the note count only this run's requests.
            int found = 0, drew = 0, before = calls, firstMs = -1, fills = 0;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                if (!Ocr.Ready) why = "ocr";
                else
                {
                    var pieces = Pieces(Ocr.Lines(shot));
                    found = pieces.Count;
                    if (pieces.Count == 0) why = "empty";
                    else
                    {
                        var size = shot.Size;
                        long drawn = 0;
                        why = Arabic(pieces, game, delegate
                        {
                            // Throttled to a few per second so the picture never spends its time redrawing.
                            var now = clock.ElapsedMilliseconds;
                            // Redraws at most every 250 ms. The first partial records how long the
                            // answer took to start.
                            if (now - drawn < 250) return;
                            drawn = now;
                            if (firstMs < 0) firstMs = (int)now;
                            fills++;
                            // Test mode counts the fills but draws nothing.
                            if (test) return;
                            var part = SheetBox.Draw(pieces, size);
                            Program.Ui(delegate
                            {
                                box.HideQuiet();
                                // Checked on the UI thread, so a partial picture that lands after
                                // the run has cleared `busy` does not cover the final one.
                                if (busy) sheet.Put(part, screen.Location);
                                part.Dispose();
                            });
                        });
                        foreach (var p in pieces) if (p.Arabic != null) drew++;
                        // A picture is made only when at least one piece has Arabic.
                        if (drew > 0) pic = SheetBox.Draw(pieces, shot.Size);
                    }
                }
                if (test && pic != null)
                {
                    // Test mode lays the Arabic over a copy of the capture and saves that as the
                    // PNG.
                    using (var copy = new Bitmap(shot))
                    {
                        using (var g = Graphics.FromImage(copy)) g.DrawImage(pic, 0, 0, pic.Width, pic.Height);
                        copy.Save(outPng, ImageFormat.Png);
                    }
                }
            }
            catch { why = "net"; }
            shot.Dispose();
            screenNote = "found " + found + ", translated " + drew + ", requests " + (calls - before)
                + ", fills " + fills + ", first " + firstMs + " ms, all " + clock.ElapsedMilliseconds + " ms"
                + (why != null ? ", " + why : "");
            Program.Ui(delegate
            {
                busy = false;
                screens++;
                box.HideQuiet();
                if (test)
                {
                    // Event mode prints it instead of putting it on the screen.
                    if (pic != null) pic.Dispose();
                    return;
                }
                if (pic == null)
                {
                    sheet.Away();
                    box.Say(why == "empty" ? "ملقيناش كلام إنجليزي على الشاشة دلوقتي" : (why != null ? Why(why) : "الترجمة مارجعتش مترتبة المرة دي. دوس Ctrl + Alt + S تاني"), top, true);
                    return;
                }
                sheet.Put(pic, screen.Location);
                pic.Dispose();
                if (why != null) box.Say(Why(why), top, true);     // some stopped, say that
            });
        });
    }
    /// Events set it going by themselves, no key needed.
    public static void FindSoon() { Program.Ui(Find); }
    // A game in exclusive fullscreen, which nothing can be drawn over.
    static bool Covered()
    {
        // A result of 0 is success, and state 3 is the Direct3D exclusive fullscreen state. If the
        // call itself fails, the game counts as not covered.
        try { int s; return SHQueryUserNotificationState(out s) == 0 && s == 3; }
        catch { return false; }
    }
    /// One spot is kept for the game, and this forgets what it translated so what
    /// comes back goes through the translation again instead of staying what it was.
    static void Keep(Rectangle r)
    {
        var game = GameMode.ActiveName ?? "";
        regions[game] = r;
        // The first spot also becomes the shared one, for games with no spot of their own.
        if (!regions.ContainsKey("")) regions[""] = r;
        SaveRegions();
        // Clearing both makes the next read count as new text.
        lastRead = lastShown = "";
    }
    /// Where the words in this game actually are, worked out on this machine from the
    /// largest block of text in the lower half of the screen.
    static void Find()
    {
        if (busy) return;
        busy = true;
        box.HideQuiet();
        Rectangle half = Screen.FromHandle(GetForegroundWindow()).Bounds;
        // Only the lower half is read.
        half = new Rectangle(half.X, half.Y + half.Height / 2, half.Width, half.Height / 2);   // dialog, not the HUD
        Bitmap shot;
        try { Thread.Sleep(40); shot = Capture(half); }
        catch { busy = false; return; }
        ThreadPool.QueueUserWorkItem(delegate
        {
            List<Ocr.Line> lines = null;
            try { lines = Ocr.Lines(shot); } catch { }      // nothing readable is just "nothing"
            int shotW = shot.Width, shotH = shot.Height;
            shot.Dispose();
            RectangleF best = RectangleF.Empty;
            int bestScore = 0;
            if (lines != null)
            {
                var kept = new List<Ocr.Line>();
                foreach (var l in lines)
                {
                    int letters = 0;
                    foreach (var ch in l.Text) if (char.IsLetter(ch)) letters++;
                    // Keeps lines with at least 6 letters and a space after the first character,
                    // which leaves out single HUD words.
                    if (letters >= 6 && l.Text.IndexOf(' ') > 0) kept.Add(l);
                }
                kept.Sort(delegate(Ocr.Line a, Ocr.Line b) { return a.Box.Y.CompareTo(b.Box.Y); });
                while (kept.Count > 0)
                {
                    var head = kept[0];
                    var region = head.Box;
                    int texts = head.Text.Length;
                    kept.RemoveAt(0);
                    for (int j = 0; j < kept.Count; j++)            // the lines under it, as one
                    {
                        var q = kept[j].Box;
                        // A line joins when its top is within 1.3 of its own height below the
                        // block so far and it overlaps the block sideways. The block grows with
                        // each line it takes.
                        bool below = q.Y - region.Bottom < q.Height * 1.3f;        // a break between lines
                        bool sameCol = q.X < region.Right && q.Right > region.X;   // and in the same column
                        if (below && sameCol) { region = RectangleF.Union(region, q); texts += kept[j].Text.Length; kept.RemoveAt(j--); }
                    }
                    // The winning block is the one with the most characters, not the largest area.
                    if (texts > bestScore) { bestScore = texts; best = region; }
                }
            }
            Program.Ui(delegate
            {
                busy = false;
                // Fewer than 12 characters in the best block counts as no dialog.
                if (bestScore < 12)
                {
                    box.Say("ملقيناش كلام على الشاشة دلوقتي. استنى لما الحوار يظهر ودوس Ctrl + Alt + F تاني، أو ارسمه بإيدك بـ Ctrl + Alt + R",
                        new Rectangle(half.X + half.Width / 2 - 300, half.Y, 600, 10), true);
                    return;
                }
                var r = Rectangle.Round(best);
                // Example: a 400×60 block grows by 78 on each side and 41 above and below, to
                // 556×142.
                r.Inflate((int)(r.Width * 0.12f) + 30, (int)(r.Height * 0.45f) + 14);   // keep the first letters, catch rows that start slightly higher
                // The clip happens in capture coordinates, before the offset to screen
                // coordinates.
                r.Intersect(new Rectangle(0, 0, shotW, shotH));
                r.Offset(half.Location);
                Keep(r);
                frame.Flash(r);
                box.Say("لقينا مكان الكلام وحفظناه للعبة دي. دوس Ctrl + Alt + A عشان الترجمة تشتغل لوحدها", r, false);
            });
        });
    }
    /// Draw the rectangle around the words, then translate right away.
    static void Pick(bool thenTranslate)
    {
        box.HideQuiet();
        var p = new RegionPicker();
        p.Done += delegate(Rectangle r)
        {
            Keep(r);
            if (thenTranslate) Run();
            else box.Say("المكان اتحفظ. دوس Ctrl + Alt + T وإنت في اللعبة عشان تترجم اللي فيه", region, false);
        };
        p.Show(); p.Activate();
    }
    /// The screen under the rectangle, or the test picture in development.
    static Bitmap Capture(Rectangle at)
    {
        if (!string.IsNullOrEmpty(fakeSource))
            return File.Exists(fakeSource)
                ? new Bitmap(new MemoryStream(File.ReadAllBytes(fakeSource))) : new Bitmap(200, 60);
        // A zero-sized rectangle throws here, and every caller catches it.
        var bmp = new Bitmap(at.Width, at.Height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(at.Location, Point.Empty, at.Size);
        return bmp;
    }
    static void Warm()
    {
        Warm(GameMode.ActiveName ?? "", false);
    }
    /// The game's remembered translations, fetched in the background at most every
    /// 30 minutes, or right now and waited on.
    static void Warm(string game, bool wait)
    {
        var style = Settings.Text("translateStyle");
        var key = game + "|" + style;
        if (game.Length == 0) return;
        lock (memory)
        {
            DateTime at;
            // The time is stamped before the fetch, so a failed fetch also waits 30 minutes, and a
            // second caller in that window does not start another. `wait` skips the check.
            if (!wait && memoryAt.TryGetValue(key, out at) && (DateTime.UtcNow - at).TotalMinutes < 30) return;
            memoryAt[key] = DateTime.UtcNow;
        }
        WaitCallback fetch = delegate
        {
            try
            {
                var list = Account.Memory(game, style);
                // A null answer leaves the previous memory in place.
                if (list == null) return;
                var byText = new Dictionary<string, string>();
                foreach (var item in list)
                {
                    var one = item as Dictionary<string, object>;
                    if (one != null && one.ContainsKey("k") && one.ContainsKey("a"))
                        byText[Convert.ToString(one["k"])] = Convert.ToString(one["a"]);
                }
                lock (memory) memory[key] = byText;
            }
            catch { }
        };
        if (wait) { fetch(null); return; }
        ThreadPool.QueueUserWorkItem(fetch);
    }
    /// The key a remembered translation is filed under: letters and digits only, lower case, hashed.
    static string MemKey(string s)
    {
        var kept = new StringBuilder();
        foreach (var ch in s ?? "")
        {
            // Only ASCII letters and digits survive, lower-cased. Example: "Hello, World!" becomes
            // "helloworld" before hashing, so punctuation and spacing never change the key.
            if (ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9') kept.Append(ch);
            else if (ch >= 'A' && ch <= 'Z') kept.Append((char)(ch + 32));
        }
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.ASCII.GetBytes(kept.ToString()))).Replace("-", "").ToLowerInvariant();
    }
    /// Keeps the last lines for context, and the Arabic for each speaker's name.
    static void Learn(string game, string english, string arabic)
    {
        lock (recent)
        {
            // A new game drops the context of the previous one. Each side is cut to 300
            // characters, and the newest three pairs are kept.
            if (recentGame != game) { recent.Clear(); recentGame = game; }
            recent.Add(new[] { english.Length > 300 ? english.Substring(0, 300) : english, arabic.Length > 300 ? arabic.Substring(0, 300) : arabic });
            if (recent.Count > 3) recent.RemoveAt(0);
        }
        var en = english.Replace("\r", "").Split('\n');
        var ar = arabic.Replace("\r", "").Split('\n');
        // Names are learned only when the English and Arabic line counts match, so row i pairs
        // with row i.
        if (en.Length != ar.Length) return;
        bool added = false;
        for (int i = 0; i < en.Length; i++)
        {
            // The English name is a capital letter followed by 1 to 24 letters, spaces, dots,
            // apostrophes or hyphens. The Arabic side takes up to 24 characters before an ASCII or
            // full-width colon.
            var who = Regex.Match(en[i], @"^\s*([A-Z][A-Za-z .'\-]{1,24}):\s");
            var said = Regex.Match(ar[i], @"^\s*([^:：]{1,24})[:：]\s");
            if (!who.Success || !said.Success) continue;
            var name = who.Groups[1].Value.Trim();
            var arabicName = said.Groups[1].Value.Trim();
            bool isArabic = false;
            foreach (var ch in arabicName) if (ch >= 0x600 && ch <= 0x6FF) { isArabic = true; break; }
            // The Arabic side must hold at least one character from U+0600 to U+06FF.
            if (!isArabic) continue;
            lock (names)
            {
                Dictionary<string, string> byName;
                if (!names.TryGetValue(game, out byName))
                    names[game] = byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The first Arabic form seen for a name stays, and a game keeps at most 300 names.
                if (!byName.ContainsKey(name) && byName.Count < 300) { byName[name] = arabicName; added = true; }
            }
        }
        if (added) Program.Ui(SaveRegions);
    }
    /// The names in the text first, then others of the game up to twelve in all.
    static Dictionary<string, string> NamesFor(string game, string text)
    {
        var picked = new Dictionary<string, string>();
        lock (names)
        {
            Dictionary<string, string> byName;
            if (!names.TryGetValue(game, out byName)) return picked;
            foreach (var kv in byName)
                if (text.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0 && picked.Count < 30) picked[kv.Key] = kv.Value;
            foreach (var kv in byName)
            {
                if (picked.Count >= 12) break;
                if (!picked.ContainsKey(kv.Key)) picked[kv.Key] = kv.Value;
            }
        }
        return picked;
    }
    static string Norm(string s)
    {
        var kept = new StringBuilder();
        // `char.IsLetterOrDigit` keeps non-ASCII letters as well, unlike `MemKey`.
        foreach (var ch in s ?? "") if (char.IsLetterOrDigit(ch)) kept.Append(char.ToLowerInvariant(ch));
        return kept.ToString();
    }
    /// Equal, or the same but for a few letters misread in the middle.
    static bool Same(string a, string b)
    {
        if (a == b) return true;
        // Empty text never matches anything but empty text, and lengths more than 3 apart never
        // match.
        if (a.Length == 0 || b.Length == 0 || Math.Abs(a.Length - b.Length) > 3) return false;
        int start = 0, shorter = Math.Min(a.Length, b.Length);
        while (start < shorter && a[start] == b[start]) start++;
        int end = 0;
        while (end < shorter - start && a[a.Length - 1 - end] == b[b.Length - 1 - end]) end++;
        // Common prefix plus common suffix must cover 90% of the longer string. Example:
        // "helloworld" and "hellow0rld" share 6 + 3 = 9 of 10, so they count as the same. The
        // suffix scan is bounded by `shorter - start`, so the two never overlap.
        return start + end >= Math.Max(a.Length, b.Length) * 0.9;
    }
    /// Continuous translation on or off, said on the screen when asked to.
    public static void SetAuto(bool on, bool say)
    {
        // With no spot, this opens the picker instead, and `auto` keeps its old value.
        if (on && region.IsEmpty) { Pick(false); return; }
        auto = on;
        lastRead = lastShown = "";
        blanks = 0;
        // The start time behind the four-hour stop in `Watch`.
        autoSince = DateTime.UtcNow;
        if (on)
        {
            watch.Start();
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Run on a pool thread, with failures ignored.
                try { Account.Ticket(); }
                catch { }
            });
            Warm();
        }
        else watch.Stop();
        if (on && Covered())
            Program.Balloon("اللعبة شغالة Fullscreen كامل، فالترجمة مش هتبان فوقها.\nغيّرها من إعدادات اللعبة لـ Borderless أو Windowed");
        // When asked to speak, the message replaces the box, so it is not hidden.
        if (say && box != null)
        {
            box.Say(on ? "الترجمة المستمرة اشتغلت. هتترجم لوحدها كل ما الكلام يتغيّر، ودوس Ctrl + Alt + A عشان تقفلها" : "الترجمة المستمرة اتقفلت", region, false);
            return;
        }
        if (!on && box != null) box.HideQuiet();
    }
    public static void AutoSoon(bool on) { Program.Ui(delegate { SetAuto(on, false); }); }
    static readonly string fakeSource = Engine.Dev ? Environment.GetEnvironmentVariable("PGBOOST_TRANSLATE_SRC") : null;
    static readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
    static string lastRead = "", lastShown = "";   // what the screen said, and what was put up for it
    static readonly Dictionary<string, Rectangle> chats = new Dictionary<string, Rectangle>(StringComparer.OrdinalIgnoreCase);
    static string chatNote = "";                   // what the text box said last time
    static string replyNote = "";                  // what came back from the Arabic to English
    static string screenNote = "";                 // how many lines of the screenful, and why it stopped
    // The last three answered lines, which is what anyone means by "what was just said".
    static readonly List<string[]> recent = new List<string[]>();
    static string recentGame = "";    // a different game means none of those carry over
    static readonly Dictionary<string, Dictionary<string, string>> names = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Dictionary<string, string>> memory = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
    // when each game's remembered translations were last fetched
    static readonly Dictionary<string, DateTime> memoryAt = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    // Every request costs a call, so the same text is never sent twice.
    static readonly Dictionary<string, string> cache = new Dictionary<string, string>();

    /// The hotkeys get their own window.
    class HotWin : NativeWindow
    {
        protected override void WndProc(ref Message m)
        {
            // `WParam` carries the id the key was registered under in `Bind`.
            if (m.Msg == WM_HOTKEY) Key(m.WParam.ToInt32());
            base.WndProc(ref m);
        }
    }
    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mods, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);

    /// Reads what is under the spot NOW and translates it only when it is new, because
    /// a dialog holds still while the person reads it. Nothing is told when it cannot.
    static void Watch()
    {
        // A tick is skipped while a read is in flight, another capture is running, or the
        // screenful is up.
        if (!auto || reading || busy || sheet.Up) return;
        Account.KeepTicket();
        if ((DateTime.UtcNow - autoSince).TotalHours > 4) { SetAuto(false, true); return; }   // left on, stop on its own
        var at = region;
        if (at.IsEmpty) return;
        Bitmap shot;
        try { shot = Capture(at); }
        catch { return; }           // a game mid-redraw is just one beat missed
        reading = true;
        ThreadPool.QueueUserWorkItem(delegate
        {
            string seen = null;
            try { seen = Ocr.Read(shot); }   // nothing readable is just "not new this time"
            catch { }
            shot.Dispose();
            var now = Norm(seen);
            // A line still being typed out changes between reads, so it waits until the
            // text ends a sentence or reads the same twice running, and asks at most
            // once a second.
            var seenText = (seen ?? "").TrimEnd();
            bool settled = seenText.Length > 0 && ".!?\"”'…".IndexOf(seenText[seenText.Length - 1]) >= 0;
            // `lastRead` is the previous tick's text, so unpunctuated text needs two matching
            // reads, about 450 ms apart, before it is sent.
            bool steady = settled || Same(now, lastRead);
            bool changed = !Same(now, lastShown);
            lastRead = now;
            Dictionary<string, object> r = null;
            // A handful of letters would still cost a call and come back as rubbish.
            if (now.Length >= 3 && steady && changed && (DateTime.UtcNow - lastCall).TotalSeconds >= 1)
            {
                lastCall = DateTime.UtcNow;
                long drawn = 0;
                try
                {
                    r = Words(seen, new Dictionary<string, object>(), delegate(string words)
                    {
                        // Read as unsigned, since TickCount turns negative after about 25 days.
                        long tick = (uint)Environment.TickCount;
                        // Partial text is shown at most every 90 ms, and only while continuous
                        // mode is still on.
                        if (tick - drawn < 90) return;
                        drawn = tick;
                        Program.Ui(delegate { if (auto) box.Say(words, at, false, true); });
                    });
                }
                catch { }
                // A result holding a `why` is also non-null, so a text that failed is likewise not
                // asked again until the screen shows something different.
                if (r != null) lastShown = now;  // put up already: never read again, never costs
            }
            Program.Ui(delegate
            {
                reading = false;
                if (!auto) return;
                // A reading with under 3 characters counts as blank. Any real text resets the
                // count.
                if (now.Length < 3)
                // Gone quiet for three readings running, that is the window leaving,
                // so the words it left on screen are put away.
                { if (++blanks >= 3) { box.HideQuiet(); lastShown = ""; } }
                else blanks = 0;
                if (r == null) return;
                object text;
                if (r.TryGetValue("text", out text)) box.Say(Convert.ToString(text), at, false, true);
                else
                {
                    var why = Convert.ToString(r["why"]);
                    box.Say(Why(why), at, true);
                    // These stay wrong until something changes, so stop asking.
                    if (why == "link" || why == "cap" || why == "ocr") SetAuto(false, false);
                }
            });
        });
    }
    static void Run()
    {
        if (busy) return;
        busy = true;
        box.HideQuiet();
        Bitmap shot;
        try { Thread.Sleep(40); shot = Capture(region); }
        catch { busy = false; box.Say("مقدرناش نقرا الشاشة", region, true); return; }
        box.Say("…", region, false);
        // The spot is copied, so the answer goes where the text was read even if the spot moves
        // meanwhile.
        var at = region;
        ThreadPool.QueueUserWorkItem(delegate
        {
            Dictionary<string, object> r;
            try { r = Work(shot, delegate(string words) { Program.Ui(delegate { box.Say(words, at, false, true); }); }); }
            catch { r = new Dictionary<string, object>(); r["why"] = "net"; }
            shot.Dispose();
            Program.Ui(delegate
            {
                busy = false;
                object text;
                if (r.TryGetValue("text", out text)) box.Say(Convert.ToString(text), at, false);
                else box.Say(Why(Convert.ToString(r["why"])), at, true);
            });
        });
    }
    static string Why(string why)
    {
        if (why == "empty") return "ملقيناش كلام إنجليزي في المكان ده. دوس Ctrl + Alt + R وحدد مكان الكلام تاني";
        if (why == "link") return "ادخل بحسابك من صفحة «حسابي» في البرنامج عشان الترجمة تشتغل";
        if (why == "cap") return "خلصت ترجمات النهارده. العدد بيتجدد بكرة";
        if (why == "ocr") return "ويندوز عندك ناقصه قراية النصوص الإنجليزي. ضيف اللغة الإنجليزية من إعدادات ويندوز";
        if (why == "off") return "الترجمة مش متاحة دلوقتي. جرّب كمان شوية";
        return "مقدرناش نوصل للترجمة. اتأكد من النت";
    }

    /// Text in, text out. Never empty-handed in meaning: why says what went wrong.
    public static Dictionary<string, object> Work(Bitmap shot)
    {
        return Work(shot, null);
    }
    // partial is called with the Arabic ready so far each time a line of it comes back
    public static Dictionary<string, object> Work(Bitmap shot, Action<string> partial)
    {
        var r = new Dictionary<string, object>();
        var seen = Ocr.Read(shot);               // it runs here, never in the browser
        if (seen == null) { r["why"] = "ocr"; return r; }
        // What was read is returned even when no translation follows.
        r["ocr"] = seen;
        return Words(seen, r, partial);
    }
    static Dictionary<string, object> Words(string seen, Dictionary<string, object> r)
    {
        return Words(seen, r, null);
    }
    static Dictionary<string, object> Words(string seen, Dictionary<string, object> r, Action<string> partial)
    {
        int letters = 0;
        foreach (var ch in seen) if (char.IsLetter(ch)) letters++;
        // Counts letters of any script, while `Chat` and `Pieces` count only Latin.
        if (letters < 3) { r["why"] = "empty"; return r; }
        if (seen.Length > 1200) seen = seen.Substring(0, 1200);
        var style = Settings.Text("translateStyle");
        // The key is built from the text after the 1200-character cut.
        var key = style + "|" + seen;
        lock (cache)
        {
            string hit;
            if (cache.TryGetValue(key, out hit)) { r["text"] = hit; r["cached"] = true; return r; }
        }
        // A translation this game already has on the server costs no call.
        var game = Game;
        lock (memory)
        {
            Dictionary<string, string> byText;
            if (memory.TryGetValue(game + "|" + style, out byText))
            {
                string hit;
                if (byText.TryGetValue(MemKey(seen), out hit))
                {
                    Interlocked.Increment(ref fromMemory);
                    r["text"] = hit; r["road"] = "memory";
                    // Nested inside the memory lock. The lock order here is memory, then cache,
                    // then the recent and names locks taken in `Learn`, and any new nesting must
                    // keep that order.
                    lock (cache) cache[key] = hit;
                    Learn(game, seen, hit);
                    return r;
                }
            }
        }
        Interlocked.Increment(ref calls);
        string arabic;
        // The whole flow, with the sentence already there, needs no website at all.
        if (Engine.Dev && Environment.GetEnvironmentVariable("PGBOOST_TRANSLATE_FAKE") == "1")
            arabic = "ترجمة تجريبية من غير سيرفر: " + seen;
        else
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            long first = -1;
            string[][] sent;
            // Context is sent only when it came from this same game.
            lock (recent) sent = recentGame == game ? recent.ToArray() : new string[0][];
            arabic = Account.Fast(seen, style, game, sent, NamesFor(game, seen), delegate(string soFar)
            {
                if (first < 0) first = clock.ElapsedMilliseconds;
                if (partial != null) partial(soFar);
            });
            r["road"] = arabic != null ? "fast" : "site";
            if (arabic == null)
            {
                object answer; int code;
                // The fallback request names the active game, not the one set by `Try`.
                var got = Account.Translate(seen, style, GameMode.ActiveName ?? "", out code);
                if (got == null || !got.TryGetValue("text", out answer)
                    || Convert.ToString(answer).Trim().Length == 0)
                { r["why"] = code == 503 || code == 404 ? "off" : (code == 429 ? "cap" : (code == 401 ? "link" : "net")); return r; }
                arabic = Convert.ToString(answer).Trim();
            }
            // `firstMs` stays -1 when no partial text arrived.
            r["firstMs"] = first; r["ms"] = clock.ElapsedMilliseconds;
            Interlocked.Increment(ref used);
        }
        lock (cache)
        {
            // Past 400 entries the whole cache is dropped, not the oldest entries.
            if (cache.Count > 400) cache.Clear();      // a screen only ever comes back while it stays up
            cache[key] = arabic;
        }
        Learn(game, seen, arabic);
        r["text"] = arabic;
        return r;
    }
    public static Dictionary<string, object> Try(string text)
    {
        return Try(text, null);
    }
    /// A sentence in, put through the whole flow and put up too. For seeing a style work,
    /// called from the browser. The game the sentence came from lets its remembered
    /// translations be used.
    public static Dictionary<string, object> Try(string text, string game)
    {
        if (!string.IsNullOrEmpty(game))
        {
            // The game name is cut to 80 characters. `Warm` waits here, so the remembered
            // translations are loaded before the sentence is looked up.
            gameFor = game.Length > 80 ? game.Substring(0, 80) : game;
            Warm(gameFor, true);
        }
        try { return TryNow(text); }
        finally { gameFor = null; }
    }
    static Dictionary<string, object> TryNow(string text)
    {
        // Empty or over-long input is swapped for the sample sentence.
        if (string.IsNullOrEmpty(text) || text.Length > 1200)
            text = "We need to get out of here before the sheriff comes back.\nGrab the horses and meet me behind the saloon.";
        Dictionary<string, object> r;
        try
        {
            r = Words(text, new Dictionary<string, object>(), delegate(string soFar)
            {
                // The words show what is there while the rest comes in
                Program.Ui(delegate
                {
                    var at = Screen.PrimaryScreen.Bounds;
                    box.Say(soFar, new Rectangle(at.X + at.Width / 2 - 300, at.Y + at.Height / 3, 600, 10), false, true);
                });
            });
        }
        catch
        {
            r = new Dictionary<string, object>();
            r["why"] = "net";
        }
        object answer;
        var ok = r.TryGetValue("text", out answer);
        var say = ok ? Convert.ToString(answer) : Why(Convert.ToString(r["why"]));
        Program.Ui(delegate
        {
            var at = Screen.PrimaryScreen.Bounds;
            box.Say(say, new Rectangle(at.X + at.Width / 2 - 300, at.Y + at.Height / 3, 600, 10), !ok);
        });
        r["ok"] = ok;   // text or why, whichever happened
        return r;
    }
    /// Testing only. Run the whole flow on a picture so the call side can be checked
    /// without the game having to be on screen or a key pressed.
    public static Dictionary<string, object> Test(string file, string outPng)
    {
        var r = new Dictionary<string, object>();
        // Development only, and only for an existing file.
        if (!Engine.Dev || !File.Exists(file)) { r["ok"] = false; return r; }
        using (var shot = new Bitmap(file))
        {
            r = Work(shot);
            object text;
            var say = r.TryGetValue("text", out text) ? Convert.ToString(text) : Why(Convert.ToString(r["why"]));
            if (!string.IsNullOrEmpty(outPng))
                using (var pic = TransBox.Render(say, Math.Max(420, shot.Width), !r.ContainsKey("text")))
                    pic.Save(outPng, ImageFormat.Png);
        }
        r["ok"] = true;
        return r;
    }
}
