/*
 * Loads the native Hamlib library from a folder chosen at startup and exposes its C functions
 * through P/Invoke. The folder is found once, when the class initialises: the "hamlib" folder
 * beside the program wins, and otherwise the copy with the higher file version among the common
 * and local application data folders. A DLL import resolver registered in the static constructor
 * then loads the DLL from that folder instead of from the normal search path. Radio handles come
 * from rig_init, which first enumerates every backend so that rig_load_all_backends runs before
 * any rig is created. The enumeration fills a cached, sorted RigModels list, which falls back to a
 * fixed table when the DLL is missing or cannot be listed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ShackAssistant.Helpers
{
    /// <summary>
    /// ToString returns only Name, so list controls that show entries through ToString display the
    /// rig name rather than the record's full text.
    /// </summary>
    public record RigEntry(int Model, string Name) { public override string ToString() => Name; }

    /// <summary>
    /// Native interface to libhamlib-4, the open-source Hamlib library compiled
    /// for Windows. The DLL and its backends sit in a "hamlib" folder next to
    /// the program, or under the common or local application data folder.
    ///
    /// Because the app targets .NET (not .NET Framework), this is a PInvoke
    /// layer over the C API — rig_set_freq, rig_set_mode, rig_set_ptt and
    /// friends.
    /// </summary>
    public static class HamlibNative
    {
        /// <summary>
        /// Static field initialisers run before the static constructor body, so this folder (and
        /// the lock and fallback table below) are already set when the resolver is registered and
        /// first called.
        /// </summary>
        public static readonly string HamlibFolder = LocateFolder();

        /// <summary>
        /// The name has no extension; the resolver compares the requested library name against this
        /// exact string, and the path helpers append ".dll" themselves.
        /// </summary>
        const string Dll = "libhamlib-4";

        /// <summary>
        /// Used only in Resolve, so that DLLs the Hamlib library depends on can be found in the
        /// same folder.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        // VFOs and return codes from Hamlib's rig.h.
        public const int RIG_VFO_A = 1 << 0;
        public const int RIG_VFO_B = 1 << 1;
        /// <summary>
        /// These are bit flags; a VFO argument takes one of them, and RIG_VFO_CURR means whichever
        /// VFO the radio is using now.
        /// </summary>
        public const int RIG_VFO_CURR = 1 << 29;
        public const int RIG_OK = 0;
        /// <summary>
        /// Besides naming models for callers, IDs 1, 2 and 4 also decide which entries
        /// LoadRigModels sorts to the end of the list instead of among the real rigs.
        /// </summary>
        public const int ModelDummy = 1;
        public const int ModelNetRigCtl = 2;

        // Hamlib's RIG_PASSBAND_NOCHANGE: the width argument of rig_set_mode
        // that means "switch mode but keep the current bandwidth". Passing 0
        // instead would ask the radio for a 0 Hz filter.
        public const int RIG_PASSBAND_NOCHANGE = -1;

        // Hamlib's RIG_MODE_* bits, in the order RigControl.ModeName lists them.
        public const ulong RIG_MODE_USB = 1UL << 2;
        public const ulong RIG_MODE_PKTUSB = 1UL << 11;

        // The rig_get_func 'func' bit for satellite mode.
        public const ulong RIG_FUNC_SATMODE = 1UL << 26;

        // Hamlib's "command rejected" return code.
        public const int RIG_ERJCTED = -9;
        /// <summary>
        /// Returns a pointer to a string owned by the library; VersionString copies it and never
        /// frees it.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr rig_version();

        /// <summary>
        /// Kept private; callers use the public rig_init wrapper, which loads the backends first
        /// and serialises the call with enumeration.
        /// </summary>
        [DllImport(Dll, EntryPoint = "rig_init", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr rig_init_native(int rig_model);

        /// <summary>
        /// Hamlib's usual order for a handle is rig_init, rig_open, then later rig_close and
        /// rig_cleanup; these wrappers pass the handle through without tracking that order.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_open(IntPtr rig);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_close(IntPtr rig);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_cleanup(IntPtr rig);

        /// <summary>
        /// Frequencies are doubles in hertz, as Hamlib's freq_t is.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_freq(IntPtr rig, int vfo, double freq);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_freq(IntPtr rig, int vfo, out double freq);

        /// <summary>
        /// mode is a 64-bit bit mask such as RIG_MODE_USB; width may be RIG_PASSBAND_NOCHANGE to
        /// keep the current filter.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_mode(IntPtr rig, int vfo, ulong mode, int width);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_mode(IntPtr rig, int vfo, out ulong mode, out int width);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_ptt(IntPtr rig, int vfo, int ptt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_ptt(IntPtr rig, int vfo, out int ptt);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_vfo(IntPtr rig, out int vfo);

        /// <summary>
        /// func selects a single function bit, for example RIG_FUNC_SATMODE, and status receives
        /// that function's on or off state.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_get_func(IntPtr rig, int vfo, ulong func, out int status);

        // Configuration tokens, cache timing and raw command access.
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int rig_get_conf2(IntPtr rig, int token, StringBuilder val, int valLen);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_token_lookup(IntPtr rig,
            [MarshalAs(UnmanagedType.LPStr)] string name);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_conf(IntPtr rig, int token,
            [MarshalAs(UnmanagedType.LPStr)] string val);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void rig_set_cache_timeout_ms(IntPtr rig, int hctype, int ms);
        /// <summary>
        /// Raw bytes go to the radio as given; the reply is written into the caller's buffer, up to
        /// replyLen bytes.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_send_raw(IntPtr rig, byte[] send, int sendLen,
            byte[] reply, int replyLen, byte[] term);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_stop_voice_mem(IntPtr rig, int vfo);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_split_vfo(IntPtr rig, int rxVfo, int split, int txVfo);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rig_set_split_freq(IntPtr rig, int vfo, double txFreq);

        /// <summary>
        /// Called once, from LoadRigModels, before the model list is walked.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int rig_load_all_backends();

        // Walks the model list. The callback gets (uint model_id, void* data);
        // the manufacturer and model names come from the caps, so the list is
        // built from the DLL itself.
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern int rig_list_foreach_model(RigListCallback cfunc, IntPtr data);

        /// <summary>
        /// The numeric selectors passed here and to rig_get_caps_cptr are used as literal values in
        /// LoadRigModels.
        /// </summary>
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern ulong rig_get_caps_int(uint rigModel, int caps);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr rig_get_caps_cptr(uint rigModel, int caps);

        /// <summary>
        /// Marshalled as a Cdecl function pointer; the delegate instance must stay reachable while
        /// native code can still call it, which is why LoadRigModels calls GC.KeepAlive.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate int RigListCallback(uint rigModel, IntPtr data);

        /// <summary>
        /// If neither application data folder holds the DLL, NewerOf returns the common application
        /// data path, and IsAvailable then reports false.
        /// </summary>
        static string LocateFolder()
        {
            string beside = Path.Combine(AppContext.BaseDirectory, "hamlib");
            if (File.Exists(Path.Combine(beside, Dll + ".dll"))) return beside;
            // Otherwise whichever of the common and local application data
            // copies carries the newer file version wins.
            string pd = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "ShackAssistant", "hamlib");
            string ad = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "ShackAssistant", "hamlib");
            return NewerOf(pd, ad);
        }

        static string NewerOf(string a, string b)
        {
            var va = FileVersionOf(a); var vb = FileVersionOf(b);
            if (vb == null) return a;
            if (va == null) return b;
            return vb > va ? b : a;
        }

        // FileVersionInfo reports -1 for a missing field; Version wants >= 0.
        static Version FileVersionOf(string folder)
        {
            try
            {
                string dll = Path.Combine(folder, Dll + ".dll");
                // Returning null for a missing DLL lets NewerOf treat that folder as empty rather
                // than comparing against a zero version.
                if (!File.Exists(dll)) return null;
                var v = FileVersionInfo.GetVersionInfo(dll);
                return new Version(Math.Max(v.FileMajorPart, 0), Math.Max(v.FileMinorPart, 0),
                    Math.Max(v.FileBuildPart, 0), Math.Max(v.FilePrivatePart, 0));
            }
            catch { return null; }
        }

        /// <summary>
        /// Checks only that the file exists and never loads it; VersionString and LoadRigModels
        /// test this first so that they do not call into a missing library.
        /// </summary>
        public static bool IsAvailable =>
            File.Exists(Path.Combine(HamlibFolder, Dll + ".dll"));

        /// <summary>
        /// A static constructor runs before the first static member is used, so the resolver is in
        /// place before any Hamlib P/Invoke call; requests for other library names get IntPtr.Zero,
        /// which leaves them to the runtime's default search.
        /// </summary>
        static HamlibNative()
        {
            // Load the DLL from the folder found above, not from the search path.
            NativeLibrary.SetDllImportResolver(typeof(HamlibNative).Assembly,
                (name, _, _) => name == Dll ? Resolve() : IntPtr.Zero);
        }

        /// <summary>
        /// Returning IntPtr.Zero for a missing file hands the lookup back to the runtime's default
        /// search; NativeLibrary.Load throws if the file exists but cannot be loaded.
        /// </summary>
        static IntPtr Resolve()
        {
            string full = Path.Combine(HamlibFolder, Dll + ".dll");
            if (!File.Exists(full)) return IntPtr.Zero;
            // Must come before the load, so that the library's own dependencies resolve from the
            // same folder while it is being loaded.
            SetDllDirectory(HamlibFolder);   // back ends and their driver DLLs
            return NativeLibrary.Load(full);
        }

        /// <summary>Full path of the bundled DLL (as found, whichever folder).</summary>
        public static string DllPath =>
            Path.Combine(HamlibFolder, Dll + ".dll");

        /// <summary>e.g. "Hamlib 4.7.1" — what rig_version() reports.</summary>
        public static string VersionString()
        {
            // An empty string means no DLL was found, which callers can tell apart from "unknown",
            // returned when the DLL exists but neither version source gave text.
            if (!IsAvailable) return "";
            try
            {
                IntPtr p = rig_version();
                string s = p != IntPtr.Zero ? Marshal.PtrToStringAnsi(p) : null;
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }
            try
            {
                // Fall back to the file's version.
                string v = FileVersionInfo.GetVersionInfo(DllPath).FileVersion;
                // For example, a file version of "4.7.1" becomes "Hamlib 4.7.1", matching the
                // shape of the native answer.
                if (!string.IsNullOrWhiteSpace(v)) return "Hamlib " + v.Trim();
            }
            catch { }
            return "unknown";
        }

        /// <summary>
        /// Reading RigModels forces the one-time enumeration, which runs rig_load_all_backends;
        /// taking the same lock keeps rig_init from running while another thread is still
        /// enumerating.
        /// </summary>
        public static IntPtr rig_init(int rig_model)
        {
            _ = RigModels;   // load_all_backends first
            lock (_rigModelsLock) return rig_init_native(rig_model);
        }

        /// <summary>
        /// Maps Hamlib's negative return codes to text, so -9 (RIG_ERJCTED) gives "command rejected
        /// by the radio"; any other value, including 0, positive codes or codes below -22, gives
        /// "Hamlib error &lt;code&gt;".
        /// </summary>
        public static string ErrorText(int code)
        {
            switch (code)
            {
                case -1: return "invalid parameter";
                case -2: return "invalid configuration";
                case -3: return "out of memory";
                case -4: return "not implemented";
                case -5: return "communication timed out";
                case -6: return "IO error (port busy or gone?)";
                case -7: return "internal Hamlib error";
                case -8: return "protocol error";
                case -9: return "command rejected by the radio";
                case -10: return "answer truncated";
                case -11: return "function not available";
                case -12: return "VFO not targetable";
                case -13: return "bus error (CI-V collision)";
                case -14: return "bus busy";
                case -15: return "invalid argument";
                case -16: return "invalid VFO";
                case -17: return "argument out of domain";
                case -18: return "function deprecated";
                case -19: return "security error";
                case -20: return "the radio is switched off";
                case -21: return "limit exceeded";
                case -22: return "port in use by another program (access denied)";
                default: return $"Hamlib error {code}";
            }
        }

        /// <summary>
        /// Null until the first RigModels read, then set once and reused for the life of the
        /// process.
        /// </summary>
        static RigEntry[] _rigModels;
        static readonly object _rigModelsLock = new();

        /// <summary>
        /// The rigs this DLL actually offers, enumerated from its own backend
        /// listing: "<manufacturer> <model>" -> model id.
        /// </summary>
        public static RigEntry[] RigModels
        {
            get
            {
                // This fast path reads without locking once the list exists; the second check
                // under the lock makes sure only the first thread to arrive runs LoadRigModels.
                if (_rigModels != null) return _rigModels;
                lock (_rigModelsLock) return _rigModels ?? (_rigModels = LoadRigModels());
            }
        }

        static RigEntry[] LoadRigModels()
        {
            if (!IsAvailable) return FallbackRigModels;
            try
            {
                rig_load_all_backends();
                var list = new List<RigEntry>();
                // The callback returns 1 on every path, including after an exception, so a model
                // whose caps cannot be read is only skipped and the walk carries on.
                RigListCallback cb = (uint model, IntPtr _) =>
                {
                    try
                    {
                        // Only models whose value for caps selector 2 is 1, 2 or 9 are listed; any
                        // other value skips the model.
                        int status = (int)rig_get_caps_int(model, 2);
                        if (status != 1 && status != 2 && status != 9) return 1;
                        // PtrToStringAnsi returns null for a null pointer, and the ?? turns that
                        // into an empty string so the checks below work.
                        string mfg = Marshal.PtrToStringAnsi(rig_get_caps_cptr(model, 1)) ?? "";
                        string mdl = Marshal.PtrToStringAnsi(rig_get_caps_cptr(model, 2)) ?? "";
                        if (string.IsNullOrWhiteSpace(mdl)) return 1;
                        // The manufacturer is optional: a manufacturer "Icom" with model "IC-7300"
                        // gives "Icom IC-7300", while an empty manufacturer gives just the trimmed
                        // model name.
                        string name = string.IsNullOrWhiteSpace(mfg) ? mdl.Trim() : mfg.Trim() + " " + mdl.Trim();
                        list.Add(new RigEntry((int)model, name));
                    }
                    catch { }
                    return 1;   // nonzero: keep going
                };
                rig_list_foreach_model(cb, IntPtr.Zero);
                // Keeps the delegate reachable until rig_list_foreach_model has returned, so the
                // garbage collector cannot reclaim it while native code still calls it.
                GC.KeepAlive(cb);
                // The simulator and FLRig are always offered, even if the
                // enumeration missed them.
                foreach (var special in new[] { new RigEntry(ModelDummy, "Hamlib Dummy (no hardware)"),
                                                new RigEntry(4, "FLRig (FLRig CAT server)") })
                    if (!list.Any(r => r.Model == special.Model)) list.Add(special);
                // Real rigs by name first, then the dummy, network and FLRig options by ID.
                var all = list.Where(r => !(r.Model is ModelDummy or ModelNetRigCtl or 4))
                              .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                              .Concat(list.Where(r => r.Model is ModelDummy or ModelNetRigCtl or 4).OrderBy(r => r.Model))
                              .ToArray();
                // The result lists real rigs alphabetically, ignoring case, followed by models 1,
                // 2 (if enumerated) and 4 in ID order; any exception from loading the backends or
                // walking the list returns the fixed table instead.
                return all.Length > 0 ? all : FallbackRigModels;
            }
            catch { return FallbackRigModels; }
        }

        /// <summary>
        /// Unlike the enumerated list, this table is grouped by manufacturer, not sorted, and
        /// always includes the network proxy entry, ID 2.
        /// </summary>
        static readonly RigEntry[] FallbackRigModels = new[]
        {
            // The Hamlib IDs of common rigs, used when the DLL can't be enumerated.
            new RigEntry(3009, "Icom IC-706"), new RigEntry(3010, "Icom IC-706MkII"),
            new RigEntry(3011, "Icom IC-706MkIIG"), new RigEntry(3013, "Icom IC-718"),
            new RigEntry(3055, "Icom IC-703"), new RigEntry(3023, "Icom IC-746"),
            new RigEntry(3046, "Icom IC-746Pro"), new RigEntry(3027, "Icom IC-756Pro"),
            new RigEntry(3047, "Icom IC-756ProII"), new RigEntry(3057, "Icom IC-756ProIII"),
            new RigEntry(3044, "Icom IC-910H"), new RigEntry(3060, "Icom IC-7000"),
            new RigEntry(3070, "Icom IC-7100"), new RigEntry(3061, "Icom IC-7200"),
            new RigEntry(3073, "Icom IC-7300"), new RigEntry(3094, "Icom IC-7300 MK2"),
            new RigEntry(3067, "Icom IC-7410"), new RigEntry(3063, "Icom IC-7600"),
            new RigEntry(3078, "Icom IC-7610"), new RigEntry(3062, "Icom IC-7700"),
            new RigEntry(3056, "Icom IC-7800"), new RigEntry(3092, "Icom IC-7760"),
            new RigEntry(3085, "Icom IC-705"), new RigEntry(3090, "Icom IC-905"),
            new RigEntry(3068, "Icom IC-9100"), new RigEntry(3081, "Icom IC-9700"),
            new RigEntry(3079, "Icom IC-R8600"),
            new RigEntry(1021, "Yaesu FT-100(D)"), new RigEntry(1027, "Yaesu FT-450"),
            new RigEntry(1046, "Yaesu FT-450D"), new RigEntry(1020, "Yaesu FT-817(ND)"),
            new RigEntry(1041, "Yaesu FT-818(ND)"), new RigEntry(1001, "Yaesu FT-847"),
            new RigEntry(1011, "Yaesu FT-840"), new RigEntry(1015, "Yaesu FT-890"),
            new RigEntry(1022, "Yaesu FT-857(D)"), new RigEntry(1036, "Yaesu FT-891"),
            new RigEntry(1023, "Yaesu FT-897(D)"), new RigEntry(1013, "Yaesu FT-900"),
            new RigEntry(1014, "Yaesu FT-920"), new RigEntry(1028, "Yaesu FT-950"),
            new RigEntry(1016, "Yaesu FT-990"), new RigEntry(1035, "Yaesu FT-991(A)"),
            new RigEntry(1029, "Yaesu FT-2000"), new RigEntry(1049, "Yaesu FT-710"),
            new RigEntry(1030, "Yaesu FT-9000"), new RigEntry(1003, "Yaesu FT-1000D"),
            new RigEntry(1024, "Yaesu FT-1000MP"), new RigEntry(1004, "Yaesu FT-1000MP MkV"),
            new RigEntry(1034, "Yaesu FTDX-1200"), new RigEntry(1037, "Yaesu FTDX-3000"),
            new RigEntry(1032, "Yaesu FTDX-5000"), new RigEntry(1042, "Yaesu FTDX-10"),
            new RigEntry(1040, "Yaesu FTDX-101D"), new RigEntry(1044, "Yaesu FTDX-101MP"),
            new RigEntry(2001, "Kenwood TS-50S"), new RigEntry(2002, "Kenwood TS-440S"),
            new RigEntry(2003, "Kenwood TS-450S"), new RigEntry(2004, "Kenwood TS-570D"),
            new RigEntry(2016, "Kenwood TS-570S"), new RigEntry(2005, "Kenwood TS-690S"),
            new RigEntry(2009, "Kenwood TS-850"), new RigEntry(2010, "Kenwood TS-870S"),
            new RigEntry(2011, "Kenwood TS-940S"), new RigEntry(2013, "Kenwood TS-950SDX"),
            new RigEntry(2014, "Kenwood TS-2000"), new RigEntry(2028, "Kenwood TS-480"),
            new RigEntry(2031, "Kenwood TS-590S"), new RigEntry(2037, "Kenwood TS-590SG"),
            new RigEntry(2039, "Kenwood TS-990S"), new RigEntry(2041, "Kenwood TS-890S"),
            new RigEntry(2021, "Elecraft K2"), new RigEntry(2029, "Elecraft K3"),
            new RigEntry(2043, "Elecraft K3S"), new RigEntry(2047, "Elecraft K4"),
            new RigEntry(2044, "Elecraft KX2"), new RigEntry(2045, "Elecraft KX3"),
            new RigEntry(1, "Hamlib Dummy (no hardware)"),
            new RigEntry(4, "FLRig (FLRig CAT server)"),
            new RigEntry(2, "Network rig (rigctld proxy)"),
            new RigEntry(2048, "PowerSDR / HPSDR"),
            new RigEntry(2054, "Thetis / Apache Labs ANAN"),
            new RigEntry(2055, "TruSDX"),
            new RigEntry(2050, "Lab599 TX-500"),
        };
    }
}
