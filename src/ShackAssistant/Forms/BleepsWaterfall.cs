using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio;

namespace ShackAssistant.Forms;

/// <summary>
/// Feeds a <see cref="WaterfallPanel"/> from the capture: samples go into an analyzer on the
/// capture thread, and each UI step turns them into rows at a fixed hop, so the picture scrolls
/// at the pace of the audio, not of the timer. Bar holds its brightness and contrast sliders.
/// </summary>
internal sealed class BleepsWaterfall
{
    private const int Rate = 48000;
    private const int FftSize = 4096;           // 85 ms: about 12 Hz resolution
    private const int Hop = 2400;               // 50 ms a row
    private const int MaxBehind = Rate;         // after a longer stall only the newest audio is shown

    private readonly WaterfallPanel _panel;
    private readonly TrackBar _bright, _contrast;
    private volatile SpectrumAnalyzer _sa;
    private SpectrumTap _tap;
    private long _next;                         // the sample count the next row's frame ends at
    private volatile bool _active;

    /// <summary>The waterfall's display controls, to dock beside it.</summary>
    public Control Bar { get; }

    public BleepsWaterfall(WaterfallPanel panel, AppSettings settings, string section, string prefix, ToolTip tips)
    {
        _panel = panel;
        Reset();

        TrackBar Slider(string key, string name, string tip)
        {
            var bar = new TrackBar
            {
                Orientation = Orientation.Vertical, Minimum = 0, Maximum = 100, TickStyle = TickStyle.None,
                AutoSize = false, Dock = DockStyle.Fill,
                Value = Math.Max(0, Math.Min(100, settings.GetInt(section, prefix + key, 50)))
            };
            bar.ValueChanged += (_, _) => { settings.Set(section, prefix + key, bar.Value); Apply(); };
            var label = new Label
            {
                Text = name, Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 8F)
            };
            tips.SetToolTip(bar, tip);
            tips.SetToolTip(label, tip);
            var column = new Panel { Dock = DockStyle.Left, Width = 30 };
            column.Controls.Add(bar);
            column.Controls.Add(label);
            Bar.Controls.Add(column);
            return bar;
        }

        Bar = new Panel { Dock = DockStyle.Left, Width = 60 };
        _contrast = Slider("contrast", "Con", "Waterfall contrast: up shows weak signals apart from strong ones, down shows more shades.");
        _bright = Slider("brightness", "Bri", "Waterfall brightness: up brings weak signals out of the noise.");
        Apply();
    }

    /// <summary>Capture samples (48 kHz), from the capture thread.</summary>
    public void Add(float[] samples)
    {
        if (_active) _sa.Add(samples);
    }

    /// <summary>Starts over, for a new audio device: its sample count starts at zero.</summary>
    public void Reset()
    {
        _sa = new SpectrumAnalyzer(Rate, FftSize, 1, 2);
        _tap = new SpectrumTap(_sa, FftSize, 2);
        _next = 0;
    }

    /// <summary>Paused, samples are dropped, so on resuming the picture goes on from there.</summary>
    public void SetActive(bool on) => _active = on;

    /// <summary>The rows for the audio that arrived since the last step (UI thread).</summary>
    public void Step()
    {
        if (!_active) return;
        long total = _sa.Total;
        if (total - _next > MaxBehind) _next = total;
        _tap.LastBin = _tap.HzToBin(_panel.MaxHz) + 1;
        for (; _next <= total; _next += Hop)
        {
            float[]? db = _tap.FrameEndingAt(_next);
            if (db != null) _panel.AddRow(db, _tap.HzPerBin);   // none before a whole window is in
        }
    }

    /// <summary>Brightness lowers the floor (black) from -30 to -110 dB; contrast sets the span
    /// from 100 dB down to 20 dB.</summary>
    private void Apply()
    {
        _panel.FloorDb = -30 - _bright.Value * 0.8f;
        _panel.RangeDb = 100 - _contrast.Value * 0.8f;
    }
}
