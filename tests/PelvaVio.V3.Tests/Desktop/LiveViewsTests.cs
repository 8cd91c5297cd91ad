/*
 * Drives MainWindowViewModel the way a remote watch does, then checks the Spectrum, Waterfall,
 * Scope and Level views and the KS2 raw-stream hold. Watch starts a remote watch and records each
 * outgoing command as an ASCII string with its newline trimmed; it then feeds one DETECTION frame
 * so the engine runs at Rate. Frame and Raw build wire frames for FeedRemoteBytes: sync bytes,
 * type, little-endian length, payload and a CRC-16. Show switches the nav tab and returns the
 * active view model, and Until pumps the UI dispatcher between polls. Tone puts a sine exactly on
 * one FFT bin, so ArgMax of a spectrum names that bin.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.V3.Core;
using PelvaVio.V3.Desktop.Controls;
using PelvaVio.V3.Desktop.Services;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>Live Spectrum / Waterfall / Scope pages fed the way a remote watch feeds them: wire
/// frames into <see cref="MainWindowViewModel.FeedRemoteBytes"/>, commands out through
/// <see cref="MainWindowViewModel.RemoteCommandSink"/>.</summary>
public class LiveViewsTests
{
    /// <summary>
    /// Sample rate written into each DETECTION frame here. Nyquist is Rate/2, about 22056 Hz, which
    /// is above the 22000 Hz high edge the drag test expects to be sent.
    /// </summary>
    private const uint Rate = 44113;

    private static MainWindowViewModel Watch(List<string> sent)
    {
        var main = new MainWindowViewModel();
        main.RemoteCommandSink = b => sent.Add(Encoding.ASCII.GetString(b).TrimEnd('\n'));
        main.StartRemoteWatch(new RemoteHello("sensor", "1.0.0", "SIM1", false, 5000, 8000, 15f, 15f));
        // A DETECTION frame sets the engine's sample rate, as the board's first frame does.
        var det = new byte[V3FrameParser.DetectionPayloadLength];
        // Offset 2 of the DETECTION payload holds the sample rate as a little-endian uint32; every
        // other byte stays zero.
        BinaryPrimitives.WriteUInt32LittleEndian(det.AsSpan(2), Rate);
        main.FeedRemoteBytes(Frame(V3FrameParser.TypeDetection, det));
        return main;
    }

    /// <summary>Lets the UI loop run (posts, timers) until <paramref name="done"/> holds.</summary>
    private static async Task Until(Func<bool> done, int ms = 5000)
    {
        // The condition is checked before each wait, so one that already holds returns at once.
        // Otherwise each pass sleeps 20 ms, runs the queued dispatcher jobs and fails once ms have
        // passed.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done();)
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>
    /// Selecting the nav item makes the main view model build that tab's content; IsType fails the
    /// test if the tab holds any other type.
    /// </summary>
    private static T Show<T>(MainWindowViewModel main, string tab)
    {
        main.SelectedNavItem = main.NavItems.First(n => n.Title == tab);
        return Assert.IsType<T>(main.ActiveTabContent);
    }

    private static byte[] Frame(byte type, byte[] payload)
    {
        // Layout is 2 sync bytes, type, 2-byte length, payload, then 2-byte CRC. A 6-byte payload,
        // for example, gives a 13-byte frame.
        var f = new byte[5 + payload.Length + 2];
        f[0] = V3FrameParser.Sync0; f[1] = V3FrameParser.Sync1; f[2] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(3), (ushort)payload.Length);
        payload.CopyTo(f, 5);
        // The CRC covers type, length and payload (from offset 2, 3 + payload length bytes) but
        // not the sync bytes. It is stored little-endian right after the payload.
        BinaryPrimitives.WriteUInt16LittleEndian(f.AsSpan(5 + payload.Length),
            V3FrameParser.Crc16(f.AsSpan(2, 3 + payload.Length)));
        return f;
    }

    private static byte[] Raw(ReadOnlySpan<short> samples, ushort seq = 0)
    {
        // RAW payload is a 16-bit sequence number, four bytes left zero, then each sample as a
        // little-endian int16. For example, 1024 samples make a 2054-byte payload.
        var p = new byte[6 + 2 * samples.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p, seq);
        for (int i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(6 + 2 * i), samples[i]);
        return Frame(V3FrameParser.TypeRaw, p);
    }

    /// <summary>A tone that lands exactly on FFT bin <paramref name="bin"/>.</summary>
    private static short[] Tone(int bin) => Enumerable.Range(0, 1024)
        .Select(i => (short)(12000 * Math.Sin(2 * Math.PI * bin * i / 1024.0))).ToArray();

    /// <summary>
    /// Array.IndexOf returns the first index holding the maximum, so ties resolve to the lowest
    /// bin.
    /// </summary>
    private static int ArgMax(float[] v) => Array.IndexOf(v, v.Max());

    [AvaloniaFact]
    public async Task Spectrum_ToneLandsOnItsBin_AndDraggingTheHighHandleToNyquistSendsAClampedBand()
    {
        var sent = new List<string>();
        using var main = Watch(sent);
        var vm = Show<SpectrumViewModel>(main, "Spectrum");
        var window = new Window { Width = 800, Height = 500, Content = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // A tone with a whole number of cycles in 1024 samples has no leakage, so both the live
        // spectrum and the peak hold peak at bin 150.
        main.FeedRemoteBytes(Raw(Tone(150)));
        Assert.Equal(150, ArgMax(vm.LatestSpectrum!));
        Assert.Equal(150, ArgMax(vm.PeakHoldValues!));

        // Grab the 8 kHz handle of the shown KS1 plot and drag it to the right edge (Nyquist).
        var plot = window.GetVisualDescendants().OfType<SpectrumPlot>().Single(p => p.IsEffectivelyVisible);
        // The frequency axis is taken to run from 0 Hz at x=46 to Nyquist at Width-14. With Rate
        // 44113, 8000 Hz sits 8000/22056.5 ≈ 0.363 of w to the right of the left margin.
        double w = plot.Bounds.Width - 46 - 14, nyquist = SpectrumEngine.CurrentSampleRateHz / 2;
        var grab = plot.TranslatePoint(new Point(46 + 8000 / nyquist * w, plot.Bounds.Height / 2), window)!.Value;
        // Releasing two pixels short of the right edge asks for a high edge past Nyquist. The view
        // model clamps that to BandConstraint.MaxHighHz, and the low edge stays at 5000.
        var past = plot.TranslatePoint(new Point(plot.Bounds.Width - 2, plot.Bounds.Height / 2), window)!.Value;
        window.MouseDown(grab, MouseButton.Left);
        window.MouseMove(past);
        window.MouseUp(past, MouseButton.Left);
        Assert.Equal((5000, BandConstraint.MaxHighHz), (vm.BandLowHz, vm.BandHighHz));

        // The drag goes to the board on the next flush tick.
        await Until(() => sent.Any(s => s.StartsWith("set-band")));
        // When the first set-band line appears, it is the only one sent and it already carries the
        // clamped 22000.
        Assert.Equal(new[] { "set-band 5000 22000" }, sent.Where(s => s.StartsWith("set-band")));
        // After the send, the main view model's band matches the values that went to the board.
        Assert.Equal((5000, 22000), (main.BandLowHz, main.BandHighHz));
        window.Close();
    }

    [AvaloniaFact]
    public void Spectrum_PeakMarkerIsLeftOutOfAViewThatMissesIt_AndANarrowPlotStillDrawsIt()
    {
        var sent = new List<string>();
        using var main = Watch(sent);
        var vm = Show<SpectrumViewModel>(main, "Spectrum");
        // A second DETECTION frame, this one with 20000f at offset 10, which the test treats as a
        // peak at 20 kHz outside the band.
        var det = new byte[V3FrameParser.DetectionPayloadLength];
        BinaryPrimitives.WriteUInt32LittleEndian(det.AsSpan(2), Rate);
        BinaryPrimitives.WriteSingleLittleEndian(det.AsSpan(10), 20000f);
        main.FeedRemoteBytes(Frame(V3FrameParser.TypeDetection, det));
        var plot = new SpectrumPlot { DataContext = vm };
        var window = new Window { Width = 800, Height = 300, Content = plot };
        window.Show();

        // The marker of a peak outside the band is a line in the off-white out-of-band pen.
        int Markers()
        {
            Dispatcher.UIThread.RunJobs();
            var drawing = new DrawingGroup();
            // Rendering into a DrawingGroup exposes the drawn geometry, so markers can be counted
            // by the colour of their pen.
            using (var ctx = drawing.Open()) plot.Render(ctx);
            return drawing.Children.OfType<GeometryDrawing>()
                .Count(d => d.Pen?.Brush is ISolidColorBrush { Color: var c } && c == Color.FromRgb(245, 247, 250));
        }
        Assert.Equal(1, Markers());
        plot.ZoomIn();                       // about 3.2 .. 18.9 kHz
        // 20 kHz lies above the zoomed range, so no marker line is drawn.
        Assert.Equal(0, Markers());
        plot.ResetView();
        window.Width = 100;                  // a plot narrower than the "20000 Hz" label
        // Even when the frequency label cannot fit, the marker line itself still has to be drawn.
        Assert.Equal(1, Markers());
        window.Close();
    }

    [AvaloniaFact]
    public void Scope_FilterOffShowsTheRawMix_FilterOnShowsWhatScopeBandPassMakesOfIt()
    {
        var sent = new List<string>();
        using var main = Watch(sent);
        using var vm = Show<ScopeViewModel>(main, "Scope");
        // WindowSamples samples at Rate: a 50 Hz component at amplitude 9000 plus a 5 kHz
        // component at 3000.
        var mix = Enumerable.Range(0, ScopeViewModel.WindowSamples).Select(i =>
            (short)(9000 * Math.Sin(2 * Math.PI * 50 * i / Rate) + 3000 * Math.Sin(2 * Math.PI * 5000 * i / Rate))).ToArray();
        short[] Feed()
        {
            // Feeds the mix as 1024-sample RAW frames, so WindowSamples must be a multiple of 1024
            // or AsSpan throws. It then unrolls the ring: samples from WriteIndex to the end are
            // the oldest, followed by those before it.
            for (int k = 0; k < mix.Length; k += 1024) main.FeedRemoteBytes(Raw(mix.AsSpan(k, 1024)));
            // Reading under SamplesLock takes Samples and WriteIndex as one consistent pair.
            lock (vm.SamplesLock)
                return vm.Samples[vm.WriteIndex..].Concat(vm.Samples[..vm.WriteIndex]).ToArray();
        }

        // With the filter off, one full window overwrites the whole ring, so the trace equals the
        // input sample for sample.
        Assert.Equal(mix, Feed());

        vm.ScopeFilterEnabled = true;
        var expected = new short[mix.Length];
        // The expected trace comes from a fresh ScopeBandPass over the same input and rate. To
        // match it, the view's filter must also start from a fresh state on the second feed.
        new ScopeBandPass().Process(mix, expected, (int)Rate);
        var trace = Feed();
        Assert.Equal(expected, trace);
        // The 50 Hz hum is gone: what is left swings about as far as the 5 kHz part alone.
        Assert.InRange(trace[2048..].Max(s => Math.Abs((int)s)), 2000, 4000);
    }

    [AvaloniaFact]
    public void Waterfall_NewestRowSitsJustBeforeTheHead_AlsoAfterTheRingWraps()
    {
        var sent = new List<string>();
        using var main = Watch(sent);
        using var vm = Show<WaterfallViewModel>(main, "Waterfall");

        // Two frames more than RowCount force the ring to wrap, overwriting its two oldest rows.
        int frames = WaterfallViewModel.RowCount + 2;
        // Frame i carries a tone on bin 20+i, so each row's peak bin tells which frame wrote it.
        for (int i = 0; i < frames; i++) main.FeedRemoteBytes(Raw(Tone(20 + i), (ushort)i));

        // Head is the next slot to be written, so after RowCount+2 rows it is 2.
        Assert.Equal(frames % WaterfallViewModel.RowCount, vm.Head);
        // Adding RowCount keeps the index non-negative when Head - back drops below zero. For
        // example, Head 2 with back 3 gives slot RowCount-1.
        float[] Row(int back) => vm.RowsBuffer[(vm.Head - back + WaterfallViewModel.RowCount) % WaterfallViewModel.RowCount];
        Assert.Equal(20 + frames - 1, ArgMax(Row(1)));                           // newest
        Assert.Equal(20 + frames - 2, ArgMax(Row(2)));
        // Frames 0 and 1 were overwritten, so the oldest row kept is frame 2, with its peak at bin
        // 22.
        Assert.Equal(20 + frames - WaterfallViewModel.RowCount, ArgMax(Row(WaterfallViewModel.RowCount))); // oldest kept
    }

    [AvaloniaFact]
    public async Task Ks2Trace_HoldsTheBoardsKs2RawStreamWhileShown_AndLetsItGoWhenLeft()
    {
        // This test connects to a SimBoard through BoardHost's port rather than a remote watch, so
        // raw-stream commands reach the board itself.
        var board = new SimBoard("VIEWS001");
        board.MarkLicensed();
        using var host = new BoardHost(board);
        using var main = new MainWindowViewModel();
        main.ConnectToPort(new UsbDeviceEndpoint(host.PortName, true, false));
        await Until(() => main.Ks2Active);                 // the board reports ch2.enabled=1
        // KS2 is enabled, but its raw stream stays off until a view asks for it.
        Assert.False(board.Channels[1].RawOn);

        var scope = Show<ScopeViewModel>(main, "Scope");
        Assert.True(scope.IsDualChannel);
        // Showing the dual-channel Scope turns KS2 raw on at the board and delivers its data to
        // the view.
        await Until(() => board.Channels[1].RawOn && scope.HasDataKs2);

        // Switching to Level releases the hold, and the board turns KS2 raw off again.
        Show<LevelViewModel>(main, "Level");
        await Until(() => !board.Channels[1].RawOn);
        main.DisconnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public void Level_GaugeTakenOffTheScreenIsLetGo()
    {
        var panel = new StackPanel();
        var window = new Window { Content = panel };
        window.Show();
        var gauge = AddGauge(panel);
        panel.Children.Clear();
        Dispatcher.UIThread.RunJobs();
        // Collecting twice around the finalizer wait also reclaims objects that finalizers
        // released. If the gauge is still alive, something outside the visual tree still
        // references it.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        Assert.False(gauge.IsAlive);
        window.Close();
    }

    /// <summary>
    /// NoInlining keeps the only strong reference to the gauge in this frame, which has returned
    /// before the test collects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference AddGauge(Panel panel)
    {
        var gauge = new ThresholdGaugeControl { Width = 300, Height = 80 };
        panel.Children.Add(gauge);
        Dispatcher.UIThread.RunJobs();
        return new WeakReference(gauge);
    }
}
