namespace ShackAssistant.Helpers.Audio;

/// <summary>
/// Audio read by absolute sample number at 48 kHz: samples from Begin up to End are held, and
/// anything outside reads as silence.
/// </summary>
public interface IAudioHistory
{
    long Begin { get; }
    long End { get; }
    float this[long i] { get; }
}
