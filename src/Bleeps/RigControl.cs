using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using ShackAssistant.Helpers;

namespace Bleeps;

/// <summary>
/// Keeps one rig open with Hamlib, on its own thread. Frequency is read and,
/// explicitly, set; PTT is switched from here and nowhere else: the caller keys it
/// and unkeys after the transmission.
/// </summary>
public sealed class RigControl : IDisposable {
	RigConfig _cfg;
	Thread? _thread;
	volatile bool _stop;
	nint _rig;
	bool _pttOn;
	int _fails;

	public RigState State { get; private set; } = new(false, 0, "", "No radio");
	public event Action<RigState>? StateChanged;

	// commands for the Hamlib thread go through here
	readonly BlockingCollection<Action> _queue = new();

	public RigControl(RigConfig cfg) => _cfg = cfg;

	/// <summary>What we are trying to open; model 0 means no radio.</summary>
	public string Describe() => _cfg.Model == RigConfig.NoRig
		? "no radio"
		: (HamlibNative.RigModels.FirstOrDefault(r => r.Model == _cfg.Model)?.Name ?? "model " + _cfg.Model) + " on " + _cfg.Port;

	public void Start() {
		if(!_cfg.NeedsHamlib) { Publish(new RigState(false, 0, "", "No radio")); return; }
		if(!HamlibNative.IsAvailable) { Publish(new RigState(false, 0, "", "Hamlib not found (hamlib\\libhamlib-4.dll)")); return; }
		_thread = new Thread(Loop) { IsBackground = true, Name = "Bleeps Hamlib" };
		_thread.Start();
	}

	public void SetFrequency(double hz) => _queue.TryAdd(() => {
		// In satellite mode the rig is never tuned from here.
		if(_rig == IntPtr.Zero || _cfg.Model == RigConfig.NoRig || _satMode) return;
		int e = HamlibNative.rig_set_freq(_rig, HamlibNative.RIG_VFO_CURR, hz);
		if(e != 0) Log.Warn("rig_set_freq " + hz.ToString("0") + ": " + HamlibNative.ErrorText(e));
		// Only USB and Data change the mode; any other setting leaves it as it is.
		ulong m = _cfg.RigMode switch { "USB" => HamlibNative.RIG_MODE_USB, "Data" => HamlibNative.RIG_MODE_PKTUSB, _ => 0UL };
		if(m != 0) { e = HamlibNative.rig_set_mode(_rig, HamlibNative.RIG_VFO_CURR, m, HamlibNative.RIG_PASSBAND_NOCHANGE); if(e != 0) Log.Warn("rig_set_mode " + _cfg.RigMode + ": " + HamlibNative.ErrorText(e)); }
		// Reads back at once, so the new frequency is published without waiting for the next poll.
		Poll();
	});

	/// <summary>Key the transmitter. Returns true once the PTT line is where
	/// asked. Rigs/ports without PTT switching just report true.</summary>
	public bool SetPtt(bool on) {
		if(!_cfg.UsePtt) return true;
		// No thread means Start did not open anything; PTT cannot be switched.
		if(_thread == null) return false;
		bool ok = false;
		int step = 0;	// 1: the command has begun, 2: the caller gave up waiting
		using var done = new ManualResetEventSlim();
		if(!_queue.TryAdd(() => {
			try {
				// A keying given up on is not done later: the caller would never unkey it.
				if(Interlocked.CompareExchange(ref step, 1, 0) == 2 && on) return;
				if(_rig == IntPtr.Zero) return;
				int e = HamlibNative.rig_set_ptt(_rig, HamlibNative.RIG_VFO_CURR, on ? 1 : 0);
				ok = e == 0;
				if(ok) _pttOn = on; else Log.Warn("PTT " + (on ? "on" : "off") + ": " + HamlibNative.ErrorText(e));
			} finally { try { done.Set(); } catch(ObjectDisposedException) { } }
		})) return false;
		// If the 3 s pass before the command begins, it keys nothing (an unkey still runs, against a
		// disposed event, which the catch above covers) and ok stays false; one already begun is
		// waited for.
		if(!done.Wait(3000) && Interlocked.CompareExchange(ref step, 2, 0) == 1) done.Wait();
		return ok;
	}

	public bool IsOpen => _rig != IntPtr.Zero;

	void Loop() {
		DateTime nextPoll = DateTime.MinValue, nextOpen = DateTime.MinValue;
		while(!_stop) {
			try {
				if(_rig == IntPtr.Zero && DateTime.UtcNow >= nextOpen) {
					// Failed opens are retried every 5 s. Until then, queued commands still run
					// and return at once on the zero handle.
					if(!Open()) { nextOpen = DateTime.UtcNow.AddSeconds(5); continue; }
					nextPoll = DateTime.MinValue;
				}
				// At least 10 ms and at most 250 ms, so _stop and the reopen time are looked at
				// four times a second even with a long PollMs.
				int wait = Math.Max(10, (int)(nextPoll - DateTime.UtcNow).TotalMilliseconds);
				// A command goes before a poll, and after one the loop comes straight back for the
				// next queued command.
				if(_queue.TryTake(out var act, Math.Min(wait, 250))) { try { act(); } catch(Exception ex) { Log.Exception("Hamlib command", ex); } continue; }
				if(_rig != IntPtr.Zero && _cfg.Model != RigConfig.NoRig && DateTime.UtcNow >= nextPoll) {
					nextPoll = DateTime.UtcNow.AddMilliseconds(_cfg.PollMs);
					// nextPoll still moves on while keyed; only the rig read is skipped.
					if(!_pttOn) Poll();
				}
			} catch(Exception ex) { Log.Exception("Hamlib loop", ex); Thread.Sleep(500); }
		}
		// Commands still queued at stop run once more before the rig closes, so a SetPtt waiter is
		// released instead of waiting out its 3 s.
		while(_queue.TryTake(out var act)) { try { act(); } catch { } }
		Close();
		_queue.Dispose();
	}

	// Satellite operation. Bleeps does not tune or split the rig: it reports
	// MAIN and SUB side by side. Whether satellite mode is on is asked right
	// after opening, every 30th poll, and whenever the rig refuses a frequency
	// read or a band select.
	bool _satMode, _satAsked;
	/// <summary>One "which band is selected" warning per radio, not one per poll.</summary>
	bool _satWarned;

	/// <summary>Asks the rig whether satellite mode is on and logs a change.
	/// False when the rig does not answer or Hamlib has no rig_get_func.
	/// </summary>
	bool AskSatMode(string when) {
		try {
			if(_rig == IntPtr.Zero) return false;
			int e = HamlibNative.rig_get_func(_rig, HamlibNative.RIG_VFO_CURR, HamlibNative.RIG_FUNC_SATMODE, out int on);
			if(e != 0) return false;
			if(on != 0 && !_satMode) Log.Info("Satellite mode is ON (" + when + "): TX = SUB (uplink), RX = MAIN (downlink); Bleeps does not tune");
			else if(on == 0 && _satMode) Log.Info("Satellite mode is OFF (" + when + ")");
			_satMode = on != 0;
			// Leaving satellite mode drops both band readings so stale values are not reported
			// later.
			if(!_satMode) _satSubHz = _satMainHz = 0;
			return _satMode;
		} catch(EntryPointNotFoundException) { return false; } catch(Exception ex) { Log.Warn("Satellite mode check: " + ex.Message); return false; }
	}

	// Reading the other band: CI-V frames go to the rig through rig_send_raw,
	// addressed to the rig's own CI-V address and carrying the controller's.
	byte _civAddr;
	double _satSubHz, _satMainHz;
	/// <summary>Counts status polls; every 30th re-reads satellite mode.</summary>
	int _satTick;
	/// <summary>The COM port returned what was sent: the bus echoes our own
	/// frames. Then the request and the answer are read in one go instead of
	/// mistaking our own frame for the answer.</summary>
	bool _civEcho;
	/// <summary>One warning per radio, not one per read.</summary>
	bool _otherWarned;
	DateTime _nextOther = DateTime.MinValue;

	/// <summary>The rig's CI-V address as Hamlib's 'civaddr' setting gives it.
	/// 0 when Hamlib does not know it or the rig is across the network.</summary>
	byte CivAddressOf() {
		// rigctld/FLRig: the rig is across a socket, not on a port CI-V can be spoken on
		if(RigConfig.IsNetworkModel(_cfg.Model)) return 0;
		try {
			int token = HamlibNative.rig_token_lookup(_rig, "civaddr");
			if(token <= 0) { Log.Info("CI-V address: Hamlib has no 'civaddr' for this rig (token " + token + ")"); return 0; }
			var sb = new System.Text.StringBuilder(32);
			int e = HamlibNative.rig_get_conf2(_rig, token, sb, sb.Capacity);
			if(e != 0) { Log.Info("CI-V address: rig_get_conf2 said " + HamlibNative.ErrorText(e)); return 0; }
			string txt = sb.ToString().Trim();
			Log.Info("CI-V address: Hamlib says '" + txt + "'");
			// 0x-prefixed text is hex, anything else decimal. A parse failure lands in the catch
			// and gives 0.
			int a = txt.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.ToInt32(txt[2..], 16) : int.Parse(txt, System.Globalization.CultureInfo.InvariantCulture);
			// Below E0, so the rig's address never equals PcAddr and our echoed frame can never
			// match as an answer.
			return a > 0 && a < 0xE0 ? (byte)a : (byte)0;
		} catch { return 0; }
	}

	/// <summary>
	/// CI-V through the rig's own COM port. With <paramref name="exactLength"/>
	/// set, rig_send_raw reads that many bytes; otherwise it reads up to the
	/// frame's closing byte.
	/// </summary>
	int SendRawRead(byte[] ask, List<byte> into, int exactLength = 0) {
		try {
			var reply = new byte[exactLength > 0 ? exactLength + 1 : 64];
			// With no exact length, the read stops at the request's last byte (FD); the 0 ends
			// that terminator list.
			int n = HamlibNative.rig_send_raw(_rig, ask, ask.Length, reply, reply.Length, exactLength > 0 ? null : new byte[] { ask[^1], 0 });
			// n is clamped to the buffer, so a larger count cannot read past it.
			if(n > 0) into.AddRange(reply.AsSpan(0, Math.Min(n, reply.Length)).ToArray());
			return n;
		} catch(EntryPointNotFoundException) { return -1; } catch(Exception ex) { Log.Warn("rig_send_raw: " + ex.Message); return -1; }
	}

	/// <summary>
	/// Asks the rig which VFO it is showing (CI-V 07 D2: 00 = MAIN, 01 = SUB)
	/// through the COM port it is on. -1 when nothing understood came back.
	/// </summary>
	int ReadSelectedBand(out string raw) {
		raw = "no CI-V address";
		if(_civAddr == 0) return -1;
		var ask = new byte[] { 0xFE, 0xFE, _civAddr, PcAddr, 0x07, 0xD2, 0xFD };
		var answer = new List<byte>();
		// Echo plus answer: 7 echoed bytes + FE FE E0 rig 07 D2 xx FD (8) = 15 bytes.
		SendRawRead(ask, answer, _civEcho ? ask.Length + 8 : 0);
		int b = SelectedBandIn(answer, _civAddr);
		// The second read appends to the first; SelectedBandIn finds the frame anywhere in the
		// list.
		if(b < 0 && answer.Count >= ask.Length && answer.Take(ask.Length).SequenceEqual(ask)) {
			// the bus echoes our frames: the request came straight back first
			_civEcho = true;
			SendRawRead(ask, answer, ask.Length + 8);
			b = SelectedBandIn(answer, _civAddr);
		}
		raw = answer.Count == 0 ? "nothing" : Convert.ToHexString(answer.ToArray());
		return b;
	}

	/// <summary>Sends one CI-V command to the rig and returns its answer from the
	/// command byte on, without the closing FD; null when no answer came.</summary>
	byte[] Civ(byte[] body, int answerLen) {
		if(_civAddr == 0) return null;
		var ask = new byte[] { 0xFE, 0xFE, _civAddr, PcAddr }.Concat(body).Append((byte)0xFD).ToArray();
		var answer = new List<byte>();
		// answerLen counts the whole answer frame: 6 for an FB/FA (FE FE E0 rig FB FD), 11 for a
		// 03 frequency read.
		SendRawRead(ask, answer, _civEcho ? ask.Length + answerLen : 0);
		byte[] inner = AnswerIn(answer, _civAddr, body[0]);
		if(inner == null && answer.Count >= ask.Length && answer.Take(ask.Length).SequenceEqual(ask)) {
			if(!_civEcho) Log.Info("CI-V: the bus echoes our frames - reading echo + answer in one go from now on");
			_civEcho = true;
			answer.Clear();
			SendRawRead(ask, answer, ask.Length + answerLen);
			inner = AnswerIn(answer, _civAddr, body[0]);
		}
		return inner;
	}

	/// <summary>The FE FE &lt;PcAddr&gt; &lt;rigAddr&gt; answer among the received
	/// bytes (which may also hold our own echoed frame), from its command byte
	/// up to the closing FD. internal for the tests.</summary>
	internal static byte[] AnswerIn(IReadOnlyList<byte> b, byte addr, byte cmd) {
		// Six bytes are the shortest frame: four header bytes, one command byte, FD.
		for(int i = 0; i + 5 < b.Count; i++) {
			if(b[i] != 0xFE || b[i + 1] != 0xFE || b[i + 2] != PcAddr || b[i + 3] != addr) continue;
			int j = i + 4;
			while(j < b.Count && b[j] != 0xFD) j++;
			// This header has no FD after it, so no later header can have one either.
			if(j >= b.Count) return null;
			// the answer carries the command asked about, or FB (OK) / FA (NG)
			var inner = b.Skip(i + 4).Take(j - i - 4).ToArray();
			if(inner.Length > 0 && (inner[0] == cmd || (inner[0] is 0xFA or 0xFB))) return inner;
		}
		return null;
	}

	/// <summary>A frequency in BCD, two digits per byte, least significant
	/// byte first.</summary>
	/// <returns>The frequency in Hz, or -1 when a nibble is not a decimal
	/// digit. internal for the tests.</returns>
	internal static double BcdHz(ReadOnlySpan<byte> b) {
		double hz = 0, mul = 1;
		foreach(byte byt in b) {
			int lo = byt & 0x0F, hi = byt >> 4;
			if(lo > 9 || hi > 9) return -1;
			hz += (lo + 10 * hi) * mul;
			mul *= 100;
		}
		return hz;
	}

	/// <summary>Reads the band the rig is not showing: selects it over CI-V,
	/// reads its frequency and selects the shown band again (once more when
	/// that did not take). At most every 2 s, and not while this program is
	/// keying.</summary>
	void ReadOtherBand(int selected) {
		if(_pttOn || _civAddr == 0 || selected is not (0 or 1)) return;
		if(DateTime.UtcNow < _nextOther) return;
		// Set before trying, so a refused select also waits 2 s before the next try.
		_nextOther = DateTime.UtcNow.AddSeconds(2);
		int other = 1 - selected;
		static byte[] Select(int band) => new byte[] { 0x07, (byte)(band == 0 ? 0xD0 : 0xD1) };
		var back = Civ(Select(other), 6);
		// Only a lone FB counts. FA (NG), no answer or anything longer is taken as a refusal.
		if(back == null || back.Length != 1 || back[0] != 0xFB) {
			// selecting the other band was not acknowledged: a rig that does not
			// support it, or satellite mode is off
			if(!_otherWarned) Log.Info("Satellite mode: selecting " + (other == 0 ? "MAIN" : "SUB") + " to read it was not accepted (" + Hex(back) + ") - checking satellite mode");
			_otherWarned = true;
			AskSatMode("a band select was refused");
			return;
		}
		_otherWarned = false;
		try {
			var answer = Civ(new byte[] { 0x03 }, 11);
			// 03 followed by five BCD bytes, ten digits of Hz.
			if(answer != null && answer.Length == 6 && answer[0] == 3) {
				double hz = BcdHz(answer.AsSpan(1, 5));
				// This return still runs the finally, so the shown band is selected again.
				if(hz > 0) { if(other == 1) _satSubHz = hz; else _satMainHz = hz; return; }
			}
			Log.Warn("Satellite mode: reading " + (other == 0 ? "MAIN" : "SUB") + " gave " + Hex(answer));
		} finally {
			Civ(Select(selected), 6);	// put it back; one retry if the first reselect reads back wrong
			if(ReadSelectedBand(out _) != selected) {
				Civ(Select(selected), 6);
				if(ReadSelectedBand(out string raw) != selected)
					Log.Warn("Satellite mode: could not select " + (selected == 0 ? "MAIN" : "SUB") + " again (07 D2 read: " + raw + ")");
			}
		}
	}
	static string Hex(byte[] b) => b == null ? "no answer" : Convert.ToHexString(b);

	/// <summary>PcAddr is the controller's own CI-V address: what the rig puts
	/// before its answer, and what it looks for before accepting a selection.</summary>
	const byte PcAddr = 0xE0;

	/// <summary>The band (0 MAIN, 1 SUB) a rig answers when asked which VFO it is
	/// showing: FE FE E0 &lt;rig&gt; 07 D2 &lt;0|1&gt; FD. -1 when the frame is
	/// not there. Reading only, changes nothing.</summary>
	internal static int SelectedBandIn(IReadOnlyList<byte> b, byte addr) {
		// The frame is eight bytes; the band byte must be 0 or 1.
		for(int i = 0; i + 7 < b.Count; i++)
			if(b[i] == 0xFE && b[i + 1] == 0xFE && b[i + 2] == PcAddr && b[i + 3] == addr &&
				b[i + 4] == 0x07 && b[i + 5] == 0xD2 && b[i + 7] == 0xFD && b[i + 6] <= 1)
				return b[i + 6];
		return -1;
	}

	/// <summary>Reads frequency and mode and, in satellite mode, both bands,
	/// and publishes the state. Three failed reads in a row close the rig so
	/// that the loop reopens it.</summary>
	void Poll() {
		if(_rig == IntPtr.Zero) return;
		int e = HamlibNative.rig_get_freq(_rig, HamlibNative.RIG_VFO_CURR, out double hz);
		// a refused read may mean satellite mode: ask once, and if it is
		// on, read the frequency again.
		if(e == HamlibNative.RIG_ERJCTED && !_satAsked) { _satAsked = true; if(AskSatMode("a poll was refused")) e = HamlibNative.rig_get_freq(_rig, HamlibNative.RIG_VFO_CURR, out hz); }
		else if(e == 0) _satAsked = false;
		if(e != 0) {
			// Close zeroes the handle and nextOpen has already passed, so the loop reopens on its
			// next turn; Open resets _fails.
			if(++_fails >= 3) { Log.Warn("Radio not answering (" + HamlibNative.ErrorText(e) + ") - reconnecting"); Close(); Publish(new RigState(false, 0, "", "Radio not answering: " + HamlibNative.ErrorText(e))); }
			return;
		}
		_fails = 0;
		// When the mode read fails, the last published mode is kept.
		string mode = State.Mode;
		if(HamlibNative.rig_get_mode(_rig, HamlibNative.RIG_VFO_CURR, out ulong m, out _) == 0) mode = ModeName(m);
		// satellite mode is re-asked every 30th poll
		if(++_satTick % 30 == 0) AskSatMode("periodic check");
		if(!_satMode) { Publish(new RigState(true, hz, mode, "Connected")); return; }
		int band = ReadSelectedBand(out string raw);
		if(band < 0) band = ReadSelectedBand(out raw);	// one retry: a COM port can answer a beat late
		// rig_get_freq read whichever band is shown, so it is stored under that band.
		if(band == 1) _satSubHz = hz;
		else if(band == 0) _satMainHz = hz;
		else if(!_satWarned) {
			_satWarned = true;
			Log.Warn("Satellite mode: which band is selected (CI-V 07 D2, address " + _civAddr.ToString("X2") + "h) did not answer (read: " + raw + ") - " +
				"the frequencies stay as last read. Over rigctld/FLRig this cannot be read; Bleeps needs the COM port itself.");
		}
		ReadOtherBand(band);
		// ReadOtherBand may have asked again and found satellite mode off, clearing both bands.
		if(!_satMode) { Publish(new RigState(true, hz, mode, "Connected")); return; }
		string status = _satSubHz > 0 && _satMainHz > 0 ? "Connected - satellite mode"
			: _civAddr == 0 ? "Satellite mode: Bleeps needs the radio's own port (not rigctld/FLRig) to read MAIN and SUB"
			: "Satellite mode: reading MAIN and SUB...";
		// The main frequency is SUB (uplink); MAIN (downlink) goes in the last field.
		Publish(new RigState(true, _satSubHz, mode, status, true, _satMainHz));
	}

	// sets a Hamlib rig config setting by name
	static void Conf(nint rig, string key, string val) {
		int token = HamlibNative.rig_token_lookup(rig, key);
		// Token 0 means Hamlib does not know the name. rig_set_conf's result is not checked.
		if(token != 0) HamlibNative.rig_set_conf(rig, token, val);
		else Log.Warn("Hamlib does not know the setting '" + key + "'");
	}

	// COM ports from 10 up need the \\.\ spelling; anything else, a host:port
	// included, is left alone.
	static string PortPath(string port) {
		string p = port.Trim();
		// "COM10" becomes \\.\COM10; "COM3" and "host:4532" stay as given.
		if(p.StartsWith("COM", StringComparison.OrdinalIgnoreCase) && int.TryParse(p[3..], out int n) && n >= 10)
			return @"\\.\" + p.ToUpperInvariant();
		return p;
	}

	bool Open() {
		// With no radio, model 1 is opened only to have a handle for RTS/DTR PTT; no port or
		// serial setting is applied to it.
		int model = _cfg.Model == RigConfig.NoRig ? HamlibNative.ModelDummy : _cfg.Model;
		_rig = HamlibNative.rig_init(model);
		if(_rig == IntPtr.Zero) { Publish(new RigState(false, 0, "", $"Hamlib does not know model {model}")); return false; }
		// A port with ':' in it is taken as host:port, and no serial settings are given to it.
		bool serial = _cfg.Model != RigConfig.NoRig && !RigConfig.IsNetworkModel(_cfg.Model) && !_cfg.Port.Contains(':');
		if(_cfg.Model != RigConfig.NoRig) {
			Conf(_rig, "rig_pathname", PortPath(_cfg.Port));
			if(serial) {
				Conf(_rig, "serial_speed", _cfg.Baud.ToString(System.Globalization.CultureInfo.InvariantCulture));
				if(_cfg.DataBits != "Default") Conf(_rig, "data_bits", _cfg.DataBits);
				if(_cfg.StopBits != "Default") Conf(_rig, "stop_bits", _cfg.StopBits);
				if(_cfg.Handshake != "Default") Conf(_rig, "serial_handshake", _cfg.Handshake);
				if(_cfg.Dtr != "Default") Conf(_rig, "dtr_state", _cfg.Dtr == "High" ? "ON" : "OFF");
				if(_cfg.Rts != "Default") Conf(_rig, "rts_state", _cfg.Rts == "High" ? "ON" : "OFF");
			}
			// Always written as 0x plus two digits: "7C" → "0x7C", "0x94" → "0x94", "4" → "0x04".
			if(_cfg.CivAddress.Trim().Length > 0) Conf(_rig, "civaddr", "0x" + _cfg.CivAddress.Trim().TrimStart('0', 'x', 'X').PadLeft(2, '0'));
			// generous while opening; shortened once the rig is open
			Conf(_rig, "timeout", "3000");
			Conf(_rig, "retry", "2");
		}
		// PTT on CAT is keyed by command: a backend such as the Dummy rig has no PTT until told so.
		if(_cfg.Ptt == "CAT") Conf(_rig, "ptt_type", "RIG");
		// Without its own PTT port, PTT goes on the CAT port.
		if(_cfg.Ptt is "RTS" or "DTR") { Conf(_rig, "ptt_type", _cfg.Ptt); string pp = _cfg.PttPort.Trim().Length > 0 ? _cfg.PttPort : _cfg.Port; if(pp.Trim().Length > 0) Conf(_rig, "ptt_pathname", PortPath(pp)); }
		var sw = System.Diagnostics.Stopwatch.StartNew();
		int e = HamlibNative.rig_open(_rig);
		if(e != 0) {
			string err = $"{HamlibNative.ErrorText(e)} after {sw.Elapsed.TotalSeconds:0.0} s";
			Log.Warn("rig_open (" + Describe() + ") failed: " + err);
			// Cleaned up and zeroed so the loop retries from scratch in 5 s.
			HamlibNative.rig_cleanup(_rig); _rig = IntPtr.Zero;
			Publish(new RigState(false, 0, "", "Cannot open the radio: " + err));
			return false;
		}
		Log.Info($"rig_open ({Describe()}, PTT {_cfg.Ptt}) took {sw.Elapsed.TotalSeconds:0.0} s");
		Conf(_rig, "timeout", "1500");
		Conf(_rig, "retry", "0");
		// A zero cache time makes every poll read the rig. A Hamlib without this function is
		// tolerated.
		try { HamlibNative.rig_set_cache_timeout_ms(_rig, 0, 0); } catch(EntryPointNotFoundException) { }
		// Per-radio state starts over on every open, so each warning appears once per connection.
		_fails = 0; _satWarned = _satAsked = _satMode = false; _satSubHz = _satMainHz = 0; _nextOther = DateTime.MinValue; _civEcho = false;
		if(_cfg.Model != RigConfig.NoRig) { _civAddr = CivAddressOf(); AskSatMode("after rig_open"); }
		if(_cfg.Model == RigConfig.NoRig) Publish(new RigState(false, 0, "", "No radio, PTT on " + _cfg.Ptt));
		else Poll();
		return true;
	}

	void Close() {
		if(_rig == IntPtr.Zero) return;
		try {
			// Unkey first so a close never leaves the transmitter keyed.
			if(_pttOn) HamlibNative.rig_set_ptt(_rig, HamlibNative.RIG_VFO_CURR, 0);
			HamlibNative.rig_close(_rig);
			HamlibNative.rig_cleanup(_rig);
		} catch(Exception ex) { Log.Exception("rig_close", ex); }
		_rig = IntPtr.Zero; _pttOn = false;
	}

	void Publish(RigState s) {
		// Raised on the Hamlib thread, or on Start's caller when no thread starts. A throwing
		// handler is only logged, so it cannot end the loop.
		State = s;
		try { StateChanged?.Invoke(s); } catch(Exception ex) { Log.Exception("Rig state", ex); }
	}

	/// <summary>Hamlib's RIG_MODE_* are single bits: the name of the lowest one set.</summary>
	public static string ModeName(ulong m) {
		string[] n = { "AM", "CW", "USB", "LSB", "RTTY", "FM", "WFM", "CWR", "RTTYR", "AMS", "PKTLSB", "PKTUSB", "PKTFM" };
		// Lowest bit wins: 0x804 (USB and PKTUSB) gives "USB". Bits above PKTFM come back as hex.
		for(int i = 0; i < n.Length; i++) if((m & (1UL << i)) != 0) return n[i];
		return m == 0 ? "" : "0x" + m.ToString("X");
	}

	public void Dispose() {
		_stop = true;
		var t = _thread; _thread = null;
		// Before it exits, the loop drains the queue, closes the rig, unkeying first, and disposes
		// the queue; a loop still in a slow open after the 4 s does so once the open returns.
		try { t?.Join(4000); } catch { }
		if(t == null) _queue.Dispose();
	}
}
