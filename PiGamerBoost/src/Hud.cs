using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// اللوحة الصغيرة جوه اللعبة: الفريمات وحرارة كارت الشاشة في ركن الشاشة.
// Show/Hide/Feed are safe from any thread: each goes through Program.Ui.
static class Hud
{
    static HudForm form;

    public static void Show()
    {
        Program.Ui(delegate
        {
            if (form == null) form = new HudForm();
            form.Place();
            if (!form.Visible) form.Show();
        });
    }

    public static void Hide() { Program.Ui(delegate { if (form != null) form.Hide(); }); }

    /// <summary>now is Sessions.Now(); a "temp" in it wins over the sensor (the preview's sample).</summary>
    public static void Feed(Dictionary<string, object> now)
    {
        if (now == null) return;
        object v;
        var fps = now.TryGetValue("fps", out v) ? Convert.ToInt32(v) : 0;
        var temp = now.TryGetValue("temp", out v) ? Convert.ToDouble(v) : Sensors.GpuTemp();
        Program.Ui(delegate { if (form != null) form.Add(fps, temp); });
    }
}

// On top, no border, no focus (QuietForm), and no clicks either.
class HudForm : QuietForm
{
    readonly List<int> line = new List<int>();
    double temp = -1;

    public HudForm()
    {
        Size = new Size(132, 52);
        BackColor = Color.FromArgb(14, 16, 22);
        ForeColor = Color.FromArgb(0, 229, 255);
        Opacity = 0.85;
        DoubleBuffered = true;
    }

    // Clicks go through to the game: WS_EX_TRANSPARENT | WS_EX_LAYERED.
    protected override CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ExStyle |= 0x20 | 0x80000; return p; }
    }

    /// <summary>overlayPos 0..3 = top right, top left, bottom right, bottom left.</summary>
    public void Place()
    {
        var a = Screen.PrimaryScreen.WorkingArea;
        int pos = Settings.Int("overlayPos"), m = 12;
        Location = new Point(pos % 2 == 0 ? a.Right - Width - m : a.Left + m, pos < 2 ? a.Top + m : a.Bottom - Height - m);
        Invalidate();
    }

    public void Add(int fps, double t)
    {
        line.Add(fps);
        if (line.Count > 40) line.RemoveAt(0);
        temp = t;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var big = new Font("Segoe UI", 15, FontStyle.Bold))
        using (var small = new Font("Segoe UI", 9))
        using (var fg = new SolidBrush(ForeColor))
        using (var dim = new SolidBrush(Color.FromArgb(190, 200, 210)))
        {
            if (Settings.Bool("overlayFps"))
                g.DrawString((line.Count > 0 ? line[line.Count - 1] : 0) + " FPS", big, fg, 6, 2);
            else if (line.Count > 0)
            {
                // The graph: the last 40 readings, scaled to the highest; one reading is a flat line.
                var top = Math.Max(30, line.Max());
                var pts = new List<PointF>();
                for (var i = 0; i < line.Count; i++)
                    pts.Add(new PointF(6 + i * (Width - 12f) / 39, 30 - line[i] * 26f / top));
                if (pts.Count == 1) pts.Add(new PointF(Width - 6, pts[0].Y));
                using (var pen = new Pen(ForeColor, 2)) g.DrawLines(pen, pts.ToArray());
            }
            g.DrawString("GPU " + (temp > 0 ? Math.Round(temp) + "°" : "--"), small, dim, 6, 32);
        }
    }
}
