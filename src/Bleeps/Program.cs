using System.Runtime.InteropServices;
using ShackAssistant.Helpers;
using ShackAssistant.Helpers.Audio.Bleeps;

namespace Bleeps;

static class Program
{
    [STAThread]
    static void Main()
    {
        string? exe = Environment.ProcessPath;
        if (exe != null && File.Exists(exe + ".old")) Delete(exe + ".old");
        string[] args = Environment.GetCommandLineArgs();

        Instance.Suffix = Installation.Suffix;
        Log.File = "Bleeps";
        if (args.Contains("--log")) Log.Verbose = true;
        if (args.Contains("--create-desktop-icon"))
        {
            Installation.CreateDesktopShortcut(exe ?? "Bleeps.exe");
            MessageBox.Show("A desktop shortcut for Bleeps has been created.", "Bleeps",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!Instance.Acquire())
        {
            MessageBox.Show("Bleeps is already running", "Bleeps",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        ApplicationConfiguration.Initialize();
        AppTheme.Apply();
        Application.ThreadException += (_, e) => Log.Exception("UI thread", e.Exception);
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Log.Exception("Unhandled", e.ExceptionObject as Exception ?? new Exception("?"));
        try { Application.Run(new MainForm()); }
        catch (Exception ex) { Log.Exception("MainForm", ex); throw; }
        Log.Close();
    }

    /// <summary>Remove a file, retrying a while: the old version may still be closing.</summary>
    internal static void Delete(string path)
    {
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try { File.Delete(path); return; }
            catch (IOException) { Thread.Sleep(250); }
            catch { return; }
        }
    }
}
