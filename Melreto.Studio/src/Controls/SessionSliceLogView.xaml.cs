using Melreto.Studio.Logs;
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

/// <summary>
/// The logs of the selected slice under its summary line.
/// </summary>
internal sealed partial class SessionSliceLogView : ContentView
{
    /// <summary>
    /// This property is two-way. A change writes the label directly instead of going through a
    /// shared refresh.
    /// </summary>
    public static readonly BindableProperty SummaryProperty = BindableProperty.Create(
        nameof(Summary), typeof(string), typeof(SessionSliceLogView), string.Empty, BindingMode.TwoWay,
        propertyChanged: (bindable, _, newValue) => ((SessionSliceLogView)bindable).summaryLabel.Text = (string?)newValue);

    /// <summary>
    /// Only LogTimeFormat is taken from the session, and only once, when Session is set. No
    /// PropertyChanged subscription follows later changes, and with no session the format is local
    /// time.
    /// </summary>
    public static readonly BindableProperty SessionProperty = BindableProperty.Create(
        nameof(Session), typeof(SessionViewModel), typeof(SessionSliceLogView),
        propertyChanged: (bindable, _, newValue) => ((SessionSliceLogView)bindable).sliceLogView.LogTimeFormat = (newValue as SessionViewModel)?.LogTimeFormat ?? LogTimeFormat.Local);

    /// <summary>
    /// A null source is passed on to the log view as it is.
    /// </summary>
    public static readonly BindableProperty LogSourceProperty = BindableProperty.Create(
        nameof(LogSource), typeof(ILogSource), typeof(SessionSliceLogView),
        propertyChanged: (bindable, _, newValue) => ((SessionSliceLogView)bindable).sliceLogView.LogSource = (ILogSource?)newValue);

    public SessionSliceLogView()
    {
        InitializeComponent();
    }

    public string Summary { get => (string)GetValue(SummaryProperty); set => SetValue(SummaryProperty, value); }

    public SessionViewModel? Session { get => (SessionViewModel?)GetValue(SessionProperty); set => SetValue(SessionProperty, value); }

    public ILogSource? LogSource { get => (ILogSource?)GetValue(LogSourceProperty); set => SetValue(LogSourceProperty, value); }
}
