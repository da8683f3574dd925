/*
 * Drives EntraIdSettingsViewModel and EntraIdClient against the local Entra service that
 * TestSupport starts. Each test builds a fresh EntraIdAuthenticationService through
 * TestSupport.NewAuthService and records the requested dialogs in a RecordingDialogService. The
 * command tests execute AuthenticateCommand and then poll with TestSupport.Until, because the
 * sign-in work continues after Execute returns. They read the outcome from IsAuthenticated,
 * AccessToken and the recorded dialog messages. The startup test sets the three ENTRA_* variables
 * only around InitiateAuthenticationAsync and clears them in finally, because all tests share the
 * process environment.
 */
using System;
using System.Threading.Tasks;
using DSInternals.Win32.WebAuthn.Fido2UI;
using Xunit;

namespace CredentialManager.Tests
{
    /// <summary>
    /// Sign-in through the settings view model over the program's authentication service, against
    /// the Entra stand-in.
    /// </summary>
    public class EntraIdTests
    {
        [Fact]
        public async Task AuthenticateCommand_WithSeededCredentials_HoldsToken()
        {
            var dialogs = new RecordingDialogService();
            var viewModel = new EntraIdSettingsViewModel(dialogs, TestSupport.NewAuthService(TestSupport.ClientSecret));

            viewModel.AuthenticateCommand.Execute(null);

            await TestSupport.Until(() => viewModel.IsAuthenticated);
            Assert.False(string.IsNullOrEmpty(viewModel.AccessToken));
            // The only failure check is the absence of a dialog whose message contains "failed";
            // other dialogs are allowed.
            Assert.DoesNotContain(dialogs.Shown, d => d.Message.Contains("failed"));
        }

        [Fact]
        public async Task AuthenticateCommand_WithEmptyField_ShowsErrorAndSendsNoRequest()
        {
            var dialogs = new RecordingDialogService();
            var service = TestSupport.NewAuthService(TestSupport.ClientSecret);
            // Only ClientId is cleared, while tenant and secret stay valid, so a request, had one
            // been sent, would have succeeded.
            service.ClientId = string.Empty;
            var viewModel = new EntraIdSettingsViewModel(dialogs, service);

            viewModel.AuthenticateCommand.Execute(null);
            // The expected end state matches the starting state, so there is nothing for Until to
            // poll for; a fixed wait gives any request time to show up.
            await Task.Delay(300);

            // A request would have led to a second dialog (refused) or a token (accepted).
            var dialog = Assert.Single(dialogs.Shown);
            Assert.Equal("NotificationDialog", dialog.Name);
            Assert.StartsWith("Please fill in all required fields", dialog.Message);
            Assert.False(viewModel.IsAuthenticated);
        }

        [Fact]
        public async Task AuthenticateCommand_WithWrongSecret_ShowsFailure()
        {
            var dialogs = new RecordingDialogService();
            var viewModel = new EntraIdSettingsViewModel(dialogs, TestSupport.NewAuthService("wrong-secret"));

            viewModel.AuthenticateCommand.Execute(null);

            // Waits only for the first dialog to appear; just the message prefix is compared.
            await TestSupport.Until(() => dialogs.Shown.Count > 0);
            Assert.StartsWith("Authentication failed.", dialogs.Shown[0].Message);
            Assert.False(viewModel.IsAuthenticated);
        }

        /// <summary>
        /// The startup path; the guard is static, so this is the only test that takes it.
        /// </summary>
        [Fact]
        public async Task InitiateAuthentication_WithAllThreeVariables_SignsInSilently()
        {
            var dialogs = new RecordingDialogService();
            // The secret, tenant and client id are all null, so whatever the view model ends up
            // with can only come from the ENTRA_* variables.
            var service = TestSupport.NewAuthService(null);
            service.TenantName = null;
            service.ClientId = null;
            var viewModel = new EntraIdSettingsViewModel(dialogs, service);
            Environment.SetEnvironmentVariable("ENTRA_TENANT_ID", TestSupport.TenantId);
            Environment.SetEnvironmentVariable("ENTRA_CLIENT_ID", TestSupport.ClientId);
            Environment.SetEnvironmentVariable("ENTRA_CLIENT_SECRET", TestSupport.ClientSecret);
            try
            {
                await viewModel.InitiateAuthenticationAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("ENTRA_TENANT_ID", null);
                Environment.SetEnvironmentVariable("ENTRA_CLIENT_ID", null);
                Environment.SetEnvironmentVariable("ENTRA_CLIENT_SECRET", null);
            }

            Assert.True(viewModel.IsAuthenticated);
            // The view model's TenantName takes its value from ENTRA_TENANT_ID.
            Assert.Equal(TestSupport.TenantId, viewModel.TenantName);
            Assert.Empty(dialogs.Shown);
        }

        [Fact]
        public async Task GraphCall_WithTokenNotIssuedByStandIn_ThrowsUnauthorized()
        {
            var service = TestSupport.NewAuthService(TestSupport.ClientSecret);
            // The local service never issued this token, so its 401 answer surfaces as an
            // UnauthorizedAccessException whose message carries the status.
            service.AccessToken = "forged-token";

            var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new EntraIdClient(service).GetTenantDomainsAsync());
            Assert.Contains("401", ex.Message);
        }

        [Fact]
        public async Task GraphCall_WithoutToken_ThrowsUnauthorizedBeforeAnyRequest()
        {
            // A service from NewAuthService(null) has never signed in, so the client is expected
            // to refuse with a message about the token.
            var ex = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new EntraIdClient(TestSupport.NewAuthService(null)).SearchUsersAsync("a"));
            Assert.Contains("token", ex.Message);
        }
    }
}
