/*
 * Shows a borderless window centred on the screen with the version from MainForm.Version. The
 * label fills the whole form, so a click anywhere on it runs Close.
 */
using ShackAssistant.Helpers;

namespace Bleeps;

/// <summary>Shown while the main window is built; a click closes it.</summary>
sealed class SplashForm : Form
{
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Size = new Size(380, 170);
        BackColor = Color.FromArgb(16, 40, 72);
        var text = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White,
            Font = new Font("Segoe UI", 15F), Text = "Bleeps " + MainForm.Version + "\nchat for radio amateurs\n\nstarting…"
        };
        text.Click += (_, _) => Close();
        Controls.Add(text);
        UITheme.Apply(this);
    }
}
