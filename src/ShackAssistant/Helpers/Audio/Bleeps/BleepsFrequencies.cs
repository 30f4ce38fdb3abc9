using System.Collections.Generic;
using System;
using System.Globalization;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// Calling/beacon frequencies in MHz and amateur band limits.
/// </summary>
public static class BleepsFrequencies
{
    /// <summary>
    /// MHz is in megahertz, while BandOf and FormatDial take hertz.
    /// </summary>
    public sealed record Entry(string Band, double MHz, string Note)
    {
        /// <summary>As the band list shows it.</summary>
        public override string ToString() => $"{Band,-5} {FormatMHz(MHz)}  {Note}";
    }

    /// <summary>Calling and beacon frequencies.</summary>
    public static readonly IReadOnlyList<Entry> All = new Entry[]
    {
        new("80m",   3.570,    "digimodes, under FT8"),
        new("60m",   5.360,    "all-mode, above FT8"),
        new("40m",   7.051,    "digimodes, above FT4"),
        new("30m",   10.143,   "digimodes, above FT4"),
        new("20m",   14.071,   "digimodes, under FT8"),
        new("17m",   18.097,   "digimodes, under FT8"),
        new("15m",   21.071,   "digimodes, under FT8"),
        new("12m",   24.926,   "digimodes, above FT4/JS8"),
        new("10m",   28.071,   "digimodes, under FT8"),
        new("6m",    50.385,   "MGM, above meteor scatter"),
        new("4m",    70.270,   "MGM centre of activity"),
        new("2m",   144.605,   "data centre of activity"),
        new("70cm", 432.090,   "MGM, under SSB"),
        new("13cm",2400.060,   "QO-100 uplink; downlink 10489.560 (digimodes 540-580)"),
    };

    /// <summary>Amateur band limits in MHz.</summary>
    public static readonly (string Band, double LoMHz, double HiMHz)[] Bands =
    {
        ("2200m",  0.1357,  0.1378),
        ("630m",   0.4720,  0.4790),
        ("160m",   1.8000,  2.0000),
        ("80m",    3.5000,  4.0000),
        ("60m",    5.0600,  5.4500),
        ("40m",    7.0000,  7.3000),
        ("30m",   10.1000, 10.1500),
        ("20m",   14.0000, 14.3500),
        ("17m",   18.0680, 18.1680),
        ("15m",   21.0000, 21.4500),
        ("12m",   24.8900, 24.9900),
        ("10m",   28.0000, 29.7000),
        ("6m",    50.0000, 54.0000),
        ("4m",    70.0000, 71.0000),
        ("2m",   144.0000,148.0000),
        ("1.25m",222.0000,225.0000),
        ("70cm",  420.0000, 450.0000),
        ("23cm", 1240.0000,1300.0000),
        ("13cm", 2300.0000,2450.0000),
        ("9cm",  3300.0000,3500.0000),
        ("6cm",  5650.0000,5925.0000),
        ("3cm", 10000.0000,10500.0000),
    };

    /// <summary>Band name for a frequency, for labelling a search lead.</summary>
    public static string BandOf(double hz)
    {
        // For example, 14076000 Hz becomes 14.076 MHz.
        double mhz = hz / 1e6;
        foreach (var (band, lo, hi) in Bands)
            if (mhz >= lo && mhz <= hi) return band;
        // A frequency outside every listed band yields an empty string.
        return "";
    }

    /// <summary>hz as the transceiver displays it: 14.076 525.</summary>
    public static string FormatDial(double hz)
    {
        // The value is rounded to whole hertz first, so 14076525.4 gives 14076525.
        long v = (long)Math.Round(hz);
        // For example, 14076525 splits into mhz 14, khz 76 (printed as 076) and rest 525.
        long mhz = v / 1000000, khz = (v % 1000000) / 1000, rest = v % 1000;
        // The invariant culture keeps '.' as the separator whatever the user's locale.
        return string.Create(CultureInfo.InvariantCulture, $"{mhz}.{khz:000} {rest:000}");
    }

    /// <summary>MHz as typed and shown: 14.071, or 10.1435 where the kHz have a fraction.</summary>
    public static string FormatMHz(double mhz) => mhz.ToString("0.000###", CultureInfo.InvariantCulture);

    /// <summary>A frequency typed in MHz, with a point or a comma; false for anything else.</summary>
    public static bool TryParseMHz(string text, out double mhz)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out mhz) && mhz > 0;

    /// <summary>Sort key of a band, lowest frequency first; bands not in the table go last.</summary>
    public static int Order(string band)
    {
        int i = Array.FindIndex(Bands, b => b.Band.Equals(band, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? int.MaxValue : i;
    }
}
