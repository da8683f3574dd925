/*
 * Tests AddUserViewModel, InputDialogViewModel and EntraIdClient against the local Entra service
 * and its seeded users, such as adele.vance and alex.wilber on galvedor.example.
 * LoadedViewModelAsync builds the view model with its own EntraIdClient over the given service. It
 * then waits until domains are present and no operation is running, because loading starts as soon
 * as the view model is constructed. The tests set form fields, wait out the username check through
 * IsCheckingUsername, and run commands. They read results from StatusMessage and from fresh client
 * calls. Signed-in services come from TestSupport.SignedInAsync, and the not-signed-in case uses
 * NewAuthService, which only holds settings.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DSInternals.Win32.WebAuthn;
using DSInternals.Win32.WebAuthn.Fido2UI;
using Xunit;

namespace CredentialManager.Tests
{
    /// <summary>
    /// The Entra ID Registration tab's view model, built as AddUserView builds it, and the Entra
    /// passkeys of a user, against the Entra stand-in.
    /// </summary>
    public class UserTests
    {
        private static async Task<AddUserViewModel> LoadedViewModelAsync(IEntraIdAuthenticationService service)
        {
            var viewModel = new AddUserViewModel(new EntraIdClient(service), service);
            await TestSupport.Until(() => viewModel.AvailableDomains.Count > 0 && !viewModel.IsOperationInProgress);
            return viewModel;
        }

        /// <summary>
        /// As in the program, the tab is built before sign-in; the domains arrive with the sign-in.
        /// </summary>
        [Fact]
        public async Task SignIn_LoadsDomainsDefaultFirst_AndTakenNameIsInvalid_FreeNameValid()
        {
            var service = TestSupport.NewAuthService(TestSupport.ClientSecret);
            var viewModel = await LoadedViewModelAsync(service);
            // Before sign-in, SelectedDomain is login.microsoftonline.com rather than a tenant
            // domain.
            Assert.Equal("login.microsoftonline.com", viewModel.SelectedDomain);

            Assert.True(await service.AuthenticateAsync());

            // Sign-in triggers a second domain load; the test waits until the tenant's domain is
            // selected and the load has ended.
            await TestSupport.Until(() => viewModel.SelectedDomain == "galvedor.example" && !viewModel.IsOperationInProgress);
            // The default domain comes first, ahead of the onmicrosoft.com domain.
            Assert.Equal(new[] { "galvedor.example", "galvedor-demo.onmicrosoft.com" }, viewModel.AvailableDomains);
            Assert.Equal("galvedor.example", viewModel.SelectedDomain);

            viewModel.FirstName = "Adele";
            viewModel.LastName = "Vance";
            // UpnUsername is the names lowercased and joined with a dot, so Adele and Vance give
            // adele.vance; FullUpn then appends @ and SelectedDomain.
            Assert.Equal("adele.vance", viewModel.UpnUsername);
            Assert.Equal("adele.vance@galvedor.example", viewModel.FullUpn);
            await TestSupport.Until(() => !viewModel.IsCheckingUsername);
            // adele.vance already exists among the seeded users, so the check marks the name
            // invalid and reports it in StatusMessage.
            Assert.False(viewModel.IsUsernameValid);
            Assert.Equal("The user name adele.vance is already taken.", viewModel.StatusMessage);

            // Setting UpnUsername directly starts a new check, and adele.vance2 is free.
            viewModel.UpnUsername = "adele.vance2";
            await TestSupport.Until(() => !viewModel.IsCheckingUsername);
            Assert.True(viewModel.IsUsernameValid);
        }

        [Fact]
        public async Task SignedIn_AddUser_CreatesUserAndClearsForm()
        {
            var service = await TestSupport.SignedInAsync();
            var viewModel = await LoadedViewModelAsync(service);
            // A random suffix keeps the UPN unique, because users created by earlier tests stay in
            // the service for the whole run.
            string lastName = "Tester" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The expected UPN is "new." plus the lowercased last name, in the same way the view
            // model builds UpnUsername.
            string upn = $"new.{lastName.ToLower()}@galvedor.example";
            viewModel.EmployeeId = "E100";
            viewModel.Department = "Security";
            viewModel.JobTitle = "Engineer";
            bool enabledAtLastChange = false;
            // Records whether the command was enabled at its last CanExecuteChanged, so the test
            // can see the button became enabled once the fields and the username check allowed it.
            viewModel.AddUserCommand.CanExecuteChanged += (s, e) => enabledAtLastChange = viewModel.AddUserCommand.CanExecute(null);
            viewModel.FirstName = "New";
            viewModel.LastName = lastName;
            await TestSupport.Until(() => viewModel.IsUsernameValid && !viewModel.IsCheckingUsername);
            Assert.True(enabledAtLastChange);

            viewModel.AddUserCommand.Execute(null);

            // An empty FirstName marks that the form was cleared after the user was created.
            await TestSupport.Until(() => !viewModel.IsOperationInProgress && string.IsNullOrEmpty(viewModel.FirstName));
            Assert.Equal($"User {upn} created successfully.", viewModel.StatusMessage);
            Assert.Equal(string.Empty, viewModel.UpnUsername);
            // A search through a fresh client confirms the user exists and that DisplayName is the
            // first name and last name joined by a space.
            var found = Assert.Single(await new EntraIdClient(service).SearchUsersAsync(upn));
            Assert.Equal($"New {lastName}", found.DisplayName);
        }

        [Fact]
        public void InputDialog_NameEditedAfterInitialize_RebuildsUpn()
        {
            var viewModel = new InputDialogViewModel();
            var parameters = new Prism.Services.Dialogs.DialogParameters();
            parameters.Add("FirstName", "Ann");
            parameters.Add("LastName", "Lee");
            parameters.Add("AvailableDomains", new[] { "galvedor.example" });
            viewModel.Initialize(parameters);

            viewModel.FirstName = "Bob";

            Assert.Equal("bob.lee@galvedor.example", viewModel.Upn);
        }

        [Fact]
        public async Task NotSignedIn_AddUser_SaysSoAndCreatesNoUser()
        {
            var viewModel = await LoadedViewModelAsync(TestSupport.NewAuthService(TestSupport.ClientSecret));
            viewModel.EmployeeId = "E101";
            viewModel.Department = "Security";
            viewModel.JobTitle = "Engineer";
            viewModel.FirstName = "Never";
            viewModel.LastName = "Created";
            // The service holds settings but has never authenticated, so AddUserCommand stops with
            // the sign-in message.
            viewModel.SelectedDomain = "galvedor.example";

            viewModel.AddUserCommand.Execute(null);

            await TestSupport.Until(() => !viewModel.IsOperationInProgress);
            Assert.Equal("Please authenticate in the Entra ID Settings tab first.", viewModel.StatusMessage);
            // A signed-in search confirms that no never.created user was made.
            Assert.Empty(await new EntraIdClient(await TestSupport.SignedInAsync()).SearchUsersAsync("never.created@"));
        }

        [Fact]
        public async Task CreateUser_WithTakenUpn_ThrowsWithStatusAndGraphMessage()
        {
            var client = new EntraIdClient(await TestSupport.SignedInAsync());

            // This is a seeded user's UPN, so CreateUserAsync is expected to throw with both the
            // 400 status and Graph's error text in the message.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => client.CreateUserAsync(
                "Adele Vance", "adele.vance@galvedor.example", "adele.vance", "Pa55word!Pa55word", "Adele", "Vance", "E1", "Sales", "Lead"));
            Assert.Contains("400", ex.Message);
            Assert.Contains("Another object with the same value for property userPrincipalName already exists.", ex.Message);
        }

        [Fact]
        public async Task Passkey_AddedToUser_IsListed_AndAfterDeletionIsNot()
        {
            var client = new EntraIdClient(await TestSupport.SignedInAsync());
            const string upn = "alex.wilber@galvedor.example";

            // Registers a random 16-byte credential id under a display name, then finds it by that
            // name among the user's passkeys.
            Assert.True(await client.RegisterCredentialWithEntraIdAsync(upn, new CredentialDetails { CredentialId = RandomNumberGenerator.GetBytes(16) }, "Alex's galvedor.example key"));
            var passkey = Assert.Single(await client.GetUserPasskeysAsync(upn), p => p.DisplayName == "Alex's galvedor.example key");
            Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), passkey.CreatedDateString);

            // Deletes by the listed Id, then checks that the id no longer appears.
            await client.DeleteUserPasskeyAsync(upn, passkey.Id);
            Assert.DoesNotContain(await client.GetUserPasskeysAsync(upn), p => p.Id == passkey.Id);
        }

        [Fact]
        public async Task RegisterCredential_ForUnknownUser_ReturnsFalse()
        {
            var client = new EntraIdClient(await TestSupport.SignedInAsync());

            // An unknown UPN yields false rather than an exception.
            Assert.False(await client.RegisterCredentialWithEntraIdAsync("nobody@galvedor.example", new CredentialDetails { CredentialId = new byte[] { 1 } }, "key"));
        }
    }
}
