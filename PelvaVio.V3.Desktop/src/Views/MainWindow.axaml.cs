/*
 * Connects the window to its view model's events. When the DataContext changes, handlers move from
 * the previous view model to the new one. Knock pulses from the two readouts are posted to the UI
 * thread to pulse the matching LED strip, and an app-update event opens a modal update dialog. The
 * launch update check starts only on the first Opened event.
 */
using Avalonia.Controls;
using PelvaVio.V3.Desktop.Controls;
using PelvaVio.V3.Desktop.ViewModels;
using PelvaVio.V3.Protocol.FwUpdate;
using System;

namespace PelvaVio.V3.Desktop.Views;

public partial class MainWindow : Window
{
    private MainWindowViewModel? vm;
    /// <summary>
    /// Set on the first Opened event so later Opened events skip the launch update check.
    /// </summary>
    private bool launchCheckStarted = false;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChangedHandler;
        Opened += OnOpened;
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (launchCheckStarted) return;
        launchCheckStarted = true;
        vm?.StartLaunchUpdateCheck();
    }

    private async void OnAppUpdateAvailable(AppUpdateManifest manifest)
    {
        var win = new UpdateWindow
        {
            DataContext = new UpdateWindowViewModel(manifest),
        };
        // Any exception from the dialog is discarded, so it does not escape this async void
        // handler.
        try { await win.ShowDialog(this); } catch { }
    }

    private void OnDataContextChangedHandler(object? sender, EventArgs e)
    {
        // Detaching from the old view model first keeps handlers from stacking when the
        // DataContext is replaced.
        if (vm is not null)
        {
            vm.Readout.KnockPulse -= OnKs1Pulse;
            vm.Ks2Readout.KnockPulse -= OnKs2Pulse;
            vm.AppUpdateAvailable -= OnAppUpdateAvailable;
        }
        vm = DataContext as MainWindowViewModel;
        if (vm is not null)
        {
            vm.Readout.KnockPulse += OnKs1Pulse;
            vm.Ks2Readout.KnockPulse += OnKs2Pulse;
            vm.AppUpdateAvailable += OnAppUpdateAvailable;
        }
    }

    private void OnKs1Pulse(double intensity)
    {
        // Posting to the UI thread lets the pulse event be raised from any thread; if no strip
        // with that name is found, the pulse is dropped.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<LedStripControl>("ks1Strip")?.Pulse(intensity);
        });
    }

    private void OnKs2Pulse(double intensity)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            this.FindControl<LedStripControl>("ks2Strip")?.Pulse(intensity);
        });
    }
}
