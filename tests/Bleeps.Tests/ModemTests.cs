/*
 * Feeds synthetic audio, Gaussian noise with modulated frames placed at chosen samples, through
 * the receive side. BleepsModem.Receive takes one message, BleepsDecoder takes one that started
 * before the audio did, and BleepsReceiver is fed 4800-sample chunks of two stations at once and
 * of pure noise. The checks cover the decoded text, the start sample, the frequency and SNR
 * estimates, the free and automatic transmit spots, and how failed candidates end up.
 */
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

public class ModemTests
{
    /// <summary>Gaussian noise of the given deviation with signals added at their sample offsets.</summary>
    static float[] Audio(int length, double noise, int seed, params (int At, float[] Sig)[] parts)
    {
        var r = new Random(seed);
        var a = new float[length];
        // Box-Muller: sqrt(-2 ln u) cos(2 pi v) is a standard normal value, and 1 - NextDouble()
        // keeps u above zero so the log stays finite.
        for (int i = 0; i < length; i++) a[i] = (float)(noise * Math.Sqrt(-2 * Math.Log(1 - r.NextDouble())) * Math.Cos(2 * Math.PI * r.NextDouble()));
        // Signal samples that fall before 0 or past the end are dropped, so a part may start at a
        // negative offset.
        foreach (var (at, sig) in parts) for (int i = 0; i < sig.Length && at + i < length; i++) if (at + i >= 0) a[at + i] += sig[i];
        return a;
    }

    [Fact]
    public void ReceiveFindsAMessageOffsetInTimeAndFrequencyWithItsSnr()
    {
        var sig = BleepsModem.Modulate(BleepsCode.Encode("K1ABC", "hi"), 1003.4, 0.1);
        var audio = Audio(sig.Length + 20000, 0.1, 1, (7000, sig));
        var f = BleepsModem.Receive(audio, 6000, 995)!;
        Assert.Equal(new BleepsCode.Decoded("K1ABC", "hi", true, 0), f.Message);
        // The modulator leads in with half a symbol.
        Assert.InRange(f.StartSample, 8152 - 96, 8152 + 96);
        Assert.InRange(f.FreqHz, 1002.9, 1003.9);
        // Sine power over the noise power in 2500 Hz of a 24 kHz band: about 6.8 dB.
        double snr = 10 * Math.Log10(0.005 / (0.01 * 2500 / 24000));
        Assert.InRange(f.SnrDb, snr - 2, snr + 2);
    }

    [Fact]
    public void APacketWhoseStartWasMissedIsReadLateFromTheMidSyncs()
    {
        const string text = "the quick brown fox jumps over the lazy dog";
        var sig = BleepsModem.Modulate(BleepsCode.Encode("K1ABC", text), 1000, 0.1);
        // Cutting 40 symbols puts the frame's first 40 symbols before sample 0, where Audio drops
        // them.
        int cut = 40 * BleepsCode.SamplesPerSymbol;
        var audio = Audio(sig.Length - cut + 20000, 0.05, 2, (5000 - cut, sig));
        var d = new BleepsDecoder(5000 + 20 * BleepsCode.SamplesPerSymbol + 500, 1004, late: true);
        d.Advance(new ArrayAudio(audio), final: true);
        var m = d.Snapshot()!;
        Assert.True(d.Late);
        // With the header lost there is no call and the message cannot be complete, but the later
        // text is still read.
        Assert.Null(m.Call);
        Assert.False(m.Complete);
        Assert.EndsWith("quick brown fox jumps over the lazy dog", m.Text);
    }

    [Fact]
    public void TwoStationsAtOnceDecodeAndFreeSpotKeepsClearOfThem()
    {
        var a = BleepsModem.Modulate(BleepsCode.Encode("K1ABC", "hello there"), 800, 0.1);
        var b = BleepsModem.Modulate(BleepsCode.Encode("DL2XYZ", "hello again"), 1500, 0.1);
        var audio = Audio(a.Length + 5 * 48000, 0.05, 3, (2 * 48000, a), (2 * 48000 + 3000, b));
        var rx = new BleepsReceiver(30);
        double? free = null, auto = null, own = null;
        for (int i = 0; i < audio.Length; i += 4800)
        {
            rx.Feed(new ArraySegment<float>(audio, i, Math.Min(4800, audio.Length - i)));
            // The spots are measured while both stations are shown and still running, so they must
            // avoid both.
            if (free == null && rx.Messages.Count(m => m.Call != null && m.Shown && !m.Finished) == 2)
            {
                free = rx.FreeSpot();
                auto = rx.AutoSpot(1500, BleepsSpeed.Normal, oursThere: true);
                // With our own call set to the station already at 1500, given in lower case,
                // AutoSpot keeps 1500 instead of moving away.
                rx.OwnCall = "dl2xyz";
                own = rx.AutoSpot(1500, BleepsSpeed.Normal, oursThere: true);
                rx.OwnCall = null;
            }
        }
        rx.Flush();
        Assert.Equal(new[] { "DL2XYZ hello again", "K1ABC hello there" }, rx.Messages.Where(m => m.Complete).Select(m => m.Call + " " + m.Text).OrderBy(s => s));
        // A busy station's centre keeps clear by the half widths of both plus 30 Hz.
        Assert.All(new[] { 800, 1500 }, f => Assert.True(Math.Abs(free!.Value - f) > 83.4 + 30));
        Assert.NotEqual(1500, auto);
        Assert.Equal(1500, own);
    }

    [Fact]
    public void CandidatesThatNoiseStartsAreFinishedAndForgotten()
    {
        var audio = Audio(8 * 48000, 0.1, 4);
        var rx = new BleepsReceiver(30);
        for (int i = 0; i < audio.Length; i += 4800) rx.Feed(new ArraySegment<float>(audio, i, Math.Min(4800, audio.Length - i)));
        rx.Flush();
        // At least one candidate ends as Failed, none gets a call, and after Flush all are
        // finished.
        Assert.Contains(rx.Messages, m => m.Decoder.Now == BleepsDecoder.State.Failed);
        Assert.All(rx.Messages, m => Assert.True(m.Finished && m.Call == null));
        // With every message finished, Forget(0) leaves none.
        rx.Forget(0);
        Assert.Empty(rx.Messages);
    }
}
