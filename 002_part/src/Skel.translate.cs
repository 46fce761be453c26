// TEMPORARY compile skeleton for [translate]; replaced by the real classes, then deleted.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
static class Ocr
{
    public class Line { public string Text; public RectangleF Box; }
    public static bool Ready { get { throw new NotImplementedException(); } }
    public static string Read(Bitmap bmp) { throw new NotImplementedException(); }
    public static List<Line> Lines(Bitmap bmp) { throw new NotImplementedException(); }
}
class ScreenPiece { public string Text, Arabic; public RectangleF Box; public float Line; public int Rows; }
class TransBox : Form
{
    public void Say(string text, Rectangle at, bool error) { throw new NotImplementedException(); }
    public void Say(string text, Rectangle at, bool error, bool live) { throw new NotImplementedException(); }
    public void HideQuiet() { throw new NotImplementedException(); }
    public static Bitmap Render(string text, int width, bool error) { throw new NotImplementedException(); }
}
class FrameBox : Form { public void Flash(Rectangle r) { throw new NotImplementedException(); } }
class SheetBox : Form
{
    public bool Up { get { throw new NotImplementedException(); } }
    public void Away() { throw new NotImplementedException(); }
    public void Put(Bitmap pic, Point at) { throw new NotImplementedException(); }
    public static Bitmap Draw(List<ScreenPiece> pieces, Size size) { throw new NotImplementedException(); }
}
class ReplyBox : Form
{
    public event Action<string> Done;
    public void Open() { throw new NotImplementedException(); }
}
class RegionPicker : Form
{
    public string Hint;
    public event Action<Rectangle> Done;
}
