using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;
using Xunit;

namespace Bleeps.Tests;

public class StartTests
{
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

    [Fact]
    public void MainWindowCarriesVersionAndRigNameBuildsBandButtonsAndKeepsItsBounds()
    {
        TestEnv.Init();
        Instance.Parse(["--rig", "TESTRIG"]);
        try
        {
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
                var bands = All(form).OfType<Button>().Select(b => b.Tag).OfType<string>().ToList();
                Assert.Equal(BleepsFrequencies.All.Select(f => f.Band), bands);
                form.Bounds = bounds;
                form.Close();
            }
            using var again = new MainForm();
            Assert.Equal(bounds, again.Bounds);
        }
        finally { Instance.Parse([]); }
    }
}
