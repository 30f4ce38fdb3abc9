using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace ShackAssistant.Forms;

/// <summary>
/// The Bleeps chat side of the main window: TX frequency, speed and options on top, the chat
/// view, and the message box with Send, Stop, progress and status below. The owner does the
/// sending through the callbacks.
/// </summary>
internal sealed class BleepsPanel : UserControl
{
    public Action<string> SendRequested;
    public Action StopRequested;
    public Action<int> RemoveQueued;
    public Func<double?> FreeSpotSource;
    public Action<double> TxHzChanged;
    public Action OptionsChanged;

    private readonly AppSettings _settings;
    private readonly NumericUpDown _hz;
    private readonly ComboBox _speed;
    private readonly CheckBox _auto;
    private readonly Button _new, _stop;
    private readonly TextBox _msg;
    private readonly ProgressBar _progress;
    private readonly Label _status;

    /// <summary>The chat view; internal for the tests.</summary>
    internal ChatView Chat { get; }

    public BleepsPanel(AppSettings settings)
    {
        _settings = settings;
        Chat = new ChatView(settings) { Dock = DockStyle.Fill };

        // The receiver looks for lowest tones within 150 .. 2950 Hz, so TX stays there too.
        _hz = new NumericUpDown { Minimum = 150, Maximum = 2950, Increment = 10, Width = 65, Margin = new Padding(3, 4, 6, 0) };
        _hz.Value = (decimal)Math.Round(Math.Max(150, Math.Min(2950, settings.GetDouble("bleeps", "tx_hz", 1000))));
        _speed = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 75, Margin = new Padding(3, 4, 6, 0) };
        _speed.Items.AddRange(BleepsSpeed.All.Select(s => (object)s.Name).ToArray());
        _speed.SelectedIndex = Array.IndexOf(BleepsSpeed.All, BleepsSpeed.ByName(settings.Get("bleeps", "speed")));
        _auto = new CheckBox { Text = "Auto", AutoSize = true, Checked = settings.GetBool("bleeps", "auto_free_spot"), Margin = new Padding(3, 6, 6, 0) };
        var spot = new Button { Text = "Free spot", AutoSize = true };
        var options = new Button { Text = "Options ▾", AutoSize = true };
        _new = new Button { AutoSize = true, Visible = false };

        // Registered after the start values are set, so loading them raises nothing.
        _hz.ValueChanged += (_, _) => { _settings.Set("bleeps", "tx_hz", TxHz); TxHzChanged?.Invoke(TxHz); };
        _speed.SelectedIndexChanged += (_, _) => { _settings.Set("bleeps", "speed", Speed.Name); TxHzChanged?.Invoke(TxHz); };
        _auto.CheckedChanged += (_, _) => _settings.Set("bleeps", "auto_free_spot", _auto.Checked);
        spot.Click += (_, _) =>
        {
            if (FreeSpotSource?.Invoke() is double hz) SetTxHz(hz);
            else SetStatus("No free spot known yet: listen a little longer");
        };
        options.Click += (_, _) => Options().Show(options, new Point(0, options.Height));
        _new.Click += (_, _) => Chat.ScrollToEnd();

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(2) };
        top.Controls.Add(new Label { Text = "TX Hz", AutoSize = true, Margin = new Padding(3, 8, 0, 0) });
        top.Controls.AddRange([_hz, _speed, spot, _auto, options, _new]);

        _msg = new TextBox { Dock = DockStyle.Fill };
        var send = new Button { Text = "Send", Dock = DockStyle.Right, Width = 60 };
        _stop = new Button { Text = "Stop", Dock = DockStyle.Right, Width = 60, Enabled = false };
        _progress = new ProgressBar { Dock = DockStyle.Right, Width = 90, Maximum = 1000 };
        var row = new Panel { Dock = DockStyle.Bottom, Height = _msg.PreferredHeight + 8, Padding = new Padding(2) };
        // Docked in reverse order of adding: progress at the far right, then Stop, then Send.
        row.Controls.AddRange([_msg, send, _stop, _progress]);
        _status = new Label { Dock = DockStyle.Bottom, Height = 20, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };

        _msg.TextChanged += (_, _) =>
        {
            if (BleepsEmoji.CompleteAt(_msg.Text, _msg.SelectionStart, out string text, out int caret))
            { _msg.Text = text; _msg.SelectionStart = caret; }
        };
        send.Click += (_, _) => SendTyped();
        _stop.Click += (_, _) => StopRequested?.Invoke();

        Chat.RemoveWaiting = i => RemoveQueued?.Invoke(i);
        Chat.NewBelow = n => { _new.Text = $"{n} new ↓"; _new.Visible = n > 0; };
        Chat.CallClicked = call => { _msg.SelectedText = call + " "; _msg.Focus(); };
        // Our centre 100 Hz above the station's centre, as the menu item says.
        Chat.TxNear = hz => SetTxHz(hz + 100 - Speed.CenterOffset);

        Controls.Add(Chat);
        Controls.Add(row);
        Controls.Add(_status);
        Controls.Add(top);
    }

    /// <summary>The chosen speed, Normal or Fast.</summary>
    public BleepsSpeed Speed => BleepsSpeed.All[_speed.SelectedIndex];

    /// <summary>The lowest tone's audio frequency.</summary>
    public double TxHz => (double)_hz.Value;

    /// <summary>Look for a free spot before each send.</summary>
    public bool AutoFreeSpot => _auto.Checked;

    /// <summary>Whole hertz within the band; a change raises TxHzChanged.</summary>
    public void SetTxHz(double hz) => _hz.Value = (decimal)Math.Round(Math.Max(150, Math.Min(2950, hz)));

    public void SetSending(bool sending)
    {
        _stop.Enabled = sending;
        if (!sending) _progress.Value = 0;
    }

    public void SetStatus(string text) => _status.Text = text;

    /// <summary>The messages waiting to go, oldest first.</summary>
    public void SetQueued(IReadOnlyList<string> texts) => Chat.SetWaiting(texts);

    public void SetProgress(double played, double total)
        => _progress.Value = total > 0 ? (int)Math.Max(0, Math.Min(1000, played / total * 1000)) : 0;

    public void Show(IReadOnlyList<ChatView.Entry> entries) => Chat.Upsert(entries);

    public long AddOwn(string call, string text, double hz, string speed) => Chat.AddOwn(call, text, hz, speed);

    public void HeardBack(long id, bool finished, bool complete, double db) => Chat.HeardBack(id, finished, complete, db);

    public Color ColourOf(string call) => Chat.ColourOf(call);

    /// <summary>Enter in the message box sends it; Esc anywhere in the panel stops sending and
    /// empties the queue.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Escape) StopRequested?.Invoke();
        else if (keyData == Keys.Enter && msg.HWnd == _msg.Handle) SendTyped();
        else return base.ProcessCmdKey(ref msg, keyData);
        return true;
    }

    /// <summary>The typed message in its wire form; an empty one is not sent.</summary>
    private void SendTyped()
    {
        string text = _msg.Text.Trim();
        if (text.Length == 0) return;
        _msg.Clear();
        SendRequested?.Invoke(BleepsEmoji.ToWire(text));
    }

    /// <summary>The display options, built at each opening so the ticks show what is set.</summary>
    private ContextMenuStrip Options()
    {
        var menu = new ContextMenuStrip();
        (string, string)[] where = [("hidden", "Hidden"), ("end", "At the end"), ("call", "After the call")];
        menu.Items.Add(Choice("Hz", "show_hz", "hidden", where));
        menu.Items.Add(Choice("dB", "show_db", "hidden", where));
        menu.Items.Add(Choice("Hz as", "fmt_hz", "hz", ("hz", "1234 Hz"), ("brackets", "[1234]")));
        menu.Items.Add(Choice("dB as", "fmt_db", "db", ("db", "+3 dB"), ("brackets", "(+3)")));
        menu.Items.Add(Choice("Colours", "colours", "colours", ("colours", "One per station"), ("mono", "Mono")));
        menu.Items.Add(Choice("Decoder threads", "threads", "0",
            [("0", "Automatic"), .. Enumerable.Range(1, Environment.ProcessorCount).Select(n => (n.ToString(), n.ToString()))]));
        return menu;
    }

    private ToolStripMenuItem Choice(string title, string key, string def, params (string Value, string Text)[] choices)
    {
        var item = new ToolStripMenuItem(title);
        string now = _settings.Get("bleeps", key, def);
        foreach ((string value, string text) in choices)
            item.DropDownItems.Add(new ToolStripMenuItem(text, null, (_, _) =>
            {
                _settings.Set("bleeps", key, value);
                Chat.ReloadOptions();
                OptionsChanged?.Invoke();
            }) { Checked = now == value });
        return item;
    }
}
