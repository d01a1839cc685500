/*
 * Checks feedback submission end to end against a local cloud test environment. It signs up an
 * account, writes a marked log line, submits feedback with logs attached, and checks that the
 * stored row carries the account's user id, the message and the marker. It then points the cloud
 * URL at a listener that never answers and checks that a timed-out upload ends as an error
 * message.
 */
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Leads;
using Melreto.Studio.Logging;
using Melreto.Studio.Preferences;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;

namespace Melreto.Tests.Cloud;

/// <summary>
/// Tests in one xUnit collection run one at a time, which matters here because this test changes a
/// process-wide environment variable.
/// </summary>
[Collection(GlobalStateCollection.Name)]
public sealed class FeedbackTests
{
    [Fact]
    public async Task FeedbackWithStudioLogsReachesTheFunctionWithTheAccountsToken()
    {
        await using var environment = await CloudTestEnvironment.StartAsync();
        var storage = new CloudTestEnvironment.MemoryEncryptedStorage();
        var accounts = new EncryptedAccountAuthenticationStore(storage);
        var http = new SharedHttpClient();
        var analytics = new PostHogAnalyticsService(environment.Paths, http);
        var leads = new StudioLeadCaptureService(accounts, new EncryptedLeadCaptureStore(storage), http, analytics);
        // The sign-up sets accounts.Current, whose user id the stored feedback row must match
        // later.
        Assert.True((await leads.SignUpAsync("Ada Lovelace", "Analytical Engines", "ada@example.com", "secret1")).IsSuccess);
        var loggerFactory = new StudioApplicationLoggerFactory(environment.Paths.ApplicationLogsPath, analytics);
        // The marker goes through the same logger factory the service is given, so finding it in
        // studio_logs shows the logs were attached.
        loggerFactory.Create(nameof(FeedbackTests)).Info("feedback-marker cart total is wrong");
        var preferences = new UserPreferences(new FilePreferencesStore(Path.Combine(environment.Folder, "studio-preferences.json")));
        var service = new StudioFeedbackService(environment.Paths, http, environment.CreateHostRuntime(), preferences, leads, loggerFactory, analytics);
        var sheet = new FeedbackViewModel(service, leads) { Message = "Totals are wrong after checkout", IncludeStudioLogs = true };
        sheet.FeatureTags.Single(tag => tag.Value == "sessions").ToggleCommand.Execute(null);

        await sheet.SubmitAsync();

        // An empty error message means the first submission succeeded.
        Assert.Equal(string.Empty, sheet.ErrorMessage);
        var received = Assert.Single(environment.Cloud.Store.Rows("studio_feedback"));
        Assert.Equal(accounts.Current!.UserId, received["user_id"]!.ToString());
        Assert.Equal("Totals are wrong after checkout", received["message"]!.ToString());
        Assert.Contains("feedback-marker cart total is wrong", received["studio_logs"]!.ToString());

        // An upload that outlasts the client's timeout is a failure, not a cancellation by the user.
        using var silentServer = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port, and nothing ever reads from the listener, so the
        // request can only end by timing out.
        silentServer.Start();
        // The previous value is kept so the finally block can restore it even if the submission
        // throws.
        var cloudUrl = Environment.GetEnvironmentVariable("MELRETO_SUPABASE_URL");
        Environment.SetEnvironmentVariable("MELRETO_SUPABASE_URL", $"http://127.0.0.1:{((System.Net.IPEndPoint)silentServer.LocalEndpoint).Port}");
        var slowHttp = new SharedHttpClient();
        // A one-second timeout keeps the failing case short.
        slowHttp.HttpClient.Timeout = TimeSpan.FromSeconds(1);
        sheet = new FeedbackViewModel(new StudioFeedbackService(environment.Paths, slowHttp, environment.CreateHostRuntime(), preferences, leads, loggerFactory, analytics), leads) { Message = "Slow network" };
        sheet.FeatureTags.Single(tag => tag.Value == "sessions").ToggleCommand.Execute(null);
        try
        {
            await sheet.SubmitAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELRETO_SUPABASE_URL", cloudUrl);
        }

        // HttpClient reports a timeout as a cancellation exception, so this checks that the sheet
        // still shows it as a submit failure.
        Assert.StartsWith("Unable to submit feedback:", sheet.ErrorMessage);
    }
}
