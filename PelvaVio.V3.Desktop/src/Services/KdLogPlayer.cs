using System;
using System.Diagnostics;
using System.Linq;
using Avalonia.Threading;
using PelvaVio.V3.Core;
using PelvaVio.V3.Protocol.KdLog;

namespace PelvaVio.V3.Desktop.Services;

/// <summary>
/// Playback engine for a parsed `.kdlog` recording. Replays spectrum rows through
/// <see cref="SpectrumDispatched"/> on a wall-clock-paced timer, so the host's
/// existing spectrogram/heat-map/graph paint code draws it as it would for live
/// telemetry. A recording opens paused at 0 and plays only on an explicit Play,
/// and supports play/pause, seek, speed (0.25×–4×), and a frame-step.
///
/// Timing is wall-clock (<see cref="Stopwatch"/>) relative to the recording's own
/// monotonic `t_rel_ms`, scaled by <see cref="Speed"/> — records are dispatched when
/// `virtualMs` catches up, so a 4× speed just dispatches them ~4× faster on average.
/// </summary>
public sealed class KdLogPlayer
{
    private readonly KdRecord[] records;
    private readonly int binCount;
    private readonly float dbFloor;
    private readonly float dbCeil;
    private readonly DispatcherTimer timer;

    // Scratch buffer reused for every spectrum dispatch — sized once and refilled in
    // place. The delegate receives a reference to this buffer; it is consumed
    // synchronously by the subscriber, so reusing it across dispatches is safe.
    private readonly float[] rowBuf;

    // Hard cap on how many spectrum rows the seek-prefill replays into the display
    // history, instead of the recording's whole row count.
    private const int PrefillSpectrumRows = 256;

    private readonly Stopwatch clock = new();
    private double speed = 1.0;
    private double clockBaseMs;     // virtualMs at the moment the stopwatch was last (re)started
    private double virtualMs;       // current playback position, recording-relative ms
    private int cursor;             // index of the first record not yet dispatched
    private bool playing;

    public uint DurationMs { get; }
    public double PositionMs => virtualMs;
    public bool IsPlaying => playing;
    public double Speed => speed;

    /// <summary>Fired once per replayed spectrum record with the dequantized row.</summary>
    public event Action<float[]>? SpectrumDispatched;

    /// <summary>Fired once per replayed stats record.</summary>
    public event Action<KdStatsRecord>? StatsDispatched;

    /// <summary>Fired once per replayed raw record.</summary>
    public event Action<KdRawRecord>? RawDispatched;

    /// <summary>Fires on play/pause/seek/speed change, so the host can update its
    /// play/pause button + time readout.</summary>
    public event Action? StateChanged;

    public KdLogPlayer(KdLogReader.KdLog log)
    {
        // Sorted by timestamp so the cursor and the binary search can assume the records only move
        // forward in time.
        records = log.Records.OrderBy(r => r.TRelMs).ToArray();
        binCount = log.Header.BinCount;
        dbFloor = log.Header.DbFloor;
        dbCeil = log.Header.DbCeil;
        // A header duration of 0 falls back to the last record's timestamp; an empty recording has
        // duration 0.
        DurationMs = log.Header.DurationMs != 0
            ? log.Header.DurationMs
            : (records.Length == 0 ? 0u : records[^1].TRelMs);
        // The display row is always 512 wide, whatever the file's bin count.
        rowBuf = new float[SpectrumEngine.BinCount]; // reused scratch — see field comment
        timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16),
        };
        timer.Tick += (_, _) => Tick();
    }

    public void TogglePlay()
    {
        if (playing) Pause();
        else Play();
    }

    public void Play()
    {
        if (playing) return;
        // A finished recording (playhead sitting at the end) would otherwise just
        // start the clock against an already-exhausted cursor — nothing left to
        // dispatch. Restart from the beginning instead.
        if (virtualMs >= DurationMs)
            SeekInternal(0, repaint: true);
        playing = true;
        RestartClock();
        timer.Start();
        StateChanged?.Invoke();
    }

    public void Pause()
    {
        if (!playing) return;
        playing = false;
        timer.Stop();
        StateChanged?.Invoke();
    }

    public void SetSpeed(double s)
    {
        // Re-bases the clock at the current position so the new speed only applies from here on,
        // with no jump backwards or forwards.
        speed = Math.Clamp(s, 0.25, 4.0);
        RestartClock();
        StateChanged?.Invoke();
    }

    /// <summary>Seek to a recording-relative ms. Clamps to [0, Duration] and replays the
    /// display history leading up to the seek target.</summary>
    public void Seek(double ms)
    {
        SeekInternal(Math.Clamp(ms, 0, DurationMs), repaint: true);
        StateChanged?.Invoke();
    }

    /// <summary>Pauses, then advances exactly one spectrum row, dispatching the records
    /// up to and including it.</summary>
    public void StepFrame()
    {
        Pause();
        // If no spectrum row is left after the cursor, nothing is dispatched and the position
        // stays where it is.
        for (int i = cursor; i < records.Length; i++)
        {
            if (records[i] is KdSpectrumRecord)
            {
                // Advance the virtual clock to *this* row's own timestamp rather than
                // stepping one raw record at a time — a "frame" here means one spectrum
                // row, so any stats/raw records sitting right before it (which aren't
                // frames on their own) get dispatched in the same single step instead
                // of effectively counting as a frame each.
                DispatchUpTo(records[i].TRelMs, includeRaw: false);
                virtualMs = records[i].TRelMs;
                RestartClock();
                StateChanged?.Invoke();
                return;
            }
        }
    }

    private void RestartClock()
    {
        clockBaseMs = virtualMs;
        clock.Restart();
    }

    private void Tick()
    {
        // Virtual time is base + wall-clock × speed, e.g. 500 ms of real time at 2× moves 1000 ms
        // of recording.
        var elapsed = clock.Elapsed.TotalMilliseconds * speed;
        virtualMs = clockBaseMs + elapsed;
        // Flushes every remaining record, raw ones included, before pausing at the end.
        if (virtualMs >= DurationMs)
        {
            virtualMs = DurationMs;
            DispatchUpTo(DurationMs, includeRaw: true);
            Pause();
            return;
        }
        DispatchUpTo(virtualMs, includeRaw: true);
        StateChanged?.Invoke();
    }

    private void DispatchUpTo(double ms, bool includeRaw)
    {
        // Records sharing a timestamp with ms count as reached and go out in this call.
        while (cursor < records.Length && records[cursor].TRelMs <= ms)
        {
            // When raw records are excluded (frame stepping), skip past them without
            // dispatching; they still count as consumed.
            if (!includeRaw && records[cursor] is KdRawRecord)
            {
                cursor++;
                continue;
            }
            Dispatch(records[cursor]);
            cursor++;
        }
    }

    private void Dispatch(KdRecord r)
    {
        switch (r)
        {
            case KdSpectrumRecord s:
                SpectrumDispatched?.Invoke(Dequantize(s));
                break;
            case KdStatsRecord st:
                StatsDispatched?.Invoke(st);
                break;
            case KdRawRecord raw:
                RawDispatched?.Invoke(raw);
                break;
        }
    }

    /// <summary>
    /// Reposition to <paramref name="ms"/> and, when <paramref name="repaint"/> is true,
    /// rebuild the display to look like playback had just reached that point, by
    /// replaying the non-raw records covering up to <see cref="PrefillSpectrumRows"/>
    /// spectrum rows before it.
    /// </summary>
    private void SeekInternal(double ms, bool repaint)
    {
        virtualMs = ms;
        // The cursor lands after every record at or before ms, so those are treated as having
        // already happened.
        cursor = UpperBound(ms);
        if (repaint)
        {
            // Count up to PrefillSpectrumRows spectrum records backwards from the
            // cursor and replay from there.
            int start = cursor, spectrumRows = 0;
            // Stops on the 256th spectrum row found going back; stats records before the earliest
            // row in that window are not replayed.
            for (int i = cursor - 1; i >= 0 && spectrumRows < PrefillSpectrumRows; i--)
            {
                if (records[i] is KdSpectrumRecord) spectrumRows++;
                start = i;
            }
            SeekReset?.Invoke();
            for (int i = start; i < cursor; i++)
                if (records[i] is not KdRawRecord) Dispatch(records[i]);
            SeekComplete?.Invoke();
        }
        RestartClock();
    }

    /// <summary>Fires once a <see cref="SeekInternal"/> prefill's replay has finished.</summary>
    public event Action? SeekComplete;

    /// <summary>Fires before a seek's replay-prefill is dispatched, so the host can do a
    /// one-time setup before any of it runs.</summary>
    public event Action? SeekReset;

    /// <summary>Index of the first record whose t_rel_ms is strictly greater than <paramref
    /// name="ms"/> — i.e. "everything at or before this point has already happened."</summary>
    private int UpperBound(double ms)
    {
        int lo = 0, hi = records.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            if (records[mid].TRelMs <= ms) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    private float[] Dequantize(KdSpectrumRecord s)
    {
        // Dequantize into the reused scratch buffer (no fresh allocation per dispatch).
        // Resample the file's N-bin row into the display's fixed 512-wide buffer by
        // nearest-index mapping when N ≠ 512, so a file written at a different bin
        // count still maps onto the same display width instead of a ragged edge.
        int dst = rowBuf.Length;
        if (binCount == dst)
        {
            for (int i = 0; i < dst; i++)
                rowBuf[i] = KdLogFormat.DequantizeDb(s.Quant[i], dbFloor, dbCeil);
        }
        else
        {
            for (int i = 0; i < dst; i++)
            {
                // Nearest-index mapping, e.g. 256 bins onto 512 gives source index i / 2; 1024
                // bins gives 2 × i.
                int srcIdx = (int)((long)i * binCount / dst);
                // Guards against a row shorter than the header's bin count by repeating its last
                // value.
                if (srcIdx >= s.Quant.Length) srcIdx = s.Quant.Length - 1;
                rowBuf[i] = KdLogFormat.DequantizeDb(s.Quant[srcIdx], dbFloor, dbCeil);
            }
        }
        return rowBuf;
    }

    public void Dispose() => timer.Stop();
}
