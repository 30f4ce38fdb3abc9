using System.Diagnostics;
using System.Collections.Concurrent;

namespace ShackAssistant.Helpers.Audio.Bleeps;

/// <summary>Decodes Bleeps messages from audio.</summary>
public sealed class BleepsReceiver : IAudioHistory
    {
    /// <summary>
    /// Nfft zero-pads the frame. For example, 4096 points give bins of 11.72 Hz.
    /// </summary>
    private sealed class Search { public required BleepsSpeed Sp; public readonly Dictionary<long, float[]> Frames = new(); public long NextFrame; public long SearchedStart, SearchedLate; public int Fn => Sp.SamplesPerSymbol; public int Hop => Fn / 4; public int Nfft => Fn <= 2048 ? 4096 : 8192; public double BinHz => (double)BleepsCode.SampleRate / Nfft; }
    public double MinHz = 150, MaxHz = 2950; public volatile string? OwnCall; public BleepsSpeed[] Speeds = BleepsSpeed.All;
    private readonly Search[] _search; private readonly float[] _ring; private long _end; private const int Span = 52;
    private readonly List<Message> _all = new(); private readonly object _sync = new();
    public int Threads = 0; public double FrameSeconds, SearchSeconds, DecodeSeconds;
    /// <summary>
    /// Zero means all processors but one, and never fewer than one.
    /// </summary>
    public int ThreadsInUse => Threads > 0 ? Threads : Math.Max(1, Environment.ProcessorCount - 1);
    public sealed class Message { public required BleepsDecoder Decoder; public string? Call; public bool Complete, Finished, Shown; public double FreqHz => Decoder.FreqHz; public double SnrDb => Decoder.SnrDb; public long StartSample => Decoder.StartSample; public bool Late => Decoder.Late; public BleepsSpeed Speed => Decoder.Speed; public double CenterHz => Decoder.FreqHz + Decoder.Speed.CenterOffset; public string Text = ""; }

    /// <summary>
    /// At 60 seconds the ring holds 2,880,000 samples. Older samples read as zero.
    /// </summary>
    public BleepsReceiver(double seconds = 60)
        { _ring = new float[(int)(seconds * BleepsCode.SampleRate)]; _search = Speeds.Select(s => new Search { Sp = s }).ToArray(); }

    public long Begin => Math.Max(0, _end - _ring.Length);
    public long End => _end;
    public float this[long i] => i < Begin || i >= _end ? 0 : _ring[i % _ring.Length];
    public IReadOnlyList<Message> Messages => _all;
    /// <summary>
    /// Cheapest free spot for the given speed. Null before enough audio has been heard or when no free spot is left.
    /// </summary>
    public double? FreeSpot(double lo = 400, double hi = 2500, BleepsSpeed? sp = null) => Spot(lo, hi, sp);
    /// <summary>
    /// Keep the current spot unless another is clearly better.
    /// </summary>
    public double? AutoSpot(double current, BleepsSpeed sp, double lo = 400, double hi = 2500, bool oursThere = false) => Spot(lo, hi, sp, current, oursThere);

    private double? Spot(double lo, double hi, BleepsSpeed? sp, double? current = null, bool oursThere = false)
        {
        // Fewer than 249 frames means the band average has not settled. OwnCall is read once so
        // one call is used throughout.
        sp ??= BleepsSpeed.Normal; var avg = _avg; if (avg == null || _search[0].NextFrame < 249) return null; double bin = AvgBinHz; string? own = OwnCall;
        // copy the busy spots under the lock as _all can be changed at any time.
        List<(double hz, BleepsSpeed sp)> busy; lock (_sync) busy = _all.Where(m => !m.Finished && m.Shown && (own == null || !string.Equals(m.Call, own, StringComparison.OrdinalIgnoreCase)))
            .Select(m => (m.CenterHz, m.Speed)).ToList();
        // The edge is half the signal width plus a 20 Hz guard.
        double edge = sp.WidthHz / 2 + 20;
        double En(double a, double b) { int x0 = Math.Max(0, (int)(a / bin)), x1 = Math.Min(avg.Length - 1, (int)(b / bin)); double e = 0; for (int i = x0; i <= x1; i++) e += avg[i]; return e; }
        // a candidate is busy if any busy decoder of any speed occupies its centre.
        bool Busy(double c) => busy.Any(b => Math.Abs(b.hz - c) < (b.sp.WidthHz + sp.WidthHz) / 2 + 30);
        // energy inside the signal's width plus a tenth of that 150 Hz either side, weighted towards the middle of the band.
        double Cost(double c) => (En(c - edge, c + edge) + 0.1 * En(c - edge - 150, c + edge + 150)) * (1 + Math.Abs(c - 1500) / 5000);
        double best = double.MaxValue; double bestF = double.NaN;
        // f is the lowest tone. All four tones must fit below hi, and candidates step by 5 Hz.
        for (double f = lo; f + 3 * sp.ToneSpacing <= hi; f += 5) { double c = f + sp.CenterOffset; if (Busy(c)) continue; double e = Cost(c); if (e < best) { best = e; bestF = f; } }
        if (double.IsNaN(bestF)) return null;
        // keep the current spot unless another costs less than half of it.
        if (current != null && (double)current >= lo && current + 3 * sp.ToneSpacing <= hi) { double c = (double)current + sp.CenterOffset; if (!Busy(c) && (oursThere || Cost(c) <= 2 * best + 1e-9)) return current; }
        return bestF;
        }

    /// <summary>
    /// Drops finished messages last heard more than the given seconds ago; read them through <see cref="Messages"/> first so none are lost.
    /// </summary>
    public void Forget(double seconds)
        {
        // The cut is in samples at 48 kHz.
        long cut = _end - (long)(seconds * BleepsCode.SampleRate);
        lock (_sync) _all.RemoveAll(m => m.Finished && m.Decoder.LastHeard < cut);
        }

    public void Feed(IReadOnlyList<float> chunk)
        {
        foreach (float c in chunk) { _ring[_end % _ring.Length] = c; _end++; }
        var sw = Stopwatch.StartNew();
        foreach (var se in _search)
            {
            if (!Speeds.Contains(se.Sp)) continue;
            // This waits until the samples of both frames, plus one hop, are in the ring.
            while ((se.NextFrame + 2) * se.Hop + se.Fn <= _end)
                {
                // Both frames go into one complex FFT, f as the real part and f + 1 as the
                // imaginary part. This halves the FFT count. Frames are one hop apart, so each
                // symbol spans four frames.
                var (f0, f1) = FramePair(se, se.NextFrame); // two consecutive frames from one FFT.
                foreach (var f in new[] { f0, f1 })
                    {
                    se.Frames[se.NextFrame++] = f;
                    if (se.Sp == BleepsSpeed.Normal) // the band average is built from normal speed frames only.
                        {
                        if (_avg == null || _avg.Length != f.Length) _avg = (float[])f.Clone();
                        else for (int i = 0; i < f.Length; i++) _avg[i] += (f[i] - _avg[i]) * AvgAlpha;
                        }
                    }
                }
            }
        FrameSeconds += sw.Elapsed.TotalSeconds; sw.Restart();
        foreach (var se in _search) if (Speeds.Contains(se.Sp)) SearchOne(se);
        SearchSeconds += sw.Elapsed.TotalSeconds; sw.Restart();
        StepAll(false);
        DecodeSeconds += sw.Elapsed.TotalSeconds;
        // Only about 546 frames behind NextFrame are kept, to bound memory. A Score or Promising
        // call that needs a dropped frame returns zero or false.
        foreach (var se in _search) { long old = se.NextFrame - 496 - 50; foreach (long k in se.Frames.Keys.Where(k => k < old).ToList()) se.Frames.Remove(k); }
        }

    /// <summary>
    /// Finalise any messages still being decoded when the input stops, call after the last <see cref="Feed"/> so there is nothing left to miss.
    /// </summary>
    public void Flush() => StepAll(true);

    private void StepAll(bool final)
        {
        List<Message> live; lock (_sync) live = _all.Where(m => !m.Finished).ToList();
        foreach (var m in live) m.Decoder.Extend(this, final);
        var ready = live.Where(m => m.Decoder.Ready(final)).ToList();
        int n = ThreadsInUse;
        // Work runs in parallel only for two or more ready messages.
        if (n <= 1 || ready.Count < 2) foreach (var m in ready) Work(m, final);
        else Parallel.ForEach(ready, new ParallelOptions { MaxDegreeOfParallelism = n }, m => Work(m, final));
        foreach (var m in live) Judge(m);
        }

    private static void Work(Message m, bool final)
        {
        // The snapshot is only taken when new data symbols were confirmed or the decoder is
        // finishing. This avoids rebuilding text every step.
        int confirmed = m.Decoder.DataSymbols; m.Decoder.Work(final);
        bool finalising = m.Decoder.Now is BleepsDecoder.State.Failed or BleepsDecoder.State.Done;
        if (m.Decoder.DataSymbols == confirmed && !finalising) return;
        var snap = m.Decoder.Snapshot();
        if (snap != null) { m.Call = snap.Call; m.Text = snap.Text; m.Complete = snap.Complete; }
        }

    /// <summary>
    /// Decides when a message is shown and when it is finished.
    /// </summary>
    private void Judge(Message m)
        {
        if (!m.Shown && m.Late && Covered(m)) { m.Finished = true; return; } // the same transmission already decoded by an earlier decoder.
        // Late messages need three confirmed symbols and readable text before showing. Early ones
        // need only a call.
        if (!m.Shown) m.Shown = m.Late ? m.Decoder.Confirmed >= 3 && Readable(m.Text) : m.Call != null;
        if (m.Decoder.Now is BleepsDecoder.State.Failed or BleepsDecoder.State.Done) m.Finished = true;
        }

    /// <summary>
    /// Two decoders describe the same transmission when their ranges lie on top of one another.
    /// </summary>
    private static bool Overlap(double c1, BleepsSpeed s1, double c2, BleepsSpeed s2) => Math.Abs(c1 - c2) <= (s1.WidthHz + s2.WidthHz) / 4;

    /// <summary>
    /// Both speeds can decode the same transmission when it is loud enough, the later one covered by a live earlier one is dropped.
    /// </summary>
    private bool Covered(Message late) { lock (_sync) foreach (var b in _all) if (!ReferenceEquals(b, late) && !b.Late && b.Call != null && Overlap(b.CenterHz, b.Speed, late.CenterHz, late.Speed) && b.StartSample <= late.Decoder.LastHeard && b.Decoder.LastHeard + 60L * b.Speed.SamplesPerSymbol >= late.StartSample) return true; return false; }

    public static bool Readable(string s)
        {
        if (s.Length < 8) return false;
        int bad = s.Count(c => c == '\uFFFD' || (char.IsControl(c) && c != '\n' && c != '\t'));
        // At most one character in ten may be a replacement or control character. For example, 20
        // characters allow 2.
        return bad * 10 <= s.Length;
        }

    /// <summary>
    /// This is the share of power in the Costas tones. Noise spread evenly over four tones gives
    /// about 0.25.
    /// </summary>
    public static double Threshold = 0.45;

    private (float[] P, float[] next) FramePair(Search se, long f)
        {
        int n = se.Nfft; var rr = new float[n]; var ii = new float[n]; long s0 = f * se.Hop, s1 = (f + 1) * se.Hop;
        for (int i = 0; i < se.Fn; i++) { rr[i] = this[s0 + i]; ii[i] = this[s1 + i]; }
        Fft.Forward(rr, ii);
        // The upper bin reaches four tone spacings plus 8 bins above MaxHz, so every tone of a
        // candidate near MaxHz is in the array.
        int lo = (int)(MinHz / se.BinHz); int hiB = (int)((MaxHz + 4 * se.Sp.ToneSpacing) / se.BinHz) + 8;
        var P = new float[hiB + 1]; var next = new float[hiB + 1];
        for (int k = lo; k <= hiB && k < n / 2; k++)
            {
            // The two spectra are separated by conjugate symmetry: X = (Z[k] + conj Z[n-k]) / 2
            // and Y = (Z[k] - conj Z[n-k]) / 2i. The modulo maps k = 0 onto itself. The second
            // array returned is the power of frame f + 1.
            int km = (n - k) % n; float ar = rr[k], ai = ii[k], br = rr[km], bi = -ii[km];
            float Xr = (ar + br) / 2, Xi = (ai + bi) / 2, Dr = (ai - bi) / 2, Di = -(ar - br) / 2;
            P[k] = Xr * Xr + Xi * Xi; next[k] = Dr * Dr + Di * Di;
            }
        return (P, next);
        }

    private float[] Frame(Search se, long f)
        {
        int n = se.Nfft; var re = new float[n]; var im = new float[n]; long s0 = f * se.Hop;
        for (int i = 0; i < se.Fn; i++) re[i] = this[s0 + i];
        Fft.Forward(re, im);
        int lo = (int)(MinHz / se.BinHz); int hiB = (int)((MaxHz + 4 * se.Sp.ToneSpacing) / se.BinHz) + 8;
        var P = new float[hiB + 1];
        for (int k = lo; k <= hiB && k < n / 2; k++) P[k] = re[k]*re[k]+im[k]*im[k];
        return P;
        }

    // share of the power in the Costas tones over the 12 leader symbols of a candidate,
    // and in how many symbols the Costas tone is the strongest of the 4.
    private static (double c, int votes) Score(Search se, long f, int b, int spacing, double tonesPerBin)
        {
        double sig = 0, tot = 0; int votes = 0;
        Span<float> toneP = stackalloc float[4];
        int[] costas = se.Sp.Costas;
        for (int s = 0; s < 12; s++)
            {
            // Symbol index is s/4 * spacing * 4 + s % 4, times four frames per symbol. With
            // spacing 1 that is symbols 0 to 11 back to back. With spacing 13 it is three blocks
            // of four starting at symbols 0, 52 and 104. For example, s = 5 with spacing 13 gives
            // symbol 53, which is frame f + 212.
            long fr = f + 4L * (s / 4 * spacing * 4 + s % 4); if (!se.Frames.TryGetValue(fr, out var P)) return (0, 0);
            int tone = costas[s % 4];
            // Bins bt and bt + 1 are summed so a tone falling between two bins still counts in
            // full.
            for (int j = 0; j < 4; j++) { int bt = b + (int)Math.Round(j * tonesPerBin); toneP[j] = (bt < P.Length ? P[bt] : 0f) + (bt + 1 < P.Length ? P[bt + 1] : 0f); tot += toneP[j]; }
            sig += toneP[tone];
            if (toneP[tone] >= toneP[0] && toneP[tone] >= toneP[1] && toneP[tone] >= toneP[2] && toneP[tone] >= toneP[3]) votes++;
            }
        return (tot > 0 ? sig / tot : 0, votes);
        }

    private void SearchOne(Search se)
        {
        double tpb = se.Sp.ToneSpacing / se.BinHz;
        int lo = (int)(MinHz / se.BinHz), hi = (int)(MaxHz / se.BinHz);
        int workers = ThreadsInUse;
        // The leader spans in symbols: 12 consecutive symbols, or 104 + 4 = 108 symbols when the
        // blocks are 52 apart.
        var kinds = new[] { (late: false, spacing: 1, symbols: 12), (late: true, spacing: 13, symbols: 108) };
        foreach (var (late, spacing, symbols) in kinds)
            {
            // This is the latest start frame whose whole leader lies in frames already computed.
            long last = se.NextFrame - 4L * symbols - 1;
            // every start frame not yet searched, however many one Feed brought
            long first = late ? se.SearchedLate : se.SearchedStart;
            if (last < first) continue;
            var hits = new ConcurrentBag<(long, int, double)>();
            // At least 10 of 12 symbols must vote for late candidates and 9 of 12 for early ones.
            void Bins(int b0, int b1) { for (long f = Math.Max(0, first); f <= last; f++) for (int b = b0; b < b1; b++) if (Promising(se, f, b, tpb)) { var (c, v) = Score(se, f, b, spacing, tpb); if (c >= Threshold && v >= (late ? 10 : 9)) hits.Add((f, b, c)); } }
            // The work is split by bin ranges only when at least 40 start frames are pending. For
            // example, with 4096 points, bins 12 to 251 on 7 workers give chunks of 35 bins and 7
            // tasks.
            if (workers > 1 && last - first >= 40)
                {
                int chunk = Math.Max(16, (hi - lo + 1) / workers + 1);
                Parallel.For(0, (hi - lo + 1 + chunk - 1) / chunk, new ParallelOptions { MaxDegreeOfParallelism = workers }, k => Bins(lo + k * chunk, Math.Min(hi + 1, lo + (k + 1) * chunk)));
                }
            else Bins(lo, hi + 1);
            // strongest copy of each transmission, then a hit is decoded where nothing around it scores higher so a neighbouring column or tone can't claim the same one.
            foreach (var (f, b, c) in hits.OrderBy(h => h.Item1).ThenBy(h => h.Item2))
                {
                bool peak = true;
                // A hit survives only if no cell within two frames (half a symbol) and one bin
                // scores higher. Equal scores both survive and are left to Busy.
                for (long ff = f - 2; ff <= f + 2 && peak; ff++) for (int bb = b - 1; bb <= b + 1 && peak; bb++) if ((ff != f || bb != b) && (Score(se, ff, bb, spacing, tpb).c > c)) peak = false;
                if (!peak) continue;
                long start = f * se.Hop; double fhz = b * se.BinHz + se.BinHz / 2;
                if (Busy(se.Sp, fhz, start, late)) continue;
                lock (_sync) _all.Add(new Message { Decoder = new BleepsDecoder(start, fhz, late, 0.25, Math.Max(4, se.BinHz * 0.7), speed: se.Sp) });
                }
            // The search position moves on so each start frame is searched once per kind.
            if (late) se.SearchedLate = last + 1; else se.SearchedStart = last + 1;
            }
        }

    /// <summary>
    /// Quick check on the first four leader symbols: the Costas tones must carry at least 35% of the power
    /// and be the strongest of the four in at least two of them.
    /// </summary>
    private static bool Promising(Search se, long f, int b, double tpb)
        {
        double sig = 0, tot = 0; int votes = 0;
        int[] costas = se.Sp.Costas;
        for (int s = 0; s < 4; s++)
            {
            if (!se.Frames.TryGetValue(f + 4L * s, out var P)) return false;
            int tone = costas[s];
            double pk = 0, m=0;
            for (int j = 0; j < 4; j++) { int bt = b + (int)Math.Round(j * tpb); double v = (bt < P.Length ? P[bt] : 0f) + (bt + 1 < P.Length ? P[bt + 1] : 0f); tot += v; if (j == tone) m = v;  if (v > pk) pk = v; }
            sig += m;
            if (m >= pk) votes++;
            }
        return tot > 0 && sig / tot >= 0.35 && votes >= 2;
        }

    /// <summary>
    /// A transmission stays claimed for 60 symbols after it was last heard, anything starting inside that window at a similar frequency is the same transmission seen twice, not a second one.
    /// </summary>
    private bool Busy(BleepsSpeed sp, double f0, long start, bool late)
        {
        double center = f0 + sp.CenterOffset;
        lock (_sync) foreach (var m in _all)
            {
            // Same speed and kind, centre within 10 Hz, and start within one symbol means the same
            // candidate found again.
            if (m.Speed == sp && Math.Abs(m.CenterHz - center) < 10 && Math.Abs(start - m.StartSample) < sp.SamplesPerSymbol && m.Late == late) return true;
            // any decoder covering the same range of tones counts, not only one on the exact spot.
            if (Overlap(m.CenterHz, m.Speed, center, sp))
                {
                // A live overlapping decoder blocks early candidates only once it is shown (late)
                // or has a call (early). Late candidates are always blocked by it.
                bool contested = m.Late ? m.Shown : m.Call != null;
                if (!m.Finished && (contested || late)) return true;
                if (m.Finished)
                    {
                    int spb = m.Speed.SamplesPerSymbol;
                    // A finished decoder still blocks late candidates from two symbols before its
                    // start until 60 symbols after it was last heard.
                    if (late && start >= m.StartSample - 2L * spb && start <= m.Decoder.LastHeard + 60L * spb) return true;
                    if (!late && m.Speed == sp && Math.Abs(start - m.StartSample) < spb) return true;
                    }
                }
            }
        return false;
        }

    // rolling average of the band used by the spot search, updated on normal speed frames only.
    private float[]? _avg;
    /// <summary>
    /// This is about 1/2490, so the average follows roughly the last 2490 frames.
    /// </summary>
    private const float AvgAlpha = 0.00040160643f;
    private double AvgBinHz => _search[0].BinHz;
    }
