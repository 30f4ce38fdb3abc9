/*
 * Checks that the waterfall maps frequency to position both ways: a tone lands in the matching bin
 * of a row, and a click reports the frequency under the cursor.
 */
using System.Reflection;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using Xunit;

namespace Bleeps.Tests;

public class WaterfallTests
{
    private static WaterfallPanel Panel() => new() { MinHz = 100, MaxHz = 3000, Size = new Size(600, 200) };

    [Fact]
    public void ToneComesOutAtItsFrequency()
    {
        TestEnv.Init();
        var panel = Panel();
        var wf = new BleepsWaterfall(panel, new AppSettings(), "waterfall", "", new ToolTip());
        wf.SetActive(true);
        // Half a second of a 1000 Hz tone at 48 kHz, which Step turns into one row.
        wf.Add(Enumerable.Range(0, 24000).Select(i => (float)(0.1 * Math.Sin(2 * Math.PI * 1000 * i / 48000))).ToArray());
        wf.Step();

        float[] row = panel.Rows[0];
        double hz = Array.IndexOf(row, row.Max()) * panel.HzPerBin;
        Assert.InRange(hz, 1000 - panel.HzPerBin, 1000 + panel.HzPerBin);
    }

    [Fact]
    public void ClickCommitsTheScaleFrequency()
    {
        var panel = Panel();
        double got = 0;
        panel.CursorCommitted += hz => got = hz;
        // 150 px of 600 is a quarter of the way from 100 Hz to 3000 Hz.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(panel, [new MouseEventArgs(MouseButtons.Left, 1, 150, 50, 0)]);
        // The click reaches the panel through reflection because OnMouseDown is protected. The
        // expected value is 100 + 2900 / 4 = 825 Hz.
        Assert.Equal(825, got, 6);
    }
}
