using System.ComponentModel;
using Melreto.Host.Rendering;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// The whole session's timeline with a draggable range: the slice selector's time picker.
/// </summary>
internal sealed partial class SessionSliceTimelineView : ContentView
{
    /// <summary>
    /// Summary and both range ends are two-way. The range ends are how a range dragged on the chart
    /// reaches the binding source.
    /// </summary>
    public static readonly BindableProperty SummaryProperty = Create<string>(nameof(Summary), string.Empty, BindingMode.TwoWay);
    public static readonly BindableProperty MetricChartProperty = Create<HostMetricChartState?>(nameof(MetricChart), null);
    /// <summary>
    /// The empty-list default is a single instance, shared by every instance of the view.
    /// </summary>
    public static readonly BindableProperty AnnotationsProperty = Create<IReadOnlyList<SessionAnnotation>>(nameof(Annotations), []);
    public static readonly BindableProperty VisualTreeSnapshotsProperty = Create<IReadOnlyList<SessionVisualTreeSnapshot>>(nameof(VisualTreeSnapshots), []);
    public static readonly BindableProperty ArtifactSnapshotsProperty = Create<IReadOnlyList<SessionArtifactSnapshot>>(nameof(ArtifactSnapshots), []);
    public static readonly BindableProperty LifecycleTransitionsProperty = Create<IReadOnlyList<SessionLifecycleTransition>>(nameof(LifecycleTransitions), []);
    public static readonly BindableProperty TouchRecordsProperty = Create<IReadOnlyList<SessionTouchInputRecord>>(nameof(TouchRecords), []);
    public static readonly BindableProperty SelectedRangeStartUtcProperty = Create<DateTimeOffset?>(nameof(SelectedRangeStartUtc), null, BindingMode.TwoWay);
    public static readonly BindableProperty SelectedRangeEndUtcProperty = Create<DateTimeOffset?>(nameof(SelectedRangeEndUtc), null, BindingMode.TwoWay);
    public static readonly BindableProperty SelectionScopeKeyProperty = Create<string>(nameof(SelectionScopeKey), string.Empty);

    public SessionSliceTimelineView()
    {
        // No ApplyState runs here, so the chart keeps its own defaults until a bindable property
        // changes.
        InitializeComponent();
    }

    public string Summary { get => (string)GetValue(SummaryProperty); set => SetValue(SummaryProperty, value); }

    public HostMetricChartState? MetricChart { get => (HostMetricChartState?)GetValue(MetricChartProperty); set => SetValue(MetricChartProperty, value); }

    public IReadOnlyList<SessionAnnotation> Annotations { get => (IReadOnlyList<SessionAnnotation>)GetValue(AnnotationsProperty); set => SetValue(AnnotationsProperty, value); }

    public IReadOnlyList<SessionVisualTreeSnapshot> VisualTreeSnapshots { get => (IReadOnlyList<SessionVisualTreeSnapshot>)GetValue(VisualTreeSnapshotsProperty); set => SetValue(VisualTreeSnapshotsProperty, value); }

    public IReadOnlyList<SessionArtifactSnapshot> ArtifactSnapshots { get => (IReadOnlyList<SessionArtifactSnapshot>)GetValue(ArtifactSnapshotsProperty); set => SetValue(ArtifactSnapshotsProperty, value); }

    public IReadOnlyList<SessionLifecycleTransition> LifecycleTransitions { get => (IReadOnlyList<SessionLifecycleTransition>)GetValue(LifecycleTransitionsProperty); set => SetValue(LifecycleTransitionsProperty, value); }

    public IReadOnlyList<SessionTouchInputRecord> TouchRecords { get => (IReadOnlyList<SessionTouchInputRecord>)GetValue(TouchRecordsProperty); set => SetValue(TouchRecordsProperty, value); }

    public DateTimeOffset? SelectedRangeStartUtc { get => (DateTimeOffset?)GetValue(SelectedRangeStartUtcProperty); set => SetValue(SelectedRangeStartUtcProperty, value); }

    public DateTimeOffset? SelectedRangeEndUtc { get => (DateTimeOffset?)GetValue(SelectedRangeEndUtcProperty); set => SetValue(SelectedRangeEndUtcProperty, value); }

    public string SelectionScopeKey { get => (string)GetValue(SelectionScopeKeyProperty); set => SetValue(SelectionScopeKeyProperty, value); }

    /// <summary>
    /// A range dragged on the chart becomes the selected range.
    /// </summary>
    private void TimelineChartOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each end is copied when its own change arrives. Setting either end runs ApplyState,
        // which writes both current ends back to the chart. SetValue with an equal value raises no
        // change, so that write-back does not loop through this handler.
        if (e.PropertyName == nameof(MetricsChartView.HighlightedRangeStartUtc))
        {
            SelectedRangeStartUtc = timelineChart.HighlightedRangeStartUtc;
        }
        else if (e.PropertyName == nameof(MetricsChartView.HighlightedRangeEndUtc))
        {
            SelectedRangeEndUtc = timelineChart.HighlightedRangeEndUtc;
        }
    }

    /// <summary>
    /// Every value is pushed to the chart on each property change, with no equality checks. The
    /// chart therefore sees repeated assignments of values that did not change.
    /// </summary>
    private void ApplyState()
    {
        summaryLabel.Text = Summary;
        timelineChart.ChartState = MetricChart;
        timelineChart.Annotations = Annotations;
        timelineChart.VisualTreeSnapshots = VisualTreeSnapshots;
        timelineChart.ArtifactSnapshots = ArtifactSnapshots;
        timelineChart.LifecycleTransitions = LifecycleTransitions;
        timelineChart.Touches = TouchRecords;
        timelineChart.HighlightedRangeStartUtc = SelectedRangeStartUtc;
        timelineChart.HighlightedRangeEndUtc = SelectedRangeEndUtc;
        timelineChart.SelectionScopeKey = SelectionScopeKey;
    }

    /// <summary>
    /// Every property shares one handler, so any change reruns the whole ApplyState. The binding
    /// mode is OneWay unless one is given.
    /// </summary>
    private static BindableProperty Create<T>(string name, T defaultValue, BindingMode bindingMode = BindingMode.OneWay) =>
        BindableProperty.Create(name, typeof(T), typeof(SessionSliceTimelineView), defaultValue, bindingMode, propertyChanged: (bindable, _, _) => ((SessionSliceTimelineView)bindable).ApplyState());
}
