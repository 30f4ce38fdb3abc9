/*
 * Turns 48 kHz audio into a complex baseband stream at 500 Hz and measures tone energies in it.
 * Extend runs a mix-and-filter first stage into the private _r1/_i1 lists, then a second filter
 * stage from those into Re/Im. Both stages only append, so repeated calls pick up where the last
 * one stopped. Energy, Energies, Count and Fit read windows of PerSymbol samples from Re/Im and
 * score a tone pattern at a given position, frequency offset and symbol period. Filter taps are
 * shared by all instances behind one lock.
 */
namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>
/// Complex baseband at 500 Hz around a centre frequency, taken from 48 kHz audio in two stages:
/// mix down and low-pass at 300 Hz while decimating by 24, then low-pass at the speed's cut-off
/// while decimating by 4.  Samples are computed as soon as the audio they span has arrived, so
/// the stream can be extended piece by piece.
/// </summary>
public sealed class BbStream(long start, double centerHz, BleepsSpeed? speed = null)
{
    /// <summary>
    /// Overall decimation is 24 × 4 = 96, so 48,000 Hz / 96 gives the 500 Hz Rate; Re sample n is
    /// centred on input sample Start + 96 n.
    /// </summary>
    public const int D1 = 24, D2 = 4, Decim = D1 * D2, Rate = 500;
    /// <summary>
    /// Integer division: any part of a symbol's input length that is not a multiple of 96 is
    /// dropped.
    /// </summary>
    public readonly int PerSymbol = (speed ?? BleepsSpeed.Normal).SamplesPerSymbol / Decim;
    public readonly BleepsSpeed Speed = speed ?? BleepsSpeed.Normal;
    /// <summary>
    /// Odd lengths give each filter a centre tap at len / 2 (120 and 200), which the Extend loops
    /// use to centre each output.
    /// </summary>
    private const int L1 = 241, L2 = 401;
    // Second-stage cut-off in Hz, for normal and fast speed
    public static double CutHz = 60, CutHzFast = 110;
    public readonly long Start = start;                 // First input sample used
    public readonly double CenterHz = centerHz;         // Passband centre of the mix-down
    public readonly List<float> Re = [], Im = [];       // Baseband at 500 Hz
    private readonly List<float> _r1 = [], _i1 = [];

    private static readonly Dictionary<double, float[]> _h2 = [];
    private static readonly object _tables = new();
    // First-stage taps, built under the same lock as the second-stage cache
    private static float[] _h1 = null!;

    public int Length => Re.Count;

    /// <summary>
    /// Windowed-sinc low-pass with a Blackman window, centred on tap len / 2; the sinc at n = 0
    /// takes its limit w / π. Taps are scaled to sum to 1, so a constant input passes with unit
    /// gain.
    /// </summary>
    private static float[] Lowpass(int len, double cut, double rate)
    {
        float[] h = new float[len];
        double s = 0, w = 2 * Math.PI * cut / rate;
        for (int i = 0; i < len; ++i)
        {
            int n = i - len / 2;
            double sinc = n == 0 ? w / Math.PI : Math.Sin(w * n) / (Math.PI * n);
            double blk = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (len - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (len - 1));
            h[i] = (float)(sinc * blk);
            s += h[i];
        }
        for (int i = 0; i < len; ++i) h[i] = (float)(h[i] / s);
        return h;
    }
    // Computes every baseband sample whose input has arrived; on the final call the audio past
    // its end counts as silence so the last samples come out too.
    public void Extend(IAudioHistory audio, bool final = false)
    {
        float[] h1, h2; double dw, cw, sw; long e;
        // First-stage taps are built once and second-stage taps once per cut-off, designed at
        // 48,000 / 24 = 2,000 Hz, the first stage's output rate; the lock covers only building and
        // lookup, and the filtering below works on the local references.
        lock (_tables) { h1 = _h1 ??= Lowpass(L1, 300, BleepsCode.SampleRate); var c = Speed == BleepsSpeed.Fast ? CutHzFast : CutHz; if (!_h2.TryGetValue(c, out h2!)) _h2[c] = h2 = Lowpass(L2, c, BleepsCode.SampleRate / D1); }
        // dw is the mix-down phase step per input sample; (cw, sw) rotate a phasor by -dw,
        // matching the starting phase -dw·t used below.
        dw = 2 * Math.PI * CenterHz / BleepsCode.SampleRate; cw = Math.Cos(dw); sw = -Math.Sin(dw);
        // On the final call the limit moves past the audio by the reach of both filters (L2
        // second-stage taps span L2 × 24 input samples), so outputs whose taps reach beyond End
        // are still produced from what the history returns there.
        e = final ? audio.End + L1 + L2 * D1 : audio.End;
        // First-stage output k is centred on input Start + 24k and is computed once its last tap,
        // centre + 120, is below e. Example: with 10 outputs done, o = Start + 240 and the next
        // one needs e > Start + 360.
        for (long o; (o = Start + _r1.Count * D1) + L1 / 2 < e;)
        {
            long t = o - L1 / 2;                        // First input sample this spans
            // The phase at the span's first sample is computed directly rather than carried over,
            // so rounding in the recurrence cannot build up from one output to the next.
            double ph = -dw * t, cp = Math.Cos(ph), sp = Math.Sin(ph);
            double si = 0, sq = 0;
            for (int i = 0; i < L1; ++i)
            {
                // Each tap multiplies the sample mixed by e^(-i dw (t+i)), so si and sq are the
                // filtered real and imaginary parts of the mixed-down signal; the next line
                // advances the phasor one sample.
                float v = audio[t + i] * h1[i]; si += v * cp; sq += v * sp;
                double nc = cp * cw - sp * sw; sp = cp * sw + sp * cw; cp = nc;
            }
            _r1.Add((float)si); _i1.Add((float)sq);
        }
        // Second-stage output n is centred on first-stage index 4n and needs indices up to 4n +
        // 200; n = 0 waits until 201 first-stage outputs exist.
        for (int n; (n = Re.Count) * D2 + L2 / 2 < _r1.Count;)
        {
            double si = 0, sq = 0; int o = n * D2 - L2 / 2;
            for (int i = 0; i < L2; ++i)
            {
                int j = o + i;
                // Indices before the first first-stage output are skipped, treating input before
                // Start as zero.
                if (j >= 0) { si += h2[i] * _r1[j]; sq += h2[i] * _i1[j]; }
            }
            Re.Add((float)si); Im.Add((float)sq);
        }
    }
    // Energy of one symbol's worth of baseband samples from s at the given tone, offset by df Hz:
    // X = sum x (cos ph - i sin ph), E = |X|^2, ph += dw each sample.
    public float Energy(int s, int tone, double df)
    {
        // A window that does not fit in the baseband scores 0 rather than throwing.
        if (s < 0 || s + PerSymbol > Re.Count) return 0;
        // Tone t sits (t - 1.5) spacings from CenterHz, so the four tones lie at -1.5, -0.5, 0.5
        // and 1.5 spacings; dw is negative to bring the chosen tone down to zero before summing.
        double f = (tone - 1.5) * Speed.ToneSpacing + df, dw = -2 * Math.PI * f / Rate;
        double cp = 1, sp = 0, sqr = 0, sqi = 0, cw = Math.Cos(dw), sw = Math.Sin(dw);
        for (int i = 0; i < PerSymbol; ++i)
        {
            float vr = Re[s + i], vi = Im[s + i];
            sqr += vr * cp - vi * sp; sqi += vr * sp + vi * cp;
            double nc = cp * cw - sp * sw; sp = cp * sw + sp * cw; cp = nc;
        }
        return (float)(sqr * sqr + sqi * sqi);
    }
    // Energies of all four tones
    public float[] Energies(int s, double df)
    {
        float[] e = new float[4];
        for (int t = 0; t < 4; ++t) e[t] = Energy(s, t, df);
        return e;
    }
    // How many of count symbols, starting at s and spaced per apart, are loudest on the tone
    // the pattern expects.
    public int Count(double s, IReadOnlyList<int> pattern, int count, double df, double per, int spacing = 1)
    {
        int good = 0;
        for (int k = 0; k < count; ++k)
        {
            // Offset in symbols: the pattern is read in groups of four, and groups start spacing ×
            // 4 symbols apart. Example: spacing 13 and k = 5 give 1·52 + 1 = 53; with spacing 1 it
            // is just k.
            int w = (int)Math.Round(s + (k / 4 * spacing * 4 + k % 4) * per);
            // Any symbol out of range makes the whole count 0, even if earlier symbols matched.
            if (w < 0 || w + PerSymbol > Re.Count) return 0;
            float[] e = Energies(w, df);
            int t = pattern[k % pattern.Count];
            // A tie with another tone counts as a match.
            if (e[t] >= Math.Max(Math.Max(e[0], e[1]), Math.Max(e[2], e[3]))) ++good;
        }
        return good;
    }
    // Fraction of the total energy that sits on the expected tones; -1 if a symbol lies outside
    // the baseband.
    public double Fit(double s, IReadOnlyList<int> pattern, int count, double df, double per, int spacing = 1)
    {
        double a = 0, b = 0;
        for (int k = 0; k < count; ++k)
        {
            int w = (int)Math.Round(s + (k / 4 * spacing * 4 + k % 4) * per);
            // -1 lies below any real fit, so best-so-far searches by callers pass over that
            // position.
            if (w < 0 || w + PerSymbol > Re.Count) return -1;
            float[] e = Energies(w, df);
            a += e[pattern[k % pattern.Count]]; b += e[0] + e[1] + e[2] + e[3];
        }
        // All-zero energy gives 0 instead of dividing by zero.
        return b > 0 ? a / b : 0;
    }
}
