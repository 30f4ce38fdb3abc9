/*
 * Tests RigControl's byte-level CI-V helpers and two Hamlib lookups. They find this rig's answer
 * frame among echoes and other traffic, read a BCD frequency and the selected band, name a set of
 * Hamlib mode bits and turn Hamlib error codes into text.
 */
using ShackAssistant.Helpers;
using Xunit;

namespace Bleeps.Tests;

public class RigCivTests
{
    /// <summary>
    /// Turns space-separated hex pairs into bytes.
    /// </summary>
    static byte[] B(string hex) => hex.Split(' ').Select(h => Convert.ToByte(h, 16)).ToArray();

    [Fact]
    public void AnswerInSkipsOurEchoAndOtherAddressesAndNeedsTheClosingByte()
    {
        // Our own request (to 94 from E0) echoed by the bus, a frame of another rig, then the answer.
        var bytes = B("FE FE 94 E0 03 FD FE FE E0 88 03 11 FD FE FE E0 94 03 00 10 07 14 00 FD");
        // The answer comes back from its command byte to just before the closing FD; the echo of
        // our request and the frame from 88 are skipped.
        Assert.Equal(B("03 00 10 07 14 00"), RigControl.AnswerIn(bytes, 0x94, 0x03));
        Assert.Equal(B("FB"), RigControl.AnswerIn(B("FE FE 94 E0 07 D0 FD FE FE E0 94 FB FD"), 0x94, 0x07));
        // A frame holding one byte after the addresses is returned as that byte, even though it is
        // not the command asked for.
        Assert.Equal(B("FA"), RigControl.AnswerIn(B("FE FE E0 94 FA FD"), 0x94, 0x07));
        // A frame for another command gives null, and so does one missing its closing byte.
        Assert.Null(RigControl.AnswerIn(B("FE FE E0 94 04 01 FD"), 0x94, 0x03));
        Assert.Null(RigControl.AnswerIn(B("FE FE E0 94 03 00 10 07"), 0x94, 0x03));
    }

    [Fact]
    public void BcdHzReadsLowByteFirstAndRefusesANibbleAboveNine()
    {
        // Bytes run low first, two decimal digits each: 00 10 07 14 00 reversed is 00 14 07 10 00,
        // which is 14,071,000 Hz.
        Assert.Equal(14_071_000, RigControl.BcdHz(B("00 10 07 14 00")));
        Assert.Equal(145_800_500, RigControl.BcdHz(B("00 05 80 45 01")));
        // A nibble above 9, A here, gives -1.
        Assert.Equal(-1, RigControl.BcdHz(B("00 1A 07 14 00")));
        Assert.Equal(-1, RigControl.BcdHz(B("00 10 07 A4 00")));
    }

    [Fact]
    public void SelectedBandInFindsTheAnswerFrameOfThisRigWithBandZeroOrOne()
    {
        Assert.Equal(1, RigControl.SelectedBandIn(B("FE FE 94 E0 07 D2 FD FE FE E0 94 07 D2 01 FD"), 0x94));
        Assert.Equal(0, RigControl.SelectedBandIn(B("FE FE E0 94 07 D2 00 FD"), 0x94));
        // Each of these gives -1: a band byte other than 0 or 1, another rig's address, a missing
        // closing byte, or another byte in place of D2.
        foreach (var other in new[] { "FE FE E0 94 07 D2 02 FD", "FE FE E0 88 07 D2 01 FD", "FE FE E0 94 07 D2 01", "FE FE E0 94 07 D0 01 FD" })
            Assert.Equal(-1, RigControl.SelectedBandIn(B(other), 0x94));
    }

    [Fact]
    public void ModeNameTakesTheLowestHamlibBitAndErrorTextNamesHamlibCodes()
    {
        Assert.Equal("USB", RigControl.ModeName(HamlibNative.RIG_MODE_USB));
        Assert.Equal("PKTUSB", RigControl.ModeName(HamlibNative.RIG_MODE_PKTUSB));
        // With two bits set, the lowest one names the mode.
        Assert.Equal("USB", RigControl.ModeName(HamlibNative.RIG_MODE_USB | HamlibNative.RIG_MODE_PKTUSB));
        // Zero gives an empty name, and an unknown bit gives its hex value.
        Assert.Equal(("AM", "PKTFM", "", "0x100000"), (RigControl.ModeName(1), RigControl.ModeName(1UL << 12), RigControl.ModeName(0), RigControl.ModeName(1UL << 20)));
        Assert.Equal("communication timed out", HamlibNative.ErrorText(-5));
        Assert.Equal("command rejected by the radio", HamlibNative.ErrorText(-9));
        Assert.Equal("port in use by another program (access denied)", HamlibNative.ErrorText(-22));
        // Codes without a text come back as "Hamlib error" followed by the number.
        Assert.Equal(("Hamlib error -23", "Hamlib error 0"), (HamlibNative.ErrorText(-23), HamlibNative.ErrorText(0)));
    }
}
