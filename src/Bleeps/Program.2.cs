using ShackAssistant.Helpers;

namespace Bleeps;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // Must run before the mutex is created, because the mutex name is built from
        // Instance.Name.
        Instance.Parse(args);

        // One per --rig so several apps can drive several rigs at once.
        using var single = new Mutex(true,
            "Bleeps-TORVEVO-single-instance" + (Instance.Name.Length > 0 ? "-" + Instance.Name.ToUpperInvariant() : ""),
            out bool isFirst);

        // Another copy already holds the mutex for this rig name, so this one only tells the user
        // and exits.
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
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log.Error($"Unhandled: {e.ExceptionObject}");

        Log.Info("Bleeps v1.0.21 starting" + (Instance.Name.Length > 0 ? $" as '{Instance.Name}' (--rig)" : ""));

        // Shown straight away; the window opens behind it and takes over once
        // it has had a moment, so the user never stares at a blank screen.
        var splash = new SplashForm();
        splash.Show();
        splash.Refresh();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var form = new MainForm();
        // Pumps messages for up to three seconds so the splash can paint while the main form is
        // built; it ends early if the splash is closed.
        while (sw.ElapsedMilliseconds < 3000 && !splash.IsDisposed)
        {
            Application.DoEvents();
            Thread.Sleep(15);
        }
        form.Shown += (_, _) => { if (!splash.IsDisposed) splash.Close(); };
        Application.Run(form);
    }
}
