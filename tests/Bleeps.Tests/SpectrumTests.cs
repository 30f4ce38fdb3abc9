/*
 * Checks the FFT and the spectrum analyzer. A tone must peak in its own bin, a DC offset must not
 * win, and the analyzer's ring must only hand out audio it still holds.
 */
using ShackAssistant.Helpers.Audio;
using Xunit;

namespace Bleeps.Tests;

public class SpectrumTests
{
    static int Peak(float[] v) => Array.IndexOf(v, v.Max());

    [Fact]
    public void AToneLandsInItsBinWithTheDcOffsetTakenOut()
    {
        // 100 whole cycles in 1024 samples put all the energy exactly in bin 100, with no leakage.
        var re = Enumerable.Range(0, 1024).Select(i => (float)(0.5 * Math.Cos(2 * Math.PI * 100 * i / 1024))).ToArray();
        var im = new float[1024];
        Fft.Forward(re, im);
        Assert.Equal(100, Peak(re.Take(512).Select((r, k) => r * r + im[k] * im[k]).ToArray()));
        // An amplitude of 0.5 is 20·log10(0.5) = -6.02 dB.
        Assert.Equal(-6.02, Fft.MagnitudeDb(re[100], im[100], 1024), 1);
        Assert.Throws<ArgumentException>(() => Fft.Forward(new float[12], new float[12]));

        // A DC offset larger than the tone must not win bin 0.
        var an = new SpectrumAnalyzer(48000, 4096, 4);
        an.Add(Enumerable.Range(0, 8192).Select(i => (float)(0.3 + 0.5 * Math.Sin(2 * Math.PI * 1000 * i / 48000))).ToArray());
        Assert.Equal(an.HzToBin(1000), Peak(an.Frame()));
        var tap = new SpectrumTap(an, 2048, 2);
        Assert.Equal(tap.HzToBin(1000), Peak(tap.FrameEndingAt(an.Total)!));
        // A frame ending past the last added sample is not there yet.
        Assert.Null(tap.FrameEndingAt(an.Total + 1));
    }

    [Fact]
    public void CopyEndingRefusesAudioNotYetThereOrAlreadyOverwritten()
    {
        // A 100-sample ring holding samples 150 to 249 after wrapping twice.
        var an = new SpectrumAnalyzer(100, 8, 1, 1);
        an.Add(new float[3]);
        Assert.False(an.CopyEnding(3, new float[5]));
        // After these two adds, samples 0 to 249 have gone in, so 250 is the newest end and 150
        // the oldest start still held.
        an.Add(Enumerable.Range(3, 130).Select(i => (float)i).ToArray());
        an.Add(Enumerable.Range(133, 117).Select(i => (float)i).ToArray());
        var five = new float[5];
        Assert.True(an.CopyEnding(250, five));
        Assert.Equal(new float[] { 245, 246, 247, 248, 249 }, five);
        var ten = new float[10];
        Assert.True(an.CopyEnding(160, ten));
        Assert.Equal(Enumerable.Range(150, 10).Select(i => (float)i), ten);
        // Ending at 159 would need sample 149, which is already overwritten.
        Assert.False(an.CopyEnding(159, ten));
        Assert.False(an.CopyEnding(251, five));
    }
}
