namespace PelvaVio.V3.Protocol;

/// <summary>
/// One DETECTION frame from the board: the firmware's per-block knock statistics for a channel.
/// </summary>
/// <param name="Sequence">16-bit frame counter; wraps after 65535.</param>
/// <param name="SampleRateHz">ADC sample rate the board is running at.</param>
/// <param name="PeakDb">Band peak magnitude in dB.</param>
/// <param name="PeakFreqHz">Frequency of the band peak.</param>
/// <param name="VppAdc">Peak-to-peak amplitude in ADC counts.</param>
/// <param name="ClippingCount">Samples at the ADC rails in this block.</param>
/// <param name="Ratio">Band energy over the background estimate.</param>
/// <param name="KnockFlag">True when the ratio crossed the knock threshold.</param>
/// <param name="EventCount">Knock events since the stream started.</param>
/// <param name="PeakRatio">Highest ratio held by the firmware's peak detector.</param>
/// <param name="TimestampMs">Board time of the block, in milliseconds.</param>
public sealed record DetectionFrame(
    ushort Sequence,
    uint SampleRateHz,
    float PeakDb,
    float PeakFreqHz,
    ushort VppAdc,
    ushort ClippingCount,
    float Ratio,
    bool KnockFlag,
    uint EventCount,
    float PeakRatio,
    uint TimestampMs);
