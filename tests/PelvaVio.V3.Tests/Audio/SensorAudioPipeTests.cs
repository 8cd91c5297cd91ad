using PelvaVio.V3.Core.Audio;
using Xunit;

namespace PelvaVio.V3.Tests.Audio;

public class SensorAudioPipeTests
{
    private const int Rate = 44113;

    private static short[] Tone(double hz, int n, double amplitude = 8000) =>
        Enumerable.Range(0, n).Select(i => (short)(amplitude * Math.Sin(2 * Math.PI * hz * i / Rate))).ToArray();

    private static float[] Drain(SensorAudioPipe pipe)
    {
        pipe.FadeIn();
        // With a one-sample fade the first sample read is already at full gain.
        var buf = new float[pipe.BufferedSamples];
        pipe.Read(buf, 0, buf.Length);
        return buf;
    }

    [Fact]
    public void SequencedPush_FillsMissingFramesWithSilence_AndClearsOnRestart()
    {
        var pipe = new SensorAudioPipe(capacitySamples: 8192, fadeSamples: 1);
        var frame = Enumerable.Repeat((short)10000, 256).ToArray();

        pipe.PushInt16Sequenced(frame, 0, 256, Rate, seq: 10, tsMs: 100);
        pipe.PushInt16Sequenced(frame, 0, 256, Rate, seq: 13, tsMs: 130);   // 11 and 12 lost
        // Frames 11 and 12 are missing, so 512 zeros are inserted between the two frames: 4 × 256
        // buffered samples.
        Assert.Equal(256 * 4, pipe.BufferedSamples);
        var played = Drain(pipe);
        Assert.All(played[256..768], s => Assert.Equal(0f, s));
        Assert.All(played[768..], s => Assert.True(s > 0.1f));

        pipe.PushInt16Sequenced(frame, 0, 256, Rate, seq: 14, tsMs: 140);
        // A sequence number that goes back to 0 discards the queued audio, leaving only this
        // frame.
        pipe.PushInt16Sequenced(frame, 0, 256, Rate, seq: 0, tsMs: 5);      // board restarted its stream
        Assert.Equal(256, pipe.BufferedSamples);
    }

    [Fact]
    public void KnockFocus_AttenuatesAnOutOfBandTone_AgainstNatural()
    {
        static double Rms(float[] x) => Math.Sqrt(x.Skip(x.Length / 2).Average(v => (double)v * v));
        var tone = Tone(500, 4096);

        var natural = new SensorAudioPipe(8192, 1);
        natural.PushInt16(tone, 0, tone.Length, Rate);
        var focus = new SensorAudioPipe(8192, 1);
        focus.SetListeningMode(ListenMode.KnockFocus, 5000, 8000, Rate);
        focus.PushInt16(tone, 0, tone.Length, Rate);

        // The 500 Hz tone lies outside the 5000–8000 Hz band, so knock focus must cut its RMS more
        // than tenfold.
        Assert.True(Rms(Drain(focus)) < Rms(Drain(natural)) / 10);
    }
}
