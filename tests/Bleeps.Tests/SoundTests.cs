/*
 * Runs the sound paths end to end through WAV files named by environment variables: transmit audio
 * goes to BLEEPS_WAV_OUT and receive audio comes from BLEEPS_WAV_IN. WriteWav and ReadWav share
 * one 44-byte header layout for 48 kHz mono 16-bit PCM.
 */
using System.Collections.Concurrent;
using ShackAssistant.Forms;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

/// <summary>The sound card jobs through the winmm stand-in (stubs/winmm, on LD_LIBRARY_PATH).</summary>
public class SoundTests
{
    static string Temp(string name) => Path.Combine(TestEnv.Home, name + "-" + Guid.NewGuid().ToString("N") + ".wav");

    /// <summary>
    /// Values are clamped to ±1 and scaled by 32767, so 1.2 becomes 32767 and 0.25 becomes 8192
    /// (8191.75 rounded).
    /// </summary>
    static void WriteWav(string path, float[] s)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF".ToCharArray()); w.Write(36 + s.Length * 2); w.Write("WAVEfmt ".ToCharArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(48000); w.Write(96000); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(s.Length * 2);
        foreach (float v in s) w.Write((short)Math.Round(Math.Max(-1, Math.Min(1, v)) * 32767));
    }

    /// <summary>
    /// Skips exactly 44 header bytes and divides by 32768, so a full-scale 32767 reads back as just
    /// under 1.
    /// </summary>
    static float[] ReadWav(string path)
    {
        byte[] b = File.ReadAllBytes(path);
        return Enumerable.Range(0, (b.Length - 44) / 2).Select(i => BitConverter.ToInt16(b, 44 + 2 * i) / 32768f).ToArray();
    }

    [Fact]
    public void SendKeysPttAroundTheMessageWhichDecodesFromTheOutputAndStopReleasesPtt()
    {
        TestEnv.Init();
        string wav = Temp("out");
        Environment.SetEnvironmentVariable("BLEEPS_WAV_OUT", wav);
        // Measures the audio bytes past the header each time PTT changes, or 0 if the file does
        // not exist yet.
        long Written() => File.Exists(wav) ? new FileInfo(wav).Length - 44 : 0;
        float[] samples = BleepsModem.Modulate(BleepsCode.Encode("PA0TST", "hello on the air", BleepsSpeed.Fast), 1000, 0.9, BleepsSpeed.Fast);
        short[] pcm = samples.Select(v => (short)(v * 32767)).ToArray();

        // Halving Modulate's 0.9 amplitude is why the recorded peak must sit near 0.45.
        var tx = new TxPlayer { Volume = 0.5 };                      // the TX drive, -6 dB
        var pttAt = new List<(bool On, long Bytes)>();
        var done = new BlockingCollection<string?>();
        tx.Finished += why => done.Add(why);
        tx.Start(pcm, 0, on => pttAt.Add((on, Written())), 100, 100);
        Assert.True(done.TryTake(out string? why, 30000));
        Assert.Null(why);
        // PTT must go on before any audio is written and off only after all of it, at two bytes
        // per sample.
        Assert.Equal(new[] { (true, 0L), (false, pcm.Length * 2L) }, pttAt);
        Assert.InRange(ReadWav(wav).Max(), 0.44, 0.46);
        var found = BleepsModem.Receive(ReadWav(wav), 0, 1000, speed: BleepsSpeed.Fast);
        Assert.Equal(("PA0TST", "hello on the air", true), (found?.Message.Call, found?.Message.Text, found?.Message.Complete));

        pttAt.Clear();
        tx.Start(pcm, 0, on => pttAt.Add((on, Written())), 0, 0);
        while (tx.PlayedSeconds < 0.5) Thread.Sleep(20);
        tx.Stop();
        Assert.True(done.TryTake(out why, 5000));
        Assert.Equal("stopped", why);
        Assert.False(tx.IsRunning);
        Assert.Equal(new[] { true, false }, pttAt.Select(p => p.On));
        Environment.SetEnvironmentVariable("BLEEPS_WAV_OUT", null);
    }

    [Fact]
    public void ReceiveDecodesTwoStationsIntoTheChatViewAndTheDayLog()
    {
        TestEnv.Init();
        Instance.Parse(["--rig", "RECEIVE"]);
        // The unique text means lines left in today's log by earlier runs cannot satisfy Logged.
        string token = Guid.NewGuid().ToString("N").Substring(0, 6);
        (string Call, string Text, double Hz)[] sent = [("DL1ABC", "first one " + token, 700), ("G4XYZ", "second one " + token, 1800)];
        try
        {
            var s = new AppSettings();
            s.Set("station", "callsign", "PA0TST");
            s.Save();
            // The two overlap, a second apart, over noise about 15 dB below them in 2.5 kHz.
            float[][] sig = sent.Select(m => BleepsModem.Modulate(BleepsCode.Encode(m.Call, m.Text, BleepsSpeed.Normal), m.Hz, 0.3, BleepsSpeed.Normal)).ToArray();
            var rnd = new Random(1);
            var air = new float[48000 * 3 + sig.Max(x => x.Length)];
            // Three uniform draws minus 1.5 give zero-mean noise within ±1.5, which the 0.2 scale
            // keeps within ±0.3. Seed 1 repeats the same noise every run.
            for (int i = 0; i < air.Length; i++) air[i] = (float)(0.2 * (rnd.NextDouble() + rnd.NextDouble() + rnd.NextDouble() - 1.5));
            for (int k = 0; k < sig.Length; k++)
                for (int i = 0; i < sig[k].Length; i++) air[24000 + 48000 * k + i] += sig[k][i];
            string wav = Temp("in");
            WriteWav(wav, air);
            Environment.SetEnvironmentVariable("BLEEPS_WAV_IN", wav);

            string log = Path.Combine(Log.DataFolder, "chat", DateTime.UtcNow.ToString("yyyy-MM-dd") + ".txt");
            string[] Lines() => File.Exists(log) ? File.ReadAllLines(log) : [];
            using var form = new MainForm();
            // The private _entries list is read by reflection, so renaming or retyping that field
            // breaks this test.
            var chat = (List<ChatView.Entry>)typeof(ChatView).GetField("_entries", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .GetValue(All(form).OfType<BleepsPanel>().Single().Chat)!;
            bool Shown((string Call, string Text, double Hz) m) => chat.Any(e => e.Call == m.Call && e.Text == m.Text && e.Complete && e.Finished);
            bool Logged((string Call, string Text, double Hz) m) => Lines().Any(l => l.Contains(m.Call) && l.Contains(" ok ") && l.EndsWith(m.Text));
            form.Show();
            // Pumps messages for up to 40 s, until both stations are shown as finished and logged
            // as ok.
            TestEnv.Pump(40000, () => sent.All(m => Shown(m) && Logged(m)));
            form.Close();
            Assert.All(sent, m => Assert.True(Shown(m) && Logged(m), m.Call + " " + m.Text));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BLEEPS_WAV_IN", null);
            Instance.Parse([]);
        }
    }

    /// <summary>
    /// Returns every descendant, each control listed before its own children; c itself is left out.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
}
