using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

/// Windows' own English OCR, on this machine: nothing leaves it before the words are read.
static class Ocr
{
    public class Line { public string Text; public RectangleF Box; }
    // Null when English is not added to Windows; the translator then tells the person to add it.
    static readonly OcrEngine engine = Make();
    static OcrEngine Make()
    {
        try { return OcrEngine.TryCreateFromLanguage(new Language("en-US")); }
        catch { return null; }
    }
    public static bool Ready { get { return engine != null; } }
    /// The lines read, one per row, or null without an engine.
    public static string Read(Bitmap bmp)
    {
        if (!Ready) return null;
        var rows = new List<string>();
        foreach (var l in Recognize(bmp).Lines) rows.Add(l.Text);
        return string.Join("\n", rows);
    }
    /// Each line with the box around its words, in the picture's pixels.
    public static List<Line> Lines(Bitmap bmp)
    {
        var r = new List<Line>();
        if (!Ready) return r;
        foreach (var l in Recognize(bmp).Lines)
        {
            var box = RectangleF.Empty;
            foreach (var w in l.Words)
            {
                var one = new RectangleF((float)w.BoundingRect.X, (float)w.BoundingRect.Y, (float)w.BoundingRect.Width, (float)w.BoundingRect.Height);
                box = box.IsEmpty ? one : RectangleF.Union(box, one);
            }
            r.Add(new Line { Text = l.Text, Box = box });
        }
        return r;
    }
    /// The picture goes in as Bgra8, which is what GDI+'s 32bppArgb holds byte for byte.
    static OcrResult Recognize(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        var bytes = new byte[w * h * 4];
        using (var copy = new Bitmap(w, h, PixelFormat.Format32bppArgb))
        {
            using (var g = Graphics.FromImage(copy)) g.DrawImage(bmp, 0, 0, w, h);
            var data = copy.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            copy.UnlockBits(data);
        }
        using (var sb = SoftwareBitmap.CreateCopyFromBuffer(bytes.AsBuffer(), BitmapPixelFormat.Bgra8, w, h))
            return engine.RecognizeAsync(sb).AsTask().Result;
    }
}
