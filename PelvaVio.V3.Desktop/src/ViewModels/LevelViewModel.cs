using System;
using System.ComponentModel;
using Avalonia.Threading;
using PelvaVio.V3.Protocol;

namespace PelvaVio.V3.Desktop.ViewModels;

/// <summary>Second screen — Level meter (live) and Level replay (captured trend graph).</summary>
public sealed class LevelViewModel : ViewModelBase, IDisposable
{
	private const int FlushIntervalMs = 100;
	private readonly MainWindowViewModel parent;
	private readonly DispatcherTimer flushTimer;
	private double? pendingThreshold;
	private readonly bool replay;
	private double threshold;
	private double threshold2;
	private double? pendingThreshold2;
	private bool suppressEcho2;
	private double currentRatio;
	private double currentRatio2;
	private bool ks2Active;
	private bool isConnected;
	private bool isRemoteWatching;
	private bool suppressEcho;

	public bool IsLive => !replay;

	public LevelViewModel(MainWindowViewModel parent, bool replay = false)
	{
		this.parent = parent;
		this.replay = replay;
		// A non-positive ratio from the parent falls back to 15 rather than seeding a zero
		// threshold. The range 1–1000 is only enforced by the setter.
		threshold = parent.KnockThresholdRatio > 0 ? parent.KnockThresholdRatio : 15;
		threshold2 = parent.KnockThresholdRatioCh2 > 0 ? parent.KnockThresholdRatioCh2 : 15;
		// Seed from the last ack; Main JSON refines to the truly synced state.
		ks2Active = !replay && parent.Ks2Active;
		// Sample the trend at a fixed cadence (≈10 Hz), decoupled from the feed.
		flushTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(FlushIntervalMs) };
		flushTimer.Tick += (_, _) => OnFlushTick();
		SelectMonitorKs1Command = new RelayCommand(_ => parent.RequestSetAudioMonitorChannel(1));
		SelectMonitorKs2Command = new RelayCommand(_ => parent.RequestSetAudioMonitorChannel(2));
		SaveToBoardCommand = new RelayCommand(_ => parent.SendCommand(V3Commands.SaveSettings()));
		if (replay)
		{
			// Values will be injected from a loaded recording via callbacks.
			isConnected = true;
			isRemoteWatching = false;
			return;
		}
		parent.TickRatio += OnTickRatio;
		parent.TickRatioCh2 += OnTickRatioCh2;
		parent.KnockThresholdChanged += OnThresholdChanged;
		parent.KnockThresholdChangedCh2 += OnThresholdChangedCh2;
		parent.PropertyChanged += OnParentPropertyChanged;
		isConnected = parent.IsLiveSession;
		isRemoteWatching = parent.IsRemoteWatching;
		flushTimer.Start();
	}

	/// <summary>Replay push from the recording graph control.</summary>
	public void PushReplayStats(float ratio, float peakRatio)
	{
		CurrentRatio = ratio;
		if (peakRatio > 0)
		{
			// Only a positive peak counts as a peak. A value of 0 means this sample carries none.
			PeakDropped?.Invoke(peakRatio);
		}
		// Replay graphs Ks1 only: Ks2 and its threshold are sent as 0 and the second channel is
		// marked inactive.
		TrendSampled?.Invoke(new TrendSample(ratio, 0, Threshold, 0, false));
	}

	public void SetRecordedThreshold(float v)
	{
		threshold = v;
		Raise(nameof(Threshold));
	}

	/// <summary>Fired when the knock source changes — history will be dropped.</summary>
	public event Action? TrendReset;

	public void ResetTrend() => TrendReset?.Invoke();

	public bool RemoteKs2Enabled
	{
		get => parent.Channels.Ks2.Enabled;
		set
		{
			// Nothing is sent when the value already matches. The getter then follows the parent,
			// which raises RemoteKs2Enabled when Ks2 state changes.
			if (parent.Channels.Ks2.Enabled == value)
			{
				return;
			}
			parent.RequestSetChannelEnabled(2, value);
		}
	}

	public System.Windows.Input.ICommand SaveToBoardCommand { get; }

	public bool MonitorIsKs1 => parent.MonitorIsKs1;
	public bool MonitorIsKs2 => parent.MonitorIsKs2;
	public System.Windows.Input.ICommand SelectMonitorKs1Command { get; }
	public System.Windows.Input.ICommand SelectMonitorKs2Command { get; }

	/// <summary>Fired on each ~100 ms tick (Ks1, Ks2, Thr1, Thr2).</summary>
	public event Action<TrendSample>? TrendSampled;

	private void OnFlushTick()
	{
		// Pending sends go out before sampling, at most one per channel every 100 ms. Many slider
		// moves inside one interval collapse into a single send of the latest value.
		FlushPending();
		FlushPending2();
		TrendSampled?.Invoke(new TrendSample(
			CurrentRatio, CurrentRatio2, Threshold, Threshold2, Ks2Active));
	}

	/// <summary>Bound to the Threshold slider (Ks1). Live mode debounces the SET_TH send;
	/// replay mode only updates the line.</summary>
	public double Threshold
	{
		get => threshold;
		set
		{
			var clamped = Math.Clamp(value, 1d, 1000d);
			// Set returns false when the clamped value equals the current one, so a redundant
			// slider move never queues a send. While suppressEcho is set, a value that came from
			// the board updates the line without being sent back.
			if (Set(ref threshold, clamped) && !suppressEcho)
			{
				// Defer — the board does the slow flash write on every SET_TH.
				pendingThreshold = clamped;
			}
		}
	}

	public void FlushThresholdImmediate()
	{
		var pending = pendingThreshold;
		// Cleared before sending, so a following timer tick cannot send the same value twice. In
		// replay the pending value is dropped without a send.
		pendingThreshold = null;
		if (!replay && pending is { } v)
		{
			parent.RequestSetThreshold((float)v);
		}
	}

	private void FlushPending()
	{
		// Send the merged running value only when the user has paused.
		if (!replay && pendingThreshold is { } v)
		{
			pendingThreshold = null;
			parent.RequestSetThreshold((float)v);
		}
	}

	/// <summary>Bound to the Threshold2 slider (Ks2). Live mode debounces the SET_TH2 send;
	/// replay mode only updates the line.</summary>
	public double Threshold2
	{
		get => threshold2;
		set
		{
			var clamped = Math.Clamp(value, 1d, 1000d);
			if (Set(ref threshold2, clamped) && !suppressEcho2)
			{
				pendingThreshold2 = clamped;
			}
		}
	}

	public void FlushThresholdImmediate2()
	{
		var pending = pendingThreshold2;
		pendingThreshold2 = null;
		if (!replay && pending is { } v)
		{
			parent.RequestSetThresholdCh2((float)v);
		}
	}

	private void FlushPending2()
	{
		if (!replay && pendingThreshold2 is { } v)
		{
			pendingThreshold2 = null;
			parent.RequestSetThresholdCh2((float)v);
		}
	}

	public double CurrentRatio
	{
		get => currentRatio;
		private set => Set(ref currentRatio, value);
	}

	public double CurrentRatio2
	{
		get => currentRatio2;
		private set => Set(ref currentRatio2, value);
	}

	public bool Ks2Active
	{
		get => ks2Active;
		private set
		{
			if (Set(ref ks2Active, value))
			{
				Raise(nameof(Ks1Only));
			}
		}
	}

	/// <summary>True in Ks1-only mode — the trend graph collapses to one line pair.</summary>
	public bool Ks1Only => !ks2Active;

	public bool IsConnected
	{
		get => isConnected;
		private set => Set(ref isConnected, value);
	}

	public bool IsRemoteWatching
	{
		get => isRemoteWatching;
		private set => Set(ref isRemoteWatching, value);
	}

	/// <summary>Fired with the peak ratio of a Ks1 peak.</summary>
	public event Action<double>? PeakDropped;

	private void OnTickRatio(float ratio, float peakRatio)
	{
		// Ratio ticks may arrive off the UI thread. Bound properties and the graph events are only
		// touched after the post to the UI thread.
		Dispatcher.UIThread.Post(() =>
		{
			CurrentRatio = ratio;
			if (peakRatio > 0)
			{
				PeakDropped?.Invoke(peakRatio);
			}
		});
	}

	private void OnTickRatioCh2(float ratio, float peakRatio)
	{
		Dispatcher.UIThread.Post(() =>
		{
			CurrentRatio2 = ratio;
			if (peakRatio > 0)
			{
				PeakDropped2?.Invoke(peakRatio);
			}
		});
	}

	/// <summary>Fired on a Ks2 Main-peak (TICK2 peak_ratio) — GlitchMarkers feed.</summary>
	public event Action<double>? PeakDropped2;

	private void OnThresholdChangedCh2(float value)
	{
		Dispatcher.UIThread.Post(() =>
		{
			if (Math.Abs(threshold2 - value) < 0.001)
			{
				return;
			}
			// Same guard as for Ks1: a Ks2 threshold pushed from the board must not queue a
			// SET_TH2 send.
			suppressEcho2 = true;
			Threshold2 = value;
			suppressEcho2 = false;
		});
	}

	private void OnThresholdChanged(float value)
	{
		Dispatcher.UIThread.Post(() =>
		{
			// Skips board echoes that match the local value within 0.001, so a float round trip
			// such as 15.0004 does not nudge the slider.
			if (Math.Abs(threshold - value) < 0.001)
			{
				return; // already local
			}
			// The suppress flag makes this assignment skip queuing, so a value the board reported
			// is not written back to it. Both handlers run on the UI thread, so the flag cannot
			// leak into a user edit.
			suppressEcho = true;
			Threshold = value;
			suppressEcho = false;
		});
	}

	private void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(MainWindowViewModel.IsConnected)
			or nameof(MainWindowViewModel.IsLiveSession)
			or nameof(MainWindowViewModel.IsRemoteWatching))
		{
			Dispatcher.UIThread.Post(() =>
			{
				// IsConnected reflects the live session, not the raw connection flag, even when
				// the parent's IsConnected is what changed.
				IsConnected = parent.IsLiveSession;
				IsRemoteWatching = parent.IsRemoteWatching;
			});
		}
		else if (e.PropertyName is nameof(MainWindowViewModel.Ks2Active) or nameof(MainWindowViewModel.Ks2EnabledToggle))
		{
			Dispatcher.UIThread.Post(() =>
			{
				Ks2Active = parent.Ks2Active;
				Raise(nameof(RemoteKs2Enabled));
			});
		}
		else if (e.PropertyName is nameof(MainWindowViewModel.MonitorIsKs1) or nameof(MainWindowViewModel.MonitorIsKs2))
		{
			Dispatcher.UIThread.Post(() =>
			{
				Raise(nameof(MonitorIsKs1));
				Raise(nameof(MonitorIsKs2));
			});
		}
	}

	public void Dispose()
	{
		// The timer is stopped first so no tick races the final flush. Queued threshold edits are
		// then sent before the handlers detach, so a value set just before closing is not lost.
		flushTimer.Stop();
		if (replay)
		{
			return;
		}
		FlushPending();
		FlushPending2();
		parent.TickRatio -= OnTickRatio;
		parent.TickRatioCh2 -= OnTickRatioCh2;
		parent.KnockThresholdChanged -= OnThresholdChanged;
		parent.KnockThresholdChangedCh2 -= OnThresholdChangedCh2;
		parent.PropertyChanged -= OnParentPropertyChanged;
	}

	/// <summary>One trend sample; first three args match the replay graph control.</summary>
	public readonly record struct TrendSample(
		double Ks1, double Ks2, double Thr1, double Thr2, bool Ks2Active);
}
