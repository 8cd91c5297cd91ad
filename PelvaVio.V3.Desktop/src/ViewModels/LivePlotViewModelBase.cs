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
    private bool following;
    private int updatePosted;

    protected LivePlotViewModelBase(MainWindowViewModel parent) => this.parent = parent;

    /// <summary>Raised on the UI thread when what the plot draws changed.</summary>
    public event Action? Updated;

    protected void RaiseUpdated() => Updated?.Invoke();

    /// <summary>From the parser thread: one pending post at a time, so a burst of frames costs one
    /// repaint.</summary>
    protected void PostUpdated()
    {
        if (Interlocked.Exchange(ref updatePosted, 1) == 1) return;
        Dispatcher.UIThread.Post(() =>
        {
            Volatile.Write(ref updatePosted, 0);
            Updated?.Invoke();
        });
    }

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
        following = true;
        parent.PropertyChanged += OnParentPropertyChanged;
        Ks2Active = parent.Ks2Active;
    }

    /// <summary>Stops following the parent and lets the KS2 raw stream go.</summary>
    protected void StopFollowingKs2()
    {
        following = false;
        parent.PropertyChanged -= OnParentPropertyChanged;
        if (holdsKs2Raw) { holdsKs2Raw = false; parent.ReleaseKs2Raw(this); }
    }

    private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MainWindowViewModel.Ks2Active))
            // A post still queued when the screen was left must not take the stream again.
            Dispatcher.UIThread.Post(() => { if (following) Ks2Active = parent.Ks2Active; });
    }
}
