// STAND-IN for the audio output device: NAudio.WinMM's WaveOutEvent needs Windows' winmm, which this
// machine lacks. Built in place of NAudio.WinMM on other systems, with only the members LiveAudioPlayer
// calls. It pulls the wave provider at the format's real rate on its own thread, as a sound card would,
// and writes what it pulls to the WAV file named by PELVAVIO_AUDIO_WAV (discarded when unset).
using System.Diagnostics;

namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? source;
    private Thread? thread;
    private volatile bool running;

    /// <summary>Time per pull cycle, split over <see cref="NumberOfBuffers"/> buffers.</summary>
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;
    public PlaybackState PlaybackState { get; private set; } = PlaybackState.Stopped;

    public void Init(IWaveProvider waveProvider) => source = waveProvider;

    public void Play()
    {
        if (source == null) throw new InvalidOperationException("Init must be called before Play");
        if (running) return;
        running = true;
        PlaybackState = PlaybackState.Playing;
        thread = new Thread(() => Pump(source)) { IsBackground = true, Name = "audio-out-stand-in" };
        thread.Start();
    }

    public void Stop()
    {
        running = false;
        if (thread != null && thread != Thread.CurrentThread) thread.Join();
        thread = null;
        PlaybackState = PlaybackState.Stopped;
    }

    public void Dispose() => Stop();

    private void Pump(IWaveProvider provider)
    {
        try { PumpToFile(provider); }
        catch (Exception e) { Console.Error.WriteLine($"audio stand-in stopped: {e.Message}"); }
        finally { PlaybackState = PlaybackState.Stopped; }
    }

    private void PumpToFile(IWaveProvider provider)
    {
        var format = provider.WaveFormat;
        var path = Environment.GetEnvironmentVariable("PELVAVIO_AUDIO_WAV");
        using var writer = string.IsNullOrEmpty(path) ? null : new WaveFileWriter(path, format);
        var periodMs = Math.Max(1, DesiredLatency / Math.Max(1, NumberOfBuffers));
        var buffer = new byte[format.AverageBytesPerSecond * periodMs / 1000 * 2 + format.BlockAlign];
        var clock = Stopwatch.StartNew();
        long framesPulled = 0;
        while (running)
        {
            // Pull exactly what the format's rate says has been played since the start.
            var due = clock.ElapsedTicks * format.SampleRate / Stopwatch.Frequency - framesPulled;
            var frames = (int)Math.Min(due, buffer.Length / format.BlockAlign);
            if (frames > 0)
            {
                var read = provider.Read(buffer, 0, frames * format.BlockAlign);
                writer?.Write(buffer, 0, read);
                framesPulled += frames;
            }
            Thread.Sleep(periodMs);
        }
    }
}
