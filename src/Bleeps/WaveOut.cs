using System.Runtime.InteropServices;

namespace Bleeps;

/// <summary>
/// A sound card output on winmm, 48 kHz mono 16-bit: blocks are written into a few buffers in
/// turn, and a buffer is free again once winmm marks it done.
/// </summary>
sealed class WaveOut : IDisposable
{
    public const int BlockSamples = 2400;              // 50 ms
    private const int Buffers = 6;

    private readonly IntPtr _h;
    private readonly List<IntPtr> _all = [];
    private readonly Queue<IntPtr> _free = new(), _busy = new();

    /// <summary>The samples played out so far.</summary>
    public int Played { get; private set; }

    /// <summary>Whether anything written is still playing.</summary>
    public bool Busy { get { Collect(); return _busy.Count > 0; } }

    /// <summary>The output devices' names; the index is the device number.</summary>
    public static List<string> Devices()
    {
        var list = new List<string>();
        for (int i = 0; i < waveOutGetNumDevs(); i++)
            list.Add(waveOutGetDevCapsW((IntPtr)i, out Wave.Caps c, Marshal.SizeOf<Wave.Caps>()) == 0 ? c.Name : "Output " + i);
        return list;
    }

    public WaveOut(int device)
    {
        var f = Wave.Format;
        Wave.Check(waveOutOpen(out _h, device, ref f, IntPtr.Zero, IntPtr.Zero, 0), "waveOutOpen");
        for (int i = 0; i < Buffers; i++) _free.Enqueue(Wave.NewHeader(BlockSamples * 2));
        _all.AddRange(_free);
    }

    /// <summary>Queues the first count samples of block, waiting for a free buffer.</summary>
    public void Write(short[] block, int count)
    {
        while (!Collect()) Thread.Sleep(5);
        IntPtr h = _free.Dequeue();
        Marshal.Copy(block, 0, Wave.Data(h), count);
        Wave.Reset(h, count * 2);
        Wave.Check(waveOutPrepareHeader(_h, h, Wave.HeaderSize), "waveOutPrepareHeader");
        Wave.Check(waveOutWrite(_h, h, Wave.HeaderSize), "waveOutWrite");
        _busy.Enqueue(h);
    }

    /// <summary>Takes back the buffers played out; true when one is free.</summary>
    private bool Collect()
    {
        while (_busy.Count > 0 && (Wave.Flags(_busy.Peek()) & Wave.Done) != 0)
        {
            IntPtr h = _busy.Dequeue();
            waveOutUnprepareHeader(_h, h, Wave.HeaderSize);
            Played += Wave.Length(h) / 2;
            _free.Enqueue(h);
        }
        return _free.Count > 0;
    }

    public void Dispose()
    {
        waveOutReset(_h);
        foreach (IntPtr h in _busy) waveOutUnprepareHeader(_h, h, Wave.HeaderSize);
        waveOutClose(_h);
        foreach (IntPtr h in _all) Marshal.FreeHGlobal(h);
    }

    [DllImport("winmm.dll")] private static extern int waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveOutGetDevCapsW(IntPtr id, out Wave.Caps caps, int size);
    [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr h, int device, ref Wave.FormatEx format, IntPtr callback, IntPtr instance, int flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr h, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr h);
}
