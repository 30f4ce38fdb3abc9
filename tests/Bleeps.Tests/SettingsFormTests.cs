/*
 * Opens SettingsForm under its own --rig name, so each test reads and writes its own settings
 * folder, then changes controls found by Name and clicks OK. One test reloads AppSettings,
 * RigConfig and FrequencyList to see every change stored. The other gives a bad callsign and
 * checks that the dialog stays open with the reason shown and no config file written. The finally
 * blocks reset the rig name for the tests that follow.
 */
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

/// <summary>File -> Settings, filled in and confirmed as a user would, each in its own --rig folder.</summary>
public class SettingsFormTests
{
    static T Find<T>(Form f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();

    static SettingsForm Open(string rig)
    {
        TestEnv.Init();
        Instance.Parse(["--rig", rig]);
        var dlg = new SettingsForm(new AppSettings(), FrequencyList.Load());
        // The dialog is shown so its controls are visible, because PerformClick does nothing for a
        // button that cannot be selected.
        dlg.Show();
        return dlg;
    }

    [Fact]
    public void OkStoresStationRadioAudioThemeAndFrequencies()
    {
        try
        {
            using var dlg = Open("SETTINGS");
            Find<TextBox>(dlg, "callsign").Text = "pa0tst";
            var model = Find<ComboBox>(dlg, "model");
            // The dummy model is stored as model 1, as the check below shows.
            model.SelectedItem = model.Items.Cast<RigEntry>().First(r => r.Model == HamlibNative.ModelDummy);
            Find<ComboBox>(dlg, "port").Text = "/dev/ttyUSB0";
            Find<ComboBox>(dlg, "ptt").SelectedItem = "CAT";
            Find<ComboBox>(dlg, "rig_mode").SelectedItem = "USB";
            Find<NumericUpDown>(dlg, "tx_tail_ms").Value = 500;
            Find<CheckBox>(dlg, "full_duplex").Checked = true;
            Find<ComboBox>(dlg, "theme").SelectedItem = "Dark";
            var grid = Find<DataGridView>(dlg, "frequencies");
            // Removes the first row and edits the MHz of the new first row; the expected list is
            // the defaults without their first entry and with that frequency changed.
            grid.Rows.RemoveAt(0);
            grid.Rows[0].Cells[1].Value = "5.3665";
            Find<Button>(dlg, "ok").PerformClick();
            Assert.Equal(DialogResult.OK, dlg.DialogResult);
            FrequencyList.Save(dlg.Frequencies);    // as MainForm does after OK

            var s = new AppSettings();
            var rig = RigConfig.Load(s);
            Assert.Equal("PA0TST", s.Get("station", "callsign"));
            Assert.Equal((1, "/dev/ttyUSB0", "CAT", "USB", 500), (rig.Model, rig.Port, rig.Ptt, rig.RigMode, rig.TxTailMs));
            Assert.Equal(("0", "0", true), (s.Get("audio", "input"), s.Get("audio", "output"), s.GetBool("bleeps", "full_duplex")));
            Assert.Equal("Dark", s.Get("display", "theme"));
            var freqs = BleepsFrequencies.All.Skip(1).ToList();
            freqs[0] = freqs[0] with { MHz = 5.3665 };
            Assert.Equal(freqs, FrequencyList.Load());
        }
        finally { Instance.Parse([]); }
    }

    [Fact]
    public void ARefusedCallsignKeepsTheDialogOpenAndStoresNothing()
    {
        try
        {
            using var dlg = Open("BADCALL");
            Find<TextBox>(dlg, "callsign").Text = "PA0 TST";
            Find<ComboBox>(dlg, "theme").SelectedItem = "Dark";
            Find<Button>(dlg, "ok").PerformClick();
            // The reason CleanCall gives must appear in the problem label.
            BleepsCode.CleanCall("PA0 TST", out string why);
            Assert.Equal(DialogResult.None, dlg.DialogResult);
            Assert.True(dlg.Visible);
            Assert.Contains(why, Find<Label>(dlg, "problem").Text);
            // The theme was changed too, yet nothing was saved.
            Assert.False(File.Exists(AppSettings.ConfigFile));
        }
        finally { Instance.Parse([]); }
    }
}
