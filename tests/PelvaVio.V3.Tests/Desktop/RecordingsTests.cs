/*
 * Exercises recording and replay end to end. The first test connects to a SimBoard, toggles
 * RecordCommand around at least two detection events, and then, in LogView, lists, imports and
 * opens the recordings. The second writes a small log directly with SpectrumLogRecorder, reads it
 * back with KdLogReader and checks the replay's step, seek, speed and play commands against what
 * the log holds. Each test points XDG_DATA_HOME at a fresh temporary directory and restores and
 * deletes it in Dispose. That process-wide variable is why the collection runs without
 * parallelism.
 */
using Avalonia.Headless.XUnit;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol;
using PelvaVio.V3.Protocol.KdLog;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>Runs alone: it points the process's XDG_DATA_HOME elsewhere while it runs.</summary>
[CollectionDefinition(nameof(RecordingsTests), DisableParallelization = true)]
public sealed class RecordingsCollection;

/// <summary>Start Log / Stop Log, the LogView list and the replay of a recording.</summary>
[Collection(nameof(RecordingsTests))]
public sealed class RecordingsTests : IDisposable
{
    // RecordingsDir lives under LocalApplicationData, which follows XDG_DATA_HOME here.
    private readonly string? savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own directory and starts with an
    /// empty RecordingsDir.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("kdlog-home-").FullName;

    public RecordingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
        // The recursive delete also removes every recording the test wrote.
        Directory.Delete(home, true);
    }

    /// <summary>Awaits, so the dispatcher runs its timers meanwhile.</summary>
    private static async Task WaitFor(Func<bool> until, int maxMs = 3000)
    {
        // Unlike Until in the live-view tests, this loop does not call RunJobs itself; it relies
        // on the await alone. The default limit is 3 s.
        var end = DateTime.UtcNow.AddMilliseconds(maxMs);
        while (!until())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// 150 full cycles over 1024 samples, used as both KS1 and KS2 raw audio in the replay test.
    /// </summary>
    private static readonly short[] Tone = Enumerable.Range(0, 1024)
        .Select(i => (short)(12000 * Math.Sin(2 * Math.PI * 150 * i / 1024.0))).ToArray();

    [AvaloniaFact]
    public async Task Start_Log_records_the_board_LogView_lists_it_skipping_a_corrupt_file_and_opens_it()
    {
        var board = new SimBoard("REC00001");
        board.MarkLicensed();
        using var host = new BoardHost(board);
        using var main = new MainWindowViewModel();
        main.ConnectToPort(new UsbDeviceEndpoint(host.PortName, true, false));
        // Waiting for the board's threshold of 12 means the header written at record start can be
        // checked for 12.
        await WaitFor(() => main.RecordCommand.CanExecute(null) && main.KnockThresholdRatio == 12f);

        main.RecordCommand.Execute(null);
        // The baseline count makes the wait count only events that arrive after recording starts.
        int startEvents = int.Parse(main.Readout.EventCount);
        await WaitFor(() => int.Parse(main.Readout.EventCount) >= startEvents + 2, 8000);
        // The expected status is a record dot, an elapsed time under 10 s and a nonzero size in
        // KB, with optional thousands separators.
        Assert.Matches(@"^● REC 00:0\d · [1-9][\d,]* KB$", main.RecStatusText);
        // Executing the same command a second time stops the recording.
        main.RecordCommand.Execute(null);
        Assert.False(main.IsRecording);

        // A file with the log extension whose content is not a log. The list must skip it, leaving
        // only the real recording.
        File.WriteAllText(Path.Combine(MainWindowViewModel.RecordingsDir, "broken.kdlog"), "not a log");
        main.SelectedNavItem = main.NavItems.First(n => n.Title == "LogView");
        var list = Assert.IsType<RecordingsViewModel>(main.ActiveTabContent);
        var item = Assert.Single(list.Recordings);
        var header = KdLogReader.ReadHeader(item.Path);
        Assert.True(header.EventCount >= 2);
        Assert.Equal($"{header.EventCount} events", item.EventsLabel);
        Assert.Equal(("REC00001", 12f, 44113u), (header.Serial, header.Threshold, header.SampleRateHz));

        // Import copies a valid log under a fresh name and refuses a corrupt one.
        list.ImportFiles(new[] { item.Path, Path.Combine(MainWindowViewModel.RecordingsDir, "broken.kdlog") });
        Assert.Equal(2, list.Recordings.Count);
        Assert.Equal("Imported 1 log. (1 skipped)", main.StatusLine);

        list.OpenCommand.Execute(item);
        var replay = Assert.IsType<ReplayViewModel>(main.ActiveTabContent);
        Assert.Equal((int)header.EventCount, replay.Events.Count);
        Assert.True(replay.HasAudio);
        replay.BackCommand.Execute(null);
        Assert.IsType<RecordingsViewModel>(main.ActiveTabContent);
    }

    [AvaloniaFact]
    public async Task Replay_steps_seeks_and_plays_a_recording_and_lists_its_knocks()
    {
        using var main = new MainWindowViewModel();
        var path = Path.Combine(home, "small.kdlog");
        var rec = new SpectrumLogRecorder(path, "SIM1", "1.0.0", 44113, 3.5f, 5000, 8000);
        var row = Enumerable.Repeat(-60f, 512).ToArray();
        for (int k = 0; k < 5; k++)
        {
            // Record k carries 6000+k Hz and a value of k+1 that the replay shows as the ratio.
            // k=1 and k=3 set the knock flag, and (k+1)/2 gives knock counts 0,1,1,2,2.
            rec.OnKs1Stats(new DetectionFrame(0, 44113, -20, 6000 + k, 0, 0, k + 1, k is 1 or 3, (uint)(k + 1) / 2, k + 1, 0));
            rec.OnKs1Spectrum(row, 0);
            rec.OnKs1Raw(Tone, 0);
            rec.OnKs2Raw(Tone, 0);
            // 40 ms between records spreads their relative times, so steps and seeks land on
            // distinct records.
            Thread.Sleep(40);
        }
        rec.Stop();
        var log = KdLogReader.Read(path);
        var knocks = log.Records.OfType<KdStatsRecord>().Where(s => s.KnockFlag).ToList();
        var rows = log.Records.OfType<KdSpectrumRecord>().ToList();

        using var vm = new ReplayViewModel(main, path);
        Assert.Equal(knocks.Select(s => (double)s.TRelMs), vm.Events.Select(e => e.TRelMs));
        // Only stats with the knock flag become events, hence 6001 and 6003 Hz.
        Assert.Equal(new[] { "6001 Hz", "6003 Hz" }, vm.Events.Select(e => e.FreqLabel));
        Assert.Equal((int)log.Header.EventCount, vm.Events.Count);
        Assert.True(vm.HasAudio && vm.HasMultipleChannels);

        // One step shows the first row and the stats before it; the next reaches the first knock.
        vm.StepCommand.Execute(null);
        Assert.Equal("1.00", vm.Stats.RatioText);
        vm.StepCommand.Execute(null);
        Assert.Equal(("2.00", "KNOCK", 1), (vm.Stats.RatioText, vm.Stats.StateText, vm.Stats.KnockCount));
        // The second step lands on the second spectrum row, whose time follows the k=1 stats
        // record.
        Assert.Equal(rows[1].TRelMs / 1000.0, vm.PositionSeconds, 3);

        // Clicking the second knock seeks to it; the slider back to 0 counts no knock yet.
        vm.SeekEventCommand.Execute(vm.Events[1]);
        Assert.Equal(knocks[1].TRelMs / 1000.0, vm.PositionSeconds, 3);
        // Seeking to the second knock applies stats up to k=3: ratio 4.00 and two knocks.
        Assert.Equal(("4.00", 2), (vm.Stats.RatioText, vm.Stats.KnockCount));
        vm.PositionSeconds = 0;
        // Position 0 lies before every stats record, so the state falls back to idle with no
        // knocks.
        Assert.Equal((0, "idle"), (vm.Stats.KnockCount, vm.Stats.StateText));

        vm.CycleSpeedCommand.Execute(null);
        vm.CycleSpeedCommand.Execute(null);
        Assert.Equal("4×", vm.SpeedLabel);
        vm.ShowSpectrumCommand.Execute(null);
        var spectrum = Assert.IsType<SpectrumViewModel>(vm.CurrentPage);
        vm.PlayPauseCommand.Execute(null);
        Assert.Equal("⏸", vm.PlayPauseGlyph);
        // Playback runs on the dispatcher to the end, where the glyph returns to play and the
        // position equals the duration.
        await WaitFor(() => vm.PlayPauseGlyph == "▶");
        Assert.Equal(vm.DurationSeconds, vm.PositionSeconds, 3);
        // At the end the last record (k=4) is shown: ratio 5.00 with two knocks.
        Assert.Equal(("5.00", 2), (vm.Stats.RatioText, vm.Stats.KnockCount));
        // Every recorded row is -60, so the replayed spectrum must show -60 within 0.3.
        Assert.Equal(-60f, spectrum.LatestSpectrum![10], 0.3f);
    }
}
