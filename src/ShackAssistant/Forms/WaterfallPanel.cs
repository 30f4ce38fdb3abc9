using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ShackAssistant.Forms;

/// <summary>
/// A scrolling waterfall of spectrum rows, newest at the top, under a frequency scale,
/// with frequency spans and labelled marks drawn over it. A click commits a frequency.
/// </summary>
internal sealed class WaterfallPanel : Control
{
    private const int MaxRows = 1000;           // taller than any panel this sits in

    // Black for the floor through blue, cyan and yellow to red for the strongest.
    private static readonly int[] Palette = MakePalette(
        Color.Black, Color.FromArgb(0, 0, 150), Color.FromArgb(0, 180, 255), Color.Yellow, Color.FromArgb(255, 40, 0));

    private readonly List<float[]> _rows = [];
    private Bitmap _bmp;
    private int[] _pixels;
    private int _mouseX = -1;

    /// <summary>The audio span shown, Hz: MinHz at the left edge, MaxHz at the right.</summary>
    public double MinHz { get; set; } = 100;
    public double MaxHz { get; set; } = 3000;

    /// <summary>A line under the mouse.</summary>
    public bool ShowCursor { get; set; } = true;

    /// <summary>A click: the frequency the scale shows there.</summary>
    public event Action<double> CursorCommitted;

    /// <summary>Frequency spans drawn in their colour.</summary>
    public (double A, double B, Color Colour)[] Bands { get; set { field = value; Invalidate(); } } = [];

    /// <summary>A labelled mark per frequency.</summary>
    public List<(double Hz, Color Colour, string Label)> Markers { get; set { field = value; Invalidate(); } } = [];

    /// <summary>The colour scale: FloorDb is black, FloorDb + RangeDb the top colour.</summary>
    public float FloorDb { get; set { field = value; Invalidate(); } } = -120;
    public float RangeDb { get; set { field = value; Invalidate(); } } = 60;

    /// <summary>The rows in dB per bin, newest first, and their bin width.</summary>
    internal IReadOnlyList<float[]> Rows => _rows;
    internal double HzPerBin { get; private set; } = 1;

    public WaterfallPanel()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        BackColor = Color.Black;
    }

    /// <summary>A new spectrum row (dB per bin, bin 0 at 0 Hz). The array is copied: callers reuse theirs.</summary>
    public void AddRow(float[] db, double hzPerBin)
    {
        var row = new float[Math.Min(db.Length, (int)(MaxHz / hzPerBin) + 2)];
        Array.Copy(db, row, row.Length);
        HzPerBin = hzPerBin;
        _rows.Insert(0, row);
        if (_rows.Count > MaxRows) _rows.RemoveAt(MaxRows);
        Invalidate();
    }

    private int ScaleHeight => Font.Height + 6;
    private float HzToX(double hz) => (float)((hz - MinHz) / (MaxHz - MinHz) * ClientSize.Width);
    private double XToHz(double x) => MinHz + x / ClientSize.Width * (MaxHz - MinHz);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) CursorCommitted?.Invoke(XToHz(e.X));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (ShowCursor) { _mouseX = e.X; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _mouseX = -1;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        int w = ClientSize.Width, top = ScaleHeight, h = ClientSize.Height - top;
        g.Clear(Color.Black);
        if (w <= 0 || h <= 0) return;

        DrawRows(g, w, top, h);

        // The scale: a tick every 100 Hz, a label every 500 Hz.
        using (var bg = new SolidBrush(Color.FromArgb(32, 32, 32))) g.FillRectangle(bg, 0, 0, w, top);
        for (int hz = (int)Math.Ceiling(MinHz / 100) * 100; hz <= MaxHz; hz += 100)
        {
            float x = HzToX(hz);
            g.DrawLine(Pens.Gray, x, top - (hz % 500 == 0 ? 7 : 3), x, top);
            if (hz % 500 == 0) g.DrawString(hz.ToString(), Font, Brushes.Silver, x + 1, 0);
        }

        foreach ((double a, double b, Color c) in Bands)
        {
            float x0 = HzToX(a), x1 = HzToX(b);
            using var fill = new SolidBrush(Color.FromArgb(40, c));
            using var solid = new SolidBrush(c);
            using var pen = new Pen(c);
            g.FillRectangle(fill, x0, top, x1 - x0, h);
            g.FillRectangle(solid, x0, top - 3, x1 - x0, 3);
            g.DrawLine(pen, x0, top, x0, top + h);
            g.DrawLine(pen, x1, top, x1, top + h);
        }

        // Labels centred on their frequency; one that would cover an earlier one goes a line lower.
        var placed = new List<RectangleF>();
        foreach ((double hz, Color c, string label) in Markers)
        {
            SizeF s = g.MeasureString(label, Font);
            var r = new RectangleF(HzToX(hz) - s.Width / 2, top + 1, s.Width, s.Height);
            while (placed.Exists(p => p.IntersectsWith(r))) r.Y += s.Height;
            placed.Add(r);
            using var brush = new SolidBrush(c);
            g.FillRectangle(brush, r);
            g.DrawString(label, Font, c.GetBrightness() > 0.5f ? Brushes.Black : Brushes.White, r.X, r.Y);
        }

        if (ShowCursor && _mouseX >= 0) g.DrawLine(Pens.White, _mouseX, top, _mouseX, top + h);
    }

    /// <summary>The rows, one pixel line each: a column takes the strongest bin under it,
    /// so a narrow signal stays visible when the bins are finer than the pixels.</summary>
    private void DrawRows(Graphics g, int w, int top, int h)
    {
        if (_bmp == null || _bmp.Width != w || _bmp.Height != h)
        {
            _bmp?.Dispose();
            _bmp = new Bitmap(w, h, PixelFormat.Format32bppRgb);
            _pixels = new int[w * h];
        }
        var edge = new int[w + 1];
        for (int x = 0; x <= w; x++) edge[x] = Math.Max(0, (int)Math.Round(XToHz(x) / HzPerBin));
        float scale = 255 / RangeDb;
        int n = Math.Min(h, _rows.Count);
        for (int y = 0; y < n; y++)
        {
            float[] row = _rows[y];
            for (int x = 0; x < w; x++)
            {
                float v = FloorDb;
                for (int k = edge[x]; k < Math.Max(edge[x] + 1, edge[x + 1]) && k < row.Length; k++)
                    if (row[k] > v) v = row[k];
                _pixels[y * w + x] = Palette[Math.Min(255, (int)((v - FloorDb) * scale))];
            }
        }
        Array.Clear(_pixels, n * w, (h - n) * w);
        BitmapData d = _bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        Marshal.Copy(_pixels, 0, d.Scan0, w * h);      // 4 bytes a pixel: the stride is w * 4
        _bmp.UnlockBits(d);
        g.DrawImageUnscaled(_bmp, 0, top);
    }

    private static int[] MakePalette(params Color[] stops)
    {
        var p = new int[256];
        for (int i = 0; i < 256; i++)
        {
            double f = i / 255.0 * (stops.Length - 1);
            int s = Math.Min((int)f, stops.Length - 2);
            double t = f - s;
            Color a = stops[s], b = stops[s + 1];
            p[i] = Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t)).ToArgb();
        }
        return p;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _bmp?.Dispose();
        base.Dispose(disposing);
    }
}
