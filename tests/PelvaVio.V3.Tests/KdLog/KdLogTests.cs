/*
 * These tests write a recording with SpectrumLogRecorder and read it back with KdLogReader. The
 * Record helper feeds the recorder in a fixed order: KS1 stats, one KS1 spectrum row, KS1 raw, a
 * 30 ms pause, a second KS1 stats and KS2 raw, then Stop. The tests check the header, the record
 * order and the values, including the quantised spectrum. They also check that a truncated last
 * record is dropped and that ReadHeader throws InvalidDataException on damaged or foreign files.
 */
using PelvaVio.V3.Protocol;
using PelvaVio.V3.Protocol.KdLog;
using Xunit;

namespace PelvaVio.V3.Tests.KdLog;

/// <summary>A recording written through <see cref="SpectrumLogRecorder"/> and read back with
/// <see cref="KdLogReader"/>.</summary>
public sealed class KdLogTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own new temp folder, and Dispose deletes the whole folder with
    /// everything in it.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("kdlog-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// ToFrame maps arguments three to ten to PeakDb, PeakFreqHz, VppAdc, ClippingCount, Ratio,
    /// KnockFlag, EventCount and PeakRatio, so PeakRatio is ratio times 1.5: Stats(2.5f, false, 4)
    /// gives 3.75.
    /// </summary>
    private static DetectionFrame Stats(float ratio, bool knock, uint events, float hz = 6200f) =>
        new(7, 44113, -31.5f, hz, 1800, 2, ratio, knock, events, ratio * 1.5f, 1234);

    /// <summary>Records stats, one spectrum row, KS1 and KS2 raw, stops, returns the path.</summary>
    private string Record(float[] row)
    {
        // The sub folder does not exist inside the fresh temp folder, so writing here only works
        // if the recorder creates it.
        var path = Path.Combine(dir, "sub", "rec.kdlog");
        // The serial, firmware and last four values come back unchanged as the header's Serial,
        // Firmware, SampleRateHz, Threshold, BandLowHz and BandHighHz.
        var rec = new SpectrumLogRecorder(path, "SIM0042", "3.2.1", 44113, 15.5f, 5000, 8000);
        rec.OnKs1Stats(Stats(2.5f, false, 4));
        rec.OnKs1Spectrum(row, 1234);
        rec.OnKs1Raw(new short[] { 1, -2, short.MaxValue, short.MinValue }, 1234);
        // This pause puts a gap between the KS1 raw record and the second stats record, and it
        // sets a lower bound on the recording's length; the read-back test checks both.
        Thread.Sleep(30);
        rec.OnKs1Stats(Stats(18f, true, 5, 7100f));
        rec.OnKs2Raw(new short[] { 9, -9 }, 1240);
        Assert.True(rec.BytesWritten > 0);
        rec.Stop();
        // A parser-thread call already in flight when Stop ran is dropped, not written.
        var length = new FileInfo(path).Length;
        rec.OnKs1Raw(new short[] { 5 }, 1250);
        Assert.Equal(length, new FileInfo(path).Length);
        return path;
    }

    [Fact]
    public void Recording_reads_back_with_its_header_rows_stats_and_raw()
    {
        var row = Enumerable.Range(0, 512).Select(i => -150f + i * 0.3f).ToArray();
        var before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var path = Record(row);

        var h = KdLogReader.ReadHeader(path);
        Assert.InRange(h.StartUnixMs, before - 1000, before + 1000);
        Assert.InRange(h.DurationMs, 30u, 5000u);
        Assert.Equal(1u, h.EventCount); // the board's event count rose once (4 to 5)
        Assert.Equal((512, "SIM0042", "3.2.1", 44113u, 15.5f, 5000, 8000),
            (h.BinCount, h.Serial, h.Firmware, h.SampleRateHz, h.Threshold, h.BandLowHz, h.BandHighHz));

        var log = KdLogReader.Read(path);
        Assert.Equal(h, log.Header);
        Assert.Collection(log.Records,
            r => Assert.Equal(Stats(2.5f, false, 4), ToFrame(Assert.IsType<KdStatsRecord>(r))),
            r =>
            {
                var s = Assert.IsType<KdSpectrumRecord>(r);
                // The bins are read back as 256 levels across the header's dB span. For example, a
                // span of 127.5 dB gives a step of 0.5, so each in-span bin must come back within
                // 0.25 dB, plus 1e-3 of slack.
                float step = (h.DbCeil - h.DbFloor) / 255f;
                for (int i = 0; i < row.Length; i++)
                {
                    // Inside the span a bin is within half a step; outside it clamps to the edge.
                    var expected = Math.Clamp(row[i], h.DbFloor, h.DbCeil);
                    Assert.InRange(KdLogFormat.DequantizeDb(s.Quant[i], h.DbFloor, h.DbCeil),
                        expected - step / 2 - 1e-3f, expected + step / 2 + 1e-3f);
                }
            },
            r => AssertRaw(r, 1, 1, -2, short.MaxValue, short.MinValue),
            r => Assert.Equal(Stats(18f, true, 5, 7100f), ToFrame(Assert.IsType<KdStatsRecord>(r))),
            r => AssertRaw(r, 2, 9, -9));
        // Records[2] is the KS1 raw record and Records[3] is the second stats record, written
        // after the 30 ms sleep; the check allows for a 25 ms gap.
        Assert.True(log.Records[3].TRelMs >= log.Records[2].TRelMs + 25);
        Assert.True(log.Records[^1].TRelMs <= h.DurationMs);
    }

    private static void AssertRaw(KdRecord r, int channel, params short[] samples)
    {
        var raw = Assert.IsType<KdRawRecord>(r);
        Assert.Equal(channel, raw.Channel);
        Assert.Equal(samples, raw.Samples);
    }

    private static DetectionFrame ToFrame(KdStatsRecord s) =>
        new(7, 44113, s.PeakDb, s.PeakFreqHz, s.VppAdc, s.ClippingCount, s.Ratio, s.KnockFlag,
            s.EventCount, s.PeakRatio, 1234);

    [Fact]
    public void A_record_cut_short_at_the_end_is_dropped()
    {
        var path = Record(new float[512]);
        // Cutting 3 bytes lands inside the final KS2 raw record, which holds two samples. The
        // reader drops it and keeps the other four records, so the last one is the second stats
        // record.
        using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(fs.Length - 3);
        var log = KdLogReader.Read(path);
        Assert.Equal(4, log.Records.Count);
        Assert.IsType<KdStatsRecord>(log.Records[^1]);
    }

    [Theory]
    [InlineData("foreign")]
    [InlineData("empty")]
    [InlineData("cut header")]
    [InlineData("other version")]
    public void ReadHeader_refuses_a_corrupt_or_foreign_file(string kind)
    {
        var good = File.ReadAllBytes(Record(new float[512]));
        // "foreign" uses the leading bytes of another file type, "empty" has no bytes, and "cut
        // header" keeps 20 bytes of a valid recording. The default case copies the whole valid
        // file.
        byte[] bytes = kind switch
        {
            "foreign" => "RIFF\0\0\0\0WAVEfmt "u8.ToArray(),
            "empty" => Array.Empty<byte>(),
            "cut header" => good[..20],
            _ => good.ToArray(),
        };
        // Only the "other version" case reaches here with a full valid file, and it overwrites the
        // byte at offset 4.
        if (kind == "other version") bytes[4] = 99;
        var path = Path.Combine(dir, kind + ".kdlog");
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => KdLogReader.ReadHeader(path));
    }
}
