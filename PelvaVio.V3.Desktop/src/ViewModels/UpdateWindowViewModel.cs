using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using PelvaVio.V3.Desktop.Services;
using PelvaVio.V3.Protocol.FwUpdate;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// The launch-time "Software update" window: offers a newer build (Later / Update now), then
/// downloads and verifies its installer through <see cref="AppUpdateService"/> and hands the file
/// to the window to launch.
/// </summary>
public sealed class UpdateWindowViewModel : ViewModelBase
{
    private readonly AppUpdateManifest manifest;
    private readonly AppUpdateService service = new();

    public UpdateWindowViewModel(AppUpdateManifest manifest)
    {
        this.manifest = manifest;
        service.DownloadProgress += OnDownloadProgress;
        LaterCommand = new RelayCommand(_ => CloseRequested?.Invoke(), _ => !IsDownloading);
        UpdateNowCommand = new RelayCommand(_ => _ = UpdateNowAsync(), _ => !IsDownloading);
    }

    /// <summary>The window closes itself (Later).</summary>
    public event Action? CloseRequested;

    /// <summary>The installer was downloaded and verified; the argument is its local path.</summary>
    public event Action<string>? InstallReady;

    public ICommand LaterCommand { get; }
    public ICommand UpdateNowCommand { get; }

    public string Headline => $"Version {manifest.Latest} is available";

    public string Summary =>
        $"You are running {AppInfo.VersionDisplay}. The new build {manifest.Build}"
        + (manifest.SizeBytes <= 0 ? " is ready to download."
            : manifest.SizeBytes < 1024 * 1024 ? $" is a {Math.Ceiling(manifest.SizeBytes / 1024d):F0} KB download."
            : $" is a {manifest.SizeBytes / 1024d / 1024d:F1} MB download.");

    public string Notes => manifest.Notes;
    public bool HasNotes => !string.IsNullOrWhiteSpace(manifest.Notes);

    private bool downloading;
    public bool IsDownloading
    {
        get => downloading;
        private set
        {
            if (Set(ref downloading, value))
            {
                Raise(nameof(ShowActions));
                ((RelayCommand)LaterCommand).RaiseCanExecuteChanged();
                ((RelayCommand)UpdateNowCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Later / Update now show only while nothing is downloading.</summary>
    public bool ShowActions => !IsDownloading;

    private double progressPercent;
    public double ProgressPercent { get => progressPercent; private set => Set(ref progressPercent, value); }

    private string statusText = "";
    public string StatusText { get => statusText; private set => Set(ref statusText, value); }

    private bool hasError;
    public bool HasError { get => hasError; private set => Set(ref hasError, value); }

    private async Task UpdateNowAsync()
    {
        HasError = false;
        ProgressPercent = 0;
        StatusText = "Downloading…";
        IsDownloading = true;

        var result = await service.DownloadAsync(manifest, CancellationToken.None);
        switch (result)
        {
            case AppDownloadResult.Downloaded d:
                ProgressPercent = 100;
                StatusText = "Verified. Starting the installer…";
                InstallReady?.Invoke(d.FilePath);
                break;
            case AppDownloadResult.Failed f:
                IsDownloading = false;
                StatusText = "Download failed: " + f.Reason;
                HasError = true;
                break;
        }
    }

    /// <summary>The window could not start the installer: show why and offer the buttons again.</summary>
    public void OnInstallLaunchFailed(string reason)
    {
        IsDownloading = false;
        StatusText = "Could not start the installer: " + reason;
        HasError = true;
    }

    // Posted at the priority await continuations run at, so no report lands after the result.
    private void OnDownloadProgress(long done, long total)
        => Dispatcher.UIThread.Post(() =>
        {
            // An unknown total leaves the bar where it is.
            if (total <= 0) return;
            ProgressPercent = Math.Clamp(done * 100d / total, 0, 100);
            StatusText = $"Downloading… {done / 1024d / 1024d:F1} / {total / 1024d / 1024d:F1} MB";
        }, DispatcherPriority.Normal);
}
