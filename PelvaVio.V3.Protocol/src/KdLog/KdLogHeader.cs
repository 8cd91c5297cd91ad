namespace PelvaVio.V3.Protocol.KdLog;

/// <summary>The header of a <c>.kdlog</c> recording (see <see cref="KdLogFormat"/>).</summary>
/// <param name="StartUnixMs">Wall-clock start of the recording, Unix milliseconds.</param>
/// <param name="DurationMs">Length of the recording; 0 when the recorder never stopped.</param>
/// <param name="EventCount">Knock events recorded; 0 when the recorder never stopped.</param>
/// <param name="BinCount">Bins per spectrum row.</param>
/// <param name="DbFloor">dB value of quantized 0.</param>
/// <param name="DbCeil">dB value of quantized 255.</param>
/// <param name="SampleRateHz">ADC sample rate the board ran at.</param>
/// <param name="Threshold">KS1 knock threshold ratio at the start.</param>
/// <param name="BandLowHz">KS1 detection band, low edge.</param>
/// <param name="BandHighHz">KS1 detection band, high edge.</param>
/// <param name="Serial">Board serial; empty when unknown.</param>
/// <param name="Firmware">Board firmware version; empty when unknown.</param>
public sealed record KdLogHeader(
    long StartUnixMs,
    uint DurationMs,
    uint EventCount,
    int BinCount,
    float DbFloor,
    float DbCeil,
    uint SampleRateHz,
    float Threshold,
    int BandLowHz,
    int BandHighHz,
    string Serial,
    string Firmware);
