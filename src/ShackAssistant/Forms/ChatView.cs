using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace ShackAssistant.Forms;

/// <summary>
/// The Bleeps chat view: one row per decode, own transmissions right away, each
/// of them filled in from whoever heard them back. Coloured per callsign.
/// </summary>
internal sealed class ChatView : Control
{
    public sealed class Entry
    {
        /// <summary>Negative = our own transmission; the rest is the daemon id.</summary>
        public required long Id;
        public DateTime Utc;
        public string Call;                 // null until identified
        public string Text = "";
        public bool Complete, Finished, Mine, Late;
        public double Hz;
        public double SnrDb;
        public string Speed = "Normal";
        /// <summary>null = not heard back; false = still coming in; true = done.</summary>
        public bool? Echo;
        public bool EchoComplete;
        public double EchoDb = double.NaN;
        /// <summary>Approx. on-air length; 0 until known.</summary>
        public TimeSpan Length;
        /// <summary>Place in the send queue, from 1; 0 = not waiting.</summary>
        public int Waiting;
    }

    private readonly AppSettings _settings;
    private readonly List<Entry> _entries = [];
    private readonly VScrollBar _sb = new() { Dock = DockStyle.Right };
    private readonly ToolTip _tip = new() { InitialDelay = 300, AutoPopDelay = 15000 };
    private readonly Dictionary<string, Color> _colours = new(StringComparer.OrdinalIgnoreCase);
    private int _newBelow, _total;
    private long _own = -1;
    private object _tipFor;        // the entry whose tooltip is up — without this the
                                   // tooltip restarts on every mouse move: never shows
    private bool _mono;
    private readonly List<Entry> _waiting = [];

    /// <summary>The "N transmissions waiting to go" lines, oldest first.</summary>
    public void SetWaiting(IReadOnlyList<string> texts)
    {
        // Read before Relayout, which changes Maximum. Read afterwards, a view that was at the
        // bottom would no longer count as at the end, and the newest line would drop out of view.
        var atEnd = AtEnd;
        _waiting.Clear();
        // One line per queue entry, so each of them can be taken back out.
        for (var i = 0; i < texts.Count; i++)
            _waiting.Add(new Entry
            {
                Id = long.MinValue + i, Utc = DateTime.UtcNow, Text = texts[i],
                Mine = true, Complete = true, Finished = true, SnrDb = double.NaN,
                Waiting = i + 1,
            });
        // Clearing the tooltip owner makes the next mouse move build the tooltip again for the new
        // lines, even over the same spot.
        _tipFor = null;
        Relayout();
        // A non-empty queue always scrolls to the end, so the waiting lines just added are in
        // view.
        if (atEnd || texts.Count > 0) ScrollToEnd();
        Invalidate();
    }

    /// <summary>Our own sent message. Returns its id.</summary>
    public long AddOwn(string call, string text, double hz, string speed)
    {
        // Own ids count down from -1, so they never match a daemon id, which is zero or more.
        var id = _own--;
        Upsert([new Entry
        {
            Id = id, Utc = DateTime.UtcNow, Call = call, Text = text,
            Complete = true, Finished = true, Mine = true,
            Hz = hz, SnrDb = double.NaN, Speed = speed,
        }]);
        return id;
    }

    /// <summary>Our own message reached our receiver (full-duplex radio).</summary>
    public void HeardBack(long id, bool finished, bool complete, double db)
    {
        var e = _entries.Find(x => x.Id == id);
        if (e == null) return;
        // Once the echo is done, a late report that it is still coming in is dropped, so the mark
        // never slips back from done to in progress.
        if (e.Echo is true && !finished) return;
        e.Echo = finished;
        e.EchoComplete = complete;
        e.EchoDb = db;
        _tipFor = null;
        var atEnd = AtEnd;
        Relayout();
        if (atEnd) ScrollToEnd();
        Invalidate();
    }

    public ChatView(AppSettings settings)
    {
        _settings = settings;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
               | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Controls.Add(_sb);
        _sb.Scroll += (_, _) =>
        {
            // Dragging to the bottom clears the count of new lines below.
            if (AtEnd) { _newBelow = 0; NewBelow?.Invoke(0); }
            Invalidate();
        };
        // One wheel notch is a delta of 120 and scrolls three lines. Because of the integer
        // division, a delta under 120 scrolls nothing.
        MouseWheel += (_, e) => ScrollBy(-e.Delta / 120 * 3 * LineH);
        ReloadOptions();
    }

    private void ScrollBy(int dy)
    {
        _sb.Value = Math.Clamp(_sb.Value + dy, 0, Math.Max(0, _sb.Maximum - _sb.LargeChange + 1));
        if (AtEnd) { _newBelow = 0; NewBelow?.Invoke(0); }
        Invalidate();
    }

    public Action<int> RemoveWaiting;

    /// <summary>The count of new decodes below the visible part.</summary>
    public Action<int> NewBelow;

    /// <summary>A click on a station's callsign.</summary>
    public Action<string> CallClicked;

    /// <summary>Right-click a message: transmit next to that station.</summary>
    public Action<double> TxNear;

    public void ReloadOptions()
    {
        _showHz = _settings.Get("bleeps", "show_hz", "hidden");
        _showDb = _settings.Get("bleeps", "show_db", "hidden");
        _fmtHz = _settings.Get("bleeps", "fmt_hz", "hz");
        _fmtDb = _settings.Get("bleeps", "fmt_db", "db");
        _mono = _settings.Get("bleeps", "colours", "colours")
                         .Equals("mono", StringComparison.OrdinalIgnoreCase);
        Relayout();
        Invalidate();
    }
    /// <summary>Where the Hz and dB figures go: "hidden", "end", or "call".</summary>
    string _showHz = "hidden", _showDb = "hidden";
    /// <summary>How they read: "hz"/"brackets" and "db"/"brackets".</summary>
    string _fmtHz = "hz", _fmtDb = "db";

    /// <summary>
    /// Both palettes have the same length, so one stored index picks the matching slot in either
    /// theme.
    /// </summary>
    public static readonly Color[] LightPalette =
    [
        Color.FromArgb(0, 92, 175), Color.FromArgb(176, 40, 30), Color.FromArgb(15, 105, 45),
        Color.FromArgb(130, 50, 160), Color.FromArgb(140, 75, 0), Color.FromArgb(0, 104, 110),
        Color.FromArgb(170, 30, 110), Color.FromArgb(70, 85, 20), Color.FromArgb(40, 60, 140),
        Color.FromArgb(120, 60, 40),
    ];
    public static readonly Color[] DarkPalette =
    [
        // Bright enough for a black background.
        Color.FromArgb(110, 180, 255), Color.FromArgb(255, 130, 115), Color.FromArgb(120, 220, 130),
        Color.FromArgb(205, 150, 255), Color.FromArgb(255, 190, 90),  Color.FromArgb(90, 215, 215),
        Color.FromArgb(255, 130, 200), Color.FromArgb(200, 215, 110), Color.FromArgb(150, 170, 255),
        Color.FromArgb(225, 175, 140),
    ];

    public static Color OwnLight = Color.FromArgb(0x3C, 0x3C, 0x3C);
    public static Color OwnDark = Color.FromArgb(0xC8, 0xC8, 0xC8);  // grey = our own transmissions

    public Color ColourOf(string call)
    {
        var dark = AppTheme.IsDark;
        // In mono mode no colour is handed out, so no palette slot is used up.
        if (_mono) return ForeColor;
        if (string.IsNullOrEmpty(call)) return dark ? Color.FromArgb(170, 170, 170) : Color.FromArgb(110, 110, 110);
        // Settings keys use the upper-case call, so the colour does not depend on how the call was
        // written.
        if (!int.TryParse(_settings.Get("bleeps", "colour_" + call.ToUpperInvariant(), ""), out var i))
        {
            // First time we see this one: the next untaken colour, remembered.
            i = _settings.GetInt("bleeps", "next_colour", 0) % LightPalette.Length;
            _settings.Set("bleeps", "colour_" + call.ToUpperInvariant(), i);
            _settings.Set("bleeps", "next_colour", i + 1);
        }
        var p = dark ? DarkPalette : LightPalette;     // the same colour number in either theme
        // The double modulo keeps a negative or out-of-range stored index inside the palette: with
        // -3 and 10 colours, ((-3 % 10) + 10) % 10 = 7.
        return p[((i % p.Length) + p.Length) % p.Length];
    }

    private void SetColour(string call, int idx)
    {
        _settings.Set("bleeps", "colour_" + call.ToUpperInvariant(), idx);
        Invalidate();
    }

    /// <summary>Add or update decodes; newly-opened ones arrive empty and fill in as bleeps come.</summary>
    public void Upsert(IReadOnlyList<Entry> list)
    {
        var atEnd = AtEnd;
        var added = false;
        foreach (var e in list)
        {
            var i = _entries.FindIndex(x => x.Id == e.Id);
            if (i < 0) { _entries.Add(e); added = true; }
            else _entries[i] = e;
        }
        _entries.Sort((a, b) => a.Utc.CompareTo(b.Utc));
        // The trim runs after the sort, so with more than 1000 entries the oldest by time are the
        // ones dropped.
        if (_entries.Count > 1000) _entries.RemoveRange(0, _entries.Count - 1000);
        Relayout();
        if (atEnd) ScrollToEnd();
        else if (added) { _newBelow++; NewBelow?.Invoke(_newBelow); }
        Invalidate();
    }

    public void ScrollToEnd()
    {
        _sb.Value = Math.Max(0, _sb.Maximum - _sb.LargeChange + 1);
        _newBelow = 0; NewBelow?.Invoke(0);
        Invalidate();
    }

    public string HzText(Entry e)
        => _fmtHz == "brackets" ? $"[{e.Hz:0}]" : $"{e.Hz:0} Hz";

    public string DbText(Entry e)
    {
        // NaN, as used for our own and waiting lines, shows no figure at all.
        if (double.IsNaN(e.SnrDb)) return "";
        // Clamped to the range -20 .. +15 dB.
        if (e.SnrDb > 15) return _fmtDb == "brackets" ? "(>15)" : "> +15 dB";
        if (e.SnrDb < -20) return _fmtDb == "brackets" ? "(<-20)" : "< -20 dB";
        // The "+0;-0" format always shows the sign: 3.6 dB becomes "+4 dB", or "(+4)" with
        // brackets.
        return _fmtDb == "brackets" ? $"({e.SnrDb:+0;-0})" : $"{e.SnrDb:+0;-0} dB";
    }

    /// <summary>
    /// Empty pieces are dropped so no stray separator is left when a figure is hidden or has no
    /// value.
    /// </summary>
    private string AfterCall(Entry e) => string.Join("  ",
        new[] { _showHz == "call" ? HzText(e) : null,
                _showDb == "call" ? DbText(e) : null }
        .Where(s => !string.IsNullOrEmpty(s)));
    private string AtEndOf(Entry e) => string.Join("  ",
        new[] { _showHz == "end" ? HzText(e) : null,
                _showDb == "end" ? DbText(e) : null }
        .Where(s => !string.IsNullOrEmpty(s)));

    // ---- layout ----

    int LineH => (int)Math.Ceiling(_font.GetHeight()) + 2;
    /// <summary>
    /// The highest value a scrollbar can reach is Maximum - LargeChange + 1. The 2-pixel slack
    /// still counts a view that is just short of the bottom as being at the end.
    /// </summary>
    bool AtEnd => _sb.Value >= Math.Max(0, _sb.Maximum - _sb.LargeChange + 1) - 2;

    int TimeW => TextRenderer.MeasureText("00:00:00", _font).Width + 6;
    int CallW => TextRenderer.MeasureText("DL/ZZ9ZZ/P", _bold).Width + 8;

    /// <summary>
    /// Emoji pictures are never smaller than 10 pixels.
    /// </summary>
    int EmojiPx => Math.Max(10, (int)Math.Round(_font.GetHeight()));

    /// <summary>Text width with emojis counted as pictures, not question marks.</summary>
    int Measure(string s)
    {
        var w = 0;
        foreach (var (seg, emoji) in BleepsEmoji.Segments(s))
            w += emoji && BleepsEmoji.Picture(seg, EmojiPx) != null
                 ? EmojiPx + 2
                 : TextRenderer.MeasureText(seg, _font, Size.Empty,
                     TextFormatFlags.NoPadding).Width;
        return w;
    }

    /// <summary>Draws a line with each emoji as a picture where its word was.</summary>
    void DrawRich(Graphics g, string s, Point at, Color col)
    {
        var x = at.X;
        foreach (var (seg, emoji) in BleepsEmoji.Segments(s))
        {
            if (emoji)
            {
                var img = BleepsEmoji.Picture(seg, EmojiPx);
                if (img != null)
                {
                    // The picture is centred in the line: with LineH 20 and EmojiPx 16, it sits 1
                    // pixel down.
                    g.DrawImage(img, new Rectangle(x + 1, at.Y + Math.Max(0, (LineH - 2 - EmojiPx) / 2), EmojiPx, EmojiPx));
                    x += EmojiPx + 2;
                    continue;
                }
            }
            TextRenderer.DrawText(g, seg, _font, new Point(x, at.Y), col, TextFormatFlags.NoPadding);
            x += TextRenderer.MeasureText(seg, _font, Size.Empty, TextFormatFlags.NoPadding).Width;
        }
    }

    private readonly List<(Entry e, int top, int height, Rectangle callRect, List<string> lines)> _layout = [];

    void Relayout()
    {
        _layout.Clear();
        var y = 0;
        // Never narrower than 80 pixels, so a very narrow control still wraps.
        var textW = Math.Max(80, ClientSize.Width - _sb.Width - TimeW - CallW - 8);
        foreach (var e in _entries.Concat(_waiting))
        {
            // The rendered text is what gets wrapped.
            var text = BleepsEmoji.Render(e.Text);
            var extra = AfterCall(e);
            if (extra.Length > 0) text = extra + "  " + text;
            var endText = AtEndOf(e);
            if (endText.Length > 0) text += "   " + endText;
            text += Mark(e);
            var lines = Wrap(text, textW);
            // Even an empty text gets one line, plus 2 pixels between rows.
            var h = Math.Max(1, lines.Count) * LineH + 2;
            // The call rectangle is kept in content coordinates; Hit shifts it by the scroll
            // value.
            _layout.Add((e, y, h, new Rectangle(TimeW, y, CallW, LineH), lines));
            y += h;
        }
        _total = y;
        _sb.Minimum = 0;
        // The scroll range is the content height in pixels, and one page is the client height.
        _sb.Maximum = Math.Max(0, _total);
        _sb.LargeChange = Math.Max(1, ClientSize.Height);
        _sb.SmallChange = LineH;
        // When the content shrinks, the value is pulled back into the new range.
        if (_sb.Value > Math.Max(0, _sb.Maximum - _sb.LargeChange + 1))
            _sb.Value = Math.Max(0, _sb.Maximum - _sb.LargeChange + 1);
    }

    private static string Mark(Entry e)
    {
        if (e.Waiting > 0) return "";
        if (!e.Mine) return !e.Finished ? " …" : (e.Complete ? "  ✓" : "  ⚠");
        // Not heard back: no mark. Heard back: still coming in, or done.
        if (e.Echo is null) return "";
        return e.Echo is false ? "  ↩ …" : (e.EchoComplete ? "  ↩ ✓" : "  ↩ ⚠");
    }

    /// <summary>Greedy word wrap by measured width.</summary>
    List<string> Wrap(string s, int width)
    {
        var lines = new List<string>();
        // Carriage returns are removed, so both line-ending styles break lines the same way.
        foreach (var para in s.Replace("\r", "").Split('\n'))
        {
            var words = para.Split(' ');
            var cur = "";
            foreach (var w in words)
            {
                var test = cur.Length == 0 ? w : cur + " " + w;
                // The first word on a line is always taken, even when it is too wide; the wide
                // case is then broken up below.
                if (Measure(test) <= width || cur.Length == 0)
                {
                    if (cur.Length == 0 && Measure(test) > width)
                    {
                        // A word wider than the line is broken into measured pieces,
                        // never inside an emoji.
                        var piece = "";
                        foreach (var ch in BleepsEmoji.Elements(w))
                        {
                            // The check that the piece is not empty keeps at least one element per
                            // line, even when a single element is wider than the line, so the loop
                            // always moves on.
                            if (Measure(piece + ch) > width && piece.Length > 0)
                            { lines.Add(piece); piece = ""; }
                            piece += ch;
                        }
                        cur = piece;
                    }
                    else cur = test;
                }
                else { lines.Add(cur); cur = w; }
            }
            // Every paragraph ends with a line, so an empty paragraph shows as a blank line.
            lines.Add(cur);
        }
        return lines;
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); var atEnd = AtEnd; Relayout(); if (atEnd) ScrollToEnd(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Relayout(); }

    // ---- paint ----

    private readonly Font _font = new("Arial", 10), _bold = new("Arial", 10, FontStyle.Bold);

    protected override void OnPaint(PaintEventArgs pe)
    {
        var g = pe.Graphics;
        g.Clear(AppTheme.Field);
        var top = _sb.Value;
        var dark = AppTheme.IsDark;
        var dim = dark ? Color.FromArgb(150, 150, 150) : Color.FromArgb(110, 110, 110);
        foreach (var (e, ltop, lh, callRect, lines) in _layout)
        {
            var y = ltop - top;
            // Rows are laid out top to bottom, so rows above the view are skipped and drawing
            // stops at the first row below it.
            if (y + lh < 0) continue;
            if (y > ClientSize.Height) break;
            // Our own transmissions sit in one neutral shade; the rest gets a colour per station.
            Color col = e.Mine ? (dark ? OwnDark : OwnLight) : ColourOf(e.Call);
            // The mono setting also overrides the grey used for our own lines.
            if (_mono) col = dark ? Color.Gainsboro : Color.Black;   // forget the per-station colours
            if (e.Waiting > 0)
            {
                // Not sent yet: no time, no colour, in the queue's order.
                TextRenderer.DrawText(g, "waiting", _font, new Point(2, y), dim, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, $"#{e.Waiting}", _bold, new Point(TimeW, y), dim, TextFormatFlags.NoPadding);
                for (var i = 0; i < lines.Count; i++)
                    DrawRich(g, lines[i], new Point(TimeW + CallW, y + i * LineH), dim);
                continue;
            }
            TextRenderer.DrawText(g, e.Utc.ToString("HH:mm:ss"), _font, new Point(2, y), dim, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, e.Call ?? "?", _bold, new Point(TimeW, y), col, TextFormatFlags.NoPadding);
            for (var i = 0; i < lines.Count; i++)
                DrawRich(g, lines[i], new Point(TimeW + CallW, y + i * LineH), col);
        }
    }

    // ---- interaction ----

    private (Entry e, Rectangle callRect, int top, int height)? Hit(Point p)
    {
        // The mouse Y is turned into content coordinates to match the stored tops.
        var y = p.Y + _sb.Value;
        foreach (var (e, top, h, callRect, _) in _layout)
            if (y >= top && y < top + h)
                return (e, new Rectangle(callRect.X, callRect.Y - _sb.Value, callRect.Width, callRect.Height), top, h);
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hit = Hit(e.Location);
        var ent = hit?.e;
        // Entries are compared by reference; moving about outside any row compares null with null
        // and does nothing.
        if (ent == _tipFor) return;          // same entry: the tooltip keeps its own timer
        _tipFor = ent;
        if (!hit.HasValue) { _tip.SetToolTip(this, null); return; }
        var en = hit.Value.e;
        if (en.Waiting > 0)
        {
            // Not sent yet: say so, say where it stands, offer the way out.
            var w = en.Waiting == 1
                ? "Waiting: goes out as soon as the message on the air is done"
                : $"Waiting: number {en.Waiting} in the queue";
            _tip.SetToolTip(this, w
                + "\nRight-click: take it out of the queue. Stop (Esc) empties the whole queue.");
            Cursor = Cursors.Default;
            return;
        }
        // Incoming: when it started and how long it took to arrive.
        // Our own: when it went out, and when it came back if we heard it back.
        var tip = !en.Mine
            ? $"{HzText(en)}{(string.IsNullOrEmpty(DbText(en)) ? "" : ", " + DbText(en))}, "
              + $"{en.Speed}\nStarted {en.Utc:HH:mm:ss} UTC"
              + (en.Length > TimeSpan.Zero ? $", {en.Length.TotalSeconds:0} s" : "")
              + (en.Late ? "\nCame in halfway: no call, the text cannot be checked"
                 : !en.Finished ? "\nStill coming in"
                         : $"\n{(en.Complete ? "✓ complete and checked" : "⚠ something was missed")}")
            : $"Sent on {HzText(en)}, {en.Speed}"
              + (en.Echo is null ? ""
                 : "\nHeard back on your own receiver (full duplex)"
                   + (en.Echo is false ? ", still coming in"
                      : (en.EchoComplete ? ": ✓ complete and checked" : ": ⚠ something was missed"))
                   + (double.IsNaN(en.EchoDb) ? "" : $", {en.EchoDb:+0;-0} dB"));
        _tip.SetToolTip(this, tip);
        // The hand cursor appears only over the call of a heard station, the same test the click
        // uses.
        Cursor = hit.Value.callRect.Contains(e.Location) && en.Call != null && !en.Mine ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        var hit = Hit(e.Location);
        if (hit is null) return;
        var en = hit.Value.e;
        // A waiting line: take it back out of the queue.
        if (en.Waiting > 0)
        {
            if (e.Button != MouseButtons.Right) return;
            var menu = new ContextMenuStrip();
            // The 0-based queue position is captured when the menu opens; the callback gets that
            // index.
            var idx = en.Waiting - 1;
            menu.Items.Add("Remove from the queue", null,
                (_, _) => RemoveWaiting?.Invoke(idx));
            menu.Items.Add("Copy text", null, (_, _) =>
            {
                // The text as it was typed.
                if (en.Text.Length > 0) Clipboard.SetText(en.Text);
            });
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(this, e.Location);
            return;
        }
        if (e.Button == MouseButtons.Left && hit.Value.callRect.Contains(e.Location)
            && en.Call != null && !en.Mine)
            CallClicked?.Invoke(en.Call);   // none for our own
        if (e.Button == MouseButtons.Right)
        {
            var menu = new ContextMenuStrip();
            // The label shows 100 Hz above the station, but the handler is given the station's own
            // frequency.
            menu.Items.Add($"TX next to this station ({en.Hz + 100:0} Hz)", null,
                (_, _) => TxNear?.Invoke(en.Hz));
            // Heard stations only: pick a colour, copy the call.
            if (en.Call != null && !en.Mine)
            {
                var sub = new ToolStripMenuItem("Colour for " + en.Call);
                var swatches = AppTheme.IsDark ? DarkPalette : LightPalette;
                for (var i = 0; i < swatches.Length; i++)
                {
                    // A C# for loop shares one variable across all passes, so each click handler
                    // needs its own copy of the index; without it every swatch would set the
                    // colour to the palette's length.
                    var idx = i;
                    // A swatch of the colour as the item's image.
                    var bmp = new Bitmap(16, 16);
                    using (var gg = Graphics.FromImage(bmp)) gg.Clear(swatches[i]);
                    menu.Disposed += (_, _) => bmp.Dispose();
                    sub.DropDownItems.Add($"Colour {i + 1}", bmp,
                        (_, _) => SetColour(en.Call, idx));
                }
                menu.Items.Add(sub);
                menu.Items.Add("Copy call " + en.Call, null, (_, _) => Clipboard.SetText(en.Call));
            }
            menu.Items.Add("Copy text", null, (_, _) =>
            {
                // Emojis copy as the character a paste target expects, not as [name].
                if (en.Text.Length > 0) Clipboard.SetText(BleepsEmoji.Render(en.Text));
            });
            menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
            menu.Show(this, e.Location);
        }
    }
}
