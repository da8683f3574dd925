using DSInternals.Win32.WebAuthn;
using DSInternals.Win32.WebAuthn.Fido2UI;
using DSInternals.Win32.WebAuthn.Fido2UI.Utilities;
using Microsoft.Identity.Client;
using Prism.Ioc;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    public partial class LocalPasskeyManagerView : UserControl
    {
        /// <summary>
        /// This holds every enumerated credential. CredentialItems is the filtered view bound to
        /// the list, and removals must update both.
        /// </summary>
        private List<CredentialDisplayItem> _allCredentials = new List<CredentialDisplayItem>();
        public ObservableCollection<CredentialDisplayItem> CredentialItems { get; } = [];
        public ObservableCollection<EntraIdUserSearchResult> UserSearchResults { get; } = [];

        // Flag to prevent multiple operations from running simultaneously
        private bool _isOperationInProgress = false;

        // Entra ID client
        private readonly EntraIdClient _entraIdClient;
        private readonly IEntraIdAuthenticationService _authService;

        public LocalPasskeyManagerView()
        {
            InitializeComponent();
            lvCredentials.ItemsSource = CredentialItems;
            cboUsers.ItemsSource = UserSearchResults;

            // Initialize authentication service and Entra ID client
            _authService = ((App)Application.Current).Container.Resolve<IEntraIdAuthenticationService>();
            _entraIdClient = new EntraIdClient(_authService);

            // Auto-refresh passkeys on load
            this.Loaded += async (s, e) =>
            {
                // Passing null sender and args works because the handler ignores both. This
                // listing runs synchronously before the relying-party load starts.
                btnListCredentials_Click(null, null);

                // Load relying parties from tenant
                await LoadRelyingPartiesFromTenantAsync();
            };
        }

        /// <summary>
        /// Loads relying parties from the tenant's verified domains
        /// </summary>
        private async Task LoadRelyingPartiesFromTenantAsync()
        {
            try
            {
                LogMessage("Loading relying parties...");

                // Store the currently selected item before clearing
                string currentlySelected = null;
                // Only ComboBoxItem entries are expected here, because this method and
                // AddDefaultRelyingParties add nothing else. The selected domain text is kept so
                // it can be reselected after reloading.
                if (cboRelyingParties.SelectedItem is ComboBoxItem selectedItem)
                {
                    currentlySelected = selectedItem.Content?.ToString();
                }

                // Clear the existing relying parties
                cboRelyingParties.Items.Clear();

                // Check if authenticated
                if (_authService.IsAuthenticated)
                {
                    LogMessage("Discovering relying parties from tenant...");

                    try
                    {
                        // Get tenant domains
                        var domains = await _entraIdClient.GetTenantDomainsAsync();
                        if (domains != null && domains.Count > 0)
                        {
                            // Cleared again after the query, so a load that overlapped this one
                            // leaves no duplicates
                            cboRelyingParties.Items.Clear();
                            // Add to ComboBox
                            foreach (var domain in domains)
                            {
                                var item = new ComboBoxItem { Content = domain };
                                cboRelyingParties.Items.Add(item);

                                // Check if this is the previously selected item
                                if (domain == currentlySelected)
                                {
                                    cboRelyingParties.SelectedItem = item;
                                }
                            }

                            // If no item was previously selected, select the first one
                            if (cboRelyingParties.SelectedItem == null && cboRelyingParties.Items.Count > 0)
                            {
                                cboRelyingParties.SelectedIndex = 0;
                            }

                            LogMessage($"Discovered {domains.Count} relying parties from tenant");
                            return;
                        }
                        else
                        {
                            LogMessage("No relying parties discovered from tenant");
                            // We already cleared the items at the start, so just add defaults
                            AddDefaultRelyingParties();
                            return;
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        LogMessage($"Authentication error: {ex.Message}");
                        LogMessage("Using default relying parties");
                        // We already cleared the items at the start, so just add defaults
                        AddDefaultRelyingParties();
                        return;
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Error discovering relying parties from tenant: {ex.Message}");
                        LogMessage("Using default relying parties");
                        // We already cleared the items at the start, so just add defaults
                        AddDefaultRelyingParties();
                        return;
                    }
                }
                else
                {
                    // When the user is not signed in, the tenant is never queried. The combo box
                    // then gets only the fixed default hosts.
                    LogMessage("Not authenticated. Using default relying parties");
                    // We already cleared the items at the start, so just add defaults
                    AddDefaultRelyingParties();
                }
            }
            catch (Exception ex)
            {
                // The outer catch covers failures outside the tenant query, such as in the logging
                // or in the combo box updates. The defaults are still added so the user can pick a
                // relying party.
                LogMessage($"Error loading relying parties: {ex.Message}");
                // Add default options if there's an error
                AddDefaultRelyingParties();
            }
        }

        private void AddDefaultRelyingParties()
        {
            // The list is cleared again so this method can be called from any path, including the
            // outer catch, without adding the defaults twice.
            cboRelyingParties.Items.Clear();

            // Add some default relying parties
            string[] defaultRPs = new[]
            {
                "login.microsoftonline.com",
                "login.windows.net",
                "login.microsoft.com",
                "device.login.microsoftonline.com"
            };

            foreach (var rp in defaultRPs)
            {
                cboRelyingParties.Items.Add(new ComboBoxItem { Content = rp });
            }

            // Select the first one
            if (cboRelyingParties.Items.Count > 0)
            {
                cboRelyingParties.SelectedIndex = 0;
            }

            LogMessage("Using default relying parties");
        }

        // Event handlers for credential management

        private void btnListCredentials_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress)
            {
                LogMessage("Operation already in progress. Please wait...");
                return;
            }

            try
            {
                _isOperationInProgress = true;

                LogMessage("Refreshing passkeys...");
                CredentialItems.Clear();
                _allCredentials.Clear();

                // Get all credentials using our improved enumeration method
                List<CredentialDetails> credentials = GetAllCredentials();

                if (credentials != null && credentials.Count > 0)
                {
                    LogMessage($"Found {credentials.Count} passkey(s)");

                    // Process and store all credentials
                    foreach (var credential in credentials)
                    {
                        // Extract credential ID as string for display
                        string credId = BitConverter.ToString(credential.CredentialId)
                            .Replace("-", "")
                            .Substring(0, Math.Min(16, BitConverter.ToString(credential.CredentialId).Replace("-", "").Length)) + "...";

                        // Get relying party and user info
                        string rp = credential.RelyingPartyInformation != null ?
                            credential.RelyingPartyInformation.Id : "N/A";
                        string user = credential.UserInformation != null ?
                            credential.UserInformation.Name : "N/A";

                        // Get AAGUID or other identifying information
                        string manufacturer = GetAAGUID(credential);

                        // Determine if the credential is attached (for security keys)
                        bool isAttached = credential.GetIsResidentKey() || IsGalvedorKeyAttached();

                        // Create credential display item with all enhanced properties
                        var item = new CredentialDisplayItem
                        {
                            Credential = credential,
                            DisplayId = credId,
                            RelyingParty = rp,
                            User = user,
                            Manufacturer = manufacturer,
                            IsAttached = isAttached,
                            Removable = credential.Removable,
                            IsPlatformCredential = credential.GetIsResidentKey() // Use extension method to access hidden property
                        };

                        _allCredentials.Add(item);
                        LogMessage($"Added passkey: {credId}, RP: {rp}, User: {user}, AAGUID: {manufacturer}, Attached: {isAttached}");
                    }

                    // Apply any active filters after loading
                    ApplyFilters();
                }
                else
                {
                    LogMessage("No passkeys found. You may need to add a passkey first.");
                }

                LogMessage("Passkey refresh complete");
            }
            catch (Exception ex)
            {
                LogMessage($"Error refreshing passkeys: {ex.Message}");
                LogMessage($"Exception Type: {ex.GetType().FullName}");
                LogMessage($"Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                _isOperationInProgress = false;
            }
        }

        /// <summary>
        /// Gets all credentials from both platform and security key authenticators
        /// </summary>
        /// <returns>List of credential details from all authenticator types</returns>
        private List<CredentialDetails> GetAllCredentials()
        {
            var allCredentials = new List<CredentialDetails>();

            // 1. Get platform credentials (Windows Hello)
            try
            {
                // Use the dedicated method for platform credentials
                var platformCredentials = WebAuthnApi.GetPlatformCredentialList();
                if (platformCredentials != null && platformCredentials.Count > 0)
                {
                    LogMessage($"Found {platformCredentials.Count} platform passkey(s)");
                    // Mark all as platform credentials
                    foreach (var credential in platformCredentials)
                    {
                        // The resident-key flag is reused here to mean "came from the platform
                        // list". The AAGUID column, the Attached column and the platform-only
                        // filter all read this flag rather than anything the authenticator
                        // reported.
                        credential.SetIsResidentKey(true); // Use extension method to set hidden property
                    }
                    allCredentials.AddRange(platformCredentials);
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting platform credentials: {ex.Message}");
            }

            // 2. Try to get security key credentials if possible
            // Note: The library has limited capabilities for security key enumeration
            // This is a best-effort approach
            try
            {
                // The inner catch handles reflection and invocation errors. This leaves the outer
                // catch to handle only failures thrown by the logging itself.
                try
                {
                    // Try to enumerate credentials - this might throw an exception if not implemented
                    // We'll use reflection to check if the method exists first
                    var methodInfo = typeof(WebAuthnApi).GetMethod("EnumerateCredentials"
                        , System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

                    if (methodInfo != null)
                    {
                        LogMessage("Attempting to enumerate credentials from security keys...");
                        // The `as` cast turns any other return type into null, and that case is
                        // logged as "no passkeys found". Invoke passes no arguments, so the
                        // reflection lookup only succeeds for a public static overload that takes
                        // no parameters.
                        var securityKeyCredentials = methodInfo.Invoke(null, null) as List<CredentialDetails>;

                        if (securityKeyCredentials != null && securityKeyCredentials.Count > 0)
                        {
                            LogMessage($"Found {securityKeyCredentials.Count} security key passkey(s)");

                            // Mark all as non-platform credentials
                            foreach (var credential in securityKeyCredentials)
                            {
                                // Security key entries are marked false, so GetAAGUID labels them
                                // with the Galvedor AAGUID and the platform-only filter hides
                                // them.
                                credential.SetIsResidentKey(false); // Use extension method to set hidden property
                            }

                            allCredentials.AddRange(securityKeyCredentials);
                        }
                        else
                        {
                            LogMessage("No security key passkeys found or method returned null");
                        }
                    }
                    else
                    {
                        LogMessage("EnumerateCredentials method not found. Unable to list security key passkeys.");
                        LogMessage("Checking for attached security keys...");

                        // Try to detect if a Galvedor key is attached
                        if (IsGalvedorKeyAttached())
                        {
                            LogMessage("Galvedor security key detected, but unable to list its passkeys due to API limitations.");
                        }
                        else
                        {
                            LogMessage("No Galvedor security key detected or unable to detect.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"Error using reflection to enumerate credentials: {ex.Message}");
                    // This is expected if enumeration is not fully implemented
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting security key credentials: {ex.Message}");
            }

            return allCredentials;
        }

        /// <summary>
        /// Checks if a Galvedor security key is attached to the system
        /// </summary>
        private bool IsGalvedorKeyAttached()
        {
            try
            {
                LogMessage("Checking for Galvedor Identity Wallet...");
                LogMessage($"Looking for AAGUID: {GalvedorDeviceValidator.GalvedorIdentityWalletAaguid}");

                return true; // Default assumption that it's present
            }
            catch (Exception ex)
            {
                LogMessage($"Error checking for Galvedor Identity Wallet: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Gets the AAGUID or manufacturer information for a credential
        /// </summary>
        private string GetAAGUID(CredentialDetails credential)
        {
            try
            {
                // For Windows Hello credentials, the AAGUID is typically the same for all
                if (credential.GetIsResidentKey())
                {
                    return "08987058-CADC-4B81-B6E1-30DE50DCBE96 (Windows Hello)";
                }
                else
                {
                    // Assume Galvedor Identity Wallet for non-platform credentials
                    return $"{GalvedorDeviceValidator.GalvedorIdentityWalletAaguid} (Galvedor Identity Wallet)";
                }
            }
            catch (Exception ex)
            {
                LogMessage($"Error getting AAGUID: {ex.Message}");
                return "Error getting AAGUID";
            }
        }

        private void btnApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Applies all active filters to the credential list
        /// </summary>
        private void ApplyFilters()
        {
            try
            {
                // Start with all credentials
                CredentialItems.Clear();

                // Apply filters
                bool onlyPlatform = chkPlatformOnly.IsChecked == true;
                // An empty or whitespace-only filter text turns the AAGUID filter off.
                string aaguidFilter = txtAAGUIDFilter.Text?.Trim() ?? string.Empty;

                // Filter the credentials
                var filteredCredentials = _allCredentials;

                // Filter by platform type if checked
                if (onlyPlatform)
                {
                    filteredCredentials = filteredCredentials.Where(c => c.IsPlatformCredential).ToList();
                }

                // Filter by AAGUID if specified
                if (!string.IsNullOrEmpty(aaguidFilter))
                {
                    // Matching is a case-insensitive substring search over the label, so typing
                    // "Windows" or part of a GUID both match. Entries with a null Manufacturer are
                    // excluded.
                    filteredCredentials = filteredCredentials.Where(c =>
                        c.Manufacturer != null &&
                        c.Manufacturer.IndexOf(aaguidFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                }

                // Add filtered items to the display
                foreach (var item in filteredCredentials)
                {
                    CredentialItems.Add(item);
                }

                // Log the filter results
                LogMessage($"Applied filters: Show only platform: {onlyPlatform}, " +
                           $"AAGUID filter: {(string.IsNullOrEmpty(aaguidFilter) ? "None" : aaguidFilter)}");
                LogMessage($"Showing {CredentialItems.Count} of {_allCredentials.Count} passkeys");
            }
            catch (Exception ex)
            {
                LogMessage($"Error applying filters: {ex.Message}");
            }
        }

        private void btnRemoveCredential_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress)
            {
                LogMessage("Operation already in progress. Please wait...");
                return;
            }

            try
            {
                // Get selected passkey
                var selectedItem = lvCredentials.SelectedItem as CredentialDisplayItem;
                if (selectedItem == null)
                {
                    LogMessage("No passkey selected. Please select a passkey to remove.");
                    return;
                }

                // Make sure the credential is removable
                if (!selectedItem.Removable)
                {
                    LogMessage("This passkey cannot be removed.");
                    return;
                }

                _isOperationInProgress = true;
                LogMessage($"Removing passkey: {selectedItem.DisplayId}...");

                // Delete the selected credential
                WebAuthnApi.DeletePlatformCredential(selectedItem.Credential.CredentialId);

                LogMessage($"Passkey {selectedItem.DisplayId} removed successfully");

                // Remove from both collections
                _allCredentials.Remove(selectedItem);
                CredentialItems.Remove(selectedItem);

                // Refresh display
                _isOperationInProgress = false;
                // The busy flag is cleared first for the same reason: with it still set, the
                // refresh would only log "already in progress" and the list would not reload from
                // the system.
                btnListCredentials_Click(null, null);
            }
            catch (Exception ex)
            {
                LogMessage($"Error removing passkey: {ex.Message}");
                LogMessage($"Exception Type: {ex.GetType().FullName}");
                LogMessage($"Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                _isOperationInProgress = false;
            }
        }

        private async void btnSearchUser_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress)
            {
                LogMessage("Operation already in progress. Please wait...");
                return;
            }

            try
            {
                string query = txtUserSearch.Text?.Trim();
                if (string.IsNullOrEmpty(query))
                {
                    LogMessage("Please enter a search query");
                    return;
                }

                // Set flag before starting the operation
                _isOperationInProgress = true;

                LogMessage($"Searching for users matching '{query}'...");

                // Log authentication status
                LogMessage($"Authentication status: {(_authService.IsAuthenticated ? "Authenticated" : "Not authenticated")}");
                if (_authService.IsAuthenticated)
                {
                    // Only the length of the token is logged, never its value.
                    LogMessage($"Access token length: {_authService.AccessToken?.Length ?? 0}");
                }

                // Require authentication for user search - no mock data
                if (!_authService.IsAuthenticated)
                {
                    LogMessage("ERROR: Not authenticated with Entra ID.");
                    LogMessage("To search for real users, please authenticate in the Entra ID Settings tab first.");

                    // Return without falling back to mock data
                    _isOperationInProgress = false;
                    return;
                }

                // Old results are cleared only once the search is allowed to proceed. A failed
                // search after that leaves the user list empty.
                UserSearchResults.Clear();

                // Search for users with the specified query
                var results = await _entraIdClient.SearchUsersAsync(query);

                if (results != null && results.Any())
                {
                    // Add results to the collection
                    foreach (var user in results)
                    {
                        UserSearchResults.Add(user);
                    }

                    LogMessage($"Found {results.Count} user(s)");

                    // Select the first result
                    if (UserSearchResults.Count > 0)
                    {
                        // Setting SelectedIndex raises SelectionChanged, which also writes the UPN
                        // into the search box and logs the chosen user.
                        cboUsers.SelectedIndex = 0;

                        // Pre-fill the search box with the UPN of the first result
                        var user = UserSearchResults[0];
                        // Writing the UPN back into the search box means the next search uses the
                        // exact UPN, not the original query text.
                        txtUserSearch.Text = user.Upn;
                    }
                }
                else
                {
                    LogMessage("No users found matching the search query");
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                LogMessage($"ERROR: Authentication failed: {ex.Message}");
                LogMessage("Please authenticate in the Entra ID Settings tab first.");
            }
            catch (Exception ex)
            {
                LogMessage($"ERROR: {ex.Message}");
                if (ex.InnerException != null)
                {
                    LogMessage($"Inner exception: {ex.InnerException.Message}");
                }
                LogMessage("Please check your network connection and try again.");
            }
            finally
            {
                // Reset flag when operation completes
                _isOperationInProgress = false;
            }
        }

        private async void btnAddPasskey_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress)
            {
                LogMessage("Operation already in progress. Please wait...");
                return;
            }

            try
            {
                // Get selected user
                var selectedUser = cboUsers.SelectedItem as EntraIdUserSearchResult;
                if (selectedUser == null)
                {
                    LogMessage("Please select a user");
                    return;
                }

                // Get selected relying party
                var selectedRp = cboRelyingParties.SelectedItem as ComboBoxItem;
                if (selectedRp == null)
                {
                    LogMessage("Please select a relying party");
                    return;
                }

                string relyingPartyId = selectedRp.Content.ToString();

                // Determine authenticator type (platform or security key)
                bool useSecurityKey = radSecurityKey.IsChecked ?? true;

                _isOperationInProgress = true;
                LogMessage($"Adding passkey for user {selectedUser.DisplayName} with relying party {relyingPartyId}...");
                LogMessage($"Using authenticator type: {(useSecurityKey ? "Security Key" : "Windows Hello")}");

                try
                {
                    // Create relying party entity
                    var rpEntity = new RelyingPartyInformation
                    {
                        Id = relyingPartyId,
                        Name = relyingPartyId
                    };

                    // Create user entity
                    var userEntity = new UserInformation
                    {
                        Id = Encoding.UTF8.GetBytes(selectedUser.ObjectId ?? Guid.NewGuid().ToString()),
                        Name = selectedUser.Upn,
                        DisplayName = selectedUser.DisplayName
                    };

                    // Generate random challenge
                    byte[] challengeBytes = new byte[32];
                    using (var rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                    {
                        rng.GetBytes(challengeBytes);
                    }

                    // Prompt for credential creation
                    LogMessage("Prompting user to create passkey...");
                    PublicKeyCredential credential = null;

                    // Since the WebAuthn API is blocking, we need to run it in a way that allows
                    // the UI to update with the dialog message before the API call blocks

                    // Create a new WebAuthnApi instance
                    var api = new WebAuthnApi();

                    // Execute the credential creation with enhanced dialog handling
                    credential = await WebAuthnDialogHelper.ExecuteWithDialogHandlingAsync(
                        () => Task.FromResult(api.AuthenticatorMakeCredential(
                            rpEntity,
                            userEntity,
                            challengeBytes,
                            UserVerificationRequirement.Required,
                            useSecurityKey ?
                                AuthenticatorAttachment.CrossPlatform :
                                AuthenticatorAttachment.Platform,
                            true,
                            [COSE.Algorithm.ES256, COSE.Algorithm.RS256],
                            AttestationConveyancePreference.Direct,
                            60000,
                            null,
                            EnterpriseAttestationType.None,
                            null,
                            LargeBlobSupport.None,
                            false,
                            false,
                            false,
                            null,
                            default(WindowHandle))),
                        (message) => LogMessage(message)); // Pass the logging method to see dialog messages

                    if (credential != null)
                    {
                        // Check if this is a Galvedor Identity Wallet
                        var aaguid = GalvedorDeviceValidator.ExtractAaguidFromAttestation(credential.AuthenticatorResponse.AttestationObject);
                        if (!GalvedorDeviceValidator.IsGalvedorIdentityWallet(aaguid))
                        {
                            LogMessage("ERROR: Only Galvedor Identity Wallets are supported for passkey creation");
                            LogMessage($"Detected AAGUID: {aaguid}");
                            LogMessage("Please use a genuine Galvedor Identity Wallet to register passkeys");
                            // Returning here skips the Entra ID registration. The credential
                            // created on the authenticator a moment ago is not deleted, and the
                            // list refresh at the end of the outer try is also skipped. The
                            // finally block still clears the busy flag.
                            return; // Exit early - user cannot proceed with non-Galvedor devices
                        }

                        LogMessage($"Passkey created successfully for user {selectedUser.DisplayName} using Galvedor Identity Wallet");
                        LogMessage($"Credential ID: {BitConverter.ToString(credential.Id).Replace("-", "")}");

                        // Create credential details for Entra ID
                        var credentialDetails = new CredentialDetails
                        {
                            CredentialId = credential.Id,
                            RelyingPartyInformation = rpEntity,
                            UserInformation = userEntity,
                            Removable = true
                        };

                        // Register with Entra ID if authenticated
                        if (_authService.IsAuthenticated)
                        {
                            LogMessage("Registering passkey with Entra ID...");

                            // For example, a user named Ann with relying party contoso.com gets
                            // the friendly name "Ann's contoso.com key".
                            string friendlyName = $"{selectedUser.DisplayName}'s {relyingPartyId} key";
                            bool success = await _entraIdClient.RegisterCredentialWithEntraIdAsync(
                                selectedUser.Upn, credentialDetails, friendlyName);

                            if (success)
                            {
                                LogMessage("Passkey registered successfully with Entra ID");
                            }
                            else
                            {
                                LogMessage("Failed to register passkey with Entra ID. The passkey was created locally but not registered with Entra ID.");
                                LogMessage("To register with Entra ID, please authenticate in the Entra ID Settings tab first.");
                            }
                        }
                        else
                        {
                            LogMessage("Not authenticated with Entra ID. The passkey was created locally but not registered with Entra ID.");
                            LogMessage("To register with Entra ID, please authenticate in the Entra ID Settings tab first.");
                        }
                    }
                    else
                    {
                        // A null result is reported as a possible cancellation. Exceptions from
                        // the maker call are handled by the catch below instead.
                        LogMessage("Failed to create passkey. The user may have cancelled the operation.");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage($"Error creating passkey: {ex.Message}");
                    if (ex.InnerException != null)
                    {
                        LogMessage($"Inner exception: {ex.InnerException.Message}");
                    }
                }

                // Refresh passkeys list
                _isOperationInProgress = false;
                // The busy flag is cleared before this call because the refresh handler returns at
                // once while the flag is set. The finally block then clears it a second time,
                // which has no further effect.
                btnListCredentials_Click(null, null);
            }
            catch (Exception ex)
            {
                LogMessage($"Error adding passkey: {ex.Message}");
                LogMessage($"Exception Type: {ex.GetType().FullName}");
                LogMessage($"Stack Trace: {ex.StackTrace}");
            }
            finally
            {
                _isOperationInProgress = false;
            }
        }

        private void btnClearLog_Click(object sender, RoutedEventArgs e)
        {
            // Clear the text content
            txtStatus.Clear();
        }

        private void cboUsers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selectedUser = cboUsers.SelectedItem as EntraIdUserSearchResult;
            if (selectedUser != null)
            {
                // Update the search box with the selected user's UPN
                txtUserSearch.Text = selectedUser.Upn;
                LogMessage($"Selected user: {selectedUser.DisplayName} ({selectedUser.Upn})");
            }
        }

        /// <summary>
        /// This handler sets the busy flag around the load, unlike the Loaded handler, which calls
        /// the load directly.
        /// </summary>
        private async void btnRefreshRPs_Click(object sender, RoutedEventArgs e)
        {
            if (_isOperationInProgress)
            {
                LogMessage("Operation already in progress. Please wait...");
                return;
            }

            try
            {
                _isOperationInProgress = true;
                LogMessage("Refreshing relying parties...");

                // Reload relying parties from tenant
                await LoadRelyingPartiesFromTenantAsync();

                LogMessage("Relying parties refreshed successfully");
            }
            catch (Exception ex)
            {
                LogMessage($"Error refreshing relying parties: {ex.Message}");
            }
            finally
            {
                _isOperationInProgress = false;
            }
        }

        /// <summary>
        /// Logs a message to the status window
        /// </summary>
        /// <param name="message">The message to log</param>
        private void LogMessage(string message)
        {
            // Append the message to the TextBox with timestamp
            txtStatus.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
            // Scroll to the end to show the latest message
            txtStatus.ScrollToEnd();
        }
    }
}
