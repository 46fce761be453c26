// A stand-in for the WinRT OCR types Ocr.cs uses (Windows.Media.Ocr and what it takes and gives), and for
// the AsBuffer/AsTask helpers System.Runtime.WindowsRuntime gives on Windows. Used only when not building
// on Windows. The engine hands the picture on to Debian's tesseract (tesseract-ocr, tesseract-ocr-eng)
// and builds the lines and words from its TSV output; it is null where tesseract or the language is missing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
    /// <summary>
    /// Only GetResults is declared, without the Status, Completed, Cancel or Close members of the
    /// WinRT interface.
    /// </summary>
    public interface IAsyncOperation<TResult> { TResult GetResults(); }
    sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        internal readonly Task<TResult> Task;
        internal AsyncOperation(Func<TResult> work) { Task = System.Threading.Tasks.Task.Run(work); }
        public TResult GetResults() => Task.Result;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer { uint Capacity { get; } uint Length { get; set; } }
    sealed class ArrayBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ArrayBuffer(byte[] bytes) { Bytes = bytes; Length = (uint)bytes.Length; }
        public uint Capacity => (uint)Bytes.Length;
        public uint Length { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] source) => new global::Windows.Storage.Streams.ArrayBuffer(source);
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>
        /// Only operations made by this stub's AsyncOperation convert; any other IAsyncOperation
        /// fails the cast, while the library's AsTask wraps any WinRT operation.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this global::Windows.Foundation.IAsyncOperation<TResult> source)
            => ((global::Windows.Foundation.AsyncOperation<TResult>)source).Task;
    }
}

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, Yuy2 = 107 }

    public sealed class SoftwareBitmap : IDisposable
    {
        internal byte[] Pixels;
        SoftwareBitmap() { }
        public BitmapPixelFormat BitmapPixelFormat { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public static SoftwareBitmap CreateCopyFromBuffer(Windows.Storage.Streams.IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            // Only Bgra8 is accepted in this stub; other formats throw NotSupportedException,
            // while WinRT's SoftwareBitmap copies buffers in its other pixel formats too.
            if (format != BitmapPixelFormat.Bgra8) throw new NotSupportedException("stand-in: Bgra8 only");
            var b = (Windows.Storage.Streams.ArrayBuffer)source;
            if (b.Length < width * height * 4) throw new ArgumentException("buffer too small");
            return new SoftwareBitmap { Pixels = b.Bytes.Take(width * height * 4).ToArray(), BitmapPixelFormat = format, PixelWidth = width, PixelHeight = height };
        }
        public void Dispose() { Pixels = null; }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Foundation;
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrWord
    {
        internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
        public string Text { get; }
        public Rect BoundingRect { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(List<OcrWord> words) { Words = words; Text = string.Join(" ", words.Select(w => w.Text)); }
        public string Text { get; }
        public IReadOnlyList<OcrWord> Words { get; }
    }

    public sealed class OcrResult
    {
        internal OcrResult(List<OcrLine> lines) { Lines = lines; Text = string.Join(" ", lines.Select(l => l.Text)); }
        public string Text { get; }
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrEngine
    {
        readonly string lang;
        OcrEngine(string lang) { this.lang = lang; }

        static string Run(string args)
        {
            var psi = new ProcessStartInfo("tesseract", args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (var p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                err.Wait();
                return p.ExitCode == 0 ? output : null;
            }
        }

        /// tesseract's code for the language ("en-US" → "eng"), null when tesseract or its data is missing.
        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            var two = language.LanguageTag.Split('-')[0].ToLowerInvariant();
            var map = new Dictionary<string, string> { { "en", "eng" }, { "ar", "ara" }, { "fr", "fra" }, { "de", "deu" }, { "es", "spa" } };
            string code;
            if (!map.TryGetValue(two, out code)) return null;
            string langs;
            try { langs = Run("--list-langs"); }
            catch (System.ComponentModel.Win32Exception) { return null; }   // no tesseract
            if (langs == null || !langs.Split('\n').Any(l => l.Trim() == code)) return null;
            return new OcrEngine(code);
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            // A binary PPM of the pixels (alpha dropped), read by tesseract from a temporary file.
            int w = bitmap.PixelWidth, h = bitmap.PixelHeight;
            var px = bitmap.Pixels;
            var head = System.Text.Encoding.ASCII.GetBytes("P6\n" + w + " " + h + "\n255\n");
            var ppm = new byte[head.Length + w * h * 3];
            Buffer.BlockCopy(head, 0, ppm, 0, head.Length);
            for (int i = 0, o = head.Length; i < w * h; i++, o += 3)
            { ppm[o] = px[i * 4 + 2]; ppm[o + 1] = px[i * 4 + 1]; ppm[o + 2] = px[i * 4]; }
            return new AsyncOperation<OcrResult>(() =>
            {
                var file = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".ppm");
                File.WriteAllBytes(file, ppm);
                string tsv;
                try { tsv = Run("\"" + file + "\" stdout -l " + lang + " tsv"); }
                finally { File.Delete(file); }
                // level page block par line word left top width height conf text; level 5 is a word.
                var lines = new List<OcrLine>();
                var words = new List<OcrWord>();
                string at = null;
                foreach (var row in (tsv ?? "").Split('\n'))
                {
                    var c = row.TrimEnd('\r').Split('\t');
                    if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
                    var key = c[2] + "." + c[3] + "." + c[4];
                    if (key != at && words.Count > 0) { lines.Add(new OcrLine(words)); words = new List<OcrWord>(); }
                    at = key;
                    words.Add(new OcrWord(c[11].Trim(), new Rect(double.Parse(c[6]), double.Parse(c[7]), double.Parse(c[8]), double.Parse(c[9]))));
                }
                if (words.Count > 0) lines.Add(new OcrLine(words));
                return new OcrResult(lines);
            });
        }
    }
}
