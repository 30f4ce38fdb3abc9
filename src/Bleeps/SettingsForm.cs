/*
 * Builds a tabbed dialog whose controls start from the stored AppSettings and from RigConfig.Load,
 * with each stored value selected even when it is not among the offered choices. OK runs Ok, which
 * checks the callsign and then every frequency row. Only when both pass does it write the station,
 * RigConfig, audio, duplex and theme values, save the file once and swap Frequencies for the
 * parsed list. A refusal goes through Refuse, which switches to the page at fault, shows the
 * reason in the bottom label and leaves the dialog open. Cancel closes through its DialogResult
 * and writes nothing.
 */
using System.Globalization;
using System.IO.Ports;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace Bleeps;

/// <summary>
/// File -> Settings: station, radio, audio, frequency list and theme. OK stores them and saves
/// the settings file; Cancel leaves everything as it was.
/// </summary>
sealed class SettingsForm : Form
{
    private readonly AppSettings _settings;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Holds the reason for a refused OK and stays empty until Ok refuses. Controls carry a Name so
    /// they can be found by name, as the tests do.
    /// </summary>
    private readonly Label _problem = new() { Name = "problem", Dock = DockStyle.Bottom, Height = 22, ForeColor = Color.Firebrick, Padding = new Padding(6, 4, 0, 0) };

    private readonly TextBox _call = new() { Name = "callsign", Width = 120, CharacterCasing = CharacterCasing.Upper };

    /// <summary>
    /// _model starts with no selection because its RigEntry items are added in the constructor; the
    /// other combos are built there because they need the loaded RigConfig.
    /// </summary>
    private readonly ComboBox _model = Choice("model", null), _port, _baud, _dataBits, _stopBits, _handshake, _dtr, _rts, _ptt, _pttPort, _rigMode;
    private readonly TextBox _civ = new() { Name = "civ", Width = 50 };
    private readonly Label _civDefault = new() { AutoSize = true };
    private readonly NumericUpDown _poll, _txDelay, _txTail;

    private readonly ComboBox _input = Choice("input", null), _output = Choice("output", null), _theme;
    private readonly CheckBox _duplex = new() { Name = "full_duplex", Text = "Full duplex: the radio hears itself while sending", AutoSize = true };

    private readonly DataGridView _grid = new()
    {
        Name = "frequencies", Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
    };

    /// <summary>The edited frequency list; the one given until OK.</summary>
    public List<BleepsFrequencies.Entry> Frequencies { get; private set; }

    /// <summary>
    /// Order matters here: _model must hold a selection, set by Pick, and _port must exist before
    /// ModelChanged runs, because ModelChanged reads both.
    /// </summary>
    public SettingsForm(AppSettings settings, List<BleepsFrequencies.Entry> freqs)
    {
        _settings = settings;
        Frequencies = freqs;
        // Load clamps the timings (the ini tests show poll raised to 250, delay to 0 and tail cut
        // to 3000), which matches the spinners' bounds below; NumericUpDown throws on a Value
        // outside Minimum..Maximum.
        var cfg = RigConfig.Load(settings);
        string[] serial = SerialPort.GetPortNames();

        _call.Text = settings.Get("station", "callsign");

        _model.Width = 300;
        _model.Items.Add(new RigEntry(RigConfig.NoRig, "none"));
        _model.Items.AddRange(HamlibNative.RigModels);
        // The stored model is matched against the listed entries. If none matches, a placeholder
        // such as "model 9999" for a stored 9999 is added and selected, so OK saves the model
        // unchanged.
        Pick(_model, _model.Items.Cast<RigEntry>().FirstOrDefault(r => r.Model == cfg.Model) ?? new RigEntry(cfg.Model, "model " + cfg.Model));
        // Left editable, so a port that is not in the list, such as a host:port for a network
        // model, can be typed.
        _port = new ComboBox { Name = "port", Width = 200, Text = cfg.Port };
        // Baud is stored as an int and shown in invariant form, which is why Ok parses it back
        // with the invariant culture; a stored rate that is not listed is added by Pick.
        _baud = Choice("baud", cfg.Baud.ToString(CultureInfo.InvariantCulture), "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200");
        // The values Hamlib's data_bits, stop_bits and serial_handshake take; "Default" leaves the
        // backend's own, and RigControl turns High / Low into dtr_state / rts_state ON / OFF.
        _dataBits = Choice("data_bits", cfg.DataBits, "Default", "5", "6", "7", "8");
        _stopBits = Choice("stop_bits", cfg.StopBits, "Default", "1", "2");
        _handshake = Choice("handshake", cfg.Handshake, "Default", "None", "XONXOFF", "Hardware");
        _dtr = Choice("dtr", cfg.Dtr, "Default", "High", "Low");
        _rts = Choice("rts", cfg.Rts, "Default", "High", "Low");
        _civ.Text = cfg.CivAddress;
        _ptt = Choice("ptt", cfg.Ptt, "VOX", "CAT", "RTS", "DTR");
        _pttPort = new ComboBox { Name = "ptt_port", Width = 200, Text = cfg.PttPort };
        _pttPort.Items.AddRange(serial);
        // RigControl sets USB or PKTUSB for these two and leaves the mode alone for anything else.
        _rigMode = Choice("rig_mode", cfg.RigMode, "Data", "USB", "Unchanged");
        // Arguments are name, minimum, maximum, step and value; the poll spinner runs from 250 to
        // 10000 in steps of 250.
        _poll = Number("poll_ms", 250, 10000, 250, cfg.PollMs);
        _txDelay = Number("tx_delay_ms", 0, 1000, 10, cfg.TxDelayMs);
        _txTail = Number("tx_tail_ms", 0, 3000, 10, cfg.TxTailMs);
        // ModelChanged refills the port list and the CI-V hint whenever the model changes; it is
        // called once now so both match the starting model.
        _model.SelectedIndexChanged += (_, _) => ModelChanged(serial);
        ModelChanged(serial);

        _input.Items.AddRange(WaveIn.Devices().ToArray());
        _output.Items.AddRange(WaveOut.Devices().ToArray());
        // MainForm reads the indices clamped to the devices there are, and so are they shown.
        if (_input.Items.Count > 0) _input.SelectedIndex = Math.Min(Math.Max(settings.GetInt("audio", "input"), 0), _input.Items.Count - 1);
        if (_output.Items.Count > 0) _output.SelectedIndex = Math.Min(Math.Max(settings.GetInt("audio", "output"), 0), _output.Items.Count - 1);
        _duplex.Checked = settings.GetBool("bleeps", "full_duplex");

        _grid.Columns.Add("band", "Band");
        _grid.Columns.Add("mhz", "MHz");
        _grid.Columns.Add("note", "Note");
        // The Note column gets three times the default fill weight of 100, so it takes most of the
        // width.
        _grid.Columns[2].FillWeight = 300;
        FillGrid(freqs);

        _theme = Choice("theme", settings.Get("display", "theme", "System"), AppTheme.Choices);

        // Page order matters: Refuse is called with 0 for Station and 3 for Frequencies, so moving
        // a page sends refusals to the wrong tab.
        _tabs.TabPages.Add(Page("Station", ("Callsign", _call)));
        _tabs.TabPages.Add(Page("Radio", ("Model", _model), ("Port", _port), ("Baud", _baud), ("Data bits", _dataBits),
            ("Stop bits", _stopBits), ("Handshake", _handshake), ("DTR", _dtr), ("RTS", _rts), ("CI-V address", _civ), ("", _civDefault),
            ("PTT", _ptt), ("PTT port", _pttPort), ("Rig mode", _rigMode), ("Poll, ms", _poll), ("TX delay, ms", _txDelay), ("TX tail, ms", _txTail)));
        _tabs.TabPages.Add(Page("Audio", ("Input", _input), ("Output", _output), ("", _duplex)));
        var freqPage = new TabPage("Frequencies");
        var freqButtons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        // Adds a blank row, puts the current cell in its Band column and opens it for typing; a
        // row left blank is skipped by Ok.
        freqButtons.Controls.Add(Push("Add", () =>
        {
            int i = _grid.Rows.Add("", "", "");
            _grid.CurrentCell = _grid.Rows[i].Cells[0];
            _grid.BeginEdit(true);
        }));
        freqButtons.Controls.Add(Push("Remove", () => { if (_grid.CurrentRow != null) _grid.Rows.Remove(_grid.CurrentRow); }));
        // Only the grid is refilled; nothing is stored until OK.
        freqButtons.Controls.Add(Push("Defaults", () => FillGrid(BleepsFrequencies.All)));
        // The Fill grid is added before the Bottom button bar because docking lays out the
        // last-added control first, so the bar takes its strip and the grid gets the rest.
        freqPage.Controls.Add(_grid);
        freqPage.Controls.Add(freqButtons);
        _tabs.TabPages.Add(freqPage);
        _tabs.TabPages.Add(Page("Display", ("Theme", _theme), ("", new Label { Text = "Taken at the next start.", AutoSize = true })));

        // OK has no DialogResult of its own. Only a passing Ok sets one, so a refused click leaves
        // the dialog open.
        var ok = Push("OK", Ok);
        ok.Name = "ok";
        // Cancel does nothing in code; its DialogResult ends the dialog without Ok running, so no
        // setting changes.
        var cancel = Push("Cancel", () => { });
        cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        Text = "Settings";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(540, 520);
        // The docking order is the same as on the Frequencies page: the tabs fill what the problem
        // label and the button bar, both docked Bottom and added after them, leave.
        Controls.Add(_tabs);
        Controls.Add(_problem);
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
        UITheme.Apply(this);
    }

    /// <summary>
    /// Every item in _model is a RigEntry, and the DropDownList keeps one selected from the
    /// constructor on, so the cast holds.
    /// </summary>
    private int Model => ((RigEntry)_model.SelectedItem).Model;

    /// <summary>A network model's port is typed as host:port, so only serial models list the ports.</summary>
    private void ModelChanged(string[] serial)
    {
        // The typed port text is kept across the refill and put back, so changing the model does
        // not lose it.
        string typed = _port.Text;
        _port.Items.Clear();
        if (!RigConfig.IsNetworkModel(Model)) _port.Items.AddRange(serial);
        _port.Text = typed;
        string civ = RigConfig.DefaultCivAddress(Model);
        // With a default address of "94" the hint reads "Empty: the radio's default (94)"; an
        // empty default leaves off the parentheses.
        _civDefault.Text = "Empty: the radio's default" + (civ.Length > 0 ? " (" + civ + ")" : "");
    }

    private void FillGrid(IEnumerable<BleepsFrequencies.Entry> list)
    {
        // Clearing first makes Defaults replace the rows rather than append to them.
        _grid.Rows.Clear();
        foreach (var f in list) _grid.Rows.Add(f.Band, BleepsFrequencies.FormatMHz(f.MHz), f.Note);
    }

    /// <summary>
    /// All checks come before any write: first the callsign, then each grid row. A failure returns
    /// before the first Set, so the settings and the file stay untouched, and the tests check that
    /// no config file appears.
    /// </summary>
    private void Ok()
    {
        // CleanCall returns the callsign trimmed and upper-cased, so " k1abc/p " becomes
        // "K1ABC/P". Otherwise it returns null with a reason such as "a callsign of letters,
        // digits and /".
        string call = BleepsCode.CleanCall(_call.Text, out string problem);
        if (call == null) { Refuse(0, "Callsign: " + problem); return; }

        // Commits a cell that is still being typed in, so its value is read below rather than
        // lost.
        _grid.EndEdit();
        var freqs = new List<BleepsFrequencies.Entry>();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            string band = Cell(r, 0), mhz = Cell(r, 1);
            // Only Band and MHz decide whether a row is empty, so a row with just a Note is
            // dropped as well.
            if (band.Length == 0 && mhz.Length == 0) continue;      // an added row left empty
            // A band without a valid frequency, or a frequency without a band, refuses the whole
            // list and names the row counting from one, so the third row shows as "row 3".
            if (band.Length == 0 || !BleepsFrequencies.TryParseMHz(mhz, out double hz))
            {
                Refuse(3, $"Frequencies, row {r.Index + 1}: give a band and a frequency in MHz");
                return;
            }
            freqs.Add(new BleepsFrequencies.Entry(band, hz, Cell(r, 2)));
        }

        _settings.Set("station", "callsign", call);
        new RigConfig
        {
            // The baud string is parsed with the invariant culture, matching how the constructor
            // formatted the stored value.
            Model = Model, Port = _port.Text.Trim(), Baud = int.Parse((string)_baud.SelectedItem, CultureInfo.InvariantCulture),
            DataBits = (string)_dataBits.SelectedItem, StopBits = (string)_stopBits.SelectedItem, Handshake = (string)_handshake.SelectedItem,
            Dtr = (string)_dtr.SelectedItem, Rts = (string)_rts.SelectedItem, CivAddress = _civ.Text.Trim(),
            Ptt = (string)_ptt.SelectedItem, PttPort = _pttPort.Text.Trim(), RigMode = (string)_rigMode.SelectedItem,
            PollMs = (int)_poll.Value, TxDelayMs = (int)_txDelay.Value, TxTailMs = (int)_txTail.Value,
        }.Save(_settings);
        // A list with no devices has no selection, and the stored index is then left as it was.
        if (_input.SelectedIndex >= 0) _settings.Set("audio", "input", _input.SelectedIndex);
        if (_output.SelectedIndex >= 0) _settings.Set("audio", "output", _output.SelectedIndex);
        _settings.Set("bleeps", "full_duplex", _duplex.Checked);
        _settings.Set("display", "theme", (string)_theme.SelectedItem);
        _settings.Save();
        // Frequencies changes only here; the caller reads it after OK and stores it itself, as the
        // settings tests do with FrequencyList.Save.
        Frequencies = freqs;
        DialogResult = DialogResult.OK;
    }

    /// <summary>Keeps the dialog open on the page at fault, with the reason under it.</summary>
    private void Refuse(int page, string why)
    {
        // The page is a tab index: 0 is Station and 3 is Frequencies.
        _tabs.SelectedIndex = page;
        _problem.Text = why;
    }

    /// <summary>
    /// An empty cell gives "" instead of null, and values are trimmed, so a cell holding only
    /// spaces counts as empty.
    /// </summary>
    private static string Cell(DataGridViewRow r, int i) => (r.Cells[i].Value?.ToString() ?? "").Trim();

    /// <summary>A drop-down list of the choices with the value selected; a stored value that is
    /// not among them is added, so OK keeps it.</summary>
    private static ComboBox Choice(string name, string? value, params string[] items)
    {
        // DropDownList allows only listed items, which is why Pick adds a stored value before
        // selecting it.
        var c = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        c.Items.AddRange(items);
        // A null value leaves the list with no selection, as for the model and audio lists, which
        // the constructor fills later.
        if (value != null) Pick(c, value);
        return c;
    }

    private static void Pick(ComboBox c, object value)
    {
        if (!c.Items.Contains(value)) c.Items.Add(value);
        c.SelectedItem = value;
    }

    /// <summary>
    /// The initializer sets Minimum and Maximum before Value. NumericUpDown's default Maximum is
    /// 100, so setting Value first would throw for the poll spinner's 250 and up.
    /// </summary>
    private static NumericUpDown Number(string name, int min, int max, int step, int value) =>
        new() { Name = name, Minimum = min, Maximum = max, Increment = step, Value = value, Width = 80 };

    private static Button Push(string text, Action click)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => click();
        return b;
    }

    private static TabPage Page(string title, params (string Label, Control Field)[] rows)
    {
        // Two columns: labels size to their text and fields take the rest. Controls fill row by
        // row, so each label and field pair makes one row.
        var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(8) };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (label, field) in rows)
        {
            // An empty caption serves rows that have no label of their own, such as the CI-V hint
            // and the duplex box.
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            t.Controls.Add(field);
        }
        var page = new TabPage(title);
        page.Controls.Add(t);
        return page;
    }
}
