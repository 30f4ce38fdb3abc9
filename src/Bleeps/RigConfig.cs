using ShackAssistant.Helpers;

namespace Bleeps;

/// <summary>
/// How BLEEPS drives the rig: the CAT, serial and PTT settings kept in the
/// "radio" section of the settings.
/// </summary>
public sealed class RigConfig
{
    public int Model;               // hamlib model number; 0 = no CAT
    public string Port = "";        // for a network model, its host:port address
    public int Baud = 9600;
    public string DataBits = "Default";
    public string StopBits = "Default";
    public string Handshake = "Default";
    public string Dtr = "Default";
    public string Rts = "Default";
    public string CivAddress = "";  // icom CI-V; "" = the backend's own default
    public string Ptt = "VOX";      // VOX | RTS | DTR | CAT
    public string PttPort = "";     // the serial port when Ptt is RTS or DTR
    public string RigMode = "Data";
    public int PollMs = 1000;
    public int TxDelayMs = 120;     // PTT lead, ms, after keying before audio starts
    public int TxTailMs = 300;      // PTT tail, ms, before unkeying

    /// <summary>
    /// Model value meaning no CAT control; NeedsHamlib and DefaultCivAddress treat it as no radio.
    /// </summary>
    public const int NoRig = 0;

    /// A network model's Port is its host:port, not a device: nothing to pick
    /// from a discovery list and nothing to identify with \dump_caps.
    public static bool IsNetworkModel(int model) => model is HamlibNative.ModelNetRigCtl or 4; // NET rigctl, flrig

    /// <summary>
    /// The CI-V address this radio's backend would take anyway, as two hex
    /// digits, read from hamlib's "civaddr" setting for the model. Empty for
    /// no rig, a network model, a backend without that setting, or when
    /// hamlib isn't available. Cached per model.
    /// </summary>
    public static string DefaultCivAddress(int model)
    {
        if (model == NoRig || IsNetworkModel(model) || !HamlibNative.IsAvailable) return "";
        // Every result is cached, empty ones included, so a model that failed once is not asked
        // again. Under concurrent calls the factory may still run more than once for the same
        // model.
        return _civDefaults.GetOrAdd(model, m =>
        {
            nint rig = IntPtr.Zero;
            try
            {
                rig = HamlibNative.rig_init(m);
                if (rig == IntPtr.Zero) return "";
                int token = HamlibNative.rig_token_lookup(rig, "civaddr");
                if (token == 0) return "";
                var val = new System.Text.StringBuilder(32);
                if (HamlibNative.rig_get_conf2(rig, token, val, val.Capacity) != 0) return "";
                // Only a decimal value from 1 to 255 counts; for example "148" becomes "94", while
                // "0" or "300" gives empty.
                return int.TryParse(val.ToString().Trim(), System.Globalization.NumberStyles.Integer,
                                    System.Globalization.CultureInfo.InvariantCulture, out int c) && c > 0 && c < 256
                    ? c.ToString("X2", System.Globalization.CultureInfo.InvariantCulture) : "";
            }
            catch (Exception ex)
            {
                Log.Warn($"CI-V default of model {m}: {ex.Message}");
                return "";
            }
            finally
            {
                // The handle from rig_init is freed on every path, including the early returns and
                // a thrown exception.
                if (rig != IntPtr.Zero) HamlibNative.rig_cleanup(rig);
            }
        });
    }
    static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> _civDefaults = new();

    /// <summary>
    /// Out-of-range timings are clamped rather than rejected: a stored poll_ms of 100 loads as 250,
    /// and a tx_tail_ms of 5000 as 3000. The other fields are taken as stored.
    /// </summary>
    public static RigConfig Load(AppSettings s) => new()
    {
        Model = s.GetInt("radio", "model", NoRig),
        Port = s.Get("radio", "port", ""),
        Baud = s.GetInt("radio", "baud", 9600),
        DataBits = s.Get("radio", "data_bits", "Default"),
        StopBits = s.Get("radio", "stop_bits", "Default"),
        Handshake = s.Get("radio", "handshake", "Default"),
        Dtr = s.Get("radio", "dtr", "Default"),
        Rts = s.Get("radio", "rts", "Default"),
        CivAddress = s.Get("radio", "civ_address", ""),
        Ptt = s.Get("radio", "ptt", "VOX"),
        PttPort = s.Get("radio", "ptt_port", ""),
        RigMode = s.Get("radio", "rig_mode", "Data"),
        PollMs = Math.Clamp(s.GetInt("radio", "poll_ms", 1000), 250, 10000),
        TxDelayMs = Math.Clamp(s.GetInt("radio", "tx_delay_ms", 120), 0, 1000),
        TxTailMs = Math.Clamp(s.GetInt("radio", "tx_tail_ms", 300), 0, 3000),
    };

    /// <summary>
    /// Keys here must match those read in Load, or a saved value comes back as its default.
    /// </summary>
    public void Save(AppSettings s)
    {
        s.Set("radio", "model", Model);
        s.Set("radio", "port", Port);
        s.Set("radio", "baud", Baud);
        s.Set("radio", "data_bits", DataBits);
        s.Set("radio", "stop_bits", StopBits);
        s.Set("radio", "handshake", Handshake);
        s.Set("radio", "dtr", Dtr);
        s.Set("radio", "rts", Rts);
        s.Set("radio", "civ_address", CivAddress);
        s.Set("radio", "ptt", Ptt);
        s.Set("radio", "ptt_port", PttPort);
        s.Set("radio", "rig_mode", RigMode);
        s.Set("radio", "poll_ms", PollMs);
        s.Set("radio", "tx_delay_ms", TxDelayMs);
        s.Set("radio", "tx_tail_ms", TxTailMs);
    }

    /// Hamlib is only needed for CAT control or for keying PTT on a serial
    /// line's RTS or DTR.
    public bool NeedsHamlib => Model != NoRig || Ptt is "RTS" or "DTR";

    /// PTT keyed by the program (CAT, RTS or DTR) rather than by the rig's VOX.
    public bool UsePtt => Ptt is "CAT" or "RTS" or "DTR";
}
