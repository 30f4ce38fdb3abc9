using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

/// <summary>RigControl on Hamlib's own Dummy rig (model 1), through Debian's libhamlib.</summary>
public class RigTests
{
    static bool Wait(Func<bool> done)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < 10000) Thread.Sleep(20);
        return done();
    }

    [Fact]
    public void DummyRigTunesReportsTheBandAndKeysPttOverCat()
    {
        TestEnv.Init();
        Assert.True(HamlibNative.IsAvailable);
        using var rig = new RigControl(new RigConfig { Model = HamlibNative.ModelDummy, Ptt = "CAT", PollMs = 250 });
        rig.Start();
        Assert.True(Wait(() => rig.State.Connected));
        rig.SetFrequency(14.071e6);
        Assert.True(Wait(() => rig.State.Hz == 14.071e6));
        Assert.True(rig.State.Connected);
        Assert.Equal("20m", BleepsFrequencies.BandOf(rig.State.Hz));
        Assert.Equal("PKTUSB", rig.State.Mode);
        Assert.True(rig.SetPtt(true));
        Assert.True(rig.SetPtt(false));
    }

    [Fact]
    public void AModelHamlibDoesNotKnowIsReported()
    {
        TestEnv.Init();
        using var rig = new RigControl(new RigConfig { Model = 987654 });
        rig.Start();
        Assert.True(Wait(() => rig.State.Status.Contains("does not know model 987654")));
        Assert.False(rig.State.Connected);
    }

    [Fact]
    public void ABandButtonTunesTheDummyRigAndTheDialShowsIt()
    {
        TestEnv.Init();
        Instance.Parse(["--rig", "TUNE"]);
        try
        {
            var s = new AppSettings();
            s.Set("station", "callsign", "PA0TST");
            s.Set("radio", "model", HamlibNative.ModelDummy);
            s.Save();
            using var form = new MainForm();
            form.Show();
            var labels = StartTests.All(form).OfType<Label>().ToList();
            TestEnv.Pump(10000, () => labels.Any(l => l.Text == "FM"));              // the Dummy rig answers
            StartTests.All(form).OfType<Button>().Single(b => b.Text == "40m").PerformClick();
            TestEnv.Pump(10000, () => labels.Any(l => l.Text == "7.051 000"));
            Assert.Contains(labels, l => l.Text == "7.051 000");
            Assert.Contains(labels, l => l.Text == "PKTUSB");
            form.Close();
        }
        finally { Instance.Parse([]); }
    }
}
