/*
 * Drives the lead-capture gate view model against a cloud server that each test starts, always
 * from inside OnMainThreadAsync. One test checks that sign-up, then email confirmation, then
 * sign-in completes the capture. The other checks that a wrong password keeps the gate closed.
 * CreateGate wires the gate, the account store, the analytics service and the lead store, and the
 * account and lead stores share one in-memory encrypted storage. It returns the account store and
 * analytics beside the gate so the tests can assert on what was stored and sent.
 */
using System.Net.Http.Json;
using Melreto.Studio.Accounts;
using Melreto.Studio.Analytics;
using Melreto.Studio.Leads;
using Melreto.Studio.Services;
using Melreto.Studio.ViewModels;
using Melreto.Studio.Web;
using Melreto.Stubs.Cloud;

namespace Melreto.Tests.Cloud;

[Collection(GlobalStateCollection.Name)]
public sealed class LeadCaptureTests
{
    [Fact]
    public async Task SignUpThenConfirmedSignInStoresTheAccountAndOpensTheGate()
    {
        // ConfirmEmail = true makes the server hold the new account until its link is visited, so
        // the first submit only registers and must not complete the capture.
        await using var environment = await CloudTestEnvironment.StartAsync(new CloudStandInOptions { ConfirmEmail = true });
        await CloudTestEnvironment.OnMainThreadAsync(async () =>
        {
            var (gate, accounts, analytics) = CreateGate(environment);
            // The capture task is taken before any submit so the test can show it stays pending
            // after sign-up and completes only after the confirmed sign-in.
            var waiting = gate.WaitForCaptureAsync();
            gate.ShowSignUpMode();
            gate.FullName = "Ada Lovelace";
            gate.Company = "Analytical Engines";
            // The address is given in mixed case while the confirmation link and the stored
            // account use lowercase, so the flow is expected to normalise it.
            gate.Email = "Ada@Example.com";
            gate.Password = gate.ConfirmPassword = "secret1";

            await gate.SubmitAsync();
            Assert.Equal(string.Empty, gate.ErrorMessage);
            Assert.False(waiting.IsCompleted);
            // After a sign-up awaiting confirmation the gate is expected to show no error, keep
            // the capture pending and switch itself to sign-in mode.
            Assert.True(gate.IsSignInMode);

            // A plain GET of the confirmation link acts as the user opening it in a browser;
            // EnsureSuccessStatusCode fails the test if the link is refused.
            using var browser = new HttpClient();
            (await browser.GetAsync(environment.Cloud.Store.ConfirmationLink("ada@example.com"))).EnsureSuccessStatusCode();
            // The second submit runs in the sign-in mode the first one switched to, with the same
            // credentials.
            gate.Password = "secret1";
            await gate.SubmitAsync();

            // The 10-second bound turns a capture that never completes into a timeout failure
            // instead of a hung test.
            await waiting.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("ada@example.com", accounts.Current!.Email);
            Assert.Equal("sign-in", accounts.Current.AuthenticationMethod);
            Assert.Equal("Analytical Engines", accounts.Current.Company);
            // Queued analytics events are flushed so they reach the server's captured-event list
            // before it is searched.
            await analytics.FlushAsync();
            Assert.Contains(environment.Cloud.Store.CapturedEvents(), captured => captured["event"]!.ToString() == "studio_account_sign_in_completed");
        });
    }

    [Fact]
    public async Task WrongPasswordLeavesTheGateClosedWithTheServersMessage()
    {
        await using var environment = await CloudTestEnvironment.StartAsync();
        // The account is created straight through the auth signup endpoint, outside the gate, so
        // the gate only ever attempts the sign-in.
        using (var client = new HttpClient { DefaultRequestHeaders = { { "apikey", "test" } } })
        {
            (await client.PostAsJsonAsync(new Uri(environment.Cloud.BaseUri, "auth/v1/signup"), new { email = "ada@example.com", password = "secret1" })).EnsureSuccessStatusCode();
        }

        await CloudTestEnvironment.OnMainThreadAsync(async () =>
        {
            var (gate, accounts, _) = CreateGate(environment);
            var waiting = gate.WaitForCaptureAsync();
            gate.ShowSignInMode();
            gate.Email = "ada@example.com";
            gate.Password = "wrong-password";

            await gate.SubmitAsync();

            // The server's own error text is expected in ErrorMessage, with the gate still
            // required, the capture pending and no account stored.
            Assert.Contains("Invalid login credentials", gate.ErrorMessage);
            Assert.True(gate.IsCaptureRequired);
            Assert.False(waiting.IsCompleted);
            Assert.Null(accounts.Current);
        });
    }

    /// <summary>
    /// Builds a fresh set of services for each call, so tests share no account or lead state beyond
    /// the server itself.
    /// </summary>
    private static (LeadCaptureViewModel Gate, IAccountAuthenticationStore Accounts, IStudioAnalyticsService Analytics) CreateGate(CloudTestEnvironment environment)
    {
        var storage = new CloudTestEnvironment.MemoryEncryptedStorage();
        var accounts = new EncryptedAccountAuthenticationStore(storage);
        var http = new SharedHttpClient();
        var analytics = new PostHogAnalyticsService(environment.Paths, http);
        var service = new StudioLeadCaptureService(accounts, new EncryptedLeadCaptureStore(storage), http, analytics);
        return (new LeadCaptureViewModel(service), accounts, analytics);
    }
}
