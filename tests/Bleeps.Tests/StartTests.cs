/*
 * Drives the main window through its menus and controls. It opens the chat log folder, reads the
 * About box and builds the band buttons. On exit the window bounds and drive level are saved, so a
 * fresh window under the same rig name restores them.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;
using System.Diagnostics;
using Xunit;

namespace Bleeps.Tests;

public class StartTests
{
    internal static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    /// <summary>
    /// The drive slider is the only TrackBar with Maximum 450; the saved tx_atten of 200 is 450
    /// minus the slider's 250.
    /// </summary>
    static TrackBar Drive(Form f) => All(f).OfType<TrackBar>().Single(t => t.Maximum == 450);
    /// <summary>
    /// Matches the exact menu text, ampersand included; Single throws if no item has it or more
    /// than one does.
    /// </summary>
    static ToolStripItem Item(Form f, string text) =>
        f.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).Single(i => i.Text == text);

    [Fact]
    public void MenusOpenTheChatLogFolderAndShowAbout()
    {
        TestEnv.Init();
        // explorer.exe as the menu starts it, found through PATH: here it notes the folder it got
        // (written whole before it appears, so it is never read half written).
        string bin = Path.Combine(TestEnv.Home, "bin"), seen = Path.Combine(bin, "seen");
        Directory.CreateDirectory(bin);
        // Because bin is put first on PATH, this script named explorer.exe is what the menu
        // starts.
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$@\" > " + seen + ".tmp && mv " + seen + ".tmp " + seen + "\n");
        // Without the execute bit the shell could not run the script.
        Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        using var form = new MainForm();
        Item(form, "Open the &chat log folder").PerformClick();
        // The script runs as a separate process, so the test waits up to 5 s for its file.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(seen), 5000));
        Assert.Equal(Path.Combine(Log.DataFolder, "chat"), File.ReadAllText(seen).Trim());
        Assert.True(Directory.Exists(Path.Combine(Log.DataFolder, "chat")));

        string about = "";
        // Every 100 ms the timer looks for the About window by its title, copies its labels and
        // closes it. The assertions after PerformClick rely on this having happened by the time
        // the click returns.
        var poll = new System.Windows.Forms.Timer { Interval = 100 };
        poll.Tick += (_, _) =>
        {
            if (Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "About Bleeps") is not Form d) return;
            poll.Stop();
            about = string.Join("\n", All(d).OfType<Label>().Select(l => l.Text));
            d.Close();
        };
        poll.Start();
        Item(form, "&About Bleeps").PerformClick();
        Assert.Contains("Bleeps " + MainForm.Version, about);
        Assert.Contains("Hamlib 4.", about);
    }

    [Fact]
    public void MainWindowCarriesVersionAndRigNameBuildsBandButtonsAndKeepsItsBounds()
    {
        TestEnv.Init();
        Instance.Parse(["--rig", "TESTRIG"]);
        try
        {
            // The rig name picks the settings folder, so this run cannot touch the settings of
            // other rigs.
            Assert.EndsWith("Bleeps-TESTRIG", AppSettings.Folder);
            var s = new AppSettings();
            s.Set("station", "callsign", "PA0TST");
            s.Save();
            var bounds = new Rectangle(40, 50, 900, 620);
            using (var form = new MainForm())
            {
                form.Show();
                TestEnv.Pump(300);
                Assert.Equal("Bleeps " + MainForm.Version + " - TESTRIG", form.Text);
                // Band buttons are the ones tagged with a string, and they must come in
                // BleepsFrequencies.All order.
                var bands = All(form).OfType<Button>().Select(b => b.Tag).OfType<string>().ToList();
                Assert.Equal(BleepsFrequencies.All.Select(f => f.Band), bands);
                All(form).OfType<Button>().Single(b => b.Text == "20m").PerformClick();
                Assert.Contains(All(form).OfType<Label>(), l => l.Text == "No radio (CAT) set: tune to 14.071 MHz by hand");
                Drive(form).Value = 250;                                  // -20 dB
                form.Bounds = bounds;
                // Exit must both dispose the form and save the bounds and drive level, because the
                // following lines read them back.
                Item(form, "E&xit").PerformClick();
                Assert.True(form.IsDisposed);
            }
            Assert.Equal(200, new AppSettings().GetInt("audio", "tx_atten"));
            using var again = new MainForm();
            Assert.Equal(bounds, again.Bounds);
            Assert.Equal(250, Drive(again).Value);
        }
        finally { Instance.Parse([]); }
    }
}
