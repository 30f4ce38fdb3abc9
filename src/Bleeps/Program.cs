/*
 * Starts the app. It removes a leftover "<exe>.old" file, parses the instance arguments, and can
 * create a desktop shortcut and exit. A named mutex then allows one running copy per instance
 * name. After that it sets up theming and exception logging, shows a splash while MainForm is
 * built, and runs the form until it closes.
 */
using ShackAssistant.Helpers;

namespace Bleeps;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        string? exe = Environment.ProcessPath;
        // A leftover copy beside the executable is removed, retrying while it may still be in use.
        if (exe != null && File.Exists(exe + ".old")) Delete(exe + ".old");

        Instance.Parse(args);
        Log.File = "Bleeps";
        if (args.Contains("--log")) Log.Verbose = true;
        // Creating the shortcut ends the run without opening a window.
        if (args.Contains("--create-desktop-icon"))
        {
            Installation.CreateDesktopShortcut(exe ?? "Bleeps.exe");
            MessageBox.Show("A desktop shortcut for Bleeps has been created.", "Bleeps",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // One per --rig so several apps can drive several rigs at once.
        using var single = new Mutex(true,
            "Bleeps-TORVEVO-single-instance" + (Instance.Name.Length > 0 ? "-" + Instance.Name.ToUpperInvariant() : ""),
            out bool isFirst);

        // The mutex is held for the whole run through using, and its name is upper-cased so --rig
        // names that differ only in case share it.
        if (!isFirst)
        {
            MessageBox.Show($"{Instance.FolderName} is already running." +
                (Instance.Name.Length == 0
                    ? "\n\nStart another one beside it with --rig NAME (e.g. Bleeps.exe --rig IC9700)."
                    : ""),
                "Bleeps", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        AppTheme.ApplyAtStart(new AppSettings().Get("display", "theme", "System"));
        Application.ThreadException += (_, e) =>
        {
            Log.Exception("UI", e.Exception);
            MessageBox.Show(e.Exception.Message, "Bleeps", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => Log.Exception("Unhandled", e.ExceptionObject as Exception ?? new Exception("?"));

        Log.Info("Bleeps " + MainForm.Version + " starting" + (Instance.Name.Length > 0 ? $" as '{Instance.Name}' (--rig)" : ""));

        // Shown straight away; the window opens behind it and takes over once
        // it has had a moment, so the user never stares at a blank screen.
        var splash = new SplashForm();
        splash.Show();
        splash.Refresh();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var form = new MainForm();
        // Pumps messages for up to 3 s, or until the splash closes itself, before the form runs.
        while (sw.ElapsedMilliseconds < 3000 && !splash.IsDisposed)
        {
            Application.DoEvents();
            Thread.Sleep(15);
        }
        // The splash closes when the main window is first shown.
        form.Shown += (_, _) => { if (!splash.IsDisposed) splash.Close(); };
        try { Application.Run(form); }
        catch (Exception ex) { Log.Exception("MainForm", ex); throw; }
        Log.Close();
    }

    /// <summary>Remove a file, retrying a while: the old version may still be closing.</summary>
    internal static void Delete(string path)
    {
        // Up to 40 tries 250 ms apart (about 10 s) while the file is locked with an IOException;
        // any other error gives up at once.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            try { File.Delete(path); return; }
            catch (IOException) { Thread.Sleep(250); }
            catch { return; }
        }
    }
}
