// Compatibility for the net48 leg, which runs under Mono: the members of .NET 9 that this code
// calls and Mono 6.8 lacks, as small stand-ins. C# 14 extension members leave the callers as they
// are. Not compiled into the net9.0-windows leg.
#if NETFRAMEWORK
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Unix.Native;

namespace Bleeps
{
    /// <summary>What the WinForms source generator writes on .NET 9.</summary>
    static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    partial class MainForm
    {
        /// <summary>Mono scales nothing per monitor: logical and device units are the same.</summary>
        int LogicalToDeviceUnits(int value) => value;
    }

    /// <summary>
    /// Mono's named mutexes do not reach other processes, so the single-instance lock is a lock
    /// on a file in the temporary folder, held until Dispose or the end of the process.
    /// </summary>
    sealed class Mutex : IDisposable
    {
        private readonly int _fd;

        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            _fd = Syscall.open(Path.Combine(Path.GetTempPath(), name + ".lock"), OpenFlags.O_CREAT | OpenFlags.O_RDWR,
                               FilePermissions.DEFFILEMODE);
            var whole = new Flock { l_type = LockType.F_WRLCK, l_whence = SeekFlags.SEEK_SET };
            createdNew = _fd >= 0 && Syscall.fcntl(_fd, FcntlCommand.F_SETLK, ref whole) == 0;
        }

        public void Dispose() { if (_fd >= 0) Syscall.close(_fd); }
    }
}

/// <summary>In the global namespace, so that the extensions reach every caller.</summary>
static class Compat
{
    extension(Application)
    {
        /// <summary>Mono has no dark mode: asking for it fails, and the caller logs that.</summary>
        public static void SetColorMode(SystemColorMode mode)
        {
            if (mode == SystemColorMode.Dark) throw new PlatformNotSupportedException("no dark mode under Mono");
        }

        public static bool IsDarkModeEnabled => false;
    }

    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(File)
    {
        public static void Move(string from, string to, bool overwrite)
        {
            if (overwrite && File.Exists(to)) File.Replace(from, to, null);
            else File.Move(from, to);
        }
    }

    extension(Convert)
    {
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(string)
    {
        public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
    }

    extension(string s)
    {
        /// <summary>The text's code points; a lone surrogate reads as U+FFFD.</summary>
        public IEnumerable<Rune> EnumerateRunes()
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsSurrogatePair(s, i)) yield return new Rune(char.ConvertToUtf32(s, i++));
                else yield return new Rune(char.IsSurrogate(s[i]) ? 0xFFFD : s[i]);
            }
        }
    }
}

namespace System.Windows.Forms
{
    public enum SystemColorMode { Classic, System, Dark }
}

namespace System.Text
{
    public readonly struct Rune(int value)
    {
        public int Value { get; } = value;
    }
}

namespace System.Numerics
{
    static class BitOperations
    {
        public static int PopCount(uint value)
        {
            int n = 0;
            for (; value != 0; value &= value - 1) n++;
            return n;
        }
    }
}

namespace System.Runtime.InteropServices
{
    public delegate IntPtr DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath);

    /// <summary>Mono finds native libraries through the dllmap in app.config instead.</summary>
    static class NativeLibrary
    {
        public static void SetDllImportResolver(Assembly assembly, DllImportResolver resolver) { }

        public static IntPtr Load(string libraryPath) => throw new PlatformNotSupportedException();
    }
}
#endif
