using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Xunit;

// The translator through its routes, on one running program in development mode with the made-up
// translation (PGBOOST_TRANSLATE_FAKE) and a test picture standing for the screen (PGBOOST_TRANSLATE_SRC).
// The pictures are English lines drawn here; the OCR under them is tesseract (the WinRT stand-in).
public class TranslateTests : IClassFixture<TranslateTests.Dev>
{
    public sealed class Dev : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pgb-tr-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly App App;
        public Dev()
        {
            Directory.CreateDirectory(Dir);
            Picture("src.png", 200, 60);
            App = new App(new Dictionary<string, string> {
                { "PGBOOST_DEV", "1" }, { "PGBOOST_TRANSLATE_FAKE", "1" }, { "PGBOOST_TRANSLATE_SRC", Path.Combine(Dir, "src.png") } });
        }
        /// Black English on white, one (text, x, y) a row, saved into the folder.
        public string Picture(string name, int w, int h, params object[] rows)
        {
            var file = Path.Combine(Dir, name);
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font("DejaVu Sans", 22, GraphicsUnit.Pixel))
            {
                g.Clear(Color.White);
                for (int i = 0; i + 2 < rows.Length; i += 3)
                    g.DrawString((string)rows[i], font, Brushes.Black, (int)rows[i + 1], (int)rows[i + 2]);
                bmp.Save(file, ImageFormat.Png);
            }
            return file;
        }
        public void Dispose() { App.Dispose(); try { Directory.Delete(Dir, true); } catch { } }
    }

    readonly Dev dev;
    readonly App app;
    public TranslateTests(Dev dev) { this.dev = dev; app = dev.App; }

    /// What the screen shows from now on (the capture reads the test picture each time).
    void Screen(params object[] rows) { dev.Picture("src.png", 1280, 800, rows); }

    dynamic Until(Func<dynamic, bool> done)
    {
        dynamic s = null;
        for (int i = 0; i < 100; i++) { s = app.Get("/api/translate"); if (done(s)) return s; Thread.Sleep(200); }
        return s;
    }

    static string Rect(dynamic r) { return r == null ? "" : string.Join(",", r[0], r[1], r[2], r[3]); }

    /// A mouse drag on the program's own X display (xdotool), as a person draws a spot.
    void Drag(int x1, int y1, int x2, int y2)
    {
        foreach (var dir in Directory.GetDirectories("/proc"))
        {
            string[] env;
            try
            {
                if (!File.ReadAllText(Path.Combine(dir, "cmdline")).StartsWith("mono\0")) continue;
                env = File.ReadAllText(Path.Combine(dir, "environ")).Split('\0');
            }
            catch { continue; }
            if (Array.IndexOf(env, "HOME=" + app.Home) < 0) continue;
            var psi = new ProcessStartInfo("xdotool", string.Format("mousemove {0} {1} sleep 0.2 mousedown 1 sleep 0.2 mousemove {2} {3} sleep 0.2 mousemove {4} {5} sleep 0.2 mouseup 1",
                x1, y1, (x1 + x2) / 2, (y1 + y2) / 2, x2, y2)) { UseShellExecute = false };
            foreach (var e in env)
                if (e.StartsWith("DISPLAY=") || e.StartsWith("XAUTHORITY=")) psi.EnvironmentVariables[e.Substring(0, e.IndexOf('='))] = e.Substring(e.IndexOf('=') + 1);
            Process.Start(psi).WaitForExit();
            return;
        }
        throw new Exception("the program's process was not found");
    }

    [Fact]
    public void TryPutsTheSentenceThroughAndAsksOnce()
    {
        var s = app.Get("/api/translate");
        Assert.True(s["on"]);
        Assert.False(s["keys"]);        // the user32 stand-in binds no hotkeys
        int calls = s["calls"];
        var r = app.Post("/api/translate/try", new { text = "Open the gate, soldier.", game = "Fort" });
        Assert.True(r["ok"]);
        Assert.Equal("ترجمة تجريبية من غير سيرفر: Open the gate, soldier.", r["text"]);
        r = app.Post("/api/translate/try", new { text = "Open the gate, soldier.", game = "Fort" });
        Assert.True(r["cached"]);
        Assert.Equal(calls + 1, app.Get("/api/translate")["calls"]);
        r = app.Post("/api/translate/try", new { text = "" });
        Assert.Contains("sheriff", (string)r["text"]);   // the sample sentence
    }

    [Fact]
    public void TestReadsAPictureAndPrintsTheBand()
    {
        var lines = dev.Picture("lines.png", 800, 200, "Grab the horses and meet me", 20, 40, "behind the old saloon.", 20, 90);
        var outPng = Path.Combine(dev.Dir, "band.png");
        var r = app.Post("/api/translate/test", new { file = lines, @out = outPng });
        Assert.True(r["ok"]);
        Assert.Equal("Grab the horses and meet me\nbehind the old saloon.", r["ocr"]);
        Assert.StartsWith("ترجمة تجريبية", (string)r["text"]);
        using (var band = new Bitmap(outPng)) Assert.Equal(800, band.Width);

        // No English at all: the reason, printed as the band too.
        var blank = dev.Picture("blank.png", 300, 100);
        File.Delete(outPng);
        r = app.Post("/api/translate/test", new { file = blank, @out = outPng });
        Assert.True(r["ok"]);
        Assert.Equal("empty", r["why"]);
        using (var band = new Bitmap(outPng)) Assert.Equal(420, band.Width);   // never narrower than 420
    }

    [Fact]
    public void PickersKeepTheDraggedSpots()
    {
        app.Post("/api/translate/region");
        Thread.Sleep(1500);
        Drag(300, 300, 310, 305);                      // under 20 × 10: a slip, the picker stays up
        Drag(200, 220, 640, 350);
        var s = Until(x => Rect(x["region"]) == "200,220,440,130");
        Assert.Equal("200,220,440,130", Rect(s["region"]));

        app.Post("/api/translate/chatregion");
        Thread.Sleep(1500);
        Drag(60, 480, 580, 690);
        s = Until(x => Rect(x["chatRegion"]) == "60,480,520,210");
        Assert.Equal("60,480,520,210", Rect(s["chatRegion"]));
        // The spot shows in the state just before the file is written, so the file is read until it has it.
        var file = Path.Combine(app.Home, ".local/share/PiGamerBoost/translate.json");
        string saved = "";
        App.Until(() => (saved = File.ReadAllText(file)).Contains("[60,480,520,210]"), 5);
        Assert.Contains("\"regions\":{\"\":[200,220,440,130]}", saved);
        Assert.Contains("\"chats\":{\"\":[60,480,520,210]}", saved);
    }

    [Fact]
    public void ScreenfulJoinsRowsOfOneSpeechAndKeepsOthersApart()
    {
        // A speech broken over two rows, two short lines of their own, and a HUD number left out.
        Screen("HP 100/100", 80, 100,
               "We need to get out of here before the", 300, 400, "sheriff comes back with his men.", 300, 432,
               "Open the door.", 300, 580, "Save your game now.", 300, 660);
        var outPng = Path.Combine(dev.Dir, "sheet.png");
        int screens = app.Get("/api/translate")["screens"];
        app.Post("/api/translate/screen", new { @out = outPng });
        var s = Until(x => x["screens"] > screens);
        Assert.StartsWith("found 3, translated 3", (string)s["screenNote"]);
        using (var pic = new Bitmap(outPng))
        {
            Assert.Equal(Color.FromArgb(22, 22, 28), pic.GetPixel(302, 416));    // a band over the speech
            Assert.Equal(Color.White.ToArgb(), pic.GetPixel(302, 520).ToArgb()); // the space between left alone
        }

        // Finished sentences close together stay two pieces.
        Screen("Go north to the river.", 300, 400, "Find the old mill there.", 300, 428);
        app.Post("/api/translate/screen", new { @out = outPng });
        s = Until(x => x["screens"] > screens + 1);
        Assert.StartsWith("found 2, translated 2", (string)s["screenNote"]);

        // On the screen: up, then the same call puts it away without reading again.
        app.Post("/api/translate/screen");
        Until(x => x["screens"] > screens + 2);
        app.Post("/api/translate/screen");
        Thread.Sleep(2000);
        Assert.Equal(screens + 3, app.Get("/api/translate")["screens"]);
    }

    [Fact]
    public void FindKeepsTheDialogSpot()
    {
        Screen("Press E to talk", 40, 40,
               "The bridge is out, so we ride around", 200, 150, "through the canyon before sundown.", 200, 182);
        string before = Rect(app.Get("/api/translate")["region"]);
        app.Post("/api/translate/find");
        var s = Until(x => Rect(x["region"]) != before);
        // The block found in the lower half's capture, widened, then moved to the screen's lower half.
        Assert.True(s["region"][1] >= 400 && s["region"][1] < 400 + 150, Rect(s["region"]));
        Assert.True(s["region"][0] < 200 && s["region"][2] > 400, Rect(s["region"]));
    }

    [Fact]
    public void ChatGivesOneLinePerSpeaker()
    {
        Screen("Sam: anyone up for a raid tonight", 10, 20, "after the patch drops", 10, 48,
               "Ann: sure, count me in", 10, 90, "Zed: lag is terrible today", 10, 130);
        app.Post("/api/translate/chat");
        var s = Until(x => ((string)x["chatNote"]).Length > 0);
        var rows = ((string)s["chatNote"]).Split('\n');
        Assert.Equal(3, rows.Length);
        Assert.Equal("تجربة 55 حرف", rows[0]);    // the row without a colon joined Sam's
    }

    [Fact]
    public void ReplyAndAutoFollowTheirCalls()
    {
        app.Post("/api/translate/reply", new { text = "إزيك يا صاحبي" });
        var s = Until(x => ((string)x["replyNote"]).Length > 0);
        Assert.Equal("test reply, 13 letters", s["replyNote"]);
        app.Post("/api/translate/auto", new { on = true });
        Assert.True(Until(x => x["auto"])["auto"]);
        app.Post("/api/translate/auto", new { on = false });
        Assert.False(Until(x => !x["auto"])["auto"]);
    }
}
