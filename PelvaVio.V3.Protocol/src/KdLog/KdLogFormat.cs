namespace PelvaVio.V3.Protocol.KdLog;

/// <summary>
/// Layout of a <c>.kdlog</c> recording, all little-endian. A file is the header followed by
/// records until the end of the file.
///
/// Header: magic "KDLG", u16 version, i64 start (Unix ms), u32 duration ms, u32 event count,
/// u16 bin count, f32 dB floor, f32 dB ceiling, u32 sample rate Hz, f32 knock threshold,
/// i32 band low Hz, i32 band high Hz, then the serial and the firmware version as
/// u8-length-prefixed UTF-8. Duration and event count sit at fixed offsets so the recorder can
/// fill them in when it stops.
///
/// Record: u8 tag, u32 t_rel_ms, then by tag:
/// spectrum — u16 bin count, one byte per bin (dB quantized between the header's floor and
/// ceiling); stats — f32 ratio, f32 peak ratio, f32 peak dB, f32 peak Hz, u16 Vpp, u16 clipping,
/// u8 knock flag, u32 board event count; raw KS1 / raw KS2 — u16 sample count, i16 samples.
/// </summary>
public static class KdLogFormat
{
    /// <summary>First four bytes of every recording.</summary>
    public static ReadOnlySpan<byte> Magic => "KDLG"u8;

    public const ushort Version = 1;

    /// <summary>Offset of the u32 duration, right after magic, version and start time.</summary>
    public const int DurationOffset = 4 + 2 + 8;

    /// <summary>Offset of the u32 event count, right after the duration.</summary>
    public const int EventCountOffset = DurationOffset + 4;

    /// <summary>dB span the recorder quantizes spectrum rows into.</summary>
    public const float DefaultDbFloor = -140f;
    public const float DefaultDbCeil = 0f;

    public const byte TagSpectrum = 1;
    public const byte TagStats = 2;
    public const byte TagRawKs1 = 3;
    public const byte TagRawKs2 = 4;

    /// <summary>Maps a dB value onto 0..255 between floor and ceiling; values outside clamp to the
    /// ends.</summary>
    public static byte QuantizeDb(float db, float floor, float ceil)
    {
        var t = (db - floor) / (ceil - floor);
        // A NaN dB value goes to the floor.
        if (float.IsNaN(t)) return 0;
        return (byte)MathF.Round(Math.Clamp(t, 0f, 1f) * 255f);
    }

    /// <summary>The dB value a quantized byte stands for: 0 is the floor, 255 the ceiling.</summary>
    public static float DequantizeDb(byte q, float floor, float ceil) =>
        floor + q / 255f * (ceil - floor);
}
