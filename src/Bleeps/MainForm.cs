/*
 * Runs the main chat window. Audio from a soundcard input feeds both a waterfall display and a
 * decoder that runs on its own thread. Typed messages are queued, encoded to 16-bit audio and
 * played through an output card, with optional PTT keying over the rig link. The decoder thread
 * regularly publishes changed messages, which are marshalled to the UI with BeginInvoke, written
 * to a daily chat log once finished, or matched to our own transmissions as their echo. A 40 ms UI
 * timer refreshes the input level, TX state, send progress and waterfall, while rig state reports
 * update the dial, mode, satellite and band buttons.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace Bleeps;

/// <summary>
/// Bleeps - the chat for radio amateurs. Sends through the radio's soundcard and CAT/PTT port,
/// receives through the soundcard line input, with a waterfall panel.
/// </summary>
sealed partial class MainForm : Form
{
    /// <summary>
    /// Shown in the window title, the About dialog and the startup log line.
    /// </summary>
    public const string Version = "v1.0.21";

    private readonly AppSettings _settings;
    /// <summary>
    /// Replaced by the settings dialog's edited list and saved; feeds the band buttons, the
    /// drop-down and typed band names.
    /// </summary>
    private List<BleepsFrequencies.Entry> _freqs;

    private readonly ComboBox _band;
    private readonly Label _dial, _mode, _sat;
    private readonly FlowLayoutPanel _bandButtons;
    private readonly BleepsPanel _panel;
    private readonly WaterfallPanel _waterfall;
    private readonly TrackBar _drive;
    private readonly ToolTip _tips;
    /// <summary>
    /// Created on the first highlight and reused for every highlighted button after that.
    /// </summary>
    private Font? _boldFont;                           // the highlighted band button's

    private readonly ToolStripStatusLabel _stRig = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _stAudio = new() { AutoSize = false, Width = 130 };
    private readonly ToolStripStatusLabel _stTx = new() { AutoSize = false, Width = 60, Text = "RX" };

    private WaveIn? _capture;
    private BleepsWaterfall? _wf;
    /// <summary>
    /// Raised as a running maximum by each captured block and reset to zero by each Tick, so one
    /// readout covers roughly one 40 ms timer interval.
    /// </summary>
    private volatile float _inPeak;                    // peak since the UI last asked (dBFS readout)

    private RigControl? _rig;
    private RigState _rigState = new(false, 0, "", "No radio", false, 0);
    private readonly System.Windows.Forms.Timer _ui;

    private BleepsReceiver? _rx;                       // the decoder (one thread, fed from a queue)
    /// <summary>
    /// Bounded hand-off from the capture callback to the decode thread; null while no receiver
    /// runs, and OnSamples then drops the audio.
    /// </summary>
    private BlockingCollection<float[]>? _rxIn;
    private Thread? _rxThread;

    private readonly TxPlayer _tx = new();
    private readonly Queue<string> _out = new();
    /// <summary>
    /// Set by StopSending and cleared by Send; while it is set, the Finished handler does not move
    /// on to the next queued message.
    /// </summary>
    private bool _stopped;

    // The messages seen, with their id and first time seen, and the stations on the air ...
    private readonly Dictionary<BleepsReceiver.Message, (long Id, DateTime Utc, string Last, bool Logged)> _seen = new();
    /// <summary>
    /// Incremented only in Publish, so each shown message gets its own id in order of first sight.
    /// </summary>
    private long _nextId = 1;
    /// <summary>
    /// Publish compares against this, so a change in the count alone still refreshes the markers.
    /// </summary>
    private int _active;                               // stations being decoded last time
    /// <summary>
    /// Replaced as a whole by Publish's posted action on the UI thread and read by UpdateMarkers.
    /// </summary>
    private List<(double Hz, string Call)> _stations = [];

    // The waterfall markers: the transmit frequency with its width, and the stations being decoded.
    private List<(double Hz, Color Colour, string Label)> _marks = [];
    private (double A, double B, Color Colour)[] _bands = [];

    // ... and our own transmissions, to find their echo on the band as the messages of
    // our callsign (duplex radios).
    private readonly List<OwnSent> _ownSent = [];
    /// <summary>
    /// Guards _ownSent: Next appends to it on the UI thread and OwnEcho scans it on the decode
    /// thread.
    /// </summary>
    private readonly object _ownLock = new();
    /// <summary>
    /// Remembered pairings of a decoded message to the id of the transmission it echoes, so the
    /// pairing holds even after that transmission drops out of _ownSent; pruned in Publish once the
    /// decoder forgets the message.
    /// </summary>
    private readonly Dictionary<BleepsReceiver.Message, long> _echo = new();

    /// <summary>
    /// Read from the settings on each use, so a changed setting takes effect with the next audio
    /// block and the next send.
    /// </summary>
    private bool Duplex => _settings.GetBool("bleeps", "full_duplex");
    private string MyCall => _settings.Get("station", "callsign");

    /// <summary>
    /// Builds the controls, wires the panel callbacks and the player's Finished event, then lays
    /// out, themes and restores the window. Audio, rig and receiver are only started later, in
    /// OnShown.
    /// </summary>
    public MainForm()
    {
        _settings = new AppSettings();
        _freqs = FrequencyList.Load();

        _band = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Width = 110, Font = new Font("Segoe UI", 11F) };
        _dial = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Consolas", 22F, FontStyle.Bold), BorderStyle = BorderStyle.FixedSingle,
            BackColor = Color.Black, ForeColor = Color.FromArgb(80, 255, 80), Size = new Size(250, 44)
        };
        _mode = new Label { AutoSize = true, Font = new Font("Segoe UI", 10F, FontStyle.Bold), Margin = new Padding(8, 14, 0, 0) };
        _sat = new Label
        {
            AutoSize = true, Font = new Font("Consolas", 10F, FontStyle.Bold), Margin = new Padding(10, 6, 0, 0),
            ForeColor = AppTheme.IsDark ? Color.FromArgb(110, 180, 255) : Color.FromArgb(0, 120, 215), Visible = false
        };
        _bandButtons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(4, 0, 4, 4) };
        _waterfall = new WaterfallPanel { Dock = DockStyle.Fill, MinHz = 100, MaxHz = 3000 };
        _drive = new TrackBar
        {
            Orientation = Orientation.Vertical, Minimum = 0, Maximum = 450, TickFrequency = 50, Dock = DockStyle.Right,
            Width = 45
        };
        _tips = new ToolTip { AutoPopDelay = 20000 };

        _ui   = new System.Windows.Forms.Timer { Interval = 40 };
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text       = "Bleeps " + Version + Instance.Suffix;
        Font       = new Font("Segoe UI", 9F);
        MinimumSize = new Size(820, 560);
        Size       = new Size(1000, 760);
        StartPosition = FormStartPosition.CenterScreen;

        _panel = new BleepsPanel(_settings) { Dock = DockStyle.Fill };
        _panel.SendRequested       = Send;
        _panel.StopRequested       = StopSending;
        _panel.RemoveQueued        = RemoveQueued;
        // Null when no receiver exists; the search covers 400–2500 Hz at the current speed, the
        // same range Next uses for the automatic free spot.
        _panel.FreeSpotSource      = () => _rx?.FreeSpot(400, 2500, _panel.Speed);
        _panel.TxHzChanged         = _ => UpdateMarkers();
        // The receiver's thread count follows the setting at once, and the settings are saved on
        // every change.
        _panel.OptionsChanged      = () => { if (_rx != null) _rx.Threads = _settings.GetInt("bleeps", "threads"); _settings.Save(); };

        // The reason is null for a normal end, "stopped" after a stop, or else an error text. It
        // is handled on the UI thread and dropped once the form is gone. Only a normal end without
        // a stop goes on with the queue; any other end empties it.
        _tx.Finished += why =>
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                _panel.SetSending(false);
                string status = why == null ? "Sent" : why == "stopped" ? "Stopped" : "Sending failed: " + why;
                _panel.SetStatus(status);
                if (why == null && !_stopped) Next();
                else { _out.Clear(); _panel.SetQueued([]); }
            }));
        };

        var menu = new MenuStrip();
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.Add("&Settings…",               null, (_, _) => OpenSettings());
        file.DropDownItems.Add("Open the &chat log folder", null, (_, _) => OpenFolder(ChatFolder));
        file.DropDownItems.Add("Open the &log folder",      null, (_, _) => OpenFolder(Path.GetDirectoryName(Log.FilePath)));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add("E&xit",                    null, (_, _) => Close());
        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add("&About Bleeps",            null, (_, _) => About());
        menu.Items.Add(file);
        menu.Items.Add(help);
        MainMenuStrip = menu;

        var band = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false,
            Padding = new Padding(4, 4, 4, 2) };
        _band.Margin = new Padding(3, 10, 6, 0);
        band.Controls.Add(_band);
        band.Controls.Add(_dial);
        band.Controls.Add(_mode);
        band.Controls.Add(_sat);
        _tips.SetToolTip(_sat, "Satellite mode: the dial is TX = SUB (uplink), RX = MAIN (downlink). The " +
            "selected band is read at every poll; the other one every 2 s by selecting it for a moment (the " +
            "band marker on the radio blinks) and selecting yours again - never while sending. Bleeps does " +
            "not tune in satellite mode.");
        _tips.SetToolTip(_band, "The band, as in WSJT-X: pick a frequency from the list (Settings -> Frequencies), " +
            "or type one in MHz (14.071) or a band (20m) and press Enter.");
        _tips.SetToolTip(_dial, "The dial frequency of the radio. Red: the radio does not answer.");

        // Picking from the list tunes at once; typed text tunes on Enter, with the key press
        // suppressed so the combo box does not handle it as well.
        _band.SelectionChangeCommitted += (_, _) => { if (_band.SelectedItem is BleepsFrequencies.Entry f) Tune(f.MHz); };
        _band.KeyDown  += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; TuneTyped(_band.Text); } };
        // The items are refilled on every drop-down, so edits to the frequency list show up.
        _band.DropDown += (_, _) => FillBandList();

        var centre = new Panel { Dock = DockStyle.Top, Height = 262, Padding = new Padding(4, 2, 4, 2) };
        var split  = new Splitter { Dock = DockStyle.Top, Height = 5, MinSize = 100, MinExtra = 200 };
        var tools  = new Panel { Dock = DockStyle.Right, Width = 54 };
        var driveLabel = new Label
        {
            Dock = DockStyle.Top, Height = 32, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 8F)
        };
        // A slider value v means (450 - v)/10 dB of attenuation: v 300 shows "-15.0 dB", v 450
        // shows "-0.0 dB", and v 0 means power off.
        void ShowDrive() => driveLabel.Text = _drive.Value == 0
            ? "Pwr\nOff"
            : string.Create(CultureInfo.InvariantCulture, $"Pwr\n-{(450 - _drive.Value) / 10.0:0.0} dB");
        // The setting stores attenuation in tenths of a dB, and the slider holds its complement
        // clamped to 0–450, so a tx_atten of 150 puts the slider at 300.
        _drive.Value = Math.Clamp(450 - _settings.GetInt("audio", "tx_atten"), 0, 450);
        // Each move saves the attenuation and sets the player volume at once, so it applies to a
        // transmission that is already playing.
        _drive.ValueChanged += (_, _) => { ShowDrive(); _settings.Set("audio", "tx_atten", 450 - _drive.Value); _tx.Volume = DriveGain; };
        ShowDrive();
        _tips.SetToolTip(_drive, "TX drive, as in WSJT-X: attenuation of the transmit audio in dB. Set it so " +
            "the radio's ALC stays (almost) still. Turning it while sending works.");
        tools.Controls.Add(_drive);
        tools.Controls.Add(driveLabel);
        centre.Controls.Add(_waterfall);
        centre.Controls.Add(tools);
        // Fed with audio blocks (Add) and timer steps (Step); its Bar control is docked into the
        // centre panel.
        _wf           = new BleepsWaterfall(_waterfall, _settings, "waterfall", "", _tips);
        centre.Controls.Add(_wf.Bar);
        _waterfall.ShowCursor = false;                     // no cursor line - the colours make the markers
        // The click marks the centre of the signal; subtracting the speed's CenterOffset gives
        // TxHz, the inverse of the offset added in UpdateMarkers and Next.
        _waterfall.CursorCommitted += hz => _panel.SetTxHz(hz - _panel.Speed.CenterOffset);
        _tips.SetToolTip(_waterfall, "Click where you want to send (the middle of your signal). The " +
            "stations being read stand in their colour.");

        var status = new StatusStrip();
        status.Items.Add(_stRig);
        status.Items.Add(_stAudio);
        status.Items.Add(_stTx);

        // Docking works in reverse order of adding: the status strip, menu, band row, band
        // buttons, centre and splitter take their edges first, and _panel, brought to the front,
        // fills whatever space is left.
        Controls.Add(_panel);
        Controls.Add(split);
        Controls.Add(centre); 
        Controls.Add(_bandButtons);
        Controls.Add(band);
        Controls.Add(menu);
        Controls.Add(status);
        _panel.BringToFront();

        _ui.Tick += (_, _) => Tick();
        // The buttons are built before ShowRig, so the first highlight has buttons to act on.
        BuildBandButtons();
        ShowRig(_rigState);

        ResumeLayout(false);
        PerformLayout();
        UITheme.Apply(this);
        // Restored after layout and theming, so saved bounds override the default size and the
        // centring.
        RestoreWindow();
    }

    // ----- lifetime ------------------------------------------------------------------------------

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Start order: waterfall, then capture (which feeds _wf and _rxIn), rig, decoder, markers
        // and finally the timer. Blocks that arrive before StartRx are only drawn, because _rxIn
        // is still null.
        _wf?.SetActive(true);
        StartAudio();
        StartRig();
        StartRx();
        UpdateMarkers();
        _ui.Start();
        if (MyCall.Length == 0)
        {
            _panel.SetStatus("Set your callsign under File -> Settings -> Station");
            // Posted with BeginInvoke so the settings dialog opens after the main window has been
            // shown.
            BeginInvoke(new Action(OpenSettings));
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The timer stops first so Tick no longer touches the parts being shut down. Sending stops
        // before the rig is disposed, and the window bounds are saved before the settings are
        // written.
        _ui.Stop();
        StopSending();
        SaveWindow();
        _settings.Save();
        StopRx();
        _capture?.Dispose();
        _capture = null;
        _rig?.Dispose();
        _rig = null;
        base.OnFormClosing(e);
    }

    private void OpenSettings()
    {
        // Settings can change the audio cards and the rig, so they are refused during a
        // transmission.
        if (_tx.IsRunning) { MessageBox.Show(this, "Stop sending first.", "Settings"); return; }

        using var dlg = new SettingsForm(_settings, _freqs);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // After OK, the frequency list is saved and the band buttons are rebuilt, and capture and
        // rig restart to pick up new devices or ports. The receiver keeps running and only learns
        // the new own callsign.
        _freqs = dlg.Frequencies;
        FrequencyList.Save(_freqs);
        BuildBandButtons();
        StartAudio();
        StartRig();
        if (_rx != null) _rx.OwnCall = BleepsCode.CleanCall(MyCall, out _);
    }

    // ----- window layout -------------------------------------------------------------------------

    /// <summary>The previous window size and position, or the default size centred on screen.</summary>
    private void RestoreWindow()
    {
        // Expects "x,y,width,height". Any part that is not a number becomes int.MinValue, which
        // the check below rejects, as it rejects any other count of parts. Example:
        // "10,20,300,400" becomes an 820×560 rectangle at 10,20, because width and height are
        // raised to MinimumSize.
        int[] b = _settings.Get("window", "bounds").Split(',')
                           .Select(v => int.TryParse(v, out int n) ? n : int.MinValue).ToArray();

        // Only restore work areas that exist; this survives monitor changes between runs.
        if (b.Length == 4 && b.All(v => v != int.MinValue))
        {
            var r = new Rectangle(b[0], b[1], Math.Max(b[2], MinimumSize.Width), Math.Max(b[3], MinimumSize.Height));
            if (Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = r;
            }
        }

        // Applied after Bounds, so un-maximizing returns to the restored rectangle.
        if (_settings.GetBool("window", "maximized")) WindowState = FormWindowState.Maximized;
    }

    private void SaveWindow()
    {
        // RestoreBounds holds the normal rectangle while the window is maximized or minimized, so
        // the saved bounds are those of the normal window.
        var b = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        _settings.Set("window", "bounds", $"{b.X},{b.Y},{b.Width},{b.Height}");
        _settings.Set("window", "maximized", WindowState == FormWindowState.Maximized);
    }

    // ----- rig -----------------------------------------------------------------------------------

    private void StartRig()
    {
        // The previous link is disposed before a new one is built from the current settings. Its
        // state reports are marshalled to the UI thread and ignored once the form is gone.
        _rig?.Dispose();
        _rig = new RigControl(RigConfig.Load(_settings));
        _rig.StateChanged += s => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => ShowRig(s))); };
        _rig.Start();
        ShowRig(_rig.State);
    }

    private void ShowRig(RigState s)
    {
        _rigState = s;

        // Model NoRig means no CAT control is configured.
        bool configured = RigConfig.Load(_settings).Model != RigConfig.NoRig;         // Hamlib: "None" = no CAT
        bool known      = s.Connected && s.Hz > 0;

        // The dial shows the frequency when connected with a non-zero value, dashes when a radio
        // is configured but its frequency is unknown, and "no CAT" otherwise. The background turns
        // red only for a configured radio that is not connected.
        _dial.Text = known ? BleepsFrequencies.FormatDial(s.Hz) : configured ? "-- . --- ---" : "no CAT";
        _dial.BackColor = !configured || s.Connected ? Color.Black : Color.FromArgb(150, 0, 0);
        // In satellite mode the mode gets a "TX " prefix because the dial shows the uplink; the
        // SAT label shows the downlink, or "..." until that frequency is known.
        _mode.Text = s.Connected ? (s.Sat ? "TX " : "") + s.Mode : "";
        _sat.Visible = s.Connected && s.Sat;
        if (_sat.Visible) _sat.Text = "SAT\nRX " + (s.RxHz > 0 ? BleepsFrequencies.FormatDial(s.RxHz) : "...");
        _stRig.Text = configured ? _rig?.Describe() + ": " + s.Status : s.Status;

        // The combo text is not overwritten while the list is open or the box has focus, so the
        // user's typing is kept.
        if (known) { if (!_band.DroppedDown && !_band.Focused) _band.Text = BleepsFrequencies.BandOf(s.Hz); HighlightBand(BleepsFrequencies.BandOf(s.Hz)); }
        else HighlightBand("");
    }

    private void Tune(double mhz)
    {
        // Checks in order: not while sending, a CAT radio configured, not satellite mode. Each
        // failed check only sets a status.
        if (_tx.IsRunning) { _panel.SetStatus("Not while sending"); return; }
        if (_rig == null || RigConfig.Load(_settings).Model == RigConfig.NoRig)
        {
            _panel.SetStatus("No radio (CAT) set: tune to " + BleepsFrequencies.FormatMHz(mhz) + " MHz by hand");
            return;
        }
        if (_rigState.Sat)
        {
            _panel.SetStatus("Satellite mode: Bleeps does not tune - set the uplink (SUB) to " + BleepsFrequencies.FormatMHz(mhz) + " MHz on the radio");
            return;
        }
        // The rig takes Hz, so 14.071 MHz becomes 14071000.
        _rig.SetFrequency(mhz * 1e6);
        _panel.SetStatus($"Tuning to {BleepsFrequencies.FormatMHz(mhz)} MHz ({BleepsFrequencies.BandOf(mhz * 1e6)})");
    }

    private void TuneTyped(string text)
    {
        text = text.Trim();
        // Band names match case-insensitively, with or without the trailing m, so "20" and "20M"
        // both find "20m" and the first match wins. Only when no band matches is the text parsed
        // as MHz.
        BleepsFrequencies.Entry? f = _freqs.FirstOrDefault(x => x.Band.Equals(text, StringComparison.OrdinalIgnoreCase) ||
                                                       x.Band.Equals(text + "m", StringComparison.OrdinalIgnoreCase));
        if (f != null) { Tune(f.MHz); return; }
        if (BleepsFrequencies.TryParseMHz(text, out double mhz)) { Tune(mhz); return; }
        _panel.SetStatus("Type a frequency in MHz (14.071) or a band (20m)");
    }

    private void FillBandList()
    {
        _band.Items.Clear();
        foreach (BleepsFrequencies.Entry f in _freqs) _band.Items.Add(f);
        // At least 260 logical pixels, scaled for the DPI, and never narrower than the box itself.
        _band.DropDownWidth = Math.Max(_band.Width, LogicalToDeviceUnits(260));
    }

    /// <summary>Band button per band, listed with its frequencies in the tooltip.</summary>
    private void BuildBandButtons()
    {
        _bandButtons.SuspendLayout();
        // Copied with ToList first, because disposing a control also takes it out of the
        // collection being walked.
        foreach (Control c in _bandButtons.Controls.Cast<Control>().ToList()) c.Dispose();
        _bandButtons.Controls.Clear();

        // One button per band, ordered by BleepsFrequencies.Order; each band's entries are sorted
        // by frequency for its menu and tooltip.
        foreach (var group in _freqs.GroupBy(f => f.Band).OrderBy(g => BleepsFrequencies.Order(g.Key)))
        {
            var entries = group.OrderBy(f => f.MHz).ToList();
            var b = new Button
            {
                Text = group.Key, Tag = group.Key, AutoSize = false,
                Size = new Size(LogicalToDeviceUnits(58), LogicalToDeviceUnits(26)),
                Margin = new Padding(2), FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
                BackColor = SystemColors.Control
            };
            b.FlatAppearance.BorderColor = Color.Silver;

            b.Click += (_, _) =>
            {
                // A band with one frequency tunes on a click; a band with several drops a menu
                // below the button.
                if (entries.Count == 1) { Tune(entries[0].MHz); return; }
                var menu = new ContextMenuStrip();
                foreach (BleepsFrequencies.Entry f in entries)
                    menu.Items.Add(BleepsFrequencies.FormatMHz(f.MHz) + "  " + f.Note, null, (_, _) => Tune(f.MHz));
                // Disposal is posted to run after the closing event has finished, rather than
                // inside it.
                menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
                menu.Show(b, new Point(0, b.Height));
            };

            _tips.SetToolTip(b, string.Join("\n", entries.Select(f => BleepsFrequencies.FormatMHz(f.MHz) + " MHz  " + f.Note)));
            _bandButtons.Controls.Add(b);
        }

        _bandButtons.ResumeLayout();
        // Highlighting is applied again because the buttons are new.
        HighlightBand(_rigState.Connected ? BleepsFrequencies.BandOf(_rigState.Hz) : "");
    }

    private void HighlightBand(string band)
    {
        foreach (Control c in _bandButtons.Controls)
        {
            // Every button is set lit or plain in the same pass, so an earlier highlight is
            // cleared.
            bool on = c.Tag as string == band;
            c.BackColor = on ? Color.FromArgb(255, 200, 60) : SystemColors.Control;
            c.ForeColor = on ? Color.Black : SystemColors.ControlText;
            c.Font      = on ? _boldFont ??= new Font(Font, FontStyle.Bold) : Font;
        }
    }

    // ----- audio ---------------------------------------------------------------------------------

    private void StartAudio()
    {
        // The previous capture is disposed and the waterfall reset before the configured card
        // opens. The stored index is clamped, so a setting of 5 with two devices opens device 1.
        _capture?.Dispose();
        _capture = null;
        _wf?.Reset();
        try
        {
            if (WaveIn.Devices().Count == 0) { _stAudio.Text = "No audio input"; return; }
            int card = Math.Clamp(_settings.GetInt("audio", "input"), 0, WaveIn.Devices().Count - 1);
            // The local copy identifies this capture inside its Failed handler.
            var capture = _capture = new WaveIn(card);
            _capture.SamplesAvailable += OnSamples;
            // A failure reported by a capture that StartAudio has since replaced leaves the new one alone.
            _capture.Failed += m => BeginInvoke( new Action(() => { if (_capture != capture) return; capture.Dispose(); _capture = null; _stAudio.Text = "Audio: " + m; }));
            // Started only after both handlers are attached, so no block or failure is missed.
            _capture.Start();
        }
        catch (Exception ex)
        {
            // Any exception while opening leaves no capture, an error text in the status strip and
            // the message in the panel.
            Log.Exception("Audio input", ex);
            _capture?.Dispose();
            _capture = null;
            _stAudio.Text = "Audio input failed";
            _panel.SetStatus(ex.Message);
        }
    }

    private void OnSamples(float[] s)
    {
        // Peak before anything else, so the input level shows also while sending.
        float peak = 0;
        foreach (float v in s) { float a = MathF.Abs(v); if (a > peak) peak = a; }
        // Kept as a running maximum until Tick reads and clears it.
        _inPeak = Math.Max(_inPeak, peak);

        // Transmit monitoring. On half-duplex sets the waterfall would fill with our own tones
        // and the decoder would read our own message, so nothing is passed on while sending.
        // On full duplex the echo is shown and listened to: that is how you hear an answer
        // while you are still sending, and find our own signal in the markers.
        if (_tx.IsRunning && !Duplex) return;
        _wf?.Add(s);
        // A local copy, since StopRx can null the field at any moment; a queue already completed
        // by StopRx is skipped.
        var q = _rxIn;
        if (q == null || q.IsAddingCompleted) return;
        // TryAdd without a timeout fails at once when all 2000 slots are full, and that block is
        // lost. The exception covers completion racing with this add.
        try { if (!q.TryAdd(s)) Log.Warn("Bleeps: receiver behind, audio dropped"); }
        catch (InvalidOperationException) { }
    }

    private void Tick()
    {
        // Reads and clears the peak. 0.5 gives about -6 dBFS; above -3 dBFS (peaks over about
        // 0.71) turns red, below -60 turns orange, and silence reads -99.
        float peak = _inPeak;
        _inPeak = 0;
        double dbfs = peak > 0 ? 20 * Math.Log10(peak) : -99;
        // With no capture, the existing text (such as an error) is kept.
        _stAudio.Text = _capture == null ? _stAudio.Text : $"Audio in {dbfs:0} dBFS";
        _stAudio.ForeColor = dbfs > -3 ? Color.Red : dbfs < -60 ? Color.DarkOrange : SystemColors.ControlText;

        _stTx.Text      = _tx.IsRunning ? "TX" : "RX";
        _stTx.BackColor = _tx.IsRunning ? Color.Red : SystemColors.Control;
        _stTx.ForeColor = _tx.IsRunning ? Color.White : SystemColors.ControlText;

        if (_tx.IsRunning) _panel.SetProgress(_tx.PlayedSeconds, _tx.TotalSeconds);

        // The waterfall steps only while it receives audio (idle, or sending on duplex), matching
        // the rule in OnSamples.
        if (!_tx.IsRunning || Duplex) _wf?.Step();
    }

    // ----- receiving -----------------------------------------------------------------------------

    /// <summary>Its own thread: decoding takes time, and the capture callback must never wait.</summary>
    private void StartRx()
    {
        // At most one decode thread; StopRx clears _rxThread so that a later call can start a new
        // one.
        if (_rxThread != null) return;
        // A fresh receiver with the configured thread count. The seen and echo tables are emptied
        // because their keys belonged to the previous receiver.
        _rx = new BleepsReceiver(60) { Threads = _settings.GetInt("bleeps", "threads") };
        _rx.OwnCall = BleepsCode.CleanCall(MyCall, out _);
        _seen.Clear();
        _echo.Clear();
        // Queue and receiver go to the thread as locals, so it keeps them after StopRx nulls the
        // fields; the queue holds at most 2000 blocks.
        var q = _rxIn = new BlockingCollection<float[]>(2000);
        var rx = _rx;
        _rxThread = new Thread(() => RxLoop(q, rx)) { IsBackground = true, Name = "Bleeps RX", Priority = ThreadPriority.BelowNormal };
        _rxThread.Start();
    }

    private void StopRx()
    {
        var q = _rxIn;
        _rxIn = null;                                  // the capture callback stops feeding
        q?.CompleteAdding();                           // the decode thread ends when it has drained the queue
        // The thread is not joined; it is a background thread and ends on its own.
        _rxThread = null;
        _rx = null;
    }

    private void RxLoop(BlockingCollection<float[]> q, BleepsReceiver rx)
    {
        var lastPublish = DateTime.UtcNow;
        try
        {
            // Waits for each block and ends once the queue is completed and empty.
            foreach (float[] chunk in q.GetConsumingEnumerable())
            {
                rx.Feed(chunk);
                // Publishes every 250 ms while a backlog is worked off, and at once whenever the
                // queue runs empty. With blocks arriving slower than they decode, that means after
                // every block.
                if ((DateTime.UtcNow - lastPublish).TotalMilliseconds >= 250 || q.Count == 0)
                { lastPublish = DateTime.UtcNow; Publish(rx); }
            }
        }
        catch (Exception ex) { Log.Exception("Bleeps receiver", ex); }
    }

    /// <summary>The messages of our own callsign seen starting within a few seconds of one
    /// of our transmissions on the same frequency - the echo found in the waterfall. The
    /// most recent transmission wins; a pairing is remembered.</summary>
    private long? OwnEcho(BleepsReceiver.Message m, DateTime firstSeen)
    {
        // A remembered pairing is returned before any time check, so an echo keeps its id for as
        // long as it is decoded.
        if (_echo.TryGetValue(m, out long id)) return id;
        string? own = _rx?.OwnCall;
        // Only messages carrying our own cleaned callsign can be echoes.
        if (m.Call == null || own == null ||
            !string.Equals(m.Call, own, StringComparison.OrdinalIgnoreCase)) return null;
        // Held while scanning because Next appends to the list on the UI thread.
        lock (_ownLock)
            for (int i = _ownSent.Count - 1; i >= 0; i--)
            {
                OwnSent o = _ownSent[i];
                // Newest first: within 60 Hz of the sent centre, and first seen from 3 s before
                // the start to 15 s after the end. Example: 20 s sent at 12:00:00 on 1500 Hz
                // matches a message at 1540 Hz first seen at 12:00:30, but not one first seen at
                // 12:00:40.
                if (Math.Abs(o.Hz - m.CenterHz) <= 60 &&
                    firstSeen >= o.Utc.AddSeconds(-3) && firstSeen <= o.Utc.AddSeconds(o.Seconds + 15))
                { _echo[m] = o.Id; return o.Id; }
            }
        return null;
    }

    /// <summary>
    /// Messages changed since the last pass go to the UI, finished ones are logged once, and
    /// the station markers in the waterfall follow.
    /// </summary>
    private void Publish(BleepsReceiver rx)
    {
        // Runs on the decode thread. Each shown message gets a stable id and first-seen time on
        // first sight. The key below detects whether it changed since the last pass.
        var changed = new List<ChatView.Entry>();
        var echoes  = new List<(long Id, bool Finished, bool Complete, double SnrDb)>();
        var active  = new List<(double Hz, string Call)>();

        foreach (BleepsReceiver.Message m in rx.Messages.Where(k => k.Shown))
        {
            if (!_seen.TryGetValue(m, out var rec))
                rec = (_nextId++, DateTime.UtcNow, "", false);

            // Call, text length, state flags and text hash: a change in any of them alters the
            // key, and an equal key means there is nothing new to show.
            string key = $"{m.Call}|{m.Text.Length}|{m.Complete}|{m.Finished}|{m.Text.GetHashCode()}";

            // Ours, once sending started: the echo of our message in the waterfall.
            if (OwnEcho(m, rec.Utc) is long mine)
            {
                // Echoes go to HeardBack instead of the chat. They are recorded as logged so
                // ChatLog never writes them as received messages; our sent copy is logged in Next.
                if (key != rec.Last) echoes.Add((mine, m.Finished, m.Complete, m.SnrDb));
                _seen[m] = (rec.Id, rec.Utc, key, true);
                continue;
            }

            // Length is the span heard so far: samples from the message start to the decoder's
            // last heard sample, divided by the sample rate and never negative.
            var e = new ChatView.Entry
            {
                Id = rec.Id, Utc = rec.Utc, Call = m.Call, Text = m.Text,
                Complete = m.Complete, Finished = m.Finished, Late = m.Late,
                Hz = m.CenterHz, SnrDb = m.SnrDb, Speed = m.Speed.Name,
                Length = TimeSpan.FromSeconds(Math.Max(0, m.Decoder.LastHeard - m.StartSample) / (double)BleepsCode.SampleRate)
            };

            if (key != rec.Last) changed.Add(e);
            // Logged once, the first time it is seen finished. Messages not yet finished mark
            // their station as active for the markers.
            if (m.Finished && !rec.Logged) { ChatLog(e, mine: false); rec.Logged = true; }
            if (!m.Finished) active.Add((e.Hz, m.Call));

            _seen[m] = (rec.Id, rec.Utc, key, rec.Logged);
        }

        // Messages go once the decoder has forgotten them.
        rx.Forget(120);
        foreach (BleepsReceiver.Message k in _seen.Keys.Where(k => !rx.Messages.Contains(k)).ToList()) _seen.Remove(k);
        foreach (BleepsReceiver.Message k in _echo.Keys.Where(k => !rx.Messages.Contains(k)).ToList()) _echo.Remove(k);

        // No UI post when nothing changed and the number of active stations stayed the same.
        if (changed.Count == 0 && echoes.Count == 0 && active.Count == _active) return;
        _active = active.Count;

        // Results are dropped once the window is gone, because BeginInvoke needs a live handle.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            if (changed.Count > 0) _panel.Show(changed);
            foreach ((long id, bool finished, bool complete, double snr) in echoes)
                _panel.HeardBack(id, finished, complete, snr);
            _stations = active;
            UpdateMarkers();
        }));
    }

    /// <summary>Waterfall markers: where we heard stations, and our own transmit frequency.</summary>
    private void UpdateMarkers()
    {
        // Each station marker takes its call's colour from the panel, with "?" when the call is
        // unknown.
        var marks = _stations.Select(s => (s.Hz, _panel.ColourOf(s.Call), s.Call ?? "?")).ToList();

        BleepsSpeed speed = _panel.Speed;
        // Marker and band sit at TxHz plus the speed's CenterOffset, and the band spans WidthHz
        // around it, so a centre of 1500 with a width of 200 covers 1400–1600.
        double hz = _panel.TxHz + speed.CenterOffset;
        marks.Add((hz, Color.OrangeRed, speed == BleepsSpeed.Fast ? "TX Fast" : "TX"));

        _marks = marks;
        _bands = [(hz - speed.WidthHz / 2, hz + speed.WidthHz / 2, Color.OrangeRed)];

        _waterfall.Bands   = _bands;
        _waterfall.Markers = _marks;
    }

    // ----- transmitting --------------------------------------------------------------------------

    private double DriveGain => _drive.Value == 0 ? 0 : Math.Pow(10, -(450 - _drive.Value) / 10.0 / 20.0);

    /// <summary>
    /// Serializes appends to the day file; it is static because ChatLog is static and is called
    /// from both the decode thread and the UI thread.
    /// </summary>
    private static readonly object _chatLock = new();

    private void Send(string text)
    {
        // A new send cancels an earlier stop. Sending starts at once only when the player is idle;
        // otherwise the Finished handler picks it up.
        _out.Enqueue(text);
        _stopped = false;
        if (!_tx.IsRunning) Next();
        _panel.SetQueued([.. _out]);
    }

    /// <summary>The operator took a not-yet-sent message back out of the queue.</summary>
    private void RemoveQueued(int index)
    {
        // A Queue cannot remove by index, so it is rebuilt; an index out of range does nothing.
        var list = _out.ToList();
        if (index < 0 || index >= list.Count) return;
        list.RemoveAt(index);
        _out.Clear();
        foreach (string s in list) _out.Enqueue(s);
        _panel.SetQueued([.. _out]);
    }

    private void StopSending()
    {
        // Set before Stop so the Finished handler clears the queue instead of sending the next
        // message.
        _stopped = true;
        _out.Clear();
        _panel.SetQueued([]);
        if (_tx.IsRunning) _tx.Stop();
    }

    /// <summary>One message from the queue, only when the callsign is valid.</summary>
    private void Next()
    {
        // Called from Send and the Finished handler. Nothing starts while a message is playing.
        // Each check below (callsign, PTT link, output card) clears the whole queue when it fails.
        if (_out.Count == 0 || _tx.IsRunning) { _panel.SetQueued([.. _out]); return; }

        string? call = BleepsCode.CleanCall(MyCall, out string reason);
        if (_rx != null) _rx.OwnCall = call;             // ours again, whatever happens to this message
        if (call == null)
        {
            _out.Clear();
            _panel.SetQueued([]);
            _panel.SetStatus("Cannot send: the callsign must be " + reason + " (File -> Settings -> Station)");
            return;
        }

        RigConfig cfg = RigConfig.Load(_settings);
        if (cfg.UsePtt && (_rig == null || !_rig.IsOpen))
        {
            _out.Clear();
            _panel.SetQueued([]);
            MessageBox.Show(this, $"PTT is set to {cfg.Ptt}, but the radio/port is not open: " +
                $"{_rigState.Status}\n\nCheck File -> Settings -> Radio.", "Bleeps - PTT",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var outputs = WaveOut.Devices();
        if (outputs.Count == 0) { _out.Clear(); _panel.SetQueued([]); _panel.SetStatus("Cannot send: no audio output"); return; }

        // On duplex, a transmission on the same frequency within a minute after the previous
        // one ended is flagged as a repeat for the free-spot search.
        bool again;
        // again is true on duplex when the last send's centre is within 1 Hz of the current one
        // and now is at most 60 s after that transmission ended. For 20 s sent at 12:00:00, that
        // holds until 12:01:20.
        lock (_ownLock) again = Duplex && _ownSent.Count > 0 &&
                                Math.Abs(_ownSent[^1].Hz - (_panel.TxHz + _panel.Speed.CenterOffset)) < 1 &&
                                DateTime.UtcNow <= _ownSent[^1].Utc.AddSeconds(_ownSent[^1].Seconds + 60);
        // With automatic free spot, the receiver may move TxHz within 400–2500 Hz; moves under 1
        // Hz are ignored.
        if (_panel.AutoFreeSpot)
        {
            double? spot = _rx?.AutoSpot(_panel.TxHz, _panel.Speed, 400, 2500, again);
            if (spot is double s && Math.Abs(s - _panel.TxHz) >= 1)
            {
                _panel.SetTxHz(s);
                Log.Info($"Auto free spot -> {s:0} Hz");
            }
        }

        // Taken off the queue only after every check has passed.
        string msg = _out.Dequeue();
        _panel.SetQueued([.. _out]);

        BleepsSpeed speed = _panel.Speed;
        short[] pcm;
        try
        {
            // Encoded with our call and modulated at amplitude 0.9, then scaled to 16 bits: 0.5
            // becomes 16383 after truncation, and values are clamped to ±32767. An
            // ArgumentException leaves this message unsent and sets a status.
            float[] samples = BleepsModem.Modulate(BleepsCode.Encode(call, msg, speed), _panel.TxHz, 0.9, speed);
            pcm = new short[samples.Length];
            for (int i = 0; i < samples.Length; i++) pcm[i] = (short)Math.Clamp(samples[i] * 32767f, -32767f, 32767f);
        }
        catch (ArgumentException ex) { _panel.SetStatus("Cannot send: " + ex.Message); return; }

        int outCard = Math.Clamp(_settings.GetInt("audio", "output"), 0, outputs.Count - 1);
        double seconds = pcm.Length / (double)BleepsCode.SampleRate;
        // The gain is 10^(-dB/20) for the slider's attenuation: slider 300 (15 dB) gives about
        // 0.18, 450 gives 1, and 0 gives silence.
        _tx.Volume = DriveGain;
        _panel.SetSending(true);

        RigControl? rig = _rig;
        // Built only when PTT is configured and a rig exists. A failure to key up throws, while
        // the result of unkeying is not checked.
        Action<bool>? ptt = cfg.UsePtt && rig != null
            ? on => { if (!rig.SetPtt(on) && on) throw new InvalidOperationException("PTT did not key (" + cfg.Ptt + ")"); }
            : null;
        _tx.Start(pcm, outCard, ptt, cfg.TxDelayMs, cfg.TxTailMs);

        // The sent centre is recorded for echo matching and for the log, and only the 20 newest
        // sends are kept.
        double sentHz = _panel.TxHz + speed.CenterOffset;
        long own = _panel.AddOwn(call, msg, sentHz, speed.Name);
        lock (_ownLock)
        {
            _ownSent.Add(new OwnSent(own, msg, sentHz, DateTime.UtcNow, seconds));
            if (_ownSent.Count > 20) _ownSent.RemoveAt(0);
        }
        // Our own message is logged as it starts, with Id 0 and no SNR.
        ChatLog(new ChatView.Entry
        {
            Id = 0, Utc = DateTime.UtcNow, Call = call, Text = msg, Complete = true, Finished = true, Mine = true,
            Hz = sentHz, SnrDb = double.NaN, Speed = speed.Name
        }, mine: true);
        _panel.SetStatus($"Sending {seconds:0} s on {_panel.TxHz:0} Hz ({speed.Name})");
        Log.Info($"Sending {msg.Length} chars, {seconds:0.0} s, {_panel.TxHz:0} Hz, card {outCard}, PTT {cfg.Ptt}");
    }

    /// <summary>A transmission still to be heard: its echo in the waterfall can be found as
    /// our own callsign.</summary>
    private sealed record OwnSent(long Id, string Text, double Hz, DateTime Utc, double Seconds);

    // ----- chat log ------------------------------------------------------------------------------
    // One text file per day in the chat folder of the data folder: finished messages received,
    // plus the ones sent, each with the time, callsign, frequency, SNR and state.
    // Unfinished decodes are not logged - they are still changing.

    private static string ChatFolder => Path.Combine(Log.DataFolder, "chat");

    /// <summary>
    /// Appends one line to the file named after the entry's UTC date, and failures only log a
    /// warning. A complete received message at -12.6 dB logs state "ok" and "-13 dB". SNR is
    /// clamped to ±30 and left blank for NaN, and line breaks in the text become spaces so each
    /// message stays on one line.
    /// </summary>
    private static void ChatLog(ChatView.Entry e, bool mine)
    {
        try
        {
            Directory.CreateDirectory(ChatFolder);
            string file = Path.Combine(ChatFolder, e.Utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
            string state = (mine ? "sent" : e.Late ? "late" : e.Complete ? "ok" : "partial") + (e.Speed == "Fast" ? " F" : "");
            string snr = double.IsNaN(e.SnrDb) ? "" : $"{Math.Clamp(e.SnrDb, -30, 30):+0;-0} dB";
            string line = string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss}  {1,-10}  {2,4:0} Hz  {3,7}  {4,-7}  {5}",
                e.Utc, e.Call ?? "?", e.Hz, snr, state, e.Text.Replace("\r", " ").Replace("\n", " "));
            // Written as UTF-8 without a byte order mark, under the shared lock.
            lock (_chatLock) File.AppendAllText(file, line + Environment.NewLine, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) { Log.Warn("Chat log: " + ex.Message); }
    }

    // ----- helpers -------------------------------------------------------------------------------

    private void OpenFolder(string dir)
    {
        // The path is quoted so that a folder with spaces reaches explorer as one argument.
        try { Directory.CreateDirectory(dir); Process.Start("explorer.exe", "\"" + dir + "\""); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Bleeps"); }
    }

    private void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Bleeps"); }
    }

    private void About()
    {
        // Reports the radio library's version, or that it was not found.
        string rig = HamlibNative.IsAvailable ? "Hamlib: " + HamlibNative.VersionString() : "Hamlib: not found";
        using var d = new Form
        {
            Text = "About Bleeps", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false,
            MinimizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12), Icon = Icon
        };

        var col = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        void Line(string s, bool bold = false) => col.Controls.Add(new Label
        {
            Text = s, AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 0, 0, 6),
            Font = bold ? new Font(Font, FontStyle.Bold) : Font
        });
        void Link(string url)
        {
            var l = new LinkLabel { Text = url.Replace("https://", ""), AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            l.LinkClicked += (_, _) => OpenUrl(url);
            col.Controls.Add(l);
        }

        Line("Bleeps " + Version, bold: true);
        Line("Chat protocol for radio amateurs - by N0CALL");
        Link("https://www.chat-radio.example");
        Link("https://obtavan.nl");
        Line("\nThe same Bleeps as in ShackAssistant (protocol version 0).\n" + rig);
        Line(BleepsEmoji.Credit);

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right, AutoSize = true };
        col.Controls.Add(ok);

        // OK serves as both the accept and the cancel button, so Enter and Esc both close the
        // dialog.
        d.AcceptButton = ok;
        d.CancelButton = ok;
        d.Controls.Add(col);
        UITheme.Apply(d);
        d.ShowDialog(this);
    }
}
