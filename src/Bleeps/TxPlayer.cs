namespace Bleeps;

/// <summary>
/// One transmission on its own thread: PTT on, the TX delay, the samples scaled by Volume, the
/// tail, PTT off. PTT is released whatever happens, also after Stop or a failure.
/// </summary>
sealed class TxPlayer
{
    private readonly ManualResetEvent _stop = new(false);
    private Thread? _thread;
    private volatile bool _running;
    private volatile int _played;

    public bool IsRunning => _running;
    public double PlayedSeconds => _played / (double)Wave.Rate;
    public double TotalSeconds { get; private set; }

    /// <summary>The gain on the samples, 0..1; read for every block, so it acts while sending.</summary>
    public double Volume { get; set; } = 1;

    /// <summary>After each transmission: null when sent, "stopped" after Stop, else the reason.</summary>
    public event Action<string?>? Finished;

    public void Start(short[] pcm, int card, Action<bool>? ptt, int delayMs, int tailMs)
    {
        _stop.Reset();
        _played = 0;
        TotalSeconds = pcm.Length / (double)Wave.Rate;
        _running = true;
        _thread = new Thread(() => Run(pcm, card, ptt, delayMs, tailMs)) { IsBackground = true, Name = "Bleeps TX" };
        _thread.Start();
    }

    /// <summary>Ends the transmission and returns once PTT is released.</summary>
    public void Stop()
    {
        _stop.Set();
        _thread?.Join();
    }

    private void Run(short[] pcm, int card, Action<bool>? ptt, int delayMs, int tailMs)
    {
        string? why = null;
        try
        {
            // The device is opened first, so a bad one does not key the transmitter.
            using var output = new WaveOut(card);
            ptt?.Invoke(true);
            if (!_stop.WaitOne(delayMs))
            {
                var block = new short[WaveOut.BlockSamples];
                for (int i = 0; i < pcm.Length && !_stop.WaitOne(0); i += block.Length)
                {
                    int n = Math.Min(block.Length, pcm.Length - i);
                    double gain = Volume;
                    for (int k = 0; k < n; k++) block[k] = (short)(pcm[i + k] * gain);
                    output.Write(block, n);
                    _played = output.Played;
                }
                while (output.Busy && !_stop.WaitOne(5)) _played = output.Played;
                _played = output.Played;
                _stop.WaitOne(tailMs);
            }
        }
        catch (Exception ex) { why = ex.Message; }
        try { ptt?.Invoke(false); }
        catch (Exception ex) { why ??= ex.Message; }
        _running = false;
        Finished?.Invoke(why ?? (_stop.WaitOne(0) ? "stopped" : null));
    }
}
