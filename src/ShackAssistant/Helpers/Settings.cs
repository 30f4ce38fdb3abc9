/*
 * Keeps the program's settings as an INI file under the roaming application data folder, in the
 * subfolder Bleeps.Instance names, and also sets the program's theme and window icon. AppSettings
 * reads the whole file once in its constructor into case-insensitive nested dictionaries; typed
 * getters parse with the invariant culture, and Set records a change only when a value actually
 * differs. Save rewrites the whole file, sorted, through a temporary file. AppTheme converts a
 * theme name to a colour mode once at start, and UITheme loads the embedded icon on first use and
 * gives it to forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ShackAssistant.Helpers
{
    /// <summary>A small INI file: named sections of name = value.</summary>
    public class AppSettings
    {
        /// <summary>
        /// Recomputed on every access; nothing here caches the path.
        /// </summary>
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Bleeps.Instance.FolderName);
        public static string ConfigFile => Path.Combine(Folder, "bleeps.ini");

        /// <summary>
        /// Set only when a value actually changes, and cleared by Save; set again when saving fails.
        /// </summary>
        public bool Dirty { get; private set; }

        /// <summary>
        /// Both section and key lookups ignore case, so "[Radio]" and "[radio]" merge into one
        /// section, and a key repeated later in the file overwrites the earlier value.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, string>> _data =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        readonly object _lock = new object();

        /// <summary>
        /// A missing file yields empty settings, and Load swallows read errors, so an unreadable
        /// file behaves like a missing one.
        /// </summary>
        public AppSettings() => Load();

        /// <summary>
        /// Takes no lock, because it runs only from the constructor, before the instance can be
        /// shared.
        /// </summary>
        void Load()
        {
            try
            {
                if (!File.Exists(ConfigFile)) return;
                // Keys that appear before any section header are stored under the empty section
                // name.
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFile, Encoding.UTF8))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
                    // The header is trimmed inside the brackets, so "[ Radio ]" becomes section
                    // "Radio".
                    if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
                    else
                    {
                        int eq = line.IndexOf('=');
                        // Requiring eq > 0 skips lines that start with '='; the line splits at the
                        // first '=', so "Port = COM3 = x" gives key "Port" with value "COM3 = x".
                        if (eq > 0) Sec(section)[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the section on demand; callers either hold _lock (Set, Save) or run in Load.
        /// </summary>
        Dictionary<string, string> Sec(string s)
        {
            if (!_data.TryGetValue(s, out var d)) _data[s] = d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            return d;
        }

        /// <summary>
        /// Unlike Sec, this only reads, so asking for a missing section never creates it.
        /// </summary>
        public string Get(string section, string key, string defaultValue = "")
        {
            lock (_lock)
                return _data.TryGetValue(section, out var d) && d.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public bool GetBool(string section, string key, bool defaultValue = false)
        {
            string s = Get(section, key, "");
            // An empty or missing value returns the default; any other text is true only for
            // "true", "yes" (any case) or "1", so "no" or "2" gives false rather than the default.
            if (s.Length == 0) return defaultValue;
            return s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1" || s.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For example, "1.5" or an empty value returns defaultValue; surrounding spaces are
        /// accepted.
        /// </summary>
        public int GetInt(string section, string key, int defaultValue = 0)
            => int.TryParse(Get(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;

        /// <summary>
        /// NumberStyles.Float allows no group separators, so "3,5" returns the default, while "3.5"
        /// or "1e3" parse.
        /// </summary>
        public double GetDouble(string section, string key, double defaultValue = 0)
            => double.TryParse(Get(section, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : defaultValue;

        public void Set(string section, string key, string value)
        {
            // Line breaks become spaces so a value always stays on one line when saved; for
            // example, "a\r\nb" is stored as "a  b".
            value = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            lock (_lock)
            {
                var d = Sec(section);
                // Storing an identical value leaves Dirty unchanged, so callers can use Dirty to
                // decide whether a save is needed.
                if (d.TryGetValue(key, out string cur) && cur == value) return;
                d[key] = value;
                Dirty = true;
            }
        }

        public void Set(string section, string key, bool value) => Set(section, key, value ? "True" : "False");
        public void Set(string section, string key, int value) => Set(section, key, value.ToString(CultureInfo.InvariantCulture));
        /// <summary>
        /// The "R" format round-trips, so GetDouble reads back exactly the stored double.
        /// </summary>
        public void Set(string section, string key, double value) => Set(section, key, value.ToString("R", CultureInfo.InvariantCulture));

        /// <summary>
        /// Writes even when Dirty is false; comment lines that Load skipped are not kept, so the
        /// file holds only sections and keys.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var sb = new StringBuilder();
                lock (_lock)
                {
                    foreach (var sec in _data.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        sb.Append('[').Append(sec.Key).AppendLine("]");
                        foreach (var kv in sec.Value.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) sb.Append(kv.Key).Append(" = ").AppendLine(kv.Value);
                        sb.AppendLine();
                    }
                    // Cleared while the text is built under the lock; the catch sets it back to
                    // true if writing or moving fails.
                    Dirty = false;
                }
                // The text goes to a temporary file first, and File.Move with overwrite then
                // replaces the settings file in one step instead of truncating it in place.
                string tmp = ConfigFile + ".tmp";
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                File.Move(tmp, ConfigFile, true);
            }
            catch (Exception ex) { Dirty = true; Bleeps.Log.Warn("Saving the settings: " + ex.Message); }
        }
    }

    /// <summary>
    /// The program's windowing theme — System (the Windows setting), Light, or
    /// Dark — applied process-wide with Application.SetColorMode once, before
    /// anything runs. Window colours come from SystemColors. Changing the theme
    /// takes effect on the next start.
    /// </summary>
    public static class AppTheme
    {
        /// <summary>
        /// ApplyAtStart compares these names ignoring case; any other text selects the System mode.
        /// </summary>
        public static readonly string[] Choices = { "System", "Light", "Dark" };

        public static void ApplyAtStart(string choice)
        {
            SystemColorMode mode = choice.Equals("Dark", StringComparison.OrdinalIgnoreCase) ? SystemColorMode.Dark
                : choice.Equals("Light", StringComparison.OrdinalIgnoreCase) ? SystemColorMode.Classic   // the only 'light' .NET offers
                : SystemColorMode.System;
            // A failure is logged instead of thrown, so startup carries on with the default colour
            // mode.
            try { Application.SetColorMode(mode); }
            catch (Exception ex) { Bleeps.Log.Warn("Colour mode: " + ex.Message); }
        }

        /// <summary>The effective mode as finally resolved (System reads the OS setting).</summary>
        public static bool IsDark => Application.IsDarkModeEnabled;

        /// <summary>Editable-field background: the theme's Window colour.</summary>
        public static System.Drawing.Color Field => System.Drawing.SystemColors.Window;
        /// <summary>Button / strip background: the theme's Control colour.</summary>
        public static System.Drawing.Color Face => System.Drawing.SystemColors.Control;
    }

    /// <summary>The shared window icon: the program logo, if embedded.</summary>
    public static class UITheme
    {
        static System.Drawing.Icon _icon;
        /// <summary>
        /// Set before the load is attempted, so a missing or unreadable resource is tried only
        /// once, and AppIcon keeps returning null after that.
        /// </summary>
        static bool _tried;

        public static System.Drawing.Icon AppIcon
        {
            get
            {
                if (_tried) return _icon;
                _tried = true;
                try
                {
                    // The manifest resource name must match "Bleeps.ico" exactly;
                    // GetManifestResourceStream returns null when it does not, leaving no icon.
                    using var s = typeof(UITheme).Assembly.GetManifestResourceStream("Bleeps.ico");
                    if (s != null) _icon = new System.Drawing.Icon(s);
                }
                catch { }
                return _icon;
            }
        }

        /// <summary>Give a form the program icon (call at construction).</summary>
        public static void Apply(Control c)
        {
            // Controls that are not forms, or a missing icon, leave the control unchanged, so the
            // form keeps its default icon.
            if (c is Form f && AppIcon != null) f.Icon = AppIcon;
        }
    }
}
