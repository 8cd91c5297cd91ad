/*
 * Runs the firmware tab. A firmware check stores a manifest, and that manifest gates the Update
 * command. A flash then runs through FirmwareUpdateService, whose Progress events are posted to
 * the UI thread to drive the step list, percent, byte text and ETA; EndFlashUi turns the
 * FwFlashResult into a result card and then posts a session log. A separate path checks for a
 * newer desktop app, downloads its installer and launches it. All flows share one busy flag, and
 * the check, flash and app download share one cancellation source; each change to these is
 * followed by RaiseCommands so the command gates are evaluated again.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using PelvaVio.V3.Desktop.Services;
using PelvaVio.V3.Protocol.FwUpdate;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Firmware tab: check the release feed, then a guided step list + progress bar
/// while writing, with a success/failure card at the end.
/// </summary>
public sealed class FirmwareViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Shared status colours: Green for available or successful, Amber for locked, recovery or
    /// failed, and Gray for neutral text. They are static, so every instance uses the same brush
    /// objects.
    /// </summary>
    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(93, 202, 165));
    private static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(230, 196, 106));
    private static readonly IBrush Gray = new SolidColorBrush(Color.FromRgb(122, 130, 143));

    /// <summary>
    /// Supplies the connection state, firmware version, serial, hardware generation and license
    /// gate. Its PropertyChanged is subscribed in the constructor and removed in Dispose.
    /// </summary>
    private readonly MainWindowViewModel main;
    private readonly FirmwareUpdateService fwService;
    private readonly AppUpdateService appService;

    /// <summary>
    /// Non-null only while a firmware check, a flash or an app download runs, and set back to null
    /// when that operation ends. CancelCommand is enabled only while this is set and IsBusy is
    /// true. CheckAppAsync uses its own timeout source instead, so an app check cannot be cancelled
    /// from the UI.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Set only when a check returns Available. It is cleared at the start of every check and after
    /// a successful flash, and both CanUpdateFw and RunFlashAsync require it.
    /// </summary>
    private FwUpdateManifest? availableManifest;
    // Hardware generation captured at the start of a flash.
    private int? flashStartHw;
    /// <summary>
    /// Manifest from the last successful app check; DownloadAppAsync returns at once without it.
    /// </summary>
    private AppUpdateManifest? availableApp;
    /// <summary>
    /// Installer path from the last completed download; it alone gates OpenInstallerCommand and is
    /// cleared when a new download starts.
    /// </summary>
    private string? downloadedAppPath;
    /// <summary>
    /// Baseline for the ETA, taken at the first determinate Writing report. The rate is measured
    /// from this point, so bytes reported before it are not counted against the elapsed time.
    /// </summary>
    private DateTime writeStartUtc;
    private long writeStartBytes;
    /// <summary>
    /// False until UpdateEta records its baseline; BeginFlashUi clears it so each flash measures
    /// its own rate.
    /// </summary>
    private bool etaPrimed;

    // ---------------- Flash-session log ----------------
    // The board serial/firmware observed when the user starts an update, reported
    // together with the outcome once the flash ends.
    private string flashStartSerial = "—";
    /// <summary>
    /// The "—" placeholder marks an unknown value: UploadSessionLogAsync sends null for fromFw when
    /// the firmware is still "—", and sends nothing at all when the serial is "—".
    /// </summary>
    private string flashStartFw = "—";

    /// <summary>
    /// One client shared by all instances for session-log posts; the 10-second timeout bounds how
    /// long a post can stay pending.
    /// </summary>
    private static readonly HttpClient SessionLogHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    public FirmwareViewModel(MainWindowViewModel main)
    {
        this.main = main;
        fwService = new FirmwareUpdateService(main);
        appService = new AppUpdateService();

        // These three subscriptions are undone in Dispose. The two progress handlers post their
        // work to the UI dispatcher before they touch any bound property.
        fwService.Progress += OnFwProgress;
        appService.DownloadProgress += OnAppDownloadProgress;
        main.PropertyChanged += OnMainChanged;

        // ApplyFwProgress uses (int)p.Step as an index into this list, so these rows must keep the
        // order of the FwStep values.
        Steps = new ObservableCollection<FwStepItem>
        {
            new("Download firmware"),
            new("Enter update mode"),
            new("Write image"),
            new("Verify & restart"),
        };

        // Each async flow is started without being awaited. The CanExecute lambdas read live
        // state, but the buttons only change when RaiseCommands raises CanExecuteChanged.
        CheckFwCommand = new RelayCommand(_ => _ = CheckFwAsync(), _ => CanCheckFw);
        UpdateFwCommand = new RelayCommand(_ => _ = RunFlashAsync(), _ => CanUpdateFw);
        // One Cancel serves the firmware check, the flash and the app download, because all three
        // set cts.
        CancelCommand = new RelayCommand(_ => cts?.Cancel(), _ => IsBusy && cts is not null);
        DismissResultCommand = new RelayCommand(_ => DismissResult());
        CheckAppCommand = new RelayCommand(_ => _ = CheckAppAsync(), _ => !IsBusy);
        DownloadAppCommand = new RelayCommand(_ => _ = DownloadAppAsync(), _ => IsAppUpdateAvailable && !IsBusy);
        OpenInstallerCommand = new RelayCommand(_ => OpenInstaller(), _ => downloadedAppPath is not null);

        AppVersionDisplay = AppInfo.VersionDisplay;
        // Sets the status line from the current license, connection and bootloader state before
        // any check has run.
        SetFwStatusIdle();

        // Recovery hand-off: a flash was requested on open, so re-check the manifest
        // and go straight into Update.
        if (main.ConsumePendingRecovery())
        {
            // Auto-kick recovery once the manifest is available — no extra user tap.
            _ = AutoRecoverAsync();
        }
    }

    /// <summary>
    /// Runs a normal check and flashes only if that check produced a manifest and CanUpdateFw still
    /// holds, for example a bootloader is present with no live port. Otherwise the check's status
    /// text stays on screen and nothing is written.
    /// </summary>
    private async Task AutoRecoverAsync()
    {
        await CheckFwAsync();
        if (availableManifest is not null && CanUpdateFw)
            await RunFlashAsync();
    }

    // ---------------- Commands ----------------

    public ICommand CheckFwCommand { get; }
    public ICommand UpdateFwCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand DismissResultCommand { get; }
    public ICommand CheckAppCommand { get; }
    public ICommand DownloadAppCommand { get; }
    public ICommand OpenInstallerCommand { get; }

    public ObservableCollection<FwStepItem> Steps { get; }

    // ---------------- Busy state ----------------

    private bool busy;
    /// <summary>
    /// The setter raises IsIdle and refreshes every command gate only when Set reports a change, so
    /// assigning the same value again costs nothing.
    /// </summary>
    public bool IsBusy
    {
        get => busy;
        private set
        {
            if (Set(ref busy, value))
            {
                Raise(nameof(IsIdle));
                RaiseCommands();
            }
        }
    }
    public bool IsIdle => !busy;

    /// <summary>Mirrors the main window gate so view bindings react.</summary>
    public bool LicenseBlocks => main.LicenseGateBlocks;

    /// <summary>Whether a board is connected — drives the Firmware tab connection banner.</summary>
    public bool BoardConnected => main.IsConnected;

    /// <summary>Connected board's firmware, or a placeholder when disconnected.</summary>
    public string BoardVersion => main.IsConnected ? main.FirmwareVersion : "—";

    /// <summary>
    /// Checking needs neither a connection nor a bootloader; only a busy operation or the license
    /// gate blocks it.
    /// </summary>
    private bool CanCheckFw => !IsBusy && !main.LicenseGateBlocks;

    /// <summary>
    /// Flash only needs a manifest for the detected generation — not a live port.
    /// A board left in the bootloader is not connected, but must still be able
    /// to re-flash.
    /// </summary>
    private bool CanUpdateFw => !IsBusy && availableManifest is not null && !main.LicenseGateBlocks
        && (main.IsConnected || FirmwareUpdateService.BootloaderPresent());

    // ---------------- Firmware check ----------------

    private string fwStatusText = "";
    public string FwStatusText { get => fwStatusText; private set => Set(ref fwStatusText, value); }

    private IBrush fwStatusBrush = Gray;
    public IBrush FwStatusBrush { get => fwStatusBrush; private set => Set(ref fwStatusBrush, value); }

    private bool updateAvailable;
    public bool IsUpdateAvailable
    {
        get => updateAvailable;
        private set
        {
            if (Set(ref updateAvailable, value))
                RaiseCommands();
        }
    }

    private string fwLatest = "";
    public string FwLatest { get => fwLatest; private set => Set(ref fwLatest, value); }

    private string fwNotes = "";
    public string FwNotes { get => fwNotes; private set => Set(ref fwNotes, value); }

    private string fwMeta = "";
    public string FwMeta { get => fwMeta; private set => Set(ref fwMeta, value); }

    /// <summary>
    /// The branches are tried in priority order: the license lock first, then a bootloader with no
    /// connection, then plain disconnected, then connected. For example, an unlicensed board shows
    /// the lock message whatever its connection state.
    /// </summary>
    private void SetFwStatusIdle()
    {
        if (main.LicenseGateBlocks)
        {
            FwStatusText = "Firmware update is locked on an unlicensed board.";
            FwStatusBrush = Amber;
        }
        else if (!main.IsConnected && FirmwareUpdateService.BootloaderPresent())
        {
            FwStatusText = "A board is in recovery mode. Check for firmware to re-flash it — no ST-Link needed.";
            FwStatusBrush = Amber;
        }
        else if (!main.IsConnected)
        {
            FwStatusText = "Connect a board, then check for a firmware update.";
            FwStatusBrush = Gray;
        }
        else
        {
            FwStatusText = $"Board firmware {main.FirmwareVersion}. Check for an update when ready.";
            FwStatusBrush = Gray;
        }
    }

    // ---------------- Flash progress ----------------

    private bool flashing;
    /// <summary>
    /// A change here also changes ProgressPanelVisible and the Update and Cancel gates, so both are
    /// raised.
    /// </summary>
    public bool IsFlashing
    {
        get => flashing;
        private set
        {
            if (Set(ref flashing, value))
            {
                Raise(nameof(ProgressPanelVisible));
                RaiseCommands();
            }
        }
    }

    private bool resultVisible;
    public bool ResultVisible
    {
        get => resultVisible;
        private set
        {
            if (Set(ref resultVisible, value))
                Raise(nameof(ProgressPanelVisible));
        }
    }

    /// <summary>
    /// The panel stays visible after writing ends for as long as the result card shows;
    /// DismissResult hides it.
    /// </summary>
    public bool ProgressPanelVisible => IsFlashing || ResultVisible;

    private int percent;
    /// <summary>
    /// PercentText is derived from percent, so it is raised together with Percent.
    /// </summary>
    public int Percent { get => percent; private set { if (Set(ref percent, value)) Raise(nameof(PercentText)); } }
    public string PercentText => $"{percent}%";

    private bool indeterminate;
    public bool ProgressIndeterminate { get => indeterminate; private set => Set(ref indeterminate, value); }

    private string progressMessage = "";
    public string ProgressMessage { get => progressMessage; private set => Set(ref progressMessage, value); }

    private string bytesText = "";
    public string BytesText { get => bytesText; private set => Set(ref bytesText, value); }

    private string etaText = "";
    public string EtaText { get => etaText; private set => Set(ref etaText, value); }

    private bool keepCableVisible;
    public bool KeepCableVisible { get => keepCableVisible; private set => Set(ref keepCableVisible, value); }

    private string resultTitle = "";
    public string ResultTitle { get => resultTitle; private set => Set(ref resultTitle, value); }

    private string resultDetail = "";
    public string ResultDetail { get => resultDetail; private set => Set(ref resultDetail, value); }

    private IBrush resultBrush = Green;
    public IBrush ResultBrush { get => resultBrush; private set => Set(ref resultBrush, value); }

    // ---------------- App update ----------------

    public string AppVersionDisplay { get; }

    private string appCheckText = "Check for a newer version of this app.";
    public string AppCheckText { get => appCheckText; private set => Set(ref appCheckText, value); }

    private IBrush appCheckBrush = Gray;
    public IBrush AppCheckBrush { get => appCheckBrush; private set => Set(ref appCheckBrush, value); }

    private bool appUpdateAvailable;
    public bool IsAppUpdateAvailable
    {
        get => appUpdateAvailable;
        private set
        {
            if (Set(ref appUpdateAvailable, value))
                RaiseCommands();
        }
    }

    private string appNotes = "";
    public string AppNotes { get => appNotes; private set => Set(ref appNotes, value); }

    private bool installerReady;
    public bool InstallerReady { get => installerReady; private set => Set(ref installerReady, value); }

    // ================= Firmware flow =================

    private async Task CheckFwAsync()
    {
        // Clearing the manifest first keeps Update disabled during the check, and it stays
        // disabled after any result other than Available.
        IsBusy = true;
        FwStatusText = "Checking for firmware updates…";
        FwStatusBrush = Gray;
        IsUpdateAvailable = false;
        availableManifest = null;

        cts = new CancellationTokenSource();
        // IsBusy refreshed the gates before the source existed; Cancel is offered now.
        RaiseCommands();
        try
        {
            FwCheckResult result = await fwService.CheckAsync(cts.Token);
            switch (result)
            {
                case FwCheckResult.Available a:
                    availableManifest = a.Manifest;
                    IsUpdateAvailable = true;
                    FwLatest = "Update available: " + a.Manifest.Latest;
                    FwNotes = string.IsNullOrWhiteSpace(a.Manifest.Notes) ? "" : a.Manifest.Notes;
                    // The size is shown in binary megabytes, e.g. a SizeBytes of 1572864 gives
                    // "1.5 MB". The release date and the board version are appended with a " · "
                    // separator only when they are present.
                    FwMeta = $"{a.Manifest.SizeBytes / 1024d / 1024d:F1} MB"
                             + (string.IsNullOrEmpty(a.Manifest.ReleaseDate) ? "" : "  ·  " + a.Manifest.ReleaseDate)
                             + (a.BoardVersion is null ? "" : "  ·  board on " + a.BoardVersion);
                    // An Available result with no connection can only follow a bootloader being
                    // present, so the text asks the user to re-flash rather than to upgrade.
                    FwStatusText = main.IsConnected
                        ? "A newer firmware is available."
                        : "Firmware is ready — press Update to re-flash this board.";
                    FwStatusBrush = Green;
                    break;
                case FwCheckResult.UpToDate u:
                    FwStatusText = "Firmware is up to date (" + u.BoardVersion + ").";
                    FwStatusBrush = Green;
                    break;
                case FwCheckResult.NoRelease:
                    FwStatusText = "No firmware release is published yet.";
                    FwStatusBrush = Gray;
                    break;
                case FwCheckResult.Failed f:
                    FwStatusText = "Check failed: " + f.Reason;
                    FwStatusBrush = Amber;
                    break;
            }
        }
        finally
        {
            // These run even on cancellation or an exception, so the busy state and the gates
            // always recover. An exception still ends in the discarded Task.
            cts = null;
            IsBusy = false;
        }
    }

    /// <summary>
    /// The serial, firmware and hardware generation are captured before writing because the session
    /// log reports them as the starting state, and the flash can change what main reports
    /// afterwards.
    /// </summary>
    private async Task RunFlashAsync()
    {
        if (availableManifest is null)
            return;

        flashStartSerial = main.SerialNumber;
        flashStartFw = main.FirmwareVersion;
        flashStartHw = main.HwCompat;

        cts = new CancellationTokenSource();
        BeginFlashUi();

        FwFlashResult result;
        try
        {
            // Any exception becomes a Failed result, so EndFlashUi always runs and the UI never
            // stays in the flashing state.
            result = await fwService.UpdateAsync(cts.Token);
        }
        catch (Exception ex)
        {
            result = new FwFlashResult.Failed("Unexpected error", ex.Message, false);
        }

        EndFlashUi(result);
    }

    /// <summary>
    /// The bar starts indeterminate with every step Pending; the first determinate progress report
    /// switches it to a real percentage.
    /// </summary>
    private void BeginFlashUi()
    {
        IsBusy = true;
        IsFlashing = true;
        ResultVisible = false;
        KeepCableVisible = true;
        Percent = 0;
        BytesText = "";
        EtaText = "";
        ProgressMessage = "Starting…";
        ProgressIndeterminate = true;
        etaPrimed = false;
        foreach (var s in Steps)
            s.Reset();
        RaiseCommands();
    }

    /// <summary>
    /// Clears the busy and flashing flags before showing the result, so the commands and the panel
    /// switch over together with the card.
    /// </summary>
    private void EndFlashUi(FwFlashResult result)
    {
        IsBusy = false;
        KeepCableVisible = false;
        IsFlashing = false;
        ResultVisible = true;

        switch (result)
        {
            case FwFlashResult.Success s:
                // A success marks every row Done, even a row that the last progress report left
                // Active.
                foreach (var step in Steps)
                    step.State = StepState.Done;
                Percent = 100;
                ResultTitle = "Firmware updated";
                if (s.Reconnected)
                {
                    ResultDetail = $"The board now runs {s.NewVersion} and has reconnected automatically.";
                }
                else
                {
                    // Not reconnected: the board needs a replug to boot the new firmware.
                    ResultDetail = $"The firmware was installed successfully (v{s.NewVersion}).\n\n"
                        + "Please unplug the board and plug it back in to finish — it will boot "
                        + "the new firmware. Then open the Connect tab and press Connect.";
                    // Proactively surface the freshly-plugged port so the Connect tab's
                    // port list is already populated next time the user lands there.
                    main.RefreshPorts();
                }
                ResultBrush = Green;
                // A successful flash uses up the manifest, so Update stays disabled until a new
                // check finds another release.
                availableManifest = null;
                IsUpdateAvailable = false;
                FwLatest = "";
                FwNotes = "";
                FwMeta = "";
                FwStatusText = $"Firmware is up to date ({s.NewVersion}).";
                FwStatusBrush = Green;
                break;
            case FwFlashResult.Failed f:
                // Only the row that was Active becomes Error, and rows before it keep Done. If the
                // failure came before any progress report, no row is Active and none is marked.
                var active = Steps.FirstOrDefault(x => x.State == StepState.Active);
                if (active is not null)
                    active.State = StepState.Error;
                ResultTitle = f.Title;
                ResultDetail = f.BoardInBootloader
                    ? $"{f.Detail}\n\nThe board is in update mode — you can retry the update, or reset/replug it."
                    : f.Detail;
                ResultBrush = Amber;
                break;
        }

        cts = null;
        // Raised because the board's firmware, and so BoardVersion, may differ after the flash.
        Raise(nameof(BoardVersion));
        RaiseCommands();
        // Not awaited, so the result card shows at once whatever the log post does.
        _ = UploadSessionLogAsync(result);
    }

    // ---------------- Flash-session log (fire and forget) ----------------

    private async Task UploadSessionLogAsync(FwFlashResult result)
    {
        // The log is keyed on the serial captured at the start, so nothing is sent when no serial
        // was known then.
        string serial = flashStartSerial;
        if (string.IsNullOrWhiteSpace(serial) || serial == "—") return; // nothing to key on

        string outcome;
        string? newFirmware;
        string? detail;
        switch (result)
        {
            case FwFlashResult.Success s:
                outcome = "success";
                newFirmware = s.NewVersion;
                detail = null;
                break;
            // Cancellation is recognised only by the result title: a Failed result whose Title
            // contains "cancel" in any case counts as canceled, and any other Failed counts as
            // failed.
            case FwFlashResult.Failed f when f.Title.Contains("cancel", StringComparison.OrdinalIgnoreCase):
                outcome = "canceled";
                newFirmware = null;
                detail = f.Title;
                break;
            default:
                // "unknown" covers any result type other than Success or Failed.
                outcome = result is FwFlashResult.Failed ? "failed" : "unknown";
                newFirmware = null;
                detail = result is FwFlashResult.Failed failed ? failed.Title : null;
                break;
        }

        // Serialized with the member names as written. fromHw is null when no hardware generation
        // was captured, and log carries the service's last log text for this flash.
        var body = new
        {
            serial,
            fromHw = flashStartHw?.ToString(),
            fromFw = flashStartFw == "—" ? null : flashStartFw,
            toFw = newFirmware,
            outcome,
            detail,
            source = "pc",
            appVersion = "1.0.14",
            log = fwService.LastLogText(),
        };

        try
        {
            string json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // The response is disposed without reading its status, so any HTTP reply counts as a
            // finished attempt.
            using var resp = await SessionLogHttp.PostAsync(UpdateEndpoints.SessionLogUrl, content);
        }
        catch
        {
            // Advisory only — a lost session log must never disturb the flash result.
        }
    }

    /// <summary>
    /// Hiding the card also hides the progress panel, and the status line falls back to the idle
    /// text for the current connection state.
    /// </summary>
    private void DismissResult()
    {
        ResultVisible = false;
        SetFwStatusIdle();
    }

    // Posted at the priority await continuations run at (Normal), so every report made before the
    // flash returns is applied before EndFlashUi, not after it over the result.
    private void OnFwProgress(FwProgress p)
        => Dispatcher.UIThread.Post(() => ApplyFwProgress(p), DispatcherPriority.Normal);

    /// <summary>
    /// Rows before the current step become Done, the current row becomes Active and later rows
    /// become Pending. For example, a step value of 2 gives Done, Done, Active, Pending.
    /// </summary>
    private void ApplyFwProgress(FwProgress p)
    {
        int current = (int)p.Step;
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].State = i < current ? StepState.Done
                : i == current ? StepState.Active
                : StepState.Pending;
        }

        ProgressMessage = p.Message;
        ProgressIndeterminate = p.Indeterminate;

        // The percent comes only from determinate byte counts; indeterminate reports keep the last
        // percent and byte text. Multiplying by 100L first keeps integer precision, e.g. 393216 of
        // 1572864 gives 25, and the clamp holds any report with done above total at 100.
        if (p.BytesTotal > 0 && !p.Indeterminate)
        {
            Percent = (int)Math.Clamp(p.BytesDone * 100L / p.BytesTotal, 0, 100);
            BytesText = $"{Mb(p.BytesDone)} / {Mb(p.BytesTotal)}";
        }

        // The ETA is computed only during Writing, and any indeterminate report clears it. A
        // determinate report from another step leaves the last ETA text unchanged.
        if (p.Step == FwStep.Writing && !p.Indeterminate)
            UpdateEta(p.BytesDone, p.BytesTotal);
        else if (p.Indeterminate)
            EtaText = "";
    }

    /// <summary>
    /// The first call only records the baseline. Later calls divide the remaining bytes by the rate
    /// since that baseline. For example, a baseline of 100000 bytes, then 300000 of 1100000 done
    /// two seconds later, gives 100000 B/s and 8 s, shown as "~8s left".
    /// </summary>
    private void UpdateEta(long done, long total)
    {
        if (!etaPrimed)
        {
            writeStartUtc = DateTime.UtcNow;
            writeStartBytes = done;
            etaPrimed = true;
            EtaText = "estimating…";
            return;
        }
        double elapsed = (DateTime.UtcNow - writeStartUtc).TotalSeconds;
        long moved = done - writeStartBytes;
        // Under half a second, or with no new bytes, the previous text is kept; this also avoids
        // dividing by a zero rate.
        if (elapsed < 0.5 || moved <= 0)
            return;
        double rate = moved / elapsed;
        double remaining = (total - done) / rate;
        EtaText = remaining < 1 ? "almost done…" : "~" + FormatEta(remaining) + " left";
    }

    // ================= App flow =================

    private async Task CheckAppAsync()
    {
        IsBusy = true;
        AppCheckText = "Checking for app updates…";
        AppCheckBrush = Gray;
        IsAppUpdateAvailable = false;
        availableApp = null;

        // Bounded so a stalled check cannot leave the tab busy.
        var localCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            AppCheckResult result = await appService.CheckAsync(localCts.Token);
            switch (result)
            {
                case AppCheckResult.Available a:
                    availableApp = a.Manifest;
                    IsAppUpdateAvailable = true;
                    AppNotes = string.IsNullOrWhiteSpace(a.Manifest.Notes) ? "" : a.Manifest.Notes;
                    AppCheckText = $"Update available: {a.Manifest.Latest} (build {a.Manifest.Build}).";
                    AppCheckBrush = Green;
                    break;
                case AppCheckResult.UpToDate:
                    AppCheckText = "The app is up to date.";
                    AppCheckBrush = Green;
                    break;
                case AppCheckResult.NoChannel:
                    AppCheckText = "No PC update channel is published yet.";
                    AppCheckBrush = Gray;
                    break;
                case AppCheckResult.Failed f:
                    AppCheckText = "Check failed: " + f.Reason;
                    AppCheckBrush = Amber;
                    break;
            }
        }
        finally
        {
            // Only the local timeout source is disposed. cts was never set here, so CancelCommand
            // stays disabled during an app check.
            localCts.Dispose();
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reuses the shared cts so the Cancel command can stop the download. RaiseCommands follows
    /// because IsBusy refreshed the gates before the source existed.
    /// </summary>
    private async Task DownloadAppAsync()
    {
        if (availableApp is null)
            return;

        IsBusy = true;
        InstallerReady = false;
        downloadedAppPath = null;
        AppCheckText = "Downloading the new version…";

        var localCts = new CancellationTokenSource();
        cts = localCts;
        RaiseCommands();
        try
        {
            AppDownloadResult result = await appService.DownloadAsync(availableApp, localCts.Token);
            switch (result)
            {
                case AppDownloadResult.Downloaded d:
                    downloadedAppPath = d.FilePath;
                    InstallerReady = true;
                    AppCheckText = "Downloaded. Click \"Run installer\" to finish updating, then reopen the app.";
                    AppCheckBrush = Green;
                    break;
                case AppDownloadResult.Failed f:
                    AppCheckText = "Download failed: " + f.Reason;
                    AppCheckBrush = Amber;
                    break;
            }
        }
        finally
        {
            // Clearing cts before disposing the source and then refreshing the gates removes
            // Cancel once the download ends, however it ended.
            cts = null;
            localCts.Dispose();
            IsBusy = false;
            RaiseCommands();
        }
    }

    /// <summary>
    /// Progress text is shown only when the total size is known; otherwise "Downloading the new
    /// version…" stays on screen.
    /// </summary>
    private void OnAppDownloadProgress(long done, long total)
        => Dispatcher.UIThread.Post(() =>
        {
            if (total > 0)
                AppCheckText = $"Downloading… {Mb(done)} / {Mb(total)}";
        }, DispatcherPriority.Normal);

    /// <summary>
    /// With UseShellExecute the installer opens through its associated handler. If that throws,
    /// explorer.exe is started with /select to show the file in a folder window, and an error from
    /// that fallback is ignored.
    /// </summary>
    private void OpenInstaller()
    {
        if (downloadedAppPath is null)
            return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = downloadedAppPath, UseShellExecute = true });
        }
        catch
        {
            try { Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = $"/select,\"{downloadedAppPath}\"", UseShellExecute = true }); }
            catch { /* nothing openable */ }
        }
    }

    // ---------------- Plumbing ----------------

    private void OnMainChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties affect this tab; the refresh is posted to the UI dispatcher
        // before the bindings are raised.
        if (e.PropertyName is nameof(MainWindowViewModel.IsConnected)
            or nameof(MainWindowViewModel.FirmwareVersion)
            or nameof(MainWindowViewModel.LicenseGateBlocks))
        {
            Dispatcher.UIThread.Post(() =>
            {
                Raise(nameof(BoardConnected));
                Raise(nameof(BoardVersion));
                Raise(nameof(LicenseBlocks));
                // The idle status is recomputed only when no operation runs and no progress or
                // result panel shows, so an open result card keeps its status line. A check result
                // shown while idle, however, is replaced.
                if (!IsBusy && !ProgressPanelVisible)
                    SetFwStatusIdle();
                RaiseCommands();
            });
        }
    }

    /// <summary>
    /// Each cast holds because the constructor creates every command as a RelayCommand.
    /// </summary>
    private void RaiseCommands()
    {
        ((RelayCommand)CheckFwCommand).RaiseCanExecuteChanged();
        ((RelayCommand)UpdateFwCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
        ((RelayCommand)CheckAppCommand).RaiseCanExecuteChanged();
        ((RelayCommand)DownloadAppCommand).RaiseCanExecuteChanged();
        ((RelayCommand)OpenInstallerCommand).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Binary megabytes with one decimal, e.g. 1572864 bytes gives "1.5 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1024d / 1024d:F1} MB";

    /// <summary>
    /// Times under a minute are rounded up, e.g. 8.2 gives "9s". Longer times are truncated, e.g.
    /// 125.7 gives "2m 05s".
    /// </summary>
    private static string FormatEta(double seconds)
    {
        if (seconds < 60)
            return $"{(int)Math.Ceiling(seconds)}s";
        int m = (int)(seconds / 60);
        int s = (int)(seconds % 60);
        return $"{m}m {s:D2}s";
    }

    /// <summary>
    /// Unsubscribing means the services and main no longer call into this instance, and any check,
    /// flash or download still running is asked to cancel.
    /// </summary>
    public void Dispose()
    {
        fwService.Progress -= OnFwProgress;
        appService.DownloadProgress -= OnAppDownloadProgress;
        main.PropertyChanged -= OnMainChanged;
        cts?.Cancel();
    }
}

/// <summary>One row of the guided update step list.</summary>
public sealed class FwStepItem : ViewModelBase
{
    /// <summary>
    /// Colours for the step glyph: Done, Active, Error, and Pending or any other state.
    /// </summary>
    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(93, 202, 165));
    private static readonly IBrush Teal = new SolidColorBrush(Color.FromRgb(93, 202, 165));
    private static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(227, 90, 90));
    private static readonly IBrush Gray = new SolidColorBrush(Color.FromRgb(82, 89, 100));

    private StepState state;

    public FwStepItem(string name) => Name = name;

    public string Name { get; }

    /// <summary>
    /// Glyph, Brush, IsActive and NameBrush are all derived from the state, so a change raises all
    /// four.
    /// </summary>
    public StepState State
    {
        get => state;
        set
        {
            if (Set(ref state, value))
            {
                Raise(nameof(Glyph));
                Raise(nameof(Brush));
                Raise(nameof(IsActive));
                Raise(nameof(NameBrush));
            }
        }
    }

    /// <summary>
    /// Pending and any unlisted state show the open circle.
    /// </summary>
    public string Glyph => State switch
    {
        StepState.Done => "✓",
        StepState.Active => "◉",
        StepState.Error => "✗",
        _ => "○",
    };

    public IBrush Brush => State switch
    {
        StepState.Done => Green,
        StepState.Active => Teal,
        StepState.Error => Red,
        _ => Gray,
    };

    /// <summary>
    /// The step name is gray only while Pending; each read in any other state creates a new light
    /// brush.
    /// </summary>
    public IBrush NameBrush => State == StepState.Pending
        ? Gray
        : new SolidColorBrush(Color.FromRgb(230, 233, 239));

    public bool IsActive => State == StepState.Active;

    /// <summary>
    /// Used by BeginFlashUi to return every row to Pending before a new flash.
    /// </summary>
    public void Reset() => State = StepState.Pending;
}
