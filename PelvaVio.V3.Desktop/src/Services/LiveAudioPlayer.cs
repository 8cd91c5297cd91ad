using System;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia.Threading;
using PelvaVio.V3.Core.Audio;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Live-audio playback of the sensor stream. Playback is only brought up while the
/// player is armed. It plays its own sensor-sample-clocked pipe through a
/// low-latency output device.
/// </summary>
public sealed class LiveAudioPlayer : IDisposable
{
    private const float DefaultGain = 0.7f;
    private const int RingMilliseconds = 200;

    // Mute/unmute (volume→0) and mode changes go through a fade-ramp instead of an
    // instant gain jump, cutting the audible click. Teardown also waits for the ramp.
    private const int FadeMilliseconds = 20;

    // Hard upper bound on the volume multiplier.
    private const float MaxVolumeGain = 3f;

    private readonly Func<int, IPlaybackDevice> deviceFactory;

    private IPlaybackDevice? device;  // mutable so Dispose can tear down in any state
    private PipeProvider? provider;     // non-null only while a device is active
    private int currentRate;
    private bool armed;
    private int selectedChannel = 1;
    private float volumeGain = 1f;  // persists across Stop/Start; user's 0–300% slider value as a 0–3 multiplier
    private ListenMode mode;
    private float bandLowHz;
    private float bandHighHz;
    private long generation;        // bumps each Start so a stale fade-teardown can see it's been superseded
    private Thread? fadeThread;
    private long teardownGen = -1;  // generation whose fade-out we've already queued; blocks re-queue storm
    private readonly object stateLock = new();

    public LiveAudioPlayer()
        : this(static _ => new NAudioPlaybackDevice())
    {
    }

    internal LiveAudioPlayer(Func<int, IPlaybackDevice> deviceFactory)
    {
        this.deviceFactory = deviceFactory;
    }

    /// <summary>Allow Start() to bring up playback. False = silent.</summary>
    public bool IsArmed => armed;

    /// <summary>True while a playback device and endpoint are active.</summary>
    public bool IsRunning
    {
        get
        {
            lock (stateLock)
                return device != null;
        }
    }

    public void Arm() => armed = true;

    public void Disarm() => armed = false;

    /// <summary>Applies the user volume slider (0–3, i.e. 0–300%) as an output gain. Safe to call while running.</summary>
    public void SetVolume(float multiplier)
    {
        volumeGain = Math.Clamp(multiplier, 0f, MaxVolumeGain);
        provider?.Pipe.SetGain(DefaultGain * volumeGain);
    }

    /// <summary>Start/recreate the playback device at the source sample rate.</summary>
    public void Start(int sampleRateHz)
    {
        if (sampleRateHz <= 0) return;
        lock (stateLock)
        {
            // Skipping only when the rate matches within 1 Hz and no fade-out teardown is queued
            // for this generation; a player that is fading out gets rebuilt rather than reused.
            if (device != null && provider != null
                && Math.Abs(currentRate - sampleRateHz) <= 1
                && Interlocked.Read(in teardownGen) != Interlocked.Read(in generation))
            {
                return; // already running healthily at this rate
            }

            // Bumping the generation before tearing down makes any fade thread still waiting see
            // itself superseded, so it leaves the new device alone.
            Interlocked.Increment(ref generation);
            StopDeviceLocked();

            currentRate = sampleRateHz;
            provider = new PipeProvider(sampleRateHz, RingMilliseconds, FadeMilliseconds, DefaultGain);
            provider.Pipe.SetGain(DefaultGain * volumeGain);
            provider.Pipe.SetListeningMode(mode, bandLowHz, bandHighHz, sampleRateHz);

            // The pipe's gain and listening mode are set before the device starts pulling, so the
            // first buffers it reads already use them.
            device = deviceFactory(sampleRateHz);
            device.InitAndPlay(provider);
            provider.Pipe.FadeIn(); // fade up from 0 instead of snapping to full gain
        }
    }

    public void Stop()
    {
        IPlaybackDevice? d; PipeProvider? p; long gen;
        lock (stateLock)
        {
            d = device; p = provider; gen = generation;
            if (d == null || p == null) { StopDeviceLocked(); return; } // idempotent
            // Teardown for this generation is already queued, so only the ramp is re-armed; no
            // second fade thread is started.
            if (teardownGen == gen) { p.Pipe.FadeOut(); return; }       // already queued — just re-arm ramp
            teardownGen = gen;
        }

        // Ramp down first, then actually tear down once silent (or after ~FadeMilliseconds
        // as a timeout) so stopping the device doesn't slam a DC step onto the hardware.
        p.Pipe.FadeOut();

        var t = new Thread(() => FadeThenTeardown(p, d, gen))
        {
            IsBackground = true,
            Name = "kd-audio-fade",
        };
        fadeThread = t;
        t.Start();
    }

    private void FadeThenTeardown(PipeProvider p, IPlaybackDevice d, long gen)
    {
        // Waits at most the fade length plus 80 ms, e.g. 20 + 80 = 100 ms, so a pipe that never
        // reports faded out still gets torn down.
        var deadline = Environment.TickCount + FadeMilliseconds + 80;
        try
        {
            while (!p.Pipe.IsFadedOut && Environment.TickCount < deadline)
                Thread.Sleep(2);
        }
        catch { /* best-effort */ }

        lock (stateLock)
        {
            // Only tear down if no Start() has superseded this one meanwhile.
            if (Interlocked.Read(in generation) != gen) return;
            StopDeviceLocked();
        }
    }

    /// <summary>
    /// Caller must hold stateLock. Device errors are swallowed so the fields are always cleared and
    /// the player can start again.
    /// </summary>
    private void StopDeviceLocked()
    {
        try { device?.Stop(); } catch { }
        try { device?.Dispose(); } catch { }
        device = null;
        provider = null;
        currentRate = 0;
    }

    /// <summary>
    /// Drops samples unless armed and channel 1 is selected; the first accepted sample lazily
    /// starts the device.
    /// </summary>
    public void PushKs1(short[] samples, int sampleRateHz, long sequence, long timestampMs)
    {
        if (!armed || selectedChannel != 1) return;
        EnsureRunning(sampleRateHz)?.PushInt16Sequenced(samples, 0, samples.Length, sampleRateHz, sequence, timestampMs);
    }

    public void PushKs2(short[] samples, int sampleRateHz, long sequence, long timestampMs)
    {
        if (!armed || selectedChannel != 2) return;
        EnsureRunning(sampleRateHz)?.PushInt16Sequenced(samples, 0, samples.Length, sampleRateHz, sequence, timestampMs);
    }

    // Bypasses the ks1/ks2 channel selection, but is still gated by IsArmed and
    // Start()'s lazy device creation, so it costs nothing while audio isn't being
    // listened to at all. tRelMs paces it on the original timeline.
    public void PushRawTimed(short[] samples, int sampleCount, int sampleRateHz, long tRelMs)
    {
        if (!armed) return;
        EnsureRunning(sampleRateHz)?.PushInt16Timed(samples, 0, sampleCount, sampleRateHz, tRelMs);
    }

    public void SetChannel(int pcChannelId)
    {
        // Any id other than Ks2 maps to Ks1, so selectedChannel is only ever 1 or 2.
        var normalized = pcChannelId == (int)PcChannelId.Ks2 ? (int)PcChannelId.Ks2 : (int)PcChannelId.Ks1;
        if (normalized == selectedChannel) return;
        selectedChannel = normalized;
        // Only the source being listened to changes — drop queued audio from the
        // old one.
        provider?.Pipe.Clear();
    }

    public void SetListeningMode(ListenMode newMode, float lowHz, float highHz)
    {
        mode = newMode;
        bandLowHz = lowHz;
        bandHighHz = highHz;
        if (provider != null)
            provider.Pipe.SetListeningMode(mode, bandLowHz, bandHighHz, currentRate);
    }

    /// <summary>Drop queued audio only, keep the device running.</summary>
    public void ClearBuffer() => provider?.Pipe.Clear();

    private SensorAudioPipe? EnsureRunning(int sampleRateHz)
    {
        if (!armed) return null;
        // A rate drift of 1 Hz or less keeps the current device; a bigger change rebuilds it at
        // the new rate.
        if (provider == null || Math.Abs(currentRate - sampleRateHz) > 1 || device == null)
            Start(sampleRateHz); // lazy start/recreate on first sample or rate change
        return provider?.Pipe;
    }

    /// <summary>Disarms and releases the playback device.</summary>
    public void Dispose()
    {
        armed = false;
        // Bumped before the join so a fade thread that wakes up afterwards returns without
        // touching the device.
        Interlocked.Increment(ref generation); // invalidate any in-flight fade-teardown
        // Waits a little longer than the fade thread's own 100 ms deadline.
        try { fadeThread?.Join(140); } catch { /* best-effort, may already have run */ }
        lock (stateLock)
        {
            StopDeviceLocked();
        }
    }

    // ---- playback device abstraction ----------

    internal interface IPlaybackDevice : IDisposable
    {
        bool IsPlaying { get; }
        void InitAndPlay(NAudio.Wave.IWaveProvider provider);
        void Play();
        void Stop();
    }

    private sealed class NAudioPlaybackDevice : IPlaybackDevice
    {
        private NAudio.Wave.WaveOutEvent? waveOut;

        public bool IsPlaying => waveOut?.PlaybackState == NAudio.Wave.PlaybackState.Playing;

        public void InitAndPlay(NAudio.Wave.IWaveProvider provider)
        {
            // Small driver latency keeps the end-to-end delay low.
            waveOut = new NAudio.Wave.WaveOutEvent
            {
                DesiredLatency = 60,
                NumberOfBuffers = 3,
            };
            waveOut.Init(provider);
            waveOut.Play();
        }

        public void Play() { try { waveOut?.Play(); } catch { } }
        public void Stop() { try { waveOut?.Stop(); } catch { } }
        public void Dispose() { try { waveOut?.Dispose(); } catch { } waveOut = null; }
    }

    internal sealed class PipeProvider : NAudio.Wave.IWaveProvider
    {
        private readonly NAudio.Wave.WaveFormat format;
        public SensorAudioPipe Pipe { get; }
        public NAudio.Wave.WaveFormat WaveFormat => format;

        private float[] scratch = Array.Empty<float>();

        public PipeProvider(int sampleRateHz, int ringMilliseconds, int fadeMilliseconds, float gain)
        {
            format = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(sampleRateHz, 1);
            // Sizes in samples, e.g. 48000 Hz × 200 ms / 1000 = 9600 ring samples and 960 fade
            // samples; at least 1 for very low rates.
            var ringSamples = Math.Max(1, sampleRateHz * ringMilliseconds / 1000);
            var fadeSamples = Math.Max(1, sampleRateHz * fadeMilliseconds / 1000);
            Pipe = new SensorAudioPipe(ringSamples, fadeSamples, gain);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Mono IEEE float, so a byte count that is not a multiple of 4 is rounded down to
            // whole samples.
            var samples = count / 4; // float = 4 bytes
            if (samples <= 0) return 0;
            // The scratch buffer only ever grows, so steady callback sizes allocate nothing.
            if (scratch.Length < samples) scratch = new float[samples];
            Pipe.Read(scratch, 0, samples);
            Buffer.BlockCopy(scratch, 0, buffer, offset, samples * 4);
            return samples * 4;
        }
    }
}
