using System.Runtime.InteropServices;

namespace Bleeps;

/// <summary>
/// The sound card's line input on winmm: 48 kHz mono 16-bit, handed on as samples in -1..1 on
/// its own thread. The buffers are polled for WHDR_DONE, which needs no callback into .NET.
/// </summary>
sealed class WaveIn : IDisposable
{
    private const int Buffers = 25, Samples = 960;     // 20 ms each, under the 40 ms of the level readout; half a second queued

    private readonly IntPtr _h;
    private readonly IntPtr[] _hdr = new IntPtr[Buffers];
    private Thread? _thread;
    private volatile bool _stop;

    /// <summary>The next samples, on the capture thread.</summary>
    public event Action<float[]>? SamplesAvailable;
    /// <summary>The device stopped with an error.</summary>
    public event Action<string>? Failed;

    /// <summary>The input devices' names; the index is the device number.</summary>
    public static List<string> Devices()
    {
        var list = new List<string>();
        for (int i = 0; i < waveInGetNumDevs(); i++)
            list.Add(waveInGetDevCapsW((IntPtr)i, out Wave.Caps c, Marshal.SizeOf<Wave.Caps>()) == 0 ? c.Name : "Input " + i);
        return list;
    }

    public WaveIn(int device)
    {
        var f = Wave.Format;
        Wave.Check(waveInOpen(out _h, device, ref f, IntPtr.Zero, IntPtr.Zero, 0), "waveInOpen");
    }

    public void Start()
    {
        for (int i = 0; i < Buffers; i++)
        {
            _hdr[i] = Wave.NewHeader(Samples * 2);
            Wave.Check(waveInPrepareHeader(_h, _hdr[i], Wave.HeaderSize), "waveInPrepareHeader");
            Wave.Check(waveInAddBuffer(_h, _hdr[i], Wave.HeaderSize), "waveInAddBuffer");
        }
        Wave.Check(waveInStart(_h), "waveInStart");
        _thread = new Thread(Run) { IsBackground = true, Name = "Bleeps audio in" };
        _thread.Start();
    }

    /// <summary>The buffers come back in the order they were added.</summary>
    private void Run()
    {
        var pcm = new short[Samples];
        for (int i = 0; !_stop; )
        {
            IntPtr h = _hdr[i];
            if ((Wave.Flags(h) & Wave.Done) == 0) { Thread.Sleep(10); continue; }
            int n = Wave.Recorded(h) / 2;
            Marshal.Copy(Wave.Data(h), pcm, 0, n);
            var s = new float[n];
            for (int k = 0; k < n; k++) s[k] = pcm[k] / 32768f;
            if (n > 0) SamplesAvailable?.Invoke(s);
            int r = waveInAddBuffer(_h, h, Wave.HeaderSize);
            if (r != 0) { Failed?.Invoke(Wave.Error("waveInAddBuffer", r)); return; }
            i = (i + 1) % Buffers;
        }
    }

    public void Dispose()
    {
        _stop = true;
        _thread?.Join();
        waveInReset(_h);
        foreach (IntPtr h in _hdr)
            if (h != IntPtr.Zero) { waveInUnprepareHeader(_h, h, Wave.HeaderSize); Marshal.FreeHGlobal(h); }
        waveInClose(_h);
    }

    [DllImport("winmm.dll")] private static extern int waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCapsW(IntPtr id, out Wave.Caps caps, int size);
    [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr h, int device, ref Wave.FormatEx format, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr h);
}

/// <summary>
/// What WaveIn and WaveOut share on winmm: the format (48 kHz mono 16-bit) and the buffer headers
/// (WAVEHDR), kept in unmanaged memory with their data because the driver writes to them.
/// </summary>
static class Wave
{
    public const int Rate = 48000, Done = 1;           // WHDR_DONE

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public struct FormatEx { public short Tag, Channels; public int Rate, BytesPerSecond; public short Align, Bits, Extra; }

    public static FormatEx Format => new() { Tag = 1, Channels = 1, Rate = Rate, BytesPerSecond = Rate * 2, Align = 2, Bits = 16 };

    /// <summary>WAVEOUTCAPSW; WAVEINCAPSW is the same without the last field, and winmm writes
    /// no more than the size it is given.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Caps
    {
        public short Mid, Pid;
        public int Driver;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        public int Formats;
        public short Channels, Reserved;
        public int Support;
    }

    // WAVEHDR: lpData, dwBufferLength, dwBytesRecorded, dwUser, dwFlags, dwLoops, lpNext, reserved.
    private static readonly int P = IntPtr.Size;
    public static readonly int HeaderSize = 4 * P + 16;

    /// <summary>A zeroed header with room for its data right behind it.</summary>
    public static IntPtr NewHeader(int bytes)
    {
        IntPtr h = Marshal.AllocHGlobal(HeaderSize + bytes);
        Marshal.Copy(new byte[HeaderSize], 0, h, HeaderSize);
        Marshal.WriteIntPtr(h, 0, Data(h));
        Reset(h, bytes);
        return h;
    }

    public static IntPtr Data(IntPtr h) => h + HeaderSize;
    public static int Length(IntPtr h) => Marshal.ReadInt32(h, P);
    public static int Recorded(IntPtr h) => Marshal.ReadInt32(h, P + 4);
    public static int Flags(IntPtr h) => Marshal.ReadInt32(h, 2 * P + 8);

    /// <summary>A new length and no flags, as waveXxxPrepareHeader wants them.</summary>
    public static void Reset(IntPtr h, int bytes)
    {
        Marshal.WriteInt32(h, P, bytes);
        Marshal.WriteInt32(h, 2 * P + 8, 0);
    }

    public static string Error(string call, int result) => $"{call} failed (MMRESULT {result})";

    public static void Check(int result, string call)
    {
        if (result != 0) throw new InvalidOperationException(Error(call, result));
    }
}
