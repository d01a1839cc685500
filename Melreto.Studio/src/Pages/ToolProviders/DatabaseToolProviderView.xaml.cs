/*
 * Connects the database tool group's controls to a DatabaseToolViewModel. Refresh lists the
 * databases, and taps set the selected database and table. Describe, download and execute act on
 * whatever the view model holds as selected. Every async action returns an OperationResult that
 * goes to ToolProviderAlerts, so only failures raise an alert, titled after the action.
 */
using Melreto.Studio.ViewModels;

namespace Melreto.Studio.Pages.ToolProviders;

/// <summary>
/// The database tool group: the app's SQL databases, their schema, queries and downloads.
/// </summary>
internal sealed partial class DatabaseToolProviderView : ContentView
{
    public DatabaseToolProviderView(DatabaseToolViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
    }

    private DatabaseToolViewModel ViewModel => (DatabaseToolViewModel)BindingContext;

    private async void RefreshButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.RefreshDatabasesAsync(), "Unable to List Databases");
    }

    private void DatabaseOnTapped(object? sender, TappedEventArgs e)
    {
        // The tapped row's binding context supplies the database. Any other sender is ignored.
        if (sender is BindableObject { BindingContext: DatabaseInfoViewModel database })
        {
            ViewModel.SelectedDatabase = database;
        }
    }

    private void TableOnTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject { BindingContext: DatabaseTableViewModel table })
        {
            // Selecting a table fetches nothing here. Schema and query work wait for their
            // buttons.
            ViewModel.SelectedTable = table;
        }
    }

    private async void DescribeButtonOnClicked(object? sender, EventArgs e)
    {
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.DescribeSelectedDatabaseAsync(), "Unable to Read Schema");
    }

    private async void DownloadButtonOnClicked(object? sender, EventArgs e)
    {
        // No target is passed, so the view model's current selected database decides what is
        // downloaded.
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.DownloadSelectedDatabaseAsync(), "Unable to Download Database");
    }

    private async void ExecuteButtonOnClicked(object? sender, EventArgs e)
    {
        // The query text and target come from the view model's own state, not from this handler.
        await ToolProviderAlerts.ShowFailureAsync(await ViewModel.ExecuteQueryAsync(), "Unable to Run Query");
    }
}
