/*
 * Converts Int16 sensor frames into soft-limited float samples and queues them in a fixed ring
 * that a playback thread drains with a fade ramp. Pushes first run the samples through
 * ProcessInt16 under dspLock, which applies an optional band-pass, then gain, then tanh, into a
 * scratch buffer. They then take ringLock to apply the AudioGapPolicy decision and write. Timed
 * and sequenced pushes each keep their own last-seen values, so a gap becomes silence or, when too
 * long or a restart, a ring clear. No method holds both locks at once.
 */
namespace PelvaVio.V3.Core.Audio;

public enum GapKind
{
    None   = 0,
    Insert = 1,
    Clear  = 2,
}

public readonly record struct GapResult(GapKind Kind, int SilenceSamples)
{
    public static readonly GapResult None  = new(GapKind.None, 0);
    public static readonly GapResult Clear = new(GapKind.Clear, 0);
    public static GapResult Insert(int samples) => new(GapKind.Insert, samples);
}

/// <summary>
/// 音声フレームの欠落判定（無音挿入またはクリア）。
/// </summary>
public static class AudioGapPolicy
{
    /// <summary>
    /// 16bit シーケンス番号の欠番から判定。番号が先頭に戻り時刻が逆行した場合は Clear。
    /// 欠番分の無音が上限を超える場合も Clear。
    /// </summary>
    public static GapResult ForSequence(long prevSeq, long seq, long prevTs, long ts, int sampleCount, int capSamples)
    {
        if (prevSeq < 0) return GapResult.None;
        // A sequence back at 0 or 1 after at least 2, with an earlier timestamp, counts as a
        // stream restart and clears the ring instead of being read as a wrapped gap.
        if (seq <= 1 && prevSeq >= 2 && ts < prevTs) return GapResult.Clear;

        // Both values are taken modulo 65536 so the 16-bit counter wraps: prevSeq 65535 and seq 2
        // give expected 0 and missing 2. A repeated seq gives missing 65535, which clears unless
        // the cap holds that many frames.
        var expected = (prevSeq + 1) & 0xFFFFL;
        var missing = (seq - expected) & 0xFFFFL;
        if (missing == 0) return GapResult.None;

        // The multiplication stays in long and is cast to int only after passing the cap. Example:
        // 2 missing frames of 160 samples insert 320 zeros.
        var silence = missing * sampleCount;
        return silence <= capSamples
            ? GapResult.Insert((int)silence)
            : GapResult.Clear;
    }

    /// <summary>
    /// T_rel ミリ秒単位版。フレーム長を超える時間差を無音サンプル数に換算する。
    /// </summary>
    public static GapResult ForTimelineMs(long prevTRelMs, long tRelMs, int sampleCount, int sampleRateHz, int capSamples)
    {
        if (prevTRelMs < 0) return GapResult.None;

        var deltaMs = tRelMs - prevTRelMs;
        if (deltaMs <= 0) return GapResult.None;

        // The gap is the time beyond one frame's length, with half a frame of slack. Example with
        // 480 samples at 48000 Hz: frameMs is 10, so a delta of 15 gives shortfall 5 and no gap,
        // while a delta of 30 gives shortfall 20 and 960 silent samples.
        var frameMs = sampleCount * 1000.0 / sampleRateHz;
        var shortfallMs = deltaMs - frameMs; // 不足ミリ秒
        if (shortfallMs <= frameMs / 2) return GapResult.None; // tick 誤差以内

        var silence = (int)Math.Round(shortfallMs * sampleRateHz / 1000.0);
        if (silence <= 0) return GapResult.None;

        return silence <= capSamples ? GapResult.Insert(silence) : GapResult.Clear;
    }
}

public enum ListenMode
{
    Natural    = 0,
    KnockFocus = 1,
}

/// <summary>
/// センサー音声用リングバッファ（フェードイン／フェードアウト付き）。
/// </summary>
public sealed class SensorAudioPipe
{
    private readonly object ringLock = new();   // リングとフェードの排他
    private readonly object dspLock = new();    // gain / モード / フィルタ状態の排他
    /// <summary>
    /// head is the next write slot, tail the oldest unread sample and count the number between
    /// them, so head equals tail both when the ring is empty and when it is full.
    /// </summary>
    private readonly float[] ring;
    private int head;
    private int tail;
    private int count;
    private float gain;
    private float fade;
    private int fadeDir;          // 0 = 安定、+1 = 増幅、-1 = 減衰
    private bool fadedOut;
    private readonly int fadeSamples;

    /// <summary>
    /// -1 means no previous timed or sequenced push, which AudioGapPolicy treats as a fresh start;
    /// Clear restores it.
    /// </summary>
    private long lastSeq = -1;
    private long lastTRelMs = -1;
    private long lastSeqTs;
    /// <summary>
    /// Overwritten samples and zero-padded reads; Clear resets neither, and the public getters read
    /// them without a lock.
    /// </summary>
    private long droppedSamples;
    private long underrunSamples;

    // ---- Sensor-side processing（KnockFocus バンドパス／tanh ソフトリミッタ） ----
    private ListenMode mode = ListenMode.Natural;
    private float bandLowHz;
    private float bandHighHz;
    private bool bpActive;
    private double bpB0, bpB1, bpB2, bpA1, bpA2;   // RBJ biquad 係数（a0 で割り算）
    private double bpZ1, bpZ2;                      // DF2T 状態
    private int bpConfigRate;

    /// <summary>
    /// Starts empty, faded out and with fade 0, so nothing is audible until FadeIn is called and
    /// Read ramps up over fadeSamples output samples.
    /// </summary>
    public SensorAudioPipe(int capacitySamples, int fadeSamples = 660, float gain = 0.7f)
    {
        if (capacitySamples <= 0) throw new ArgumentOutOfRangeException(nameof(capacitySamples));
        if (fadeSamples <= 0) throw new ArgumentOutOfRangeException(nameof(fadeSamples));
        if (!float.IsFinite(gain) || gain < 0) throw new ArgumentOutOfRangeException(nameof(gain));

        this.ring = new float[capacitySamples];
        this.fadeSamples = fadeSamples;
        this.gain = gain;
        fadedOut = true;
    }

    public long DroppedSamples => droppedSamples;
    public long UnderrunSamples => underrunSamples;
    public int BufferedSamples { get { lock (ringLock) return count; } }
    public bool IsAudible { get { lock (ringLock) return !fadedOut; } }
    public bool IsFadedOut { get { lock (ringLock) return fadedOut; } }

    public void SetGain(float linearGain)
    {
        if (!float.IsFinite(linearGain) || linearGain < 0) throw new ArgumentOutOfRangeException(nameof(linearGain));
        lock (dspLock) gain = linearGain;
    }

    public void SetListeningMode(ListenMode newMode, float lowHz, float highHz, int sampleRateHz)
    {
        lock (dspLock)
        {
            mode = newMode;
            bandLowHz = lowHz;
            bandHighHz = highHz;
            ConfigureBandpass(sampleRateHz);
        }
    }

    private void ConfigureBandpass(int sampleRateHz)
    {
        // The band is clamped to at least 1 Hz and to 98% of Nyquist, so at 16000 Hz an 8000 Hz
        // edge becomes 7840. Outside KnockFocus, or with an empty band, the filter is turned off
        // and its state zeroed.
        var nyquist = sampleRateHz * 0.5;
        var lo = Math.Max(1.0, bandLowHz);
        var hi = Math.Min(bandHighHz, nyquist * 0.98);
        if (mode != ListenMode.KnockFocus || lo >= hi || sampleRateHz <= 0)
        {
            bpActive = false;
            bpZ1 = bpZ2 = 0;
            bpConfigRate = 0;
            return;
        }

        // RBJ band-pass with 0 dB peak gain, centred on the arithmetic midpoint with Q equal to
        // centre over width. The default 5000–8000 Hz band gives f0 6500, bw 3000 and Q about
        // 2.17.
        var f0 = (lo + hi) / 2.0;
        var bw = hi - lo;
        var q = f0 / Math.Max(bw, 1.0);
        var w0 = 2.0 * Math.PI * f0 / sampleRateHz;
        var alpha = Math.Sin(w0) / (2.0 * q);
        var a0 = 1.0 + alpha;
        bpB0 = alpha / a0;
        bpB1 = 0;
        bpB2 = -alpha / a0;
        bpA1 = -2.0 * Math.Cos(w0) / a0;
        bpA2 = (1.0 - alpha) / a0;
        bpActive = true;
        bpConfigRate = sampleRateHz;
        bpZ1 = bpZ2 = 0;   // フィルタ切り替え時は状態リセット
    }

    /// <summary>
    /// The ramp restarts upward from the current level, so FadeIn during a fade-out reverses it
    /// without a jump.
    /// </summary>
    public void FadeIn()
    {
        lock (ringLock)
        {
            fadedOut = false;
            fadeDir = 1;
            if (fade >= 1f) { fade = 1f; fadeDir = 0; }
        }
    }

    public void FadeOut()
    {
        lock (ringLock)
        {
            if (!fadedOut) fadeDir = -1;
        }
    }

    /// <summary>
    /// Both gap histories are forgotten, so the next timed or sequenced push starts fresh; fade,
    /// gain and counters are kept.
    /// </summary>
    public void Clear()
    {
        lock (ringLock)
        {
            head = tail = count = 0;
            lastSeq = -1;
            lastSeqTs = 0;
            lastTRelMs = -1;
        }
        lock (dspLock)
        {
            bpZ1 = bpZ2 = 0;
        }
    }

    /// <summary>
    /// Int16 → (KnockFocus ならバンドパス→) gain → tanh ソフトクリップ → float をリングへ書き込む。
    /// </summary>
    public void PushInt16(short[] samples, int offset, int sampleCount, int sampleRateHz)
    {
        const int StackLimit = 1024;
        // Frames of up to 1024 samples use a fixed stack buffer and larger ones a heap array; only
        // the first sampleCount entries are used.
        Span<float> processed = sampleCount <= StackLimit
            ? stackalloc float[StackLimit]
            : new float[sampleCount];
        ProcessInt16(samples, offset, sampleCount, sampleRateHz, processed);

        lock (ringLock)
        {
            for (var i = 0; i < sampleCount; i++) WriteOneLocked(processed[i]);
        }
    }

    /// <summary>
    /// T_rel ミリ秒付きの書き込み。フレーム間の欠落は無音で埋め、上限を超える欠落ではリングをクリアする。
    /// </summary>
    public void PushInt16Timed(short[] samples, int offset, int sampleCount, int sampleRateHz, long tRelMs)
    {
        const int StackLimit = 1024;
        Span<float> processed = sampleCount <= StackLimit
            ? stackalloc float[StackLimit]
            : new float[sampleCount];
        ProcessInt16(samples, offset, sampleCount, sampleRateHz, processed);

        lock (ringLock)
        {
            // The cap is the ring capacity, so a gap longer than the ring clears it instead of
            // filling it with silence. The slice trims the stack buffer to the frame.
            var gap = AudioGapPolicy.ForTimelineMs(lastTRelMs, tRelMs, sampleCount, sampleRateHz, ring.Length);
            WriteAfterGapLocked(gap, processed[..sampleCount]);
            lastTRelMs = tRelMs;
        }
    }

    /// <summary>
    /// シーケンス番号付きの書き込み。欠番は無音で埋め、ストリーム再開や上限を超える欠落ではリングをクリアする。
    /// </summary>
    public void PushInt16Sequenced(short[] samples, int offset, int sampleCount, int sampleRateHz, long seq, long tsMs)
    {
        const int StackLimit = 1024;
        Span<float> processed = sampleCount <= StackLimit
            ? stackalloc float[StackLimit]
            : new float[sampleCount];
        ProcessInt16(samples, offset, sampleCount, sampleRateHz, processed);

        lock (ringLock)
        {
            // Gap is judged against the last sequenced push only.
            var gap = AudioGapPolicy.ForSequence(lastSeq, seq, lastSeqTs, tsMs, sampleCount, ring.Length);
            WriteAfterGapLocked(gap, processed[..sampleCount]);
            lastSeq = seq;
            lastSeqTs = tsMs;
        }
    }

    /// <summary>Applies a gap decision, then writes the processed samples (ringLock held).</summary>
    private void WriteAfterGapLocked(GapResult gap, ReadOnlySpan<float> processed)
    {
        // Clear drops unread audio so the new frame starts the ring; Insert pads silence first so
        // the new samples land after the gap.
        if (gap.Kind == GapKind.Clear)
        {
            head = tail = count = 0;
        }
        else if (gap.Kind == GapKind.Insert)
        {
            for (var i = 0; i < gap.SilenceSamples; i++) WriteOneLocked(0f);
        }
        for (var i = 0; i < processed.Length; i++) WriteOneLocked(processed[i]);
    }

    /// <summary>
    /// (KnockFocus ならバンドパス→) gain → tanh で Int16 を float に変換する。
    /// </summary>
    private void ProcessInt16(short[] samples, int offset, int sampleCount, int sampleRateHz, Span<float> processed)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (offset < 0 || sampleCount < 0 || offset > samples.Length - sampleCount)
            throw new ArgumentOutOfRangeException(nameof(sampleCount));
        if (sampleRateHz <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRateHz));
        if (sampleCount == 0) return;

        lock (dspLock)
        {
            if (mode == ListenMode.KnockFocus)
            {
                // Rebuilding resets the filter state. In Natural mode bpActive is already false,
                // so the band-pass is skipped.
                if (bpConfigRate != sampleRateHz || !bpActive) ConfigureBandpass(sampleRateHz);
            }
            for (var i = 0; i < sampleCount; i++)
            {
                // Dividing by 32768 maps -32768 to exactly -1. With gain 0.7, 16384 becomes 0.5
                // and then tanh(0.35) ≈ 0.336, and tanh keeps output within -1..1.
                var f = samples[offset + i] / 32768f;
                if (bpActive)
                {
                    var y = bpB0 * f + bpZ1;
                    bpZ1 = bpB1 * f - bpA1 * y + bpZ2;
                    bpZ2 = bpB2 * f - bpA2 * y;
                    f = (float)y;
                }
                processed[i] = (float)Math.Tanh(f * gain);
            }
        }
    }

    /// <summary>リング 1 サンプル書き込み（ロック獲得済み想定）。満杯時は最古のサンプルを破棄。</summary>
    private void WriteOneLocked(float sample)
    {
        // A full ring advances tail to drop the oldest sample, and the write then reuses that
        // slot, keeping count at capacity.
        if (count >= ring.Length)
        {
            tail = (tail + 1) % ring.Length;
            count--;
            droppedSamples++;
        }

        ring[head] = sample;
        head = (head + 1) % ring.Length;
        count++;
    }

    /// <summary>再生スレッド読み取り。足りない分は無音埋めし、フェードを適用する。</summary>
    public int Read(float[] buffer, int offset, int sampleCount)
    {
        // Returns the number of real samples; the rest of the request is zero-filled and counted
        // as underrun.
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || sampleCount < 0 || offset > buffer.Length - sampleCount)
            throw new ArgumentOutOfRangeException(nameof(sampleCount));

        int n;
        lock (ringLock)
        {
            n = Math.Min(sampleCount, count);
            for (var i = 0; i < n; i++)
            {
                buffer[offset + i] = ring[tail];
                tail = (tail + 1) % ring.Length;
                count--;
            }
            for (var i = n; i < sampleCount; i++)
            {
                buffer[offset + i] = 0f;
                underrunSamples++;
            }

            // fade steps once per output sample, padding included, so a 660-sample fade spans 660
            // samples of Read output, and FadeOut completes only through Read.
            for (var i = 0; i < sampleCount; i++)
            {
                if (fadeDir == 1)
                {
                    fade += 1f / fadeSamples;
                    if (fade >= 1f) { fade = 1f; fadeDir = 0; }
                }
                else if (fadeDir == -1)
                {
                    fade -= 1f / fadeSamples;
                    if (fade <= 0f) { fade = 0f; fadeDir = 0; fadedOut = true; }
                }
                buffer[offset + i] *= fade;
            }
        }
        return n;
    }

    /// <summary>
    /// ロックを使わない Int16 → float 変換（gain → tanh ソフトクリップ）。
    /// </summary>
    public static void Int16ToFloat(
        short[] src, int srcOffset,
        float[] dst, int dstOffset,
        int sampleCount, float gain)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentNullException.ThrowIfNull(dst);
        if (srcOffset < 0 || dstOffset < 0 || sampleCount < 0 ||
            srcOffset > src.Length - sampleCount ||
            dstOffset > dst.Length - sampleCount)
            throw new ArgumentOutOfRangeException(nameof(sampleCount));
        if (!float.IsFinite(gain) || gain < 0f)
            throw new ArgumentOutOfRangeException(nameof(gain));

        for (var i = 0; i < sampleCount; i++)
        {
            var raw = src[srcOffset + i] / 32768f;
            dst[dstOffset + i] = (float)Math.Tanh(raw * gain);
        }
    }
}
