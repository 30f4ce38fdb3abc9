/*
 * Runs BleepsCode end to end, turning a callsign and text into a frame of tone symbols and back,
 * including symbol errors the code must correct. It also covers the soft path through StripFrame,
 * HardEnergies and SoftBits, a CRC mismatch and a broken header. The last test checks the limits
 * on callsigns, text length, characters and frame sizes.
 */
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

public class CodeTests
{
    [Fact]
    public void FramesComeBackCompleteThroughSymbolErrorsInTheirOwnShape()
    {
        var frame = BleepsCode.Encode("K1ABC", "hello there");
        // Every 20th data symbol, past the start syncs, on a wrong tone.
        for (int i = 12; i < frame.Length - 8; i += 20) frame[i] = (frame[i] + 2) % 4;
        Assert.Equal(new BleepsCode.Decoded("K1ABC", "hello there", true, 0), BleepsCode.Decode(frame));

        var fast = BleepsCode.Encode("K1ABC", "hello there", BleepsSpeed.Fast);
        // A Fast frame opens with three copies of the speed's Costas sequence.
        Assert.Equal(fast.Take(12), Enumerable.Repeat(BleepsSpeed.Fast.Costas, 3).SelectMany(c => c));
        var soft = BleepsCode.SoftBits(BleepsCode.HardEnergies(BleepsCode.StripFrame(fast, BleepsSpeed.Fast)!));
        Assert.Equal(new BleepsCode.Decoded("K1ABC", "hello there", true, 0), BleepsCode.DecodeSoft(soft, BleepsSpeed.Fast.IlBranches, BleepsSpeed.Fast.IlStep));
        // Decoded without Fast's interleaver branches and step, the same bits do not come out
        // complete.
        Assert.False(BleepsCode.DecodeSoft(soft)!.Complete);
    }

    [Fact]
    public void AChangedTextBitFailsTheCrcAndABrokenHeaderGivesNoCall()
    {
        // 't' is varicode 101; its middle bit set reads 'a' (111).
        var bits = BleepsCode.InfoBits("K1ABC", "t");
        Assert.Equal(new BleepsCode.Decoded("K1ABC", "t", true, 0), BleepsCode.DecodeFromInfo(bits));
        // Flipping a text bit keeps the call but fails the CRC, so Complete is false.
        bits[BleepsCode.HeaderBits + 6 + 1] = 1;
        Assert.Equal(new BleepsCode.Decoded("K1ABC", "a", false, 0), BleepsCode.DecodeFromInfo(bits));

        bits = BleepsCode.InfoBits("K1ABC", "t");
        bits[10] ^= 1;
        // A damaged header gives no call and no text.
        Assert.Equal(new BleepsCode.Decoded(null, "", false, 0), BleepsCode.DecodeFromInfo(bits));
    }

    [Fact]
    public void CallsTextsAndFrameLengthsThatDoNotFitAreRefused()
    {
        // CleanCall trims and upper-cases, and gives an empty reason on success.
        Assert.Equal("K1ABC/P", BleepsCode.CleanCall(" k1abc/p ", out var why));
        Assert.Equal("", why);
        foreach (var (call, problem) in new[] { (null, "no callsign"), ("  ", "no callsign"), ("AB1CDEFGHIJ", "a callsign of at most 10 characters"),
                     ("K1 ABC", "a callsign of letters, digits and /"), ("K1-ABC", "a callsign of letters, digits and /") })
        {
            Assert.Null(BleepsCode.CleanCall(call, out why));
            Assert.Equal(problem, why);
        }
        Assert.Throws<ArgumentException>(() => BleepsCode.InfoBits("K1 ABC", "hi"));
        // 250 characters of text fit; 251 throw, as does a control character.
        BleepsCode.InfoBits("K1ABC", new string('x', 250));
        Assert.Throws<ArgumentException>(() => BleepsCode.InfoBits("K1ABC", new string('x', 251)));
        Assert.Throws<ArgumentException>(() => BleepsCode.InfoBits("K1ABC", "a\u0004b"));

        // 48 data symbols fill 48 places, 49 take 53: a rest of 49 to 52 fits no framing.
        Assert.Equal(49, BleepsCode.StripFrame(BleepsCode.Frame(Enumerable.Range(0, 49).Select(i => i % 4).ToArray()))!.Length);
        Assert.Null(BleepsCode.StripFrame(new int[20 + 50]));
        Assert.Null(BleepsCode.StripFrame(new int[20]));
        Assert.Null(BleepsCode.Decode(new int[20 + 50]));
    }
}
