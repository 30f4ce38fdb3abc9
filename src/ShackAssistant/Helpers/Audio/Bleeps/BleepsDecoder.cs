/*
 * Drives one packet decode through Acquiring, Reading, Done and Failed over a BbStream that grows
 * as audio is added. Extend appends baseband and Work runs Acquire once, then Segment repeatedly
 * until it returns false; Advance does both, and Ready tells a caller whether Work could progress
 * without the final flag. Acquire fixes the start lag and frequency offset, and each Segment
 * stores its data symbols' tone energies in _soft and updates _per, _df and _segStart from the
 * pattern that closes it. Measure accumulates the pattern energies that SnrDb and Snapshot read,
 * and Snapshot can be called at any time.
 */
namespace ShackAssistant.Helpers.Audio.Bleeps;

using System.Linq;

/// <summary>
/// Decodes one packet from audio that may arrive piece by piece: find the opening Costas
/// pattern near the expected start and frequency, then read 52-symbol segments (48 data
/// symbols followed by a 4-symbol Costas pattern), tracking timing and frequency, until the
/// end pattern is seen.  The same state machine serves audio held as an array
/// (<see cref="BleepsModem.Receive"/>) and audio fed in through <see cref="Advance"/>.
/// </summary>
public sealed class BleepsDecoder
{
    public int Confirmed => _confirmed;
    private readonly BbStream _bb;
    private readonly int _startLag, _lagSlack;
    private readonly double _freqSlack;
    private readonly int _branches;
    private readonly int _step;
    /// <summary>
    /// _per starts at the nominal BbStream.PerSymbol and is adjusted by each segment's timing
    /// error; it stays fractional, and positions are rounded only when energies are read.
    /// </summary>
    private double _per, _df;                           // Baseband samples per symbol; frequency offset, Hz
    private double _segStart;                           // Baseband position where the next segment starts
    private readonly BleepsSpeed _sp;
    private int _lost, _segs, _confirmed;               // Weak segments in a row; segments read; confident mid-segment fits
    private const int Span = 52;                        // symbols per tracking segment
    private bool _headerOk;                             // Header has been checked
    private double _sig, _others;                       // Energy on the expected tones and mean energy on the others
    private int _sigN;
    private readonly List<float[]> _soft = [];          // Tone energies per data symbol
    /// <summary>
    /// Cap on segments read; reaching it ends the decode as Done.
    /// </summary>
    private readonly int _maxSegs = 83;

    public BleepsDecoder(long approxStart, double approxF0, bool late = false, double startSlack = 1, double freqSlack = 12,
        int branches = -1, int step = -1, BleepsSpeed? speed = null)
    {
        _sp = speed ?? BleepsSpeed.Normal;
        Late = late;
        // The baseband starts startSlack symbols before the expected start, clamped at sample 0,
        // so lags on both sides of approxStart can be searched.
        long first = Math.Max(0, approxStart - (long)Math.Ceiling(startSlack * _sp.SamplesPerSymbol));
        // Centring on f0 + 1.5 spacings puts tone 0 at -1.5 spacings in BbStream.Energy, so tone 0
        // lands on approxF0 when the offset is zero.
        _bb = new(first, approxF0 + 1.5 * _sp.ToneSpacing, _sp);
        _per = _bb.PerSymbol;
        // Expected start in baseband samples from the stream start. Example: approxStart 10,000
        // with first clamped to 0 gives 10,000 / 96 = 104.
        _startLag = (int)((approxStart - first) / BbStream.Decim);
        _lagSlack = (int)Math.Ceiling(startSlack * _bb.PerSymbol);
        _freqSlack = freqSlack;
        _branches = branches <= 0 ? _sp.IlBranches : branches;
        _step = step <= 0 ? _sp.IlStep : step;
        StartSample = approxStart;
        FreqHz = approxF0;
    }

    public State Now { get; private set; }
    public bool Late { get; private set; }              // Reading the payload without a header
    public long StartSample { get; private set; }       // First input sample of the packet
    public double FreqHz { get; private set; }          // Frequency of tone 0
    public bool EndSeen { get; private set; }           // The end pattern was found
    public int DataSymbols => _soft.Count;
    /// <summary>
    /// Converts the next segment's baseband position back to an input sample, 96 input samples per
    /// baseband sample.
    /// </summary>
    public long LastHeard => _bb.Start + (long)Math.Round(_segStart) * BbStream.Decim;
    public BleepsSpeed Speed => _sp;
    // Data symbols needed before the header can be decoded
    private int HeaderSymbols => (164 + (_branches - 1) * _step * _branches) / 2 + 2;

    public enum State { Acquiring, Reading, Done, Failed }

    /// <summary>
    /// Enough baseband for the largest lag plus the opening pattern: 12 symbols, or 108 in Late
    /// mode, where the 12 pattern symbols sit in groups of four 52 symbols apart and the last one
    /// ends at 2·52 + 4 = 108.
    /// </summary>
    private int AcquireNeed => _startLag + _lagSlack + (Late ? 108 : 12) * _bb.PerSymbol + 2;
    /// <summary>
    /// Searches every half-hertz frequency step within the slack and every lag within the start
    /// slack for the best fit of the opening Costas pattern, then refines the frequency at that lag.
    /// </summary>
    private bool Acquire(bool final)
    {
        // Without enough baseband it waits, unless this is the final call and nothing more will
        // come.
        if (_bb.Length < AcquireNeed) { if (final) Now = State.Failed; return false; }
        // With spacing 13 the 12 pattern symbols are read as three groups of four, 52 symbols
        // apart, the length of one segment.
        int n = Late ? 13 : 1;
        double best = -1, freqAt = 0; int lag0 = _startLag;
        // Full grid: with freqSlack 12 that is 49 half-hertz offsets times every lag within
        // ±lagSlack; the 1e-9 keeps the upper bound despite rounding in the repeated additions.
        for (double f = -_freqSlack; f <= _freqSlack + 1e-9; f += 0.5)
            for (int lag = Math.Max(0, _startLag - _lagSlack); lag <= _startLag + _lagSlack; ++lag)
            {
                double s = _bb.Fit(lag, _sp.Costas, 12, f, _bb.PerSymbol, n);
                if (s > best) { best = s; lag0 = lag; freqAt = f; }
            }
        // Refines only the frequency, ±0.5 Hz in eighth-hertz steps, at the lag already chosen.
        for (double f = freqAt - 0.5; f <= freqAt + 0.5 + 1e-9; f += 0.125)
        {
            double s = _bb.Fit(lag0, _sp.Costas, 12, f, _bb.PerSymbol, n);
            if (s > best) { best = s; freqAt = f; }
        }
        // Acceptance needs a fit of at least half the energy and at least 9 of the 12 symbols
        // loudest on their expected tone; an out-of-range fit of -1 also fails here.
        if (best < 0.5 || _bb.Count(lag0, _sp.Costas, 12, freqAt, _bb.PerSymbol, n) is < 9) { Now = State.Failed; return false; }
        _df = freqAt; StartSample = _bb.Start + lag0 * BbStream.Decim;
        FreqHz = _bb.CenterHz + freqAt - 1.5 * _sp.ToneSpacing;
        Measure(lag0, _sp.Costas, 12, _df, n);
        // Data begin after the 12 opening symbols, or in Late mode after the first group of four
        // pattern symbols.
        _segStart = lag0 + (Late ? 4 : 12) * _per;
        Now = State.Reading;
        return true;
    }
    // Adds the energy on the expected tones of a known pattern, and the mean of the others,
    // to the sums the SNR estimate is taken from.
    private void Measure(double at, IReadOnlyList<int> pat, int count, double df, int spacing = 1)
    {
        for (int k = 0; k < count; ++k)
        {
            // Same symbol layout as BbStream.Fit; positions are rounded to whole baseband samples.
            int w = (int)Math.Round(at + (k / 4 * spacing * 4 + k % 4) * _per);
            float[] e = _bb.Energies(w, df); int t = pat[k % pat.Count];
            // Mean of the three other tones, used as the noise reference.
            double others = (e[0] + e[1] + e[2] + e[3] - e[t]) / 3;
            _sig += e[t]; _others += others; ++_sigN;
        }
    }
    // Reads one segment: looks for the end pattern among its data symbols and for the Costas
    // pattern after them, keeps the data symbols up to whichever ends it, and corrects timing
    // and frequency from the Costas fit.
    private bool Segment(bool final)
    {
        // Baseband needed ahead of _segStart: about 56 symbols at the current period, a few
        // samples for the timing search and one symbol for the last energy window. Ready uses the
        // same figure.
        int hop = (int)Math.Ceiling(56 * _per) + 8 + _bb.PerSymbol;
        if (_segStart + hop > _bb.Length && !final) return false;
        // Counted before reading, so a packet gets at most _maxSegs segments.
        if (++_segs > _maxSegs) { Now = State.Done; return false; }
        double endBest = -1, ef = 0, em = 0; int ep = -1;
        // Coarse search for the 8-symbol end pattern starting after each of the 48 data positions,
        // at the current offset.
        for (int j = 1; j <= 48; ++j)
        {
            double s = _bb.Fit(_segStart + j * _per, _sp.CostasEnd, 8, _df, _per);
            if (s > endBest) { endBest = s; ep = j; }
        }
        // Refines around the coarse hit: neighbouring positions, ±1 Hz in half-hertz steps and ±2
        // baseband samples.
        if (ep > 0 && endBest >= 0.3)
        {
            int coarse = ep;
            for (int j = Math.Max(1, coarse - 1); j <= Math.Min(48, coarse + 1); ++j)
                for (double e = -1; e <= 1 + 1e-9; e += 0.5)
                    for (int m = -2; m <= 2; ++m)
                    {
                        double at = _segStart + j * _per + m;
                        double s = _bb.Fit(at, _sp.CostasEnd, 8, _df + e, _per);
                        if (s > endBest) { endBest = s; ep = j; ef = e; em = m; }
                    }
        }
        // The segment's closing pattern, expected 48 symbols on, searched ±1.5 Hz in quarter-hertz
        // steps and ±4 baseband samples.
        double midBest = -1, mf = 0; int mp = 0;
        for (double f = -1.5; f <= 1.5 + 1e-9; f += 0.25)
            for (int p = -4; p <= 4; ++p)
            {
                double s = _bb.Fit(_segStart + 48 * _per + p, _sp.Costas, 4, _df + f, _per);
                if (s > midBest) { midBest = s; mf = f; mp = p; }
            }
        // The end pattern wins when the closing pattern lies outside the baseband (fit -1), or
        // when it fits above 0.45 and beats the closing pattern by more than 0.1. Example: end 0.6
        // against mid 0.55 is not taken as the end.
        bool found = midBest < 0 || ep > 0 && endBest > 0.45 && endBest > midBest + 0.1;
        // Two weak closing patterns in a row end the decode; any segment that is strong enough or
        // ends the packet resets the count.
        if (!found && midBest < 0.35) { if (++_lost >= 2) { Now = State.Done; return false; } }
        else _lost = 0;
        // Strong closing-pattern fits are what let a failed header check fall back to Late mode.
        if (!found && midBest >= 0.65) ++_confirmed;
        // An end with no position means every end fit was out of range as well, so nothing is kept
        // from this segment.
        if (found && ep < 0) { Now = State.Done; return false; }
        // Keeps the data symbols before the end pattern, or all 48. The end's timing error em over
        // ep symbols is scaled to a 48-symbol rate so the ramp below serves both cases. Example:
        // em = 2 at ep = 24 gives lo = 4.
        int cnt = found ? ep : 48; double df2 = found ? ef : mf, lo = found ? em * 48 / Math.Max(1, ep) : mp;
        for (int k = 0; k < cnt; ++k)
        {
            // Timing and frequency corrections ramp linearly across the segment, from zero to the
            // full error found at the pattern: symbol 23 (f = 0.5) gets half of each.
            double f = (k + 0.5) / 48, at = _segStart + k * _per + lo * f, dr = _df + df2 * f;
            _soft.Add(_bb.Energies((int)Math.Round(at), dr));
        }
        // Header check once per packet, as soon as enough symbols are in
        if (!Late && !_headerOk && _soft.Count >= HeaderSymbols)
        {
            var ok = BleepsCode.ParseHeader(BleepsCode.Viterbi(
                BleepsCode.Deinterleave(BleepsCode.SoftBits(_soft.Take(HeaderSymbols).ToList()), _branches, _step), false));
            // An unreadable header fails the packet, unless at least two strong closing patterns
            // were seen; then reading goes on without a header in Late mode.
            if (ok.Call == null)
            {
                if (_confirmed >= 2) Late = true;
                else { Now = State.Failed; return false; }
            }
            // Set in both outcomes so the check runs only once.
            _headerOk = true;
        }
        // The end pattern also feeds the SNR sums before the decode finishes.
        if (found) { Measure(_segStart + ep * _per + em, _sp.CostasEnd, 8, _df + ef); EndSeen = true; Now = State.Done; return false; }
        // Only half of each error is applied: the timing error spread over 52 symbols goes into
        // the period, and half the frequency error into _df. Example: mp = 4 adds 2/52 ≈ 0.038
        // samples per symbol.
        Measure(_segStart + 48 * _per + mp, _sp.Costas, 4, _df + mf); _per += 0.5 * mp / Span; _df += 0.5 * mf;
        // The next start moves one segment at the new period plus the full timing error, so
        // position is corrected at once while the period changes slowly.
        _segStart += Span * _per + mp;
        FreqHz = _bb.CenterHz + _df - 1.5 * _sp.ToneSpacing;
        return true;
    }

    /// <summary>
    /// True when Work could progress now; on the final call any unfinished state counts as ready,
    /// since Work will end it.
    /// </summary>
    public bool Ready(bool final)
    {
        if (Now is State.Done or State.Failed) return false;
        if (final) return true;
        if (Now == State.Acquiring) return _bb.Length >= AcquireNeed;
        int hop = (int)Math.Ceiling(56 * _per) + 8 + _bb.PerSymbol;
        return _segStart + hop <= _bb.Length;
    }
    public void Work(bool final = false)
    {
        if (Now is State.Done or State.Failed) return;
        // A successful acquisition falls through to reading segments in the same call.
        if (Now == State.Acquiring && !Acquire(final)) return;
        while (Now == State.Reading && Segment(final)) ;
        // On the final call no more audio will come, so a decode still reading stops as Done.
        if (final && Now == State.Reading) Now = State.Done;
    }
    /// <summary>
    /// <c>Extend</c> the baseband with what has arrived, then <c>Work</c> through whatever can be
    /// decoded now.  With <paramref name="final"/> the rest of the packet is decoded from what is there.
    /// </summary>
    public void Advance(IAudioHistory audio, bool final = false)
    {
        Extend(audio, final); Work(final);
    }
    public void Extend(IAudioHistory audio, bool final = false)
    {
        // Once finished, further audio is not filtered.
        if (Now is State.Done or State.Failed) return;
        _bb.Extend(audio, final);
    }

    /// <summary>Signal-to-noise ratio in dB, referred to a 2,500 Hz bandwidth, from the pattern
    /// symbols measured so far; -99 before any were measured.</summary>
    public double SnrDb
    {
        get
        {
            if (_sigN == 0) return -99;
            // Noise is the mean off-tone energy less 0.004 of the signal, floored at 1e-4 of it,
            // and the signal is taken net of noise. Example: sig 100 and others 1.4 give noise
            // 1.0, s 99 and about 20 dB before the bandwidth term 10 log10(Baud / 2500).
            double sig = _sig / _sigN, noise = Math.Max(_others / _sigN - 0.004 * sig, sig * 1e-4), s = sig - noise;
            // -30 when the net signal is not positive.
            return s > 0 ? 10 * Math.Log10(s / noise) + 10 * Math.Log10(_sp.Baud / 2500.0) : -30;
        }
    }
    /// <summary>Symbol clock offset of the sender, in parts per million</summary>
    public double Ppm => (_bb.PerSymbol / _per - 1) * 1e6;

    /// <summary>What has been decoded so far, also while <see cref="Now"/> is
    /// <see cref="State.Reading"/>.  An empty message while the header is not yet readable;
    /// null before any data symbol is in.</summary>
    public BleepsCode.Decoded? Snapshot()
    {
        if (_soft.Count == 0) return null;
        // Energies are scaled by the mean off-tone energy to set the soft bits against the noise
        // level; 1e-12 avoids division by zero, and 1 is used before any pattern was measured.
        double noise = _sigN > 0 ? Math.Max(1e-12, _others / _sigN) : 1;
        float[] s = BleepsCode.SoftBits(_soft.Select(e => e.Select(v => (float)(v / noise)).ToArray()).ToList());
        bool done = Now == State.Done;
        if (!done)
        {
            // Pad the interleaver tail with zero soft bits so everything received so far comes through.
            var t = s.ToList(); t.AddRange(new float[(_branches - 1) * _step * _branches]);
            s = t.ToArray();
        }
        byte[] info = BleepsCode.Viterbi(BleepsCode.Deinterleave(s, _branches, _step), Late);
        // Information bits taken so far: all of them once Done, otherwise the soft bits received
        // less the interleaver tail, halved, minus a further 35 near the received edge.
        int n = done ? info.Length : Math.Max(0, (_soft.Count * 2 - (_branches - 1) * _step * _branches) / 2 - 35);
        // Late mode has no header, so the text is read from the start of the information bits.
        if (Late) return new(null, BleepsCode.Utf8(BleepsCode.ReadVaricode(info.Take(n).ToArray(), 40).Item1), false, 0);
        (string? call, int kind) = BleepsCode.ParseHeader(info);
        // An unreadable header, or fewer than 82 bits so far, gives an empty message with no call.
        if (call == null || n < 82) return new(null, "", false, 0);
        // A finished packet is decoded whole by DecodeFromInfo.
        if (done) return BleepsCode.DecodeFromInfo(info);
        return new(call, BleepsCode.Utf8(BleepsCode.ReadVaricode(info.Take(n).ToArray(), 82).Item1), false, kind);
    }
}
