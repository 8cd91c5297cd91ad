using System;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia.Media;
using Avalonia.Threading;
using PelvaVio.V3.Protocol;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Settings tab: the board's per-channel detection settings (band, threshold, refractory time,
/// digital gain for KS1 and KS2), the KS2 enable, the headphone output, a knock band computed
/// from the cylinder bore, and the save-to-flash button. The values shown are the board's, read
/// from <see cref="MainWindowViewModel.Channels"/> (mirrored from its echo lines); a slider move
/// is held locally until the next flush sends it, and the board's echo (or its <c>err=</c>
/// answer, or the licence gate) decides what stays shown.
/// </summary>
public sealed class SettingsViewModel : ViewModelBase, IDisposable
{
    /// <summary>Slider moves inside one interval collapse into one command; also the live-readout tick.</summary>
    private const int FlushIntervalMs = 100;

    // Knock frequency from the bore, Draper's relation for the first circumferential acoustic
    // mode of the combustion chamber: f = α₁₀ · c / (π · B), with α₁₀ = 1.8412 (first zero of
    // J1'), c ≈ 900 m/s the speed of sound in the hot end gas and B the bore in metres.
    // An 86 mm bore gives ≈ 6.1 kHz.
    private const double DraperModeFactor = 1.8412;
    private const double EndGasSoundSpeedMps = 900.0;
    /// <summary>The band from the bore spans the estimate ± 10 %, edges rounded to 10 Hz.</summary>
    private const double BoreBandHalfWidth = 0.10;

    private static readonly IBrush Green = new SolidColorBrush(Color.FromRgb(93, 202, 165));
    private static readonly IBrush Amber = new SolidColorBrush(Color.FromRgb(230, 196, 106));
    private static readonly IBrush Gray = new SolidColorBrush(Color.FromRgb(122, 130, 143));
    private static readonly IBrush Red = new SolidColorBrush(Color.FromRgb(0xe3, 0x5a, 0x5a));
    private static readonly IBrush ValueNormal = new SolidColorBrush(Color.FromRgb(0xe6, 0xe9, 0xef));

    /// <summary>Settings edited locally and not yet sent.</summary>
    [Flags]
    private enum Pending
    {
        None = 0,
        Ks1Band = 1, Ks1Threshold = 2, Ks1Refractory = 4, Ks1Gain = 8,
        Ks2Band = 16, Ks2Threshold = 32, Ks2Refractory = 64, Ks2Gain = 128,
    }

    private readonly MainWindowViewModel parent;
    private readonly DispatcherTimer flushTimer;
    private Pending pending;
    // True from a send until the board's first answer, so a get-settings burst alone does not
    // claim anything was applied.
    private bool awaitingEcho;

    private int bandLow, bandHigh, refractory, ks2BandLow, ks2BandHigh, ks2Refractory;
    private double threshold, gain, ks2Threshold, ks2Gain;
    private bool headphone;
    private decimal? boreMm = 86;
    // The band the Auto button last applied; the band counts as "from bore" while it is shown.
    private (int Low, int High)? boreBand;

    public SettingsViewModel(MainWindowViewModel parent)
    {
        this.parent = parent;
        AutoBandCommand = new RelayCommand(_ => ApplyBoreBand(), _ => BandForBore(boreMm) is not null);
        SaveToDeviceCommand = new RelayCommand(_ => SaveToDevice());
        ReloadFromBoard();
        RefreshLive();
        statusText = !parent.IsConnected ? "Not connected — connect a board to change its settings."
            : parent.LicenseGateBlocks ? "Unlicensed board — settings are locked." : "";
        if (parent.IsConnected && parent.LicenseGateBlocks) statusBrush = Amber;
        parent.AsciiLineReceived += OnAsciiLine;
        parent.PropertyChanged += OnParentPropertyChanged;
        flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FlushIntervalMs) };
        flushTimer.Tick += (_, _) => { Flush(); RefreshLive(); };
        flushTimer.Start();
        // The connect-time settings burst went by before this tab existed (the headphone state
        // lives nowhere else), so the board is asked again; get-settings passes the licence gate.
        if (parent.IsConnected) parent.SendCommand(V3Commands.GetSettings());
    }

    // ---- Live readout ----------------------------------------------------

    private string knockCount = "0";
    public string KnockCount { get => knockCount; private set => Set(ref knockCount, value); }

    private string ratioText = "—";
    public string RatioText { get => ratioText; private set => Set(ref ratioText, value); }

    private string peakText = "—";
    public string PeakText { get => peakText; private set => Set(ref peakText, value); }

    private IBrush peakBrush = ValueNormal;
    /// <summary>Red while the latest peak ratio is at or above the board's KS1 threshold.</summary>
    public IBrush PeakBrush { get => peakBrush; private set => Set(ref peakBrush, value); }

    private string ks1VppText = "—";
    public string Ks1VppText { get => ks1VppText; private set => Set(ref ks1VppText, value); }

    private string ks2VppText = "—";
    public string Ks2VppText { get => ks2VppText; private set => Set(ref ks2VppText, value); }

    private string vppRatioText = "—";
    /// <summary>KS1 Vpp ÷ KS2 Vpp, or "—" until both channels report a non-zero Vpp.</summary>
    public string VppRatioText { get => vppRatioText; private set => Set(ref vppRatioText, value); }

    private void RefreshLive()
    {
        var k1 = parent.Channels.Ks1;
        var k2 = parent.Channels.Ks2;
        KnockCount = k1.HasStats ? k1.EventCount.ToString() : "0";
        RatioText = k1.HasStats ? $"{k1.Ratio:F2}" : "—";
        PeakText = k1.HasStats ? $"{k1.PeakRatio:F2}" : "—";
        PeakBrush = k1.HasStats && k1.PeakRatio >= k1.KnockThreshold ? Red : ValueNormal;
        Ks1VppText = k1.HasStats ? k1.VppAdc.ToString() : "—";
        bool ks2Live = k2.Enabled && k2.HasStats;
        Ks2VppText = ks2Live ? k2.VppAdc.ToString() : "—";
        VppRatioText = ks2Live && k1.HasStats && k1.VppAdc > 0 && k2.VppAdc > 0
            ? $"{(double)k1.VppAdc / k2.VppAdc:F2}"
            : "—";
    }

    // ---- KS1 -------------------------------------------------------------

    public double BandLow
    {
        get => bandLow;
        set => SetBand(BandConstraint.Push((int)Math.Round(value), bandHigh, BandConstraint.Edge.Low));
    }

    public double BandHigh
    {
        get => bandHigh;
        set => SetBand(BandConstraint.Push(bandLow, (int)Math.Round(value), BandConstraint.Edge.High));
    }

    public string BandLowLabel => bandLow.ToString();
    public string BandHighLabel => bandHigh.ToString();

    private void SetBand((int Low, int High) band)
    {
        if (band.Low == bandLow && band.High == bandHigh) return;
        ShowBand(band.Low, band.High);
        pending |= Pending.Ks1Band;
    }

    private void ShowBand(int low, int high)
    {
        bandLow = low;
        bandHigh = high;
        Raise(nameof(BandLow));
        Raise(nameof(BandHigh));
        Raise(nameof(BandLowLabel));
        Raise(nameof(BandHighLabel));
        Raise(nameof(BandSourceText));
        Raise(nameof(BandSourceBrush));
        Raise(nameof(BoreRowOpacity));
    }

    public double Threshold
    {
        get => threshold;
        set { if (Set(ref threshold, Math.Clamp(value, 1d, 1000d))) { Raise(nameof(ThresholdLabel)); pending |= Pending.Ks1Threshold; } }
    }
    public string ThresholdLabel => $"{threshold:F1}";

    public double Refractory
    {
        get => refractory;
        set { if (Set(ref refractory, (int)Math.Round(Math.Clamp(value, 0d, 1000d)))) { Raise(nameof(RefractoryLabel)); pending |= Pending.Ks1Refractory; } }
    }
    public string RefractoryLabel => refractory.ToString();

    public double Gain
    {
        get => gain;
        set { if (Set(ref gain, Math.Clamp(value, 0.1d, 100d))) { Raise(nameof(GainLabel)); pending |= Pending.Ks1Gain; } }
    }
    public string GainLabel => $"{gain:F1}";

    // ---- Bore → band -----------------------------------------------------

    /// <summary>Cylinder bore in mm (the NumericUpDown's value; null when the box is cleared).</summary>
    public decimal? BoreMm
    {
        get => boreMm;
        set
        {
            if (!Set(ref boreMm, value)) return;
            Raise(nameof(BoreBandText));
            ((RelayCommand)AutoBandCommand).RaiseCanExecuteChanged();
        }
    }

    /// <summary>The estimate and the band Auto would apply, e.g. "≈ 6.1 kHz → 5520–6750 Hz".</summary>
    public string BoreBandText => BandForBore(boreMm) is { } b
        ? $"≈ {KnockHzForBore((double)boreMm!.Value) / 1000:F1} kHz → {b.Low}–{b.High} Hz"
        : "—";

    public ICommand AutoBandCommand { get; }

    private bool BandFromBore => boreBand is { } b && b.Low == bandLow && b.High == bandHigh;
    public string BandSourceText => BandFromBore ? "FROM BORE" : "MANUAL";
    public IBrush BandSourceBrush => BandFromBore ? Green : Gray;
    /// <summary>The bore row is dimmed while the band shown was set by hand.</summary>
    public double BoreRowOpacity => BandFromBore ? 1.0 : 0.6;

    private static double KnockHzForBore(double boreMm) =>
        DraperModeFactor * EndGasSoundSpeedMps / (Math.PI * boreMm / 1000.0);

    private static (int Low, int High)? BandForBore(decimal? boreMm)
    {
        if (boreMm is not { } mm || mm <= 0) return null;
        double f = KnockHzForBore((double)mm);
        int lo = (int)Math.Round(f * (1 - BoreBandHalfWidth) / 10) * 10;
        int hi = (int)Math.Round(f * (1 + BoreBandHalfWidth) / 10) * 10;
        return BandConstraint.ClampToRange(lo, hi);
    }

    private void ApplyBoreBand()
    {
        if (BandForBore(boreMm) is not { } band) return;
        boreBand = band;
        if (band.Low == bandLow && band.High == bandHigh) ShowBand(band.Low, band.High);
        else SetBand(band);
        // Sent at once: a button press is not a drag to wait out.
        Flush();
    }

    // ---- KS2 -------------------------------------------------------------

    /// <summary>The board's KS2 enable; a change goes out as set-channel-enabled.</summary>
    public bool Ks2Enabled
    {
        get => parent.Channels.Ks2.Enabled;
        set
        {
            if (value == parent.Channels.Ks2.Enabled) return;
            if (!CanSend())
            {
                // The toggle snaps back once the binding write has finished.
                Dispatcher.UIThread.Post(() => Raise(nameof(Ks2Enabled)));
                return;
            }
            awaitingEcho = true;
            parent.RequestSetChannelEnabled(2, value);
            SetStatus("Sent — waiting for the board…", Gray);
        }
    }

    /// <summary>KS2's controls show only while KS2 is on (and a board is there).</summary>
    public bool Ks2SettingsVisible => parent.Ks2Active;

    public double Ks2BandLow
    {
        get => ks2BandLow;
        set => SetKs2Band(BandConstraint.Push((int)Math.Round(value), ks2BandHigh, BandConstraint.Edge.Low));
    }

    public double Ks2BandHigh
    {
        get => ks2BandHigh;
        set => SetKs2Band(BandConstraint.Push(ks2BandLow, (int)Math.Round(value), BandConstraint.Edge.High));
    }

    public string Ks2BandLowLabel => ks2BandLow.ToString();
    public string Ks2BandHighLabel => ks2BandHigh.ToString();

    private void SetKs2Band((int Low, int High) band)
    {
        if (band.Low == ks2BandLow && band.High == ks2BandHigh) return;
        ShowKs2Band(band.Low, band.High);
        pending |= Pending.Ks2Band;
    }

    private void ShowKs2Band(int low, int high)
    {
        ks2BandLow = low;
        ks2BandHigh = high;
        Raise(nameof(Ks2BandLow));
        Raise(nameof(Ks2BandHigh));
        Raise(nameof(Ks2BandLowLabel));
        Raise(nameof(Ks2BandHighLabel));
    }

    public double Ks2Threshold
    {
        get => ks2Threshold;
        set { if (Set(ref ks2Threshold, Math.Clamp(value, 1d, 1000d))) { Raise(nameof(Ks2ThresholdLabel)); pending |= Pending.Ks2Threshold; } }
    }
    public string Ks2ThresholdLabel => $"{ks2Threshold:F1}";

    public double Ks2Refractory
    {
        get => ks2Refractory;
        set { if (Set(ref ks2Refractory, (int)Math.Round(Math.Clamp(value, 0d, 1000d)))) { Raise(nameof(Ks2RefractoryLabel)); pending |= Pending.Ks2Refractory; } }
    }
    public string Ks2RefractoryLabel => ks2Refractory.ToString();

    public double Ks2Gain
    {
        get => ks2Gain;
        set { if (Set(ref ks2Gain, Math.Clamp(value, 0.1d, 100d))) { Raise(nameof(Ks2GainLabel)); pending |= Pending.Ks2Gain; } }
    }
    public string Ks2GainLabel => $"{ks2Gain:F1}";

    // ---- Headphone / connection ------------------------------------------

    public bool IsConnected => parent.IsConnected;

    /// <summary>The board's headphone output, from its <c>headphone=</c> line; a change goes out
    /// as set-headphone and shows once the board echoes it.</summary>
    public bool HeadphoneEnabled
    {
        get => headphone;
        set
        {
            if (value == headphone) return;
            if (!CanSend())
            {
                Dispatcher.UIThread.Post(() => Raise(nameof(HeadphoneEnabled)));
                return;
            }
            awaitingEcho = true;
            parent.SendCommand(V3Commands.SetHeadphone(value));
            SetStatus("Sent — waiting for the board…", Gray);
        }
    }

    // ---- Status / save ---------------------------------------------------

    private string statusText;
    public string StatusText { get => statusText; private set => Set(ref statusText, value); }

    private IBrush statusBrush = Gray;
    public IBrush StatusBrush { get => statusBrush; private set => Set(ref statusBrush, value); }

    private void SetStatus(string text, IBrush brush)
    {
        StatusText = text;
        StatusBrush = brush;
    }

    public ICommand SaveToDeviceCommand { get; }

    private void SaveToDevice()
    {
        // Edits still waiting for the flush go out first, so the board saves what is shown.
        Flush();
        if (!CanSend()) return;
        parent.SendCommand(V3Commands.SaveSettings());
        SetStatus("Saving to the board's flash…", Gray);
    }

    /// <summary>
    /// False (with the reason in the status line) when nothing can reach the board: the licence
    /// gate blocks settings, or no board is connected.
    /// </summary>
    private bool CanSend()
    {
        if (parent.LicenseGateBlocks)
        {
            SetStatus("Unlicensed board — settings are locked.", Amber);
            return false;
        }
        if (!parent.IsConnected)
        {
            SetStatus("Not connected — connect a board to change its settings.", Gray);
            return false;
        }
        return true;
    }

    // ---- Sending and the board's answers ---------------------------------

    private void Flush()
    {
        if (pending == Pending.None) return;
        var send = pending;
        pending = Pending.None;
        if (!CanSend())
        {
            // Disconnected, the KS1 band is still kept by the main view model, which pushes it
            // on the next connect.
            if (!parent.LicenseGateBlocks && send.HasFlag(Pending.Ks1Band))
            {
                parent.RequestSetBand(bandLow, bandHigh);
                SetStatus("Not connected — the band goes to the board when it connects.", Gray);
            }
            ReloadFromBoard();
            return;
        }
        awaitingEcho = true;
        if (send.HasFlag(Pending.Ks1Band)) parent.RequestSetBand(bandLow, bandHigh);
        if (send.HasFlag(Pending.Ks1Threshold)) parent.RequestSetThreshold((float)threshold);
        if (send.HasFlag(Pending.Ks1Refractory)) parent.SendCommand(V3Commands.SetRefractory(1, refractory));
        if (send.HasFlag(Pending.Ks1Gain)) parent.SendCommand(V3Commands.SetGain(1, (float)gain));
        if (send.HasFlag(Pending.Ks2Band)) parent.SendCommand(V3Commands.SetChBand(2, ks2BandLow, ks2BandHigh));
        if (send.HasFlag(Pending.Ks2Threshold)) parent.RequestSetThresholdCh2((float)ks2Threshold);
        if (send.HasFlag(Pending.Ks2Refractory)) parent.SendCommand(V3Commands.SetRefractory(2, ks2Refractory));
        if (send.HasFlag(Pending.Ks2Gain)) parent.SendCommand(V3Commands.SetGain(2, (float)ks2Gain));
        SetStatus("Sent — waiting for the board…", Gray);
    }

    /// <summary>Shows the board's values for every setting not waiting to be sent.</summary>
    private void ReloadFromBoard()
    {
        var k1 = parent.Channels.Ks1;
        var k2 = parent.Channels.Ks2;
        if (!pending.HasFlag(Pending.Ks1Band))
        {
            // With no board the main view model's band is the one the next connect pushes.
            if (parent.IsConnected) ShowBand(k1.BandLowHz, k1.BandHighHz);
            else ShowBand(parent.BandLowHz, parent.BandHighHz);
        }
        if (!pending.HasFlag(Pending.Ks1Threshold) && Set(ref threshold, k1.KnockThreshold, nameof(Threshold))) Raise(nameof(ThresholdLabel));
        if (!pending.HasFlag(Pending.Ks1Refractory) && Set(ref refractory, k1.RefractoryMs, nameof(Refractory))) Raise(nameof(RefractoryLabel));
        if (!pending.HasFlag(Pending.Ks1Gain) && Set(ref gain, k1.DigitalGain, nameof(Gain))) Raise(nameof(GainLabel));
        if (!pending.HasFlag(Pending.Ks2Band)) ShowKs2Band(k2.BandLowHz, k2.BandHighHz);
        if (!pending.HasFlag(Pending.Ks2Threshold) && Set(ref ks2Threshold, k2.KnockThreshold, nameof(Ks2Threshold))) Raise(nameof(Ks2ThresholdLabel));
        if (!pending.HasFlag(Pending.Ks2Refractory) && Set(ref ks2Refractory, k2.RefractoryMs, nameof(Ks2Refractory))) Raise(nameof(Ks2RefractoryLabel));
        if (!pending.HasFlag(Pending.Ks2Gain) && Set(ref ks2Gain, k2.DigitalGain, nameof(Ks2Gain))) Raise(nameof(Ks2GainLabel));
        Raise(nameof(Ks2Enabled));
        Raise(nameof(HeadphoneEnabled));
    }

    /// <summary>Parser thread: the registry has already taken the line when this runs.</summary>
    private void OnAsciiLine(string line) => Dispatcher.UIThread.Post(() => OnBoardLine(line));

    private void OnBoardLine(string line)
    {
        if (line.StartsWith("err=", StringComparison.Ordinal))
        {
            var what = line["err=".Length..];
            if (!what.StartsWith("set-", StringComparison.Ordinal) && !what.StartsWith("save-settings", StringComparison.Ordinal))
                return;
            // A rejected value must not stay shown: drop what is waiting, show the board's values
            // and ask for them again, since the main view model sets some mirrors before the
            // board has answered.
            awaitingEcho = false;
            pending = Pending.None;
            ReloadFromBoard();
            parent.SendCommand(V3Commands.GetSettings());
            SetStatus($"The board rejected {what}", Red);
        }
        else if (line.StartsWith("saved=", StringComparison.Ordinal))
        {
            if (line == "saved=1") SetStatus("Saved to the board's flash.", Green);
            else SetStatus("The board could not save its settings.", Red);
        }
        else if (line.StartsWith("headphone=", StringComparison.Ordinal))
        {
            headphone = line == "headphone=1";
            Raise(nameof(HeadphoneEnabled));
            Applied();
        }
        else if (line.StartsWith("ch1.", StringComparison.Ordinal) || line.StartsWith("ch2.", StringComparison.Ordinal))
        {
            ReloadFromBoard();
            Applied();
        }
    }

    private void Applied()
    {
        if (!awaitingEcho) return;
        awaitingEcho = false;
        SetStatus("Applied on the board (not saved to flash yet).", Green);
    }

    private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainWindowViewModel.Ks2Active) or nameof(MainWindowViewModel.Ks2EnabledToggle))
        {
            Dispatcher.UIThread.Post(() =>
            {
                Raise(nameof(Ks2Enabled));
                Raise(nameof(Ks2SettingsVisible));
            });
        }
        else if (e.PropertyName is nameof(MainWindowViewModel.IsConnected))
        {
            Dispatcher.UIThread.Post(() =>
            {
                Raise(nameof(IsConnected));
                ReloadFromBoard();
                if (!parent.IsConnected) SetStatus("Not connected — connect a board to change its settings.", Gray);
                else if (parent.LicenseGateBlocks) SetStatus("Unlicensed board — settings are locked.", Amber);
                else SetStatus("", Gray);
            });
        }
    }

    public void Dispose()
    {
        // Edits made just before leaving the tab are still sent, as in the Level view.
        flushTimer.Stop();
        Flush();
        parent.AsciiLineReceived -= OnAsciiLine;
        parent.PropertyChanged -= OnParentPropertyChanged;
    }
}
