/*
 * Builds a range picker from two stacked sliders and a grid of two labels. A change to any value,
 * range or display property runs ApplyState, which snaps both ends, keeps the upper end at or
 * above the lower, and writes the result to the sliders and labels. Dragging a thumb goes the
 * other way: OnSliderMoved snaps the new value and writes LowerValue or UpperValue, and that
 * property change runs ApplyState again. The applying flag keeps the slider writes made inside
 * ApplyState from feeding back into OnSliderMoved. Colour properties take a separate path through
 * ApplyColors.
 */
using System.Globalization;

namespace Melreto.Studio.Controls;

/// <summary>
/// Picks a range between MinimumValue and MaximumValue with two sliders, one for each end. Values
/// snap to StepValue and the lower end never passes the upper one. Each end shows its display text
/// when CustomValueDisplay is set, else its value formatted with ValueLabelStringFormat.
/// </summary>
internal sealed class RangeSlider : ContentView
{
    public static readonly BindableProperty MinimumValueProperty = Create(nameof(MinimumValue), 0d, (slider, _) => slider.ApplyState());
    public static readonly BindableProperty MaximumValueProperty = Create(nameof(MaximumValue), 1d, (slider, _) => slider.ApplyState());
    /// <summary>
    /// Two-way, so a value written by OnSliderMoved after a drag also reaches a bound source.
    /// </summary>
    public static readonly BindableProperty LowerValueProperty = Create(nameof(LowerValue), 0d, (slider, _) => slider.ApplyState(), BindingMode.TwoWay);
    public static readonly BindableProperty UpperValueProperty = Create(nameof(UpperValue), 1d, (slider, _) => slider.ApplyState(), BindingMode.TwoWay);
    public static readonly BindableProperty StepValueProperty = Create(nameof(StepValue), 0d, (slider, _) => slider.ApplyState());
    public static readonly BindableProperty LowerValueDisplayValueProperty = Create(nameof(LowerValueDisplayValue), string.Empty, (slider, _) => slider.ApplyState());
    public static readonly BindableProperty UpperValueDisplayValueProperty = Create(nameof(UpperValueDisplayValue), string.Empty, (slider, _) => slider.ApplyState());
    public static readonly BindableProperty CustomValueDisplayProperty = Create(nameof(CustomValueDisplay), false, (slider, _) => slider.ApplyState());
    public static readonly BindableProperty ValueLabelStringFormatProperty = Create(nameof(ValueLabelStringFormat), "{0:F0}", (slider, _) => slider.ApplyState());
    /// <summary>
    /// These colour properties run only ApplyColors, and the constructor never calls it, so the
    /// sliders keep their own colours until one of these is set.
    /// </summary>
    public static readonly BindableProperty ThumbColorProperty = Create<Color?>(nameof(ThumbColor), null, (slider, _) => slider.ApplyColors());
    public static readonly BindableProperty ThumbBorderColorProperty = Create<Color?>(nameof(ThumbBorderColor), null, (slider, _) => slider.ApplyColors());
    public static readonly BindableProperty TrackColorProperty = Create<Color?>(nameof(TrackColor), null, (slider, _) => slider.ApplyColors());
    public static readonly BindableProperty TrackBorderColorProperty = Create<Color?>(nameof(TrackBorderColor), null, (slider, _) => slider.ApplyColors());
    public static readonly BindableProperty TrackHighlightColorProperty = Create<Color?>(nameof(TrackHighlightColor), null, (slider, _) => slider.ApplyColors());
    public static readonly BindableProperty TrackHighlightBorderColorProperty = Create<Color?>(nameof(TrackHighlightBorderColor), null, (slider, _) => slider.ApplyColors());

    private readonly Slider lowerSlider = new();
    private readonly Slider upperSlider = new();
    private readonly Label lowerLabel = new() { HorizontalOptions = LayoutOptions.Start };
    private readonly Label upperLabel = new() { HorizontalOptions = LayoutOptions.End };
    /// <summary>
    /// True while ApplyState runs, because writing a slider's Value raises ValueChanged; without
    /// the flag, OnSliderMoved would set LowerValue or UpperValue again in the middle of the
    /// update.
    /// </summary>
    private bool applying;

    public RangeSlider()
    {
        lowerSlider.ValueChanged += (_, e) => OnSliderMoved(isLower: true, e.NewValue);
        upperSlider.ValueChanged += (_, e) => OnSliderMoved(isLower: false, e.NewValue);
        Content = new VerticalStackLayout
        {
            Spacing = 4,
            Children = { lowerSlider, upperSlider, new Grid { Children = { lowerLabel, upperLabel } } },
        };
        // Lays out the initial 0 to 1 range from the property defaults, since no property-changed
        // callback has fired yet.
        ApplyState();
    }

    public double MinimumValue { get => (double)GetValue(MinimumValueProperty); set => SetValue(MinimumValueProperty, value); }

    public double MaximumValue { get => (double)GetValue(MaximumValueProperty); set => SetValue(MaximumValueProperty, value); }

    public double LowerValue { get => (double)GetValue(LowerValueProperty); set => SetValue(LowerValueProperty, value); }

    public double UpperValue { get => (double)GetValue(UpperValueProperty); set => SetValue(UpperValueProperty, value); }

    public double StepValue { get => (double)GetValue(StepValueProperty); set => SetValue(StepValueProperty, value); }

    public string LowerValueDisplayValue { get => (string)GetValue(LowerValueDisplayValueProperty); set => SetValue(LowerValueDisplayValueProperty, value); }

    public string UpperValueDisplayValue { get => (string)GetValue(UpperValueDisplayValueProperty); set => SetValue(UpperValueDisplayValueProperty, value); }

    public bool CustomValueDisplay { get => (bool)GetValue(CustomValueDisplayProperty); set => SetValue(CustomValueDisplayProperty, value); }

    public string ValueLabelStringFormat { get => (string)GetValue(ValueLabelStringFormatProperty); set => SetValue(ValueLabelStringFormatProperty, value); }

    public Color? ThumbColor { get => (Color?)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }

    public Color? ThumbBorderColor { get => (Color?)GetValue(ThumbBorderColorProperty); set => SetValue(ThumbBorderColorProperty, value); }

    public Color? TrackColor { get => (Color?)GetValue(TrackColorProperty); set => SetValue(TrackColorProperty, value); }

    public Color? TrackBorderColor { get => (Color?)GetValue(TrackBorderColorProperty); set => SetValue(TrackBorderColorProperty, value); }

    public Color? TrackHighlightColor { get => (Color?)GetValue(TrackHighlightColorProperty); set => SetValue(TrackHighlightColorProperty, value); }

    public Color? TrackHighlightBorderColor { get => (Color?)GetValue(TrackHighlightBorderColorProperty); set => SetValue(TrackHighlightBorderColorProperty, value); }

    /// <summary>
    /// Wraps BindableProperty.Create so each callback gets the typed control and the new value; the
    /// old value is dropped.
    /// </summary>
    private static BindableProperty Create<T>(string name, T defaultValue, Action<RangeSlider, T> changed, BindingMode mode = BindingMode.OneWay)
        => BindableProperty.Create(name, typeof(T), typeof(RangeSlider), defaultValue, mode, propertyChanged: (bindable, _, newValue) => changed((RangeSlider)bindable, (T)newValue));

    /// <summary>
    /// Takes the ends in either order and counts steps from the minimum, not from zero. With
    /// minimum 2, step 0.5 and value 3.3, (3.3 - 2) / 0.5 = 2.6 rounds to 3, giving 3.5. A step of
    /// zero or less skips snapping and only clamps. Math.Round sends exact halves to the even step.
    /// </summary>
    private double Snap(double value)
    {
        double minimum = Math.Min(MinimumValue, MaximumValue);
        double maximum = Math.Max(MinimumValue, MaximumValue);
        if (StepValue > 0)
        {
            value = minimum + Math.Round((value - minimum) / StepValue) * StepValue;
        }

        return Math.Clamp(value, minimum, maximum);
    }

    private void OnSliderMoved(bool isLower, double value)
    {
        if (applying)
        {
            return;
        }

        // Pulling the lower thumb past the upper end stores UpperValue; for example, with
        // UpperValue 5, dragging the lower thumb to 7 stores 5. The resulting ApplyState then
        // moves the thumb back to 5.
        double snapped = Snap(value);
        if (isLower)
        {
            LowerValue = Math.Min(snapped, UpperValue);
        }
        else
        {
            UpperValue = Math.Max(snapped, LowerValue);
        }
    }

    /// <summary>
    /// Reads the bound properties but never writes them back; only the sliders and labels change
    /// here.
    /// </summary>
    private void ApplyState()
    {
        if (applying)
        {
            return;
        }

        applying = true;
        try
        {
            double minimum = Math.Min(MinimumValue, MaximumValue);
            double maximum = Math.Max(MinimumValue, MaximumValue);
            foreach (var slider in new[] { lowerSlider, upperSlider })
            {
                // The maximum is raised first so that the minimum never passes it on the way.
                slider.Maximum = Math.Max(maximum, minimum + 1e-9);
                slider.Minimum = minimum;
            }

            double lower = Snap(LowerValue);
            // If the stored UpperValue is below LowerValue, the upper slider and label show the
            // lower value while UpperValue itself keeps its stored value.
            double upper = Math.Max(Snap(UpperValue), lower);
            // These writes raise ValueChanged, which OnSliderMoved ignores because applying is
            // set.
            lowerSlider.Value = lower;
            upperSlider.Value = upper;
            // Labels show the snapped values, or the caller's display strings when
            // CustomValueDisplay is on.
            lowerLabel.Text = CustomValueDisplay ? LowerValueDisplayValue : Format(lower);
            upperLabel.Text = CustomValueDisplay ? UpperValueDisplayValue : Format(upper);
        }
        finally
        {
            applying = false;
        }
    }

    private string Format(double value)
    {
        string format = string.IsNullOrEmpty(ValueLabelStringFormat) ? "{0:F0}" : ValueLabelStringFormat;
        // A format holding a brace is used as given; a bare specifier such as "F2" becomes
        // "{0:F2}", so 3.14159 shows as "3.14" in the current culture. An empty format falls back
        // to "{0:F0}".
        return string.Format(CultureInfo.CurrentCulture, format.Contains('{') ? format : "{0:" + format + "}", value);
    }

    /// <summary>
    /// Each fill colour falls back to its border colour, which this code uses for nothing else. The
    /// highlight colour goes to the track between the slider's minimum and its thumb, and the plain
    /// track colour goes to the rest.
    /// </summary>
    private void ApplyColors()
    {
        foreach (var slider in new[] { lowerSlider, upperSlider })
        {
            slider.ThumbColor = ThumbColor ?? ThumbBorderColor;
            slider.MinimumTrackColor = TrackHighlightColor ?? TrackHighlightBorderColor;
            slider.MaximumTrackColor = TrackColor ?? TrackBorderColor;
        }
    }
}
