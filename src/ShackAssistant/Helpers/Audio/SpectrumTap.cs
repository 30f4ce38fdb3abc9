namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Spectrum view over another analyzer's ring — an alternative lens on the same
/// capture, with its own transform length and zero padding.
/// </summary>
public sealed class SpectrumTap
{
    private readonly SpectrumAnalyzer _src;
    private readonly int _n, _size;
    private readonly float[] _raw, _window, _re, _im, _db;

    public double HzPerBin { get; }

    public SpectrumTap(SpectrumAnalyzer src, int fftSize, int padFactor)
    {
        _src = src;
        _n = fftSize;
        _size = fftSize * Math.Max(1, padFactor);
        _raw = new float[fftSize];
        _window = Fft.BlackmanHarrisWindow(fftSize);
        _re = new float[_size];
        _im = new float[_size];
        _db = new float[_size / 2];
        // This uses the padded length, like the analyzer. For example, 48000 Hz with fftSize 2048
        // and padFactor 2 gives about 11.7 Hz per bin.
        HzPerBin = src.SampleRate / (double)_size;
    }

    public int HzToBin(double hz) => (int)Math.Round(hz / HzPerBin);
    public int LastBin { get; set; }   // 0 = transform the whole spectrum

    public float[]? FrameEndingAt(long endTotal)
    {
        // Returns null when the requested span has not arrived yet or has already been
        // overwritten.
        if (!_src.CopyEnding(endTotal, _raw)) return null;

        // The same DC removal + window + zero padding the analyzer uses, done here
        // so this tap remains independent of its transform length.
        double mean = 0;
        for (int i = 0; i < _n; i++) mean += _raw[i];
        float dc = (float)(mean / _n);
        for (int i = 0; i < _n; i++)
        {
            _re[i] = (_raw[i] - dc) * _window[i];
            _im[i] = 0;
        }
        // The tail must be re-zeroed because the previous transform overwrote it in place.
        Array.Clear(_re, _n, _size - _n);
        Array.Clear(_im, _n, _size - _n);

        Fft.Forward(_re, _im);

        // Only bins up to LastBin are converted to dB when it is set. The bins
        // (and HzPerBin) are untouched.
        int take = LastBin > 0 ? Math.Min(_db.Length, LastBin + 1) : _db.Length;
        for (int i = 0; i < take; i++)
            _db[i] = Fft.MagnitudeDb(_re[i], _im[i], _n);
        return _db;
    }
}
