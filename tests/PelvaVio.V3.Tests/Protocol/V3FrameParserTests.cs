/*
 * V3FrameParser is fed byte streams built by the board simulator's SimFrames encoder. Seen records
 * every event the parser raises, so each test can check which event fired and how often. Frames
 * encoded with wireCh 1 must arrive on the tagged events with their channel, and frames without it
 * on the plain events. ASCII lines between frames must come through without their line endings.
 */
using System.Text;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.V3.Protocol;
using Xunit;

namespace PelvaVio.V3.Tests.Protocol;

/// <summary>The parser against frames from the board stand-in's own (independent) encoder.</summary>
public class V3FrameParserTests
{
    private static readonly SimFrames.Stats Stats =
        new(7, 44113, -31.5f, 6417.5f, 2480, 3, 18.25f, true, 9, 22.5f, 123456);

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    /// <summary>
    /// Seen must be constructed before Consume is called, because events raised before it
    /// subscribes are not recorded.
    /// </summary>
    private sealed class Seen
    {
        public readonly List<DetectionFrame> Det = new();
        public readonly List<RawFrame> Raw = new();
        public readonly List<string> Lines = new();
        public readonly List<(byte Ch, DetectionFrame F)> TagDet = new();
        public readonly List<(byte Ch, RawFrame F)> TagRaw = new();

        public Seen(V3FrameParser p)
        {
            p.DetectionFrameReceived += Det.Add;
            p.RawFrameReceived += Raw.Add;
            p.AsciiLineReceived += Lines.Add;
            p.TaggedDetectionFrameReceived += (c, f) => TagDet.Add((c, f));
            p.TaggedRawFrameReceived += (c, f) => TagRaw.Add((c, f));
        }
    }

    [Fact]
    public void Each_frame_type_decodes_and_ascii_lines_pass_between_frames()
    {
        // The samples run from -30000 at index 0 to 32403 at index 1023, so they all fit in a
        // short.
        var samples = Enumerable.Range(0, 1024).Select(i => (short)(i * 61 - 30000)).ToArray();
        var stream = Ascii("pong\r\n")
            .Concat(SimFrames.EncodeDetection(Stats))
            .Concat(SimFrames.EncodeRaw(40, 99, samples))
            .Concat(Ascii("ch1.knock_threshold=12\n"))
            .Concat(SimFrames.EncodeDetection(Stats with { Seq = 8, Knock = false }, wireCh: 1))
            .Concat(SimFrames.EncodeRaw(41, 100, samples.AsSpan(0, 16), wireCh: 1))
            .ToArray();
        var parser = new V3FrameParser();
        var seen = new Seen(parser);

        parser.Consume(stream);

        // The "pong" line ended with CRLF and the threshold line with LF alone; both arrive
        // without terminators.
        Assert.Equal(["pong", "ch1.knock_threshold=12"], seen.Lines);
        Assert.Equal(new DetectionFrame(7, 44113, -31.5f, 6417.5f, 2480, 3, 18.25f, true, 9, 22.5f, 123456),
            Assert.Single(seen.Det));
        var raw = Assert.Single(seen.Raw);
        Assert.Equal((40, 99u), (raw.Sequence, raw.TimestampMs));
        Assert.Equal(samples, raw.Samples);
        var (dch, df) = Assert.Single(seen.TagDet);
        Assert.Equal((1, 8, false), (dch, df.Sequence, df.KnockFlag));
        var (rch, rf) = Assert.Single(seen.TagRaw);
        Assert.Equal((1, 41), (rch, rf.Sequence));
        Assert.Equal(samples[..16], rf.Samples);
        // Each counter reaches exactly 1, so a channel-1 frame is counted only as tagged and never
        // also as plain.
        Assert.Equal((1, 1, 1, 1, 0), (parser.DetectionFrameCount, parser.RawFrameCount,
            parser.TaggedDetectionFrameCount, parser.TaggedRawFrameCount, parser.CrcErrorCount));
    }

    [Fact]
    public void A_bad_crc_is_counted_and_the_next_frame_is_found_again()
    {
        var bad = SimFrames.EncodeDetection(Stats);
        // Flipping one bit in byte 12 keeps the frame's layout but breaks its CRC.
        bad[12] ^= 0x40;
        var parser = new V3FrameParser();
        var seen = new Seen(parser);

        // Corrupt frame, then a good frame right behind it, then a line.
        parser.Consume(bad.Concat(SimFrames.EncodeDetection(Stats with { Seq = 8 })).Concat(Ascii("pong\n")).ToArray());

        // Only the damaged frame is lost: the parser finds the frame right behind it and still
        // passes the line that follows.
        Assert.Equal(1, parser.CrcErrorCount);
        Assert.Equal(8, Assert.Single(seen.Det).Sequence);
        Assert.Equal(["pong"], seen.Lines);
    }

    [Fact]
    public void A_frame_or_line_split_over_two_reads_is_put_back_together()
    {
        var stream = SimFrames.EncodeRaw(3, 5, new short[] { 1, -2, 300 }).Concat(Ascii("saved=1\n")).ToArray();
        // Every split point from 1 to length minus 1 is tried, so cuts fall inside the header, the
        // samples, the CRC and the text line.
        for (int cut = 1; cut < stream.Length; cut++)
        {
            var parser = new V3FrameParser();
            var seen = new Seen(parser);
            parser.Consume(stream.AsSpan(0, cut));
            parser.Consume(stream.AsSpan(cut));
            Assert.Equal(new short[] { 1, -2, 300 }, Assert.Single(seen.Raw).Samples);
            Assert.Equal(["saved=1"], seen.Lines);
            Assert.Equal(0, parser.CrcErrorCount);
        }
    }
}
