namespace Bleeps;

/// <summary>
/// Which copy of the program this is. <c>--rig NAME</c> gives a copy its own settings folder,
/// its own single-instance lock and its name in the window title, so several copies can drive
/// several radios at once.
/// </summary>
static class Instance
{
    /// <summary>The --rig name; empty for the plain copy.</summary>
    public static string Name { get; private set; } = "";

    /// <summary>The settings folder's name: "Bleeps" or "Bleeps-NAME".</summary>
    public static string FolderName => Name.Length == 0 ? "Bleeps" : "Bleeps-" + Name;

    /// <summary>The tail of the window title.</summary>
    public static string Suffix => Name.Length == 0 ? "" : " - " + Name;

    public static void Parse(string[] args)
    {
        int i = Array.IndexOf(args, "--rig");
        Name = i >= 0 && i + 1 < args.Length ? args[i + 1].Trim() : "";
    }
}
