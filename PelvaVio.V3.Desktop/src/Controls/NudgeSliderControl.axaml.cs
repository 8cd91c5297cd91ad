using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Globalization;

namespace PelvaVio.V3.Desktop.Controls;

/// <summary>
/// Compact slider with inline minus/plus buttons and three step-size chips
/// (e.g. ±1, ±5, ±10) to the right of the track. The selected step chip is
/// remembered across nudge clicks.
/// </summary>
public partial class NudgeSliderControl : UserControl
{
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<NudgeSliderControl, string>(nameof(Label), "");

    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<NudgeSliderControl, double>(
            nameof(Value), 0, defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<NudgeSliderControl, double>(nameof(Minimum), 0);

    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<NudgeSliderControl, double>(nameof(Maximum), 100);

    public static readonly StyledProperty<double> TickFrequencyProperty =
        AvaloniaProperty.Register<NudgeSliderControl, double>(nameof(TickFrequency), 1);

    public static readonly StyledProperty<string> ValueLabelProperty =
        AvaloniaProperty.Register<NudgeSliderControl, string>(nameof(ValueLabel), "");

    public static readonly StyledProperty<string> InfoProperty =
        AvaloniaProperty.Register<NudgeSliderControl, string>(nameof(Info), "");

    public static readonly StyledProperty<double> Step1Property =
        AvaloniaProperty.Register<NudgeSliderControl, double>(nameof(Step1), 1);
    public static readonly StyledProperty<double> Step2Property =
        AvaloniaProperty.Register<NudgeSliderControl, double>(nameof(Step2), 5);
    public static readonly StyledProperty<double> Step3Property =
        AvaloniaProperty.Register<NudgeSliderControl, double>(nameof(Step3), 10);

    /// <summary>
    /// When true, the slider axis is logarithmic in <see cref="Value"/>: dragging,
    /// clicking and keyboard steps happen uniformly in log space, so a wide range
    /// gets fine control at the low end without making large values span a huge
    /// number of pixels. <see cref="Value"/> itself is always real-world scale;
    /// this only changes how the slider maps that value onto its 0..1 axis.
    /// Buttons and chips still step by fixed linear amounts in value space.
    /// </summary>
    public static readonly StyledProperty<bool> IsLogarithmicProperty =
        AvaloniaProperty.Register<NudgeSliderControl, bool>(nameof(IsLogarithmic));

    public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double TickFrequency { get => GetValue(TickFrequencyProperty); set => SetValue(TickFrequencyProperty, value); }
    public string ValueLabel { get => GetValue(ValueLabelProperty); set => SetValue(ValueLabelProperty, value); }
    public string Info { get => GetValue(InfoProperty); set => SetValue(InfoProperty, value); }
    public double Step1 { get => GetValue(Step1Property); set => SetValue(Step1Property, value); }
    public double Step2 { get => GetValue(Step2Property); set => SetValue(Step2Property, value); }
    public double Step3 { get => GetValue(Step3Property); set => SetValue(Step3Property, value); }
    public bool IsLogarithmic { get => GetValue(IsLogarithmicProperty); set => SetValue(IsLogarithmicProperty, value); }

    private double currentStep = 5;
    private bool syncing;

    public NudgeSliderControl()
    {
        InitializeComponent();
        slider.PropertyChanged += (_, e) =>
        {
            // Ignores slider changes this control made itself, so a Value update does not bounce
            // back through the slider and get rewritten.
            if (syncing) return;
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && e.NewValue is double d)
            {
                double v = SliderPosToValue(d);
                // The 1e-6 tolerance stops log round-trip noise from overwriting Value with a
                // slightly different number.
                if (Math.Abs(v - Value) > 1e-6)
                {
                    syncing = true;
                    Value = v;
                    syncing = false;
                }
            }
        };
        Loaded += (_, _) =>
        {
            // The range must be applied before the position, or the slider would clamp the
            // position against its previous Minimum/Maximum.
            ApplySliderRange();
            syncing = true;
            slider.Value = ValueToSliderPos(Value);
            syncing = false;
            // The middle chip starts as the selected step each time the control loads.
            currentStep = Step2;
            UpdateChipLabels();
            UpdateChipSelection();
        };
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Property changes can arrive before InitializeComponent has created the named parts.
        if (slider == null) return; // not built yet
        if (e.Property == ValueProperty && e.NewValue is double v)
        {
            if (syncing) return;
            double p = ValueToSliderPos(v);
            if (Math.Abs(slider.Value - p) > 1e-6)
            {
                syncing = true;
                slider.Value = p;
                syncing = false;
            }
        }
        else if (e.Property == MinimumProperty || e.Property == MaximumProperty
            || e.Property == TickFrequencyProperty || e.Property == IsLogarithmicProperty)
        {
            // The new range can clamp the slider's old position; inside the guard that clamp does
            // not overwrite Value.
            syncing = true;
            ApplySliderRange();
            slider.Value = ValueToSliderPos(Value);
            syncing = false;
        }
        else if (e.Property == Step1Property || e.Property == Step2Property || e.Property == Step3Property)
        {
            // Changing Step2 resets the selected step to it even if another chip was chosen; Step1
            // or Step3 changes keep the selection unless it no longer matches any chip.
            if (e.Property == Step2Property)
                currentStep = Step2;
            // Before the chips exist, Loaded applies labels and selection instead.
            if (chipA != null)
            {
                UpdateChipLabels();
                UpdateChipSelection();
            }
        }
    }

    /// <summary>
    /// In logarithmic mode the underlying <see cref="Slider"/> axis is a fixed
    /// normalized 0..1 range without ticks, and the real value<->position mapping
    /// is done manually in <see cref="ValueToSliderPos"/> and
    /// <see cref="SliderPosToValue"/>. Otherwise the slider mirrors
    /// <see cref="Minimum"/>, <see cref="Maximum"/> and <see cref="TickFrequency"/>.
    /// </summary>
    private void ApplySliderRange()
    {
        if (IsLogarithmic)
        {
            slider.Minimum = 0;
            slider.Maximum = 1;
            slider.TickFrequency = 0;
        }
        else
        {
            slider.Minimum = Minimum;
            slider.Maximum = Maximum;
            slider.TickFrequency = TickFrequency;
        }
    }

    private double ValueToSliderPos(double v)
    {
        if (!IsLogarithmic) return v;
        // Log is undefined at zero or below, so a non-positive Minimum is raised to 1e-9; values
        // below that clamp to position 0.
        double lo = Math.Max(Minimum, 1e-9);
        // Keeps hi strictly above lo so the log range stays positive, e.g. Minimum 10, Maximum 5
        // gives hi 10.001.
        double hi = Math.Max(Maximum, lo * 1.0001);
        double vc = Math.Clamp(v, lo, hi);
        double range = Math.Log(hi) - Math.Log(lo);
        // Example: lo 1, hi 1000, v 10 gives (ln 10 - ln 1) / ln 1000 = 1/3.
        return range <= 0 ? 0 : (Math.Log(vc) - Math.Log(lo)) / range;
    }

    private double SliderPosToValue(double p)
    {
        if (!IsLogarithmic) return p;
        double lo = Math.Max(Minimum, 1e-9);
        double hi = Math.Max(Maximum, lo * 1.0001);
        double pc = Math.Clamp(p, 0, 1);
        // Inverse of ValueToSliderPos: position 0.5 with lo 1, hi 100 gives 1 * 100^0.5 = 10.
        return lo * Math.Pow(hi / lo, pc);
    }

    private void Down_Click(object? sender, RoutedEventArgs e)
    {
        // Nudges are linear in value space even when the slider is logarithmic, and stop at
        // Minimum rather than wrapping.
        Value = Math.Max(Minimum, Value - currentStep);
    }

    private void Up_Click(object? sender, RoutedEventArgs e)
    {
        Value = Math.Min(Maximum, Value + currentStep);
    }

    private void Chip_Click(object? sender, RoutedEventArgs e)
    {
        // The chip's Tag holds its step as a double, set in UpdateChipLabels; a chip without such
        // a tag is ignored.
        if (sender is Button b && b.Tag is double step)
        {
            currentStep = step;
            UpdateChipSelection();
        }
    }

    private void UpdateChipLabels()
    {
        chipATxt.Text = FormatStep(Step1);
        chipBTxt.Text = FormatStep(Step2);
        chipCTxt.Text = FormatStep(Step3);
        // Tags must be set here because Chip_Click and UpdateChipSelection read the step from
        // them.
        chipA.Tag = Step1;
        chipB.Tag = Step2;
        chipC.Tag = Step3;
    }

    private void UpdateChipSelection()
    {
        foreach (var chip in new[] { chipA, chipB, chipC })
        {
            // Tolerance match, so a step derived from arithmetic still highlights its chip; if no
            // chip matches, none is shown selected.
            bool sel = chip.Tag is double s && Math.Abs(s - currentStep) < 1e-4;
            chip.Classes.Set("selected", sel);
        }
    }

    /// <summary>
    /// Fewer decimals for larger steps, e.g. 5 shows "5", 0.25 shows "0.25", 0.005 shows "0.005";
    /// invariant culture keeps a dot as separator.
    /// </summary>
    private static string FormatStep(double s)
    {
        if (s >= 1)
            return s.ToString("0", CultureInfo.InvariantCulture);
        if (s >= 0.01)
            return s.ToString("0.##", CultureInfo.InvariantCulture);
        return s.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
