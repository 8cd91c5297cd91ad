/*
 * Shows update progress by following its data context: it subscribes to the view model's close and
 * install-ready events, closes itself on request, and on install-ready starts the installer with
 * silent flags and then ends the app. Launch failures go back to the view model instead.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PelvaVio.V3.Desktop.ViewModels;

namespace PelvaVio.V3.Desktop.Views;

public partial class UpdateWindow : Window
{
    private UpdateWindowViewModel? vm;

    public UpdateWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Detaches from the previous view model first, so a replaced data context no longer drives
    /// this window. A context of any other type leaves vm null.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (vm != null)
        {
            vm.CloseRequested -= OnCloseRequested;
            vm.InstallReady -= OnInstallReady;
        }
        vm = DataContext as UpdateWindowViewModel;
        if (vm != null)
        {
            vm.CloseRequested += OnCloseRequested;
            vm.InstallReady += OnInstallReady;
        }
    }

    private void OnCloseRequested()
    {
        Close();
    }

    private const string InstallerArgs = "/SILENT /SUPPRESSMSGBOXES /CLOSEAPPLICATIONS /NORESTART";

    /// <summary>
    /// The app shuts down only after Process.Start returns without throwing. If the launch fails,
    /// the app keeps running and only the view model is told.
    /// </summary>
    private void OnInstallReady(string installerPath)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = InstallerArgs,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            vm?.OnInstallLaunchFailed(ex.Message);
            return;
        }

        // Uses the desktop lifetime's Shutdown when one exists, otherwise exits the process with
        // code 0.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
            life.Shutdown();
        else
            Environment.Exit(0);
    }
}
