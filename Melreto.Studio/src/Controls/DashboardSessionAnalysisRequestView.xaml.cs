/*
 * Hosts a session's analysis request: setting Session, through binding or code, makes that session
 * the binding context of requestHost, and the run-button click handler raises RunRequested with
 * empty arguments, so listeners read Session themselves.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Controls;

internal sealed partial class DashboardSessionAnalysisRequestView : ContentView
{
    public static readonly BindableProperty SessionProperty =
        BindableProperty.Create(
            nameof(Session),
            typeof(SessionViewModel),
            typeof(DashboardSessionAnalysisRequestView),
            propertyChanged: HandleSessionPropertyChanged);

    public DashboardSessionAnalysisRequestView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, which creates requestHost, so the host starts with the
        // current, usually null, Session as its context.
        ApplyState();
    }

    public event EventHandler? RunRequested;

    public SessionViewModel? Session
    {
        get => (SessionViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }

    /// <summary>
    /// Static callback for every Session change; the cast holds because the property is registered
    /// on this type.
    /// </summary>
    private static void HandleSessionPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        ((DashboardSessionAnalysisRequestView)bindable).ApplyState();
    }

    private void ApplyState()
    {
        requestHost.BindingContext = Session;
    }

    private void HandleRunButtonClicked(object? sender, EventArgs e)
    {
        RunRequested?.Invoke(this, EventArgs.Empty);
    }
}
