using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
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

    [Fact]
    public void AKeyingGivenUpWhileTheHamlibThreadIsBusyDoesNotKeyLater()
    {
        TestEnv.Init();
        using var daemon = new Rigctld();
        using var rig = daemon.Rig(3500);
        Assert.False(rig.SetPtt(true));             // the Hamlib thread is held past the 3 s
        Thread.Sleep(1500);
        Assert.Equal("0", daemon.Ask("t"));
    }

    [Fact]
    public void DisposedWhileTheHamlibThreadIsBusyTheRigIsClosedLater()
    {
        TestEnv.Init();
        using var daemon = new Rigctld();
        daemon.Rig(5000).Dispose();                 // gives up on the loop after 4 s
        Assert.True(Wait(() => daemon.Closed));
    }

    /// <summary>rigctld on the Dummy rig, reached through a relay that tells when the program's
    /// latest connection closes. Hamlib's reads break off when a signal of Mono's comes in, so an
    /// open can fail and be tried again.</summary>
    sealed class Rigctld : IDisposable
    {
        readonly Process _daemon;
        readonly TcpListener _relay = new(IPAddress.Loopback, 0);
        readonly int _port;
        public volatile bool Closed;

        public Rigctld()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); _port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            _daemon = Process.Start(new ProcessStartInfo("rigctld", $"-m 1 -P RIG -T 127.0.0.1 -t {_port}") { UseShellExecute = false })!;
            _relay.Start();
            new Thread(Relay) { IsBackground = true }.Start();
        }

        /// <summary>A started RigControl on this daemon whose Hamlib thread is held for the given
        /// time by its first report of an open radio, in the open.</summary>
        public RigControl Rig(int holdMs)
        {
            var rig = new RigControl(new RigConfig { Model = HamlibNative.ModelNetRigCtl, Port = "127.0.0.1:" + ((IPEndPoint)_relay.LocalEndpoint).Port, Ptt = "CAT" });
            var held = new ManualResetEventSlim();
            rig.StateChanged += s => { if (s.Connected && !held.IsSet) { held.Set(); Thread.Sleep(holdMs); } };
            rig.Start();
            Assert.True(held.Wait(20000));
            return rig;
        }

        void Relay()
        {
            try
            {
                while (true)
                {
                    var client = _relay.AcceptTcpClient();
                    Closed = false;
                    var daemon = Connect();
                    new Thread(() => { try { daemon.GetStream().CopyTo(client.GetStream()); } catch (IOException) { } }) { IsBackground = true }.Start();
                    new Thread(() => { try { client.GetStream().CopyTo(daemon.GetStream()); } catch (IOException) { } Closed = true; daemon.Close(); }) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }     // stopped
        }

        TcpClient Connect()
        {
            for (int i = 0; ; i++)
                try { return new TcpClient("127.0.0.1", _port); }
                catch (SocketException) when (i < 100) { Thread.Sleep(50); }
        }

        /// <summary>One command straight to rigctld, and the first line of its answer.</summary>
        public string? Ask(string command)
        {
            using var c = Connect();
            var s = c.GetStream();
            var b = System.Text.Encoding.ASCII.GetBytes(command + "\n");
            s.Write(b, 0, b.Length);
            return new StreamReader(s).ReadLine();
        }

        /// <summary>Waits for rigctld's end, so none outlives its test.</summary>
        public void Dispose() { _relay.Stop(); _daemon.Kill(); _daemon.WaitForExit(); }
    }
}
