namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Minimal radix-2 FFT with the window functions the spectrum views use.
/// </summary>
public static class Fft
{
    /// <summary>In-place iterative Cooley-Tukey. The length must be a power of two.</summary>
    public static void Forward(float[] re, float[] im)
    {
        int n = re.Length;
        if (n <= 1) return;
        // A power of two has one set bit, so clearing its lowest set bit with n & (n - 1) leaves
        // zero. Lengths 0 and 1 have already returned.
        if ((n & (n - 1)) != 0) throw new ArgumentException("FFT length must be a power of two.");

        // Bit-reversal permutation — gives the classic in-order output without an
        // explicit reorder pass at the end.
        for (int i = 1, j = 0; i < n; i++)
        {
            // j holds the bit-reversed value of i. Adding one in reversed order clears the set
            // high bits, then sets the first clear one.
            int bit = n >> 1;
            while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
            j ^= bit;
            // Swapping only when i < j touches each pair once; otherwise the second visit would
            // swap it back.
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            // The negative angle makes this the forward transform. For example, len = 4 steps the
            // twiddle by -π/2.
            double ang = -2 * Math.PI / len;
            float wlenRe = (float)Math.Cos(ang);
            float wlenIm = (float)Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                float wRe = 1f, wIm = 0f;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    float vRe = re[b] * wRe - im[b] * wIm;
                    float vIm = re[b] * wIm + im[b] * wRe;
                    re[b] = re[a] - vRe; im[b] = im[a] - vIm;
                    re[a] += vRe; im[a] += vIm;
                    // The old wRe is still needed for the new wIm, so the new real part is held
                    // aside first.
                    float nextRe = wRe * wlenRe - wIm * wlenIm;
                    wIm = wRe * wlenIm + wIm * wlenRe;
                    wRe = nextRe;
                }
            }
        }
    }

    /// <summary>Hann window coefficients, length <paramref name="n"/>.</summary>
    public static float[] HannWindow(int n)
    {
        var w = new float[n];
        for (int i = 0; i < n; i++)
            w[i] = (float)(0.5 * (1 - Math.Cos(2 * Math.PI * i / (n - 1))));
        return w;
    }

    /// <summary>Blackman-Harris (4-term, ~92dB sidelobe). Keeps a strong tone from
    /// leaking over the weaker signals beside it.</summary>
    public static float[] BlackmanHarrisWindow(int n)
    {
        var w = new float[n];
        for (int i = 0; i < n; i++)
        {
            double x = 2 * Math.PI * i / (n - 1);
            w[i] = (float)(0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x));
        }
        return w;
    }

    /// <summary>Magnitude to dBFS given the raw FFT output and the frame length.</summary>
    public static float MagnitudeDb(float re, float im, int fftSize)
    {
        // Doubling adds back the mirrored negative-frequency half. Dividing by the un-padded frame
        // length works because padding adds no signal.
        double mag = Math.Sqrt(re * re + im * im) * 2.0 / fftSize;
        // The 1e-7 floor keeps an empty bin at -140 dB instead of taking the log of zero.
        return (float)(20 * Math.Log10(Math.Max(mag, 1e-7)));
    }
}
