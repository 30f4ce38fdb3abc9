namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Rolling float ring over capture samples, with an on-demand FFT frame.
///
/// One-sided spectrum of bins 0..N/2, where N is the zero-padded transform length
/// <c>fftSize * padFactor</c>. Zero-padding interpolates the displayed curve only —
/// resolution is set by the un-padded fftSize window — so the view is smooth
/// where raw bins would render as steps.
///
/// Frequency per bin is <c>SampleRate / (fftSize * padFactor)</c>.
/// </summary>
public sealed class SpectrumAnalyzer
{
    private readonly float[] _ring;
    private int _write;
    private long _total;                  // lifetime sample count, not just buffered

    private readonly float[] _window;
    private readonly float[] _re;
    private readonly float[] _im;
    private readonly float[] _db;

    public int SampleRate { get; }
    public int FftSize { get; }           // actual window length (resolution)
    public int TransformSize { get; }     // FFT length incl zero padding (display detail)
    /// <summary>
    /// For example, 48000 Hz with fftSize 4096 and padFactor 4 gives 48000 / 16384, about 2.93 Hz
    /// per bin.
    /// </summary>
    public double HzPerBin => (double)SampleRate / TransformSize;
    public int BinCount => TransformSize / 2;

    private readonly object _lock = new object();

    /// <param name="historySeconds">Buffered audio kept for recent lookups.</param>
    public SpectrumAnalyzer(int sampleRate, int fftSize = 4096, int padFactor = 4, int historySeconds = 10)
    {
        SampleRate = sampleRate;
        FftSize = fftSize;
        // A padFactor below 1 is treated as 1, meaning no padding.
        TransformSize = fftSize * Math.Max(1, padFactor);
        // The ring holds at least four frames, or else historySeconds of audio. For example, 48000
        // Hz for 10 s is 480000 samples.
        _ring = new float[Math.Max(fftSize * 4, sampleRate * Math.Max(1, historySeconds))];
        _window = Fft.BlackmanHarrisWindow(fftSize);
        _re = new float[TransformSize];
        _im = new float[TransformSize];
        _db = new float[TransformSize / 2];
    }

    public void Add(float[] samples)
    {
        lock (_lock)
        {
            foreach (var s in samples)
            {
                _ring[_write] = s;
                _write = (_write + 1) % _ring.Length;
            }
            // This keeps counting after the ring wraps, so it can locate audio that has already
            // been overwritten.
            _total += samples.Length;
        }
    }

    /// <summary>
    /// Until this holds, part of the frame would come from the ring's initial zeros.
    /// </summary>
    public bool HasFrame => _total >= FftSize;

    /// <summary>The most recent FftSize samples, windowed and transformed. The returned
    /// array is reused across calls — copy it if you need to look back at it later.</summary>
    public float[] Frame()
    {
        lock (_lock)
        {
            int start = _write - FftSize;
            // The ring is at least four frames long, so one wrap correction is enough.
            if (start < 0) start += _ring.Length;

            // Remove the DC offset first, otherwise a sound card with any offset at all
            // puts a huge spike in bin 0 that swamps the whole display.
            double mean = 0;
            for (int i = 0; i < FftSize; i++) mean += _ring[(start + i) % _ring.Length];
            float dc = (float)(mean / FftSize);

            for (int i = 0; i < FftSize; i++)
            {
                _re[i] = (_ring[(start + i) % _ring.Length] - dc) * _window[i];
                _im[i] = 0;
            }
            // These tail zeros are what makes the curve smooth.
            Array.Clear(_re, FftSize, TransformSize - FftSize);
            Array.Clear(_im, FftSize, TransformSize - FftSize);
        }
        // The transform runs after the lock is released, so Add is not held up while it runs.
        Fft.Forward(_re, _im);
        for (int i = 0; i < _db.Length; i++)
            _db[i] = Fft.MagnitudeDb(_re[i], _im[i], FftSize);
        return _db;
    }

    /// <summary>Peak sample amplitude over the last <paramref name="samples"/> samples, in dBFS.</summary>
    public float PeakDb(int samples = 2048)
    {
        float peak = 0;
        lock (_lock)
        {
            // This is capped at the ring length. Before the ring fills, the span includes its
            // initial zeros.
            int n = Math.Min(samples, _ring.Length);
            int start = _write - n;
            if (start < 0) start += _ring.Length;
            for (int i = 0; i < n; i++)
            {
                float a = Math.Abs(_ring[(start + i) % _ring.Length]);
                if (a > peak) peak = a;
            }
        }
        // Silence reads -140 dB rather than negative infinity.
        return (float)(20 * Math.Log10(Math.Max(peak, 1e-7)));
    }

    /// <summary>Number of samples currently held in the ring.</summary>
    public int Available => (int)Math.Min(_total, _ring.Length);

    /// <summary>Raw recent samples, oldest first.</summary>
    public float[] Recent(int count)
    {
        float[] output = new float[count];
        lock (_lock)
        {
            int start = _write - count;
            if (start < 0) start += _ring.Length;
            for (int i = 0; i < count; i++)
                output[i] = _ring[(start + i) % _ring.Length];
        }
        return output;
    }

    /// <summary>Total samples ever added — a monotonic clock for cycle boundaries.</summary>
    public long Total { get { lock (_lock) return _total; } }

    public double BinToHz(int bin) => bin * HzPerBin;
    public int HzToBin(double hz) => (int)Math.Round(hz / HzPerBin);

    /// <summary>Copies the samples ending at lifetime position <paramref name="endTotal"/>
    /// into <paramref name="dest"/>. Returns false if that audio is not yet there or
    /// has already been overwritten.</summary>
    internal bool CopyEnding(long endTotal, float[] dest)
    {
        lock (_lock)
        {
            int n = dest.Length;
            // This rejects audio not yet added, audio already overwritten, and spans that would
            // begin before the first sample.
            if (endTotal > _total || endTotal - n < _total - _ring.Length || endTotal - n < 0)
                return false;
            // back is the number of samples added after endTotal.
            long back = _total - endTotal;
            // C# % keeps the sign of the dividend, so the length is added back before a second
            // modulo. For example, ring 10, _write 2, back 0, n 5: -3 % 10 = -3, which becomes 7.
            int idx = (int)(((_write - back - n) % _ring.Length + _ring.Length) % _ring.Length);
            for (int i = 0; i < n; i++) dest[i] = _ring[(idx + i) % _ring.Length];
            return true;
        }
    }
}
