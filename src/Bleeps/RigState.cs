namespace Bleeps;

/// <summary>
/// What the poller last read off the radio. Sat and RxHz describe cross-band
/// operation: Hz is the uplink (TX) frequency and RxHz the downlink (RX).
/// </summary>
public sealed record RigState(bool Connected, double Hz, string Mode, string Status,
                              bool Sat = false, double RxHz = 0);
