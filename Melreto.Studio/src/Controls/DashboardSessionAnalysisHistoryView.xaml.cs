/*
 * Passes the Session property into historyHost's binding context and raises ArchiveRunRequested
 * with the run behind a clicked archive button. Construction and Session changes both go through
 * ApplyState, so the host's context follows the property.
 */
namespace Melreto.Studio.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
internal sealed partial class DashboardSessionAnalysisHistoryView : ContentView
{
	public static readonly BindableProperty SessionProperty =
		BindableProperty.Create(
			nameof(Session),
			typeof(Melreto.Studio.ViewModels.SessionViewModel),
			typeof(DashboardSessionAnalysisHistoryView),
			propertyChanged: HandleSessionPropertyChanged);

	public DashboardSessionAnalysisHistoryView()
	{
		InitializeComponent();
		// Runs after InitializeComponent, since historyHost exists only then.
		ApplyState();
	}

	public event EventHandler<DashboardSessionAnalysisRunRequestedEventArgs>? ArchiveRunRequested;

	public Melreto.Studio.ViewModels.SessionViewModel? Session
	{
		get => (Melreto.Studio.ViewModels.SessionViewModel?)GetValue(SessionProperty);
		set => SetValue(SessionProperty, value);
	}

	private static void HandleSessionPropertyChanged(BindableObject bindable,
	                                                 object? oldValue,
	                                                 object? newValue)
	{
		((DashboardSessionAnalysisHistoryView)bindable).ApplyState();
	}

	private void ApplyState()
	{
		// A null Session is passed through and clears the host's context.
		historyHost.BindingContext = Session;
	}

	private void HandleArchiveRunButtonClicked(object? sender, EventArgs e)
	{
		// CommandParameter is tried first, then the sender's BindingContext, so a button that sets
		// either one still yields the run.
		var item = (sender as Button)?.CommandParameter as Melreto.Studio.ViewModels.SessionAiExtractionRunViewModel
		           ?? ((sender as BindableObject)?.BindingContext as Melreto.Studio.ViewModels.SessionAiExtractionRunViewModel);
		// A click with no resolvable run raises no event.
		if (item is null)
			return;

		ArchiveRunRequested?.Invoke(this, new DashboardSessionAnalysisRunRequestedEventArgs(item));
	}
}
