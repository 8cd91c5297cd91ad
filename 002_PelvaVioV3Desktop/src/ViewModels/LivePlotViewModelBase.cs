using System.ComponentModel;
using Avalonia.Threading;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>
/// Shared by the live plot screens (Spectrum, Waterfall, Scope): follows the parent's KS2 state for
/// the one- or two-channel layout, and holds the KS2 raw stream while KS2 is on screen.
/// </summary>
public abstract class LivePlotViewModelBase : ViewModelBase
{
    protected readonly MainWindowViewModel parent;
    private bool ks2Active;
    private bool holdsKs2Raw;

    protected LivePlotViewModelBase(MainWindowViewModel parent) => this.parent = parent;

    /// <summary>KS2 on screen: both channels show, and the KS2 raw stream is held.</summary>
    public bool Ks2Active
    {
        get => ks2Active;
        private set
        {
            if (!Set(ref ks2Active, value)) return;
            Raise(nameof(IsSingleChannel));
            Raise(nameof(IsDualChannel));
            if (value && !holdsKs2Raw) { holdsKs2Raw = true; parent.AcquireKs2Raw(this); }
            else if (!value && holdsKs2Raw) { holdsKs2Raw = false; parent.ReleaseKs2Raw(this); }
            OnKs2ActiveChanged(value);
        }
    }

    public bool IsSingleChannel => !ks2Active;
    public bool IsDualChannel => ks2Active;

    /// <summary>Called after the layout switched channels.</summary>
    protected virtual void OnKs2ActiveChanged(bool active) { }

    /// <summary>Starts following the parent's KS2 state (live screens only).</summary>
    protected void FollowKs2()
    {
        parent.PropertyChanged += OnParentPropertyChanged;
        Ks2Active = parent.Ks2Active;
    }

    /// <summary>Stops following the parent and lets the KS2 raw stream go.</summary>
    protected void StopFollowingKs2()
    {
        parent.PropertyChanged -= OnParentPropertyChanged;
        if (holdsKs2Raw) { holdsKs2Raw = false; parent.ReleaseKs2Raw(this); }
    }

    private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.Ks2Active))
            Dispatcher.UIThread.Post(() => Ks2Active = parent.Ks2Active);
    }
}
