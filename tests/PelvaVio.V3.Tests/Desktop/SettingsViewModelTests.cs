using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using PelvaVio.Stubs.BoardSim;
using PelvaVio.V3.Desktop.Controls;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Transport;
using Xunit;

namespace PelvaVio.V3.Tests.Desktop;

/// <summary>The Settings tab against the board stand-in on its pseudo-terminal: edits go out as the
/// board's set- verbs, and what the tab shows is what the board echoes.</summary>
public class SettingsViewModelTests
{
    /// <summary>Lets the UI loop run (posts, the flush timer) until <paramref name="done"/> holds.</summary>
    private static async Task Until(Func<bool> done, int ms = 5000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !done();)
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(20);
            Dispatcher.UIThread.RunJobs();
        }
    }

    private static SettingsViewModel Open(MainWindowViewModel main, BoardHost? host)
    {
        if (host is not null)
        {
            main.ConnectToPort(new UsbDeviceEndpoint(host.PortName, true, false));
            Assert.True(main.IsConnected);
        }
        main.SelectedNavItem = main.NavItems.First(n => n.Title == "Settings");
        return Assert.IsType<SettingsViewModel>(main.ActiveTabContent);
    }

    [AvaloniaFact]
    public async Task Each_control_changes_the_boards_setting_and_the_tab_shows_the_boards_echo()
    {
        var board = new SimBoard();
        board.MarkLicensed();
        using var host = new BoardHost(board);
        using var main = new MainWindowViewModel();
        var vm = Open(main, host);
        var (ks1, ks2) = (board.Channels[0], board.Channels[1]);

        // The board's own threshold (12) replaces the registry's default (15) once it answers.
        await Until(() => vm.Threshold == 12 && vm.Ks2SettingsVisible);

        vm.BandLow = 4500;
        vm.BandHigh = 9000;
        vm.Threshold = 22;
        vm.Refractory = 80;
        vm.Gain = 2.5;
        vm.HeadphoneEnabled = true;
        await Until(() => ks1.BandLowHz == 4500 && ks1.BandHighHz == 9000 && ks1.KnockThreshold == 22f
            && ks1.RefractoryMs == 80 && ks1.DigitalGain == 2.5f && board.Headphone);
        await Until(() => vm.HeadphoneEnabled && vm.StatusText.StartsWith("Applied"));
        Assert.Equal("22.0", vm.ThresholdLabel);

        // KS2's controls follow its enable on the board.
        vm.Ks2Enabled = false;
        await Until(() => !ks2.Enabled && !vm.Ks2SettingsVisible);
        vm.Ks2Enabled = true;
        await Until(() => ks2.Enabled && vm.Ks2SettingsVisible);
        vm.Ks2BandHigh = 7600;
        vm.Ks2BandLow = 6400;
        vm.Ks2Threshold = 30;
        vm.Ks2Refractory = 120;
        vm.Ks2Gain = 3;
        await Until(() => ks2.BandLowHz == 6400 && ks2.BandHighHz == 7600 && ks2.KnockThreshold == 30f
            && ks2.RefractoryMs == 120 && ks2.DigitalGain == 3f);

        // A value the board refuses (its gain stops at 16) goes back to the board's value.
        vm.Gain = 40;
        await Until(() => vm.StatusText.Contains("rejected set-gain"));
        await Until(() => vm.Gain == 2.5);
        Assert.Equal(2.5f, ks1.DigitalGain);

        vm.SaveToDeviceCommand.Execute(null);
        await Until(() => vm.StatusText == "Saved to the board's flash.");
    }

    [AvaloniaFact]
    public async Task An_unlicensed_board_keeps_its_values_and_the_tab_shows_them_again()
    {
        var board = new SimBoard();
        using var host = new BoardHost(board);
        using var main = new MainWindowViewModel();
        var vm = Open(main, host);
        await Until(() => vm.Threshold == 12);

        vm.Threshold = 40;
        vm.HeadphoneEnabled = true;
        await Until(() => vm.StatusText.StartsWith("Unlicensed"));
        await Until(() => vm.Threshold == 12);
        Assert.False(vm.HeadphoneEnabled);
        vm.SaveToDeviceCommand.Execute(null);
        Assert.StartsWith("Unlicensed", vm.StatusText);
        Assert.Equal(12f, board.Channels[0].KnockThreshold);
        Assert.False(board.Headphone);
    }

    [AvaloniaTheory]
    [InlineData(86)]
    [InlineData(100)]
    public void The_bore_gives_a_band_around_its_knock_frequency(int boreMm)
    {
        using var main = new MainWindowViewModel();
        var vm = Open(main, null);
        // Draper: f = 1.8412 · c / (π · B), c ≈ 900 m/s — 6.13 kHz at 86 mm, 5.27 kHz at 100 mm.
        double knockHz = 1.8412 * 900 / (Math.PI * boreMm / 1000.0);

        vm.BoreMm = boreMm;
        vm.AutoBandCommand.Execute(null);

        Assert.InRange(knockHz, vm.BandLow, vm.BandHigh);
        Assert.InRange(vm.BandHigh - vm.BandLow, 0.1 * knockHz, 0.4 * knockHz);
        Assert.Equal("FROM BORE", vm.BandSourceText);
        // The band the next connect pushes is the bore's.
        Assert.Equal((int)vm.BandLow, main.BandLowHz);
        vm.BandLow += 100;
        Assert.Equal("MANUAL", vm.BandSourceText);
    }

    [AvaloniaFact]
    public void A_slider_that_turns_logarithmic_keeps_its_value()
    {
        var slider = new NudgeSliderControl { Minimum = 1, Maximum = 1000, Value = 15 };
        var window = new Window { Content = slider };
        window.Show();
        slider.IsLogarithmic = true;
        Assert.Equal(15, slider.Value, 6);
        window.Close();
    }
}
