using NAudio.Wave;
using PelvaVio.V3.Desktop.Services;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

public class LiveAudioPlayerTests
{
    /// <summary>
    /// IsPlaying turns true once a provider is handed over. The provider is kept so the test can
    /// read what the device would play.
    /// </summary>
    private sealed class FakeDevice : LiveAudioPlayer.IPlaybackDevice
    {
        public IWaveProvider? Provider;
        public bool IsPlaying => Provider != null;
        public void InitAndPlay(IWaveProvider provider) => Provider = provider;
        public void Play() { }
        public void Stop() { }
        public void Dispose() { }
    }

    [Fact]
    public void FirstPush_StartsTheDeviceAtTheStreamRate_AndItPlaysThePushedSamples()
    {
        var device = new FakeDevice();
        var rates = new List<int>();
        // The factory is handed the stream's sample rate. Recording each call shows the device is
        // made once, at the first accepted push.
        using var player = new LiveAudioPlayer(rate => { rates.Add(rate); return device; });
        var frame = Enumerable.Repeat((short)12000, 1024).ToArray();

        player.PushKs1(frame, 44113, 1, 0);          // not armed: dropped
        Assert.Null(device.Provider);

        player.Arm();
        player.PushKs2(frame, 44113, 1, 0);          // KS1 is the selected channel: dropped
        Assert.Null(device.Provider);
        player.PushKs1(frame, 44113, 2, 23);

        Assert.Equal(new[] { 44113 }, rates);
        Assert.Equal(44113, device.Provider!.WaveFormat.SampleRate);
        // 8 × 4096 bytes is 8192 float samples of 4 bytes each, well past the 1024 pushed, so the
        // tail must be silence.
        var bytes = new byte[8 * 4096];
        device.Provider.Read(bytes, 0, bytes.Length);
        var samples = Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToSingle(bytes, i * 4)).ToArray();
        // 1024 pushed samples come out (faded in from zero, at the default gain 0.7), then silence.
        Assert.Equal(Math.Tanh(12000 / 32768.0 * 0.7), samples[1000], 4);
        Assert.All(samples[1024..], s => Assert.Equal(0f, s));
    }
}
