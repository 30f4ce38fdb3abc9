using ShackAssistant.Helpers;

namespace Bleeps;

/// <summary>
/// The program's log file in the data folder. Warnings and errors are always written, Info lines
/// only with --log. Safe to call from any thread; a failing write is dropped.
/// </summary>
static class Log
{
    private static readonly object _lock = new();
    private static StreamWriter? _writer;

    /// <summary>The log file's name, without its extension.</summary>
    public static string File { get; set; } = "Bleeps";
    public static bool Verbose { get; set; }

    /// <summary>Where the settings, the log and the chat logs (its "chat" folder) are kept.</summary>
    public static string DataFolder => AppSettings.Folder;
    public static string FilePath => Path.Combine(DataFolder, File + ".log");

    public static void Info(string message) { if (Verbose) Write("INFO ", message); }
    public static void Warn(string message) => Write("WARN ", message);
    public static void Error(string message) => Write("ERROR", message);
    public static void Exception(string where, Exception ex) => Write("ERROR", where + ": " + ex);

    public static void Close()
    {
        lock (_lock) { _writer?.Dispose(); _writer = null; }
    }

    private static void Write(string level, string message)
    {
        lock (_lock)
        {
            try
            {
                if (_writer == null)
                {
                    Directory.CreateDirectory(DataFolder);
                    _writer = new StreamWriter(FilePath, true, new System.Text.UTF8Encoding(false)) { AutoFlush = true };
                }
                _writer.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
            }
            catch { }
        }
    }
}
