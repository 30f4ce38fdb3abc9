using System;
using System.Linq;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// One symbol-rate mode: samples per symbol, the start and end Costas words and the
/// interleaver shape. Tone spacing equals the symbol rate, so a faster mode is also wider.
/// </summary>
public sealed record BleepsSpeed(
    string Name,
    int SamplesPerSymbol,
    int[] Costas,
    int[] CostasEnd,
    int IlBranches,
    int IlStep,
    char Tag
)
{
    /// <summary>About 20.83 bd over about 83.33 Hz.</summary>
    public static readonly BleepsSpeed Normal =
        new( "Normal", BleepsCode.SamplesPerSymbol, new[] { 0, 2, 3, 1 }, new[] { 1, 3, 2, 0 }, 8, 2, 'N' );

    /// <summary>About 41.67 bd over about 166.67 Hz, with other Costas words.</summary>
    public static readonly BleepsSpeed Fast =
        new( "Fast", BleepsCode.SamplesPerSymbol / 2, new[] { 0, 3, 1, 2 }, new[] { 2, 1, 3, 0 }, 8, 4, 'F' );

    /// <summary>
    /// ByName searches only this list, comparing Name without regard to case. Record equality
    /// compares the Costas arrays by reference, so a speed built with new arrays of the same
    /// contents never equals Normal or Fast.
    /// </summary>
    public static readonly BleepsSpeed[] All = { Normal, Fast };

    /// <summary>Name → speed, case-insensitive. Normal for anything it does not recognize.</summary>
    public static BleepsSpeed ByName(string n) =>
        All.FirstOrDefault( s => s.Name.Equals( n, StringComparison.OrdinalIgnoreCase ) ) ?? Normal;

    /// <summary>Symbols per second.</summary>
    public double Baud => (double)BleepsCode.SampleRate / SamplesPerSymbol;

    /// <summary>Tone spacing, Hz. Equal to <see cref="Baud"/>.</summary>
    public double ToneSpacing => Baud;

    /// <summary>The whole burst, Hz.</summary>
    public double WidthHz => 4 * ToneSpacing;

    /// <summary>Burst center relative to the lowest tone, Hz.</summary>
    public double CenterOffset => 1.5 * ToneSpacing;
}
