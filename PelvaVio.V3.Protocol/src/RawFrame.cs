namespace PelvaVio.V3.Protocol;

/// <summary>One RAW frame: a block of signed 16-bit ADC samples from one channel.</summary>
/// <param name="Sequence">16-bit frame counter; wraps after 65535.</param>
/// <param name="TimestampMs">Board time of the first sample, in milliseconds.</param>
/// <param name="Samples">The samples (1024 per frame in normal streaming).</param>
public sealed record RawFrame(ushort Sequence, uint TimestampMs, short[] Samples);
