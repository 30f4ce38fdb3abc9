namespace Bleeps;

/// <summary>Setting the program up on this computer.</summary>
static class Installation
{
    /// <summary>
    /// A shortcut to <paramref name="exe"/> on the desktop: an Internet shortcut to the file on
    /// Windows, a desktop entry that starts it with Mono elsewhere.
    /// </summary>
    public static void CreateDesktopShortcut(string exe)
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desktop);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            File.WriteAllText(Path.Combine(desktop, "Bleeps.url"),
                "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
        else
            File.WriteAllText(Path.Combine(desktop, "Bleeps.desktop"),
                "[Desktop Entry]\nType=Application\nName=Bleeps\nExec=mono \"" + exe + "\"\nPath=" +
                Path.GetDirectoryName(exe) + "\nTerminal=false\n");
    }
}
