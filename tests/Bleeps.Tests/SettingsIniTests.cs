/*
 * Writes an ini file by hand under a German culture, then reads it through AppSettings to pin down
 * the format: sections, comments, the first '=' as separator, names in any case and invariant
 * numbers. It then saves and reloads the file. The other tests check that RigConfig saves and
 * loads every public field and clamps the timings, and that it works out from model and PTT
 * whether Hamlib is needed and PTT keyed.
 */
using System.Globalization;
using System.Reflection;
using ShackAssistant.Helpers;
using Xunit;

namespace Bleeps.Tests;

public class SettingsIniTests
{
    [Fact]
    public void IniReadsSectionsFirstEqualsAndCommentsAnyCaseWithInvariantNumbersAndSavesForTheNextLoad()
    {
        TestEnv.Init();
        var culture = Thread.CurrentThread.CurrentCulture;
        Instance.Parse(["--rig", "INITEST"]);
        try
        {
            // de-DE uses a comma for decimals, so invariant parsing shows in 1.5 reading right and
            // 1,5 failing.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            Directory.CreateDirectory(AppSettings.Folder);
            // Lines before any section belong to the section named "".
            File.WriteAllLines(AppSettings.ConfigFile, new[] {
                "top = 1", "; a comment = no", "  # another = no", "[ Radio ]", "Model = 2", "url = a=b", "note = x ; kept",
                "noequals", "= empty", "MODEL = 3", "[station]", "ratio = 1.5", "comma = 1,5", "flag = yes", "two = 2" });
            var s = new AppSettings();
            Assert.Equal("1", s.Get("", "top"));
            Assert.Equal("none", s.Get("", "; a comment", "none"));
            Assert.Equal("none", s.Get("", "# another", "none"));
            // Section and key names match in any case, and a later MODEL overrides the earlier
            // Model.
            Assert.Equal("3", s.Get("RADIO", "model"));
            Assert.Equal("a=b", s.Get("radio", "URL"));
            // Only the first '=' splits the line, and a ';' inside a value stays part of it.
            Assert.Equal("x ; kept", s.Get("radio", "note"));
            // Lines with no '=' or with an empty key are ignored.
            Assert.Equal("none", s.Get("radio", "noequals", "none"));
            Assert.Equal("none", s.Get("radio", "", "none"));
            Assert.Equal(1.5, s.GetDouble("station", "ratio"));
            Assert.Equal(-1, s.GetDouble("station", "comma", -1));
            Assert.Equal(3, s.GetInt("radio", "model"));
            // "yes" reads as true and "2" as false, while a missing key gives the default.
            Assert.Equal((true, false, true), (s.GetBool("station", "flag"), s.GetBool("station", "two", true), s.GetBool("station", "gone", true)));

            s.Set("station", "ratio", 1.5);
            // Setting the value already stored does not mark the settings dirty.
            Assert.False(s.Dirty);
            s.Set("station", "multi", "a\r\nb");
            s.Set("station", "pi", 0.1);
            Assert.True(s.Dirty);
            s.Save();
            Assert.False(s.Dirty);
            // The file starts without a UTF-8 byte order mark, whose first byte is 0xEF.
            Assert.NotEqual(0xEF, File.ReadAllBytes(AppSettings.ConfigFile)[0]);
            var again = new AppSettings();
            // CR and LF are each saved as a space, so "a\r\nb" comes back as "a  b".
            Assert.Equal(("a  b", 0.1, "a=b", "1"), (again.Get("station", "multi"), again.GetDouble("station", "pi"), again.Get("radio", "url"), again.Get("", "top")));
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
            Instance.Parse([]);
        }
    }

    [Fact]
    public void RigConfigLoadClampsTimingsAndReadsBackWhatSaveStored()
    {
        TestEnv.Init();
        var s = new AppSettings();
        var cfg = new RigConfig { Model = 3073, Port = "COM4", Baud = 19200, DataBits = "8", StopBits = "2", Handshake = "None", Dtr = "High", Rts = "Low",
            CivAddress = "94", Ptt = "RTS", PttPort = "COM5", RigMode = "USB", PollMs = 500, TxDelayMs = 50, TxTailMs = 100 };
        cfg.Save(s);
        // Compares every public instance field of the two configs.
        object?[] Fields(RigConfig c) => typeof(RigConfig).GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.GetValue(c)).ToArray();
        Assert.Equal(Fields(cfg), Fields(RigConfig.Load(s)));

        s.Set("radio", "poll_ms", 100);
        s.Set("radio", "tx_delay_ms", -5);
        s.Set("radio", "tx_tail_ms", 5000);
        var back = RigConfig.Load(s);
        // Out-of-range timings are pulled into range: 100 becomes 250, -5 becomes 0 and 5000
        // becomes 3000.
        Assert.Equal((250, 0, 3000), (back.PollMs, back.TxDelayMs, back.TxTailMs));
    }

    [Fact]
    public void HamlibIsNeededForCatOrASerialPttLineAndPttIsKeyedUnlessVox()
    {
        // Model 0 with VOX needs nothing, and CAT keys PTT without Hamlib. RTS or DTR needs Hamlib
        // for the serial line. Any other model needs Hamlib even with VOX, and VOX never keys PTT.
        foreach (var (model, ptt, needs, use) in new[] { (0, "VOX", false, false), (0, "CAT", false, true), (0, "RTS", true, true), (0, "DTR", true, true), (1, "VOX", true, false) })
        {
            var c = new RigConfig { Model = model, Ptt = ptt };
            Assert.Equal((needs, use), (c.NeedsHamlib, c.UsePtt));
        }
    }
}
