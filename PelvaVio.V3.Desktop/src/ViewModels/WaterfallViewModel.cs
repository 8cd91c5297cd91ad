using System;
using Avalonia.Threading;
using PelvaVio.V3.Core;
using PelvaVio.V3.Protocol;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Waterfall screen (live) and the replay's Waterfall page: a ring of the last
/// <see cref="RowCount"/> spectra per channel. <see cref="Head"/> is the next row to write, so
/// row Head-1 is the newest. Live rows come from the parent's RAW frames; replay rows from
/// <see cref="PushReplayRow"/>.
/// </summary>
public sealed class WaterfallViewModel : LivePlotViewModelBase, IDisposable
{
    /// <summary>History depth; the plot's bitmap is this many rows high.</summary>
    public const int RowCount = 256;
    /// <summary>Bins per row; the plot reads this many per row.</summary>
    public const int RowBins = SpectrumEngine.BinCount;
    /// <summary>Width of the colour map's dB window.</summary>
    private const double ColourSpanDb = 70;
    private const float SilenceDb = -200f;

    private readonly bool replay;
    private readonly SpectrumEngine engine = new();
    private readonly SpectrumEngine engineKs2 = new();
    private int bandLowHz;
    private int bandHighHz;
    private double intensity = 50;

    /// <summary>Guards both rings and heads; the plot paints under it.</summary>
    public object RowsLock { get; } = new();
    public float[][] RowsBuffer { get; } = NewRows();
    public float[][] RowsBufferKs2 { get; } = NewRows();
    public int Head { get; private set; }
    public int HeadKs2 { get; private set; }


    public WaterfallViewModel(MainWindowViewModel parent, bool replay = false)
        : base(parent)
    {
        this.replay = replay;
        bandLowHz = parent.BandLowHz;
        bandHighHz = parent.BandHighHz;
        if (replay) return;
        parent.RawFrameReceived += OnRawFrame;
        parent.TaggedRawFrameReceived += OnTaggedRawFrame;
        parent.BandChanged += OnBandChanged;
        FollowKs2();
    }

    private static float[][] NewRows()
    {
        var rows = new float[RowCount][];
        for (var i = 0; i < RowCount; i++)
        {
            rows[i] = new float[RowBins];
            Array.Fill(rows[i], SilenceDb);
        }
        return rows;
    }

    // ---- band guides ----

    /// <summary>KS1 band guides: the board's band live; on a replay page, the band it is given
    /// (the recording's).</summary>
    public int BandLowHz
    {
        get => bandLowHz;
        set { if (Set(ref bandLowHz, value)) RaiseUpdated(); }
    }

    public int BandHighHz
    {
        get => bandHighHz;
        set { if (Set(ref bandHighHz, value)) RaiseUpdated(); }
    }

    public int BandLowHzKs2 => parent.Channels.Ks2.BandLowHz;
    public int BandHighHzKs2 => parent.Channels.Ks2.BandHighHz;

    private void OnBandChanged(int low, int high)
    {
        Dispatcher.UIThread.Post(() =>
        {
            BandLowHz = low;
            BandHighHz = high;
        });
    }

    // ---- intensity ----

    /// <summary>0..100: higher lowers the colour window, so weaker signal shows brighter.</summary>
    public double Intensity
    {
        get => intensity;
        set
        {
            var v = Math.Round(Math.Clamp(value, 0, 100));
            if (!Set(ref intensity, v)) return;
            Raise(nameof(IntensityLabel));
            Raise(nameof(CeilDb));
            Raise(nameof(FloorDb));
            RaiseUpdated();
        }
    }

    public string IntensityLabel => $"{intensity:0}%";

    /// <summary>dB mapped to the hottest colour: 0 dB at intensity 0, −60 dB at 100.</summary>
    public double CeilDb => -0.6 * intensity;
    /// <summary>dB mapped to the darkest colour.</summary>
    public double FloorDb => CeilDb - ColourSpanDb;

    // ---- rows ----

    private void OnRawFrame(RawFrame f)
    {
        if (f.Samples.Length != SpectrumEngine.FftSize) return;
        var mag = engine.Process(f.Samples);
        lock (RowsLock)
        {
            WriteRow(RowsBuffer, Head, mag);
            Head = (Head + 1) % RowCount;
        }
        PostUpdated();
    }

    private void OnTaggedRawFrame(byte channel, RawFrame f)
    {
        if (channel != 2 || f.Samples.Length != SpectrumEngine.FftSize) return;
        var mag = engineKs2.Process(f.Samples);
        lock (RowsLock)
        {
            WriteRow(RowsBufferKs2, HeadKs2, mag);
            HeadKs2 = (HeadKs2 + 1) % RowCount;
        }
        PostUpdated();
    }

    /// <summary>Copies into the ring's own row (sources reuse their buffers); a short row is
    /// padded with silence.</summary>
    private static void WriteRow(float[][] rows, int at, float[] src)
    {
        var n = Math.Min(src.Length, RowBins);
        Array.Copy(src, rows[at], n);
        if (n < RowBins) Array.Fill(rows[at], SilenceDb, n, RowBins - n);
    }


    /// <summary>One dB row from the recording becomes the newest KS1 row.</summary>
    public void PushReplayRow(float[] dbRow)
    {
        lock (RowsLock)
        {
            WriteRow(RowsBuffer, Head, dbRow);
            Head = (Head + 1) % RowCount;
        }
        RaiseUpdated();
    }

    /// <summary>Back to an empty history (after a seek reset, before its prefill).</summary>
    public void ClearReplay()
    {
        lock (RowsLock)
        {
            foreach (var row in RowsBuffer) Array.Fill(row, SilenceDb);
            Head = 0;
        }
        RaiseUpdated();
    }

    public void Dispose()
    {
        if (replay) return;
        parent.RawFrameReceived -= OnRawFrame;
        parent.TaggedRawFrameReceived -= OnTaggedRawFrame;
        parent.BandChanged -= OnBandChanged;
        StopFollowingKs2();
    }
}
