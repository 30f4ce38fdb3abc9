/*
 * Turns a tone sequence into 48 kHz audio and offers a one-shot receive. Pulse gives a
 * Gaussian-smoothed one-symbol frequency pulse, PulseTable samples it once per symbol length, and
 * Frequencies sums shifted copies into a per-sample frequency track. ModulateIq integrates that
 * track into phase and ramps both ends, and Modulate returns its in-phase part. Receive runs a
 * BleepsDecoder once over audio held in full and returns its estimates.
 */
namespace ShackAssistant.Helpers.Audio.Bleeps;

using System.Collections.Concurrent;

/// <summary>
/// Four-tone continuous-phase FSK whose tone changes are smoothed by a Gaussian pulse.
/// Builds the transmitted audio and offers a one-shot receive over audio already held.
/// </summary>
public static class BleepsModem
{
    public const int N = 2304;
    public const double Bt = 1.0;    // Pulse bandwidth-time product
    /// <summary>
    /// Fraction of a Gaussian with the given bandwidth-time product that falls within [t - 0.5, t +
    /// 0.5] symbols; copies one symbol apart sum to 1, so a held tone keeps its exact frequency.
    /// </summary>
    public static double Pulse(double t) => 0.5
        * (Erf(Math.PI * Math.Sqrt(2 / Math.Log(2)) * Bt * (t + 0.5)) - Erf(Math.PI * Math.Sqrt(2 / Math.Log(2)) * Bt * (t - 0.5)));
    // Abramowitz & Stegun 7.1.26 polynomial (max error 1.5e-7)
    public static double Erf(double x)
    {
        // Computed for |x| with the sign restored, since erf is odd; Math.Sign(0) = 0 gives erf(0)
        // = 0.
        double s = Math.Sign(x);
        x = Math.Abs(x);
        double a = 1 / (1 + 0.3275911 * x);
        double y = 1 - (((((1.061405429 * a - 1.453152027) * a) + 1.421413741) * a - 0.284496736) * a + 0.254829592) * a * Math.Exp(-x * x);
        return s * y;
    }
    // Value at the sub-sample time (i + 0.5) / n - 1.5, i in [0, 3n), memoised per symbol length
    private static readonly ConcurrentDictionary<int, double[]> _pulses = new();
    /// <summary>
    /// Three symbols of the pulse, t in [-1.5, 1.5); outside that range it is taken as zero.
    /// </summary>
    private static double[] PulseTable(int n) => _pulses.GetOrAdd(n, k =>
    {
        double[] p = new double[3 * k];
        for (int i = 0; i < p.Length; ++i) p[i] = Pulse((i + 0.5) / k - 1.5);
        return p;
    });
    // Instantaneous frequency per sample: each symbol's tone spread by the pulse; beyond either end the edge tone repeats
    public static double[] Frequencies(IReadOnlyList<int> tones, double f0) => Frequencies(tones, f0, BleepsSpeed.Normal);
    public static double[] Frequencies(IReadOnlyList<int> tones, double f0, BleepsSpeed sp)
    {
        int s = sp.SamplesPerSymbol;
        double[] p = PulseTable(s);
        int n = tones.Count;
        // One extra symbol: sample times run from half a symbol before symbol 0 to half a symbol
        // after the last, leaving room for the end ramps.
        int len = (n + 1) * s;
        double[] freq = new double[len];
        for (int i = 0; i < len; ++i)
        {
            // Time in symbols; symbol k is centred at k + 0.5.
            double x = (i + 0.5) / s - 0.5;
            // Only the four symbols around x can lie within ±1.5 of it. Example: x = 2.3 gives k =
            // 1..4; k = 4 is at t = -2.2, so j < 0 and it is skipped.
            int lo = (int)Math.Floor(x) - 1;
            double ph = 0;
            for (int k = lo; k <= lo + 3; ++k)
            {
                int j = (int)Math.Floor((x - (k + 0.5) + 1.5) * s);
                // Symbols outside the sequence repeat the edge tone, so the summed weights stay 1
                // at both ends.
                if (j >= 0 && j < p.Length) ph += tones[Math.Clamp(k, 0, n - 1)] * p[j];
            }
            // ph is the pulse-weighted tone index; each step in index is one ToneSpacing above f0.
            freq[i] = f0 + ph * sp.ToneSpacing;
        }
        return freq;
    }
    public static float[] Modulate(IReadOnlyList<int> tones, double f0, double amp = 0.9) => Modulate(tones, f0, amp, BleepsSpeed.Normal);
    public static float[] Modulate(IReadOnlyList<int> tones, double f0, double amp, BleepsSpeed sp) =>
        ModulateIq(tones, f0, amp, sp).i;
    // In-phase and quadrature parts of the packet at 48 kHz, (cos, sin) of the integrated phase.
    // The in-phase part is Modulate().
    public static (float[] i, float[] q) ModulateIq(IReadOnlyList<int> tones, double f0, double amp = 0.9) =>
        ModulateIq(tones, f0, amp, BleepsSpeed.Normal);
    public static (float[] i, float[] q) ModulateIq(IReadOnlyList<int> tones, double f0, double amp, BleepsSpeed sp)
    {
        int s = sp.SamplesPerSymbol;
        double[] freq = Frequencies(tones, f0, sp);
        float[] i = new float[freq.Length], q = new float[freq.Length];
        double phase = 0;
        // Half a symbol, matching the lead-in and tail that Frequencies adds.
        int ramp = s / 2;
        for (int j = 0; j < freq.Length; ++j)
        {
            double a = amp;
            // Raised-cosine ramp over half a symbol at either end.
            if (j < ramp)
                a *= 0.5 - 0.5 * Math.Cos(Math.PI * (j + 0.5) / ramp);
            else if (j >= freq.Length - ramp)
                a *= 0.5 - 0.5 * Math.Cos(Math.PI * (freq.Length - j - 0.5) / ramp);
            i[j] = (float)(a * Math.Cos(phase));
            q[j] = (float)(a * Math.Sin(phase));
            // Phase is integrated from frequency, so it never jumps at a symbol boundary.
            phase += 2 * Math.PI * freq[j] / BleepsCode.SampleRate;
            // Wrapping keeps the phase small, so cos and sin keep their precision over long
            // packets.
            if (phase > Math.PI) phase -= 2 * Math.PI;
        }
        return (i, q);
    }

    public sealed record Found(BleepsCode.Decoded Message, long StartSample, double FreqHz, double Ppm, double SnrDb, int DataSymbols, bool EndSeen);

    // Decode from an array the caller already holds.  startSlack (in symbols) and freqSlack (in Hz)
    // bound the search around approxStart and approxF0.
    public static Found? Receive(IReadOnlyList<float> audio, long approxStart, double approxF0,
        double startSlack = 1, double freqSlack = 12, int branches = -1, int step = -1,
        BleepsSpeed? speed = null)
    {
        // Not in Late mode; the single Advance with final set filters all of the held audio and
        // runs the decode to an end.
        BleepsDecoder d = new(approxStart, approxF0, startSlack: startSlack, freqSlack: freqSlack, branches: branches, step: step, speed: speed);
        d.Advance(new ArrayAudio(audio), final: true);
        // Built even when acquisition failed; the estimates then keep their starting values, such
        // as approxStart, approxF0 and an SNR of -99.
        return new Found(d.Snapshot(), d.StartSample, d.FreqHz, d.Ppm, d.SnrDb, d.DataSymbols, d.EndSeen);
    }
}

/// <summary>
/// A fixed block of audio you already have.  <c>[i]</c> is sample i;
/// anything outside [0, length) is zero.
/// </summary>
public sealed class ArrayAudio(IReadOnlyList<float> samples) : IAudioHistory
{
    public long Begin => 0;
    public long End => samples.Count;
    /// <summary>
    /// Indices are checked before the cast to int, so any out-of-range index reads as silence.
    /// </summary>
    public float this[long i] => i < 0 || i >= samples.Count ? 0 : samples[(int)i];
}
