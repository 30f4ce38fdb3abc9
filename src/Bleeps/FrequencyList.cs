using System.Globalization;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace Bleeps;

/// <summary>
/// The user's frequency list, kept in the settings folder as one "band TAB MHz TAB note" line per
/// entry; without that file, the built-in calling frequencies.
/// </summary>
public static class FrequencyList
{
    static string FilePath => Path.Combine(AppSettings.Folder, "frequencies.txt");

    public static List<BleepsFrequencies.Entry> Load()
    {
        if (!File.Exists(FilePath)) return BleepsFrequencies.All.ToList();
        var list = new List<BleepsFrequencies.Entry>();
        foreach (string line in File.ReadAllLines(FilePath))
        {
            string[] f = line.Split(new[] { '\t' }, 3);
            // A line without a band and a readable MHz is skipped rather than failing the whole list.
            if (f.Length >= 2 && f[0].Trim().Length > 0 &&
                double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double mhz))
                list.Add(new BleepsFrequencies.Entry(f[0].Trim(), mhz, f.Length > 2 ? f[2] : ""));
        }
        return list;
    }

    public static void Save(List<BleepsFrequencies.Entry> list)
    {
        Directory.CreateDirectory(AppSettings.Folder);
        // A tab or line break inside a note would split the line, so they become spaces.
        File.WriteAllLines(FilePath, list.Select(e => e.Band + "\t" + e.MHz.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                                                      e.Note.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
    }
}
