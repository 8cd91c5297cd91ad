namespace PelvaVio.V3.Protocol.KdLog;

/// <summary>One timed record of a recording.</summary>
/// <param name="TRelMs">Milliseconds since the recording started.</param>
public abstract record KdRecord(uint TRelMs);

/// <summary>One KS1 spectrum row, each bin quantized between the header's dB floor and ceiling.</summary>
public sealed record KdSpectrumRecord(uint TRelMs, byte[] Quant) : KdRecord(TRelMs);

/// <summary>One KS1 DETECTION frame's statistics.</summary>
public sealed record KdStatsRecord(
    uint TRelMs,
    float Ratio,
    float PeakRatio,
    float PeakDb,
    float PeakFreqHz,
    ushort VppAdc,
    ushort ClippingCount,
    bool KnockFlag,
    uint EventCount) : KdRecord(TRelMs);

/// <summary>One block of raw ADC samples.</summary>
/// <param name="Channel">1 = KS1, 2 = KS2.</param>
public sealed record KdRawRecord(uint TRelMs, int Channel, short[] Samples) : KdRecord(TRelMs);
