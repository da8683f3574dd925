/*
 * Exposes the Entra ID tenant, client and secret settings as bindable properties that read and
 * write straight through to a shared authentication service, and runs either a client-secret
 * sign-in or a passkey sign-in. A static one-shot flag lets the startup sign-in run at most once
 * per process. The first call of the internal loader, from InitiateAuthenticationAsync or the load
 * command, reads three environment variables and then signs in with the secret, reports a partial
 * load, or starts passkey sign-in. DisableInitialAuthentication uses up the flag beforehand, so no
 * startup sign-in happens. Errors and notices go to a modal notification dialog, and each step is
 * appended to a log file.
 */
using System;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.IO;
using System.Threading.Tasks;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Holds no copies of the settings: every property value lives in the authentication service,
    /// so code that shares that service sees the same tenant, client, secret and token.
    /// </summary>
    public class EntraIdSettingsViewModel : BindableBase, IEntraIdSettingsViewModel
    {
        private readonly IDialogService _dialogService;
        private readonly IEntraIdAuthenticationService _authService;
        
        // Static flag to track if we've already attempted authentication on startup
        private static bool _initialAuthenticationAttempted = false;
        
        // Flag to indicate the current authentication is automatic
        private bool _isAutomaticAuthentication = false;
        
        public EntraIdSettingsViewModel(IDialogService dialogService, IEntraIdAuthenticationService authService)
        {
            _dialogService = dialogService;
            _authService = authService;
            
            // Initialize commands
            AuthenticateCommand = new DelegateCommand(async () => await OnAuthenticateAsync());
            ClearSettingsCommand = new DelegateCommand(OnClearSettings);
            AuthenticateWithPasskeyCommand = new DelegateCommand(async () => await OnAuthenticateWithPasskeyAsync());
            // The command does not observe the Task from these async lambdas, so each target
            // method catches its own exceptions and reports them rather than letting them escape.
            LoadFromEnvironmentCommand = new DelegateCommand(async () => await LoadFromEnvironmentAndAuthenticateAsync());
            
            // Subscribe to authentication state changes
            _authService.AuthenticationStateChanged += (s, e) => 
            {
                // IsAuthenticated has no backing field and is computed from the service, so it
                // must be raised again when the service signals a change, otherwise bindings keep
                // the old value.
                RaisePropertyChanged(nameof(IsAuthenticated));
            };
            
            // Do NOT automatically load from environment variables and authenticate on startup
            // This will be controlled by the tenant configuration check
            LogToFile("Authentication on startup is delayed until tenant configuration check is complete");
        }
        
        /// <summary>
        /// Task-returning wrapper used by LoadFromEnvironmentCommand; it passes through the same
        /// one-shot check, so once startup sign-in has been attempted or disabled the command only
        /// logs and returns.
        /// </summary>
        private async Task LoadFromEnvironmentAndAuthenticateAsync()
        {
            await LoadFromEnvironmentAndAuthenticateInternal();
        }

        private async void LoadFromEnvironmentAndAuthenticate()
        {
            await LoadFromEnvironmentAndAuthenticateInternal();
        }
        
        /// <summary>
        /// The flag is static, so every instance of this view model in the process shares it; it is
        /// set before any work, which means a failed or partial attempt still counts and a later
        /// call never retries.
        /// </summary>
        private async Task LoadFromEnvironmentAndAuthenticateInternal()
        {
            // Check if we've already attempted initial authentication
            if (_initialAuthenticationAttempted)
            {
                LogToFile("Initial authentication already attempted, skipping automatic authentication");
                return;
            }
            
            // Mark that we've attempted authentication
            _initialAuthenticationAttempted = true;
            
            LogToFile("Checking for environment variables for Entra ID settings");
            
            try
            {
                // Records whether at least one variable was non-empty, which separates the partial
                // case from the nothing-found case. Example: ENTRA_TENANT_ID and ENTRA_CLIENT_ID
                // set but ENTRA_CLIENT_SECRET unset gives a partial-load notice and no sign-in;
                // all three unset starts the passkey dialog.
                bool anySettingLoaded = false;
                
                // Get values from environment variables
                string? tenantId = Environment.GetEnvironmentVariable("ENTRA_TENANT_ID");
                // An empty variable is treated like a missing one and leaves the current value
                // untouched.
                if (!string.IsNullOrEmpty(tenantId))
                {
                    TenantName = tenantId;
                    LogToFile("Loaded Tenant ID from environment variable: " + tenantId);
                    anySettingLoaded = true;
                }
                
                string? clientId = Environment.GetEnvironmentVariable("ENTRA_CLIENT_ID");
                if (!string.IsNullOrEmpty(clientId))
                {
                    ClientId = clientId;
                    LogToFile("Loaded Client ID from environment variable: " + clientId);
                    anySettingLoaded = true;
                }
                
                string? clientSecret = Environment.GetEnvironmentVariable("ENTRA_CLIENT_SECRET");
                if (!string.IsNullOrEmpty(clientSecret))
                {
                    ClientSecret = clientSecret;
                    LogToFile("Loaded Client Secret from environment variable");
                    // EntraIdSettingsView copies the secret into its PasswordBox whenever this
                    // property name is raised, because that box is not data-bound.
                    RaisePropertyChanged(nameof(ClientSecret));
                    anySettingLoaded = true;
                }
                
                // If all three values are available, try authenticating
                if (!string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
                {
                    // Reached only when all three variables are non-empty; the delay and the
                    // automatic flag come before the call, so a successful sign-in stays silent
                    // while errors still show a dialog.
                    LogToFile("All required Entra ID settings found in environment variables, attempting automatic authentication");
                    
                    // Add slight delay to ensure UI initialization
                    await Task.Delay(500);
                    
                    // Set the automatic authentication flag
                    _isAutomaticAuthentication = true;
                    await OnAuthenticateAsync();
                    // OnAuthenticateAsync catches its own exceptions, so this reset is reached
                    // after both success and failure.
                    _isAutomaticAuthentication = false;
                }
                else if (anySettingLoaded)
                {
                    // Some settings were loaded but not all
                    ShowNotification("Partially loaded Entra ID settings from environment variables");
                }
                else
                {
                    // No settings at all were loaded, trigger passkey authentication automatically
                    LogToFile("No Entra ID settings found in environment variables, attempting passkey authentication");
                    
                    // Add slight delay to ensure UI initialization
                    await Task.Delay(1000);
                    
                    // Set the automatic authentication flag
                    _isAutomaticAuthentication = true;
                    // Passkey sign-in opens a modal window; the automatic flag suppresses only its
                    // success message, and a cancel still shows a notice.
                    await OnAuthenticateWithPasskeyAsync();
                    _isAutomaticAuthentication = false;
                }
            }
            catch (Exception ex)
            {
                // An exception here is only logged: no dialog is shown and the one-shot flag stays
                // set.
                LogToFile("Error loading from environment variables: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Reads and writes go straight to the service; the event fires only when the new string
        /// differs by value, so assigning the same text again is silent.
        /// </summary>
        public string? TenantName
        {
            get => _authService.TenantName;
            set 
            {
                if (_authService.TenantName != value)
                {
                    _authService.TenantName = value;
                    RaisePropertyChanged(nameof(TenantName));
                }
            }
        }
        
        public string? ClientId
        {
            get => _authService.ClientId;
            set
            {
                if (_authService.ClientId != value)
                {
                    _authService.ClientId = value;
                    RaisePropertyChanged(nameof(ClientId));
                }
            }
        }
        
        public string? ClientSecret
        {
            get => _authService.ClientSecret;
            set
            {
                if (_authService.ClientSecret != value)
                {
                    _authService.ClientSecret = value;
                    RaisePropertyChanged(nameof(ClientSecret));
                }
            }
        }
        
        /// <summary>
        /// IsAuthenticated is raised together with AccessToken because it is computed from the
        /// service; the log records only the token length (0 for null), never the token.
        /// </summary>
        public string? AccessToken
        {
            get 
            {
                return _authService.AccessToken;
            }
            set 
            {
                if (_authService.AccessToken != value)
                {
                    _authService.AccessToken = value;
                    RaisePropertyChanged(nameof(AccessToken));
                    RaisePropertyChanged(nameof(IsAuthenticated));
                    LogToFile($"AccessToken changed in ViewModel. New token length: {value?.Length ?? 0}, IsAuthenticated: {IsAuthenticated}");
                }
            }
        }
        
        /// <summary>
        /// Read from the service each time; bindings learn of changes through the
        /// AuthenticationStateChanged subscription and the explicit raises elsewhere.
        /// </summary>
        public bool IsAuthenticated => _authService.IsAuthenticated;
        
        public ICommand AuthenticateCommand { get; }
        public ICommand ClearSettingsCommand { get; }
        public ICommand AuthenticateWithPasskeyCommand { get; }
        public ICommand LoadFromEnvironmentCommand { get; }
        
        /// <summary>
        /// Validates the three settings before calling the service. A false result and an exception
        /// both end in an error dialog, while success shows a dialog only for a manual attempt.
        /// </summary>
        private async Task OnAuthenticateAsync()
        {
            try
            {
                LogToFile("Authentication attempt started from ViewModel");
                
                // Null and empty are both rejected, so nothing reaches the service unless all
                // three values have text.
                if (string.IsNullOrEmpty(TenantName) || string.IsNullOrEmpty(ClientId) || string.IsNullOrEmpty(ClientSecret))
                {
                    ShowError("Please fill in all required fields: Tenant Name, Client ID, and Client Secret.");
                    return;
                }
                
                // Logs the secret's length rather than its value.
                LogToFile($"Calling authentication service with parameters: TenantName={TenantName}, ClientId={ClientId}, ClientSecret length={ClientSecret?.Length ?? 0}");
                
                // The service works from the values the property setters already stored in it,
                // which is why no arguments are passed.
                bool success = await _authService.AuthenticateAsync();
                
                if (success)
                {
                    LogToFile($"Authentication successful via service. Token length={AccessToken?.Length ?? 0}, IsAuthenticated={IsAuthenticated}");
                    
                    // Show notification only for manual authentication, not for automatic one at startup
                    if (!_isAutomaticAuthentication)
                    {
                        ShowNotification("Authentication successful. Access token received.");
                    }
                }
                else
                {
                    LogToFile("Authentication failed via service");
                    ShowError("Authentication failed. Check the tenant name, client ID, and client secret.");
                }
            }
            catch (Exception ex)
            {
                LogToFile("Authentication exception in ViewModel: " + ex.Message);
                ShowError($"Authentication error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Builds the passkey window with a fresh view model over the same authentication service,
        /// so whatever the dialog stores there is read back through this view model's properties.
        /// </summary>
        private async Task OnAuthenticateWithPasskeyAsync()
        {
            try
            {
                LogToFile("Passkey authentication attempt started from ViewModel");
                
                var passkeyView = new PasskeyAuthenticationView(
                    new PasskeyAuthenticationViewModel(_authService));
                
                // Set the owner to the current window to center it properly
                if (System.Windows.Application.Current.MainWindow != null && System.Windows.Application.Current.MainWindow.IsLoaded)
                {
                    // Checked for both null and IsLoaded, so a startup call made before the main
                    // window is shown opens the dialog without an owner.
                    passkeyView.Owner = System.Windows.Application.Current.MainWindow;
                }
                
                // Show the dialog
                bool? result = passkeyView.ShowDialog();
                
                // ShowDialog returns null or false when the window closes without a positive
                // result, and both go to the cancel-or-fail branch.
                if (result == true)
                {
                    // Add a small delay to ensure UI updates have time to process
                    await Task.Delay(100);
                    
                    LogToFile("Passkey authentication dialog completed successfully");
                    
                    // Show notification only for manual authentication, not for automatic one at startup
                    if (!_isAutomaticAuthentication)
                    {
                        ShowNotification("Authentication successful. Access token received.");
                    }
                    
                    // Raise property changed events to update UI
                    RaisePropertyChanged(nameof(TenantName));
                    // The dialog changes values in the shared service without going through these
                    // setters, so the affected properties are announced here by hand.
                    RaisePropertyChanged(nameof(AccessToken));
                    RaisePropertyChanged(nameof(IsAuthenticated));
                }
                else
                {
                    // Log explicit failure status
                    LogToFile("Passkey authentication dialog was canceled or failed");
                    ShowNotification("Passkey authentication was canceled or failed.");
                }
            }
            catch (Exception ex)
            {
                LogToFile($"Exception during passkey authentication: {ex.Message}");
                ShowError($"Passkey authentication error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Clearing happens in the service and bypasses the setters, so every bound property is
        /// raised afterwards; this also refreshes the PasswordBox in the settings view through its
        /// ClientSecret handler.
        /// </summary>
        private void OnClearSettings()
        {
            LogToFile("Clearing settings via ViewModel");
            _authService.ClearSettings();
            
            // Raise property changed for all properties to update UI
            RaisePropertyChanged(nameof(TenantName));
            RaisePropertyChanged(nameof(ClientId));
            RaisePropertyChanged(nameof(ClientSecret));
            RaisePropertyChanged(nameof(AccessToken));
            RaisePropertyChanged(nameof(IsAuthenticated));
        }
        
        private void ShowError(string message)
        {
            // The message travels escaped as a query-style Message parameter to the dialog
            // registered as NotificationDialog. A null callback means the result is ignored.
            var parameters = new DialogParameters($"Message={Uri.EscapeDataString(message)}");
            _dialogService.ShowDialog("NotificationDialog", parameters, null);
            LogToFile("ERROR: " + message);
        }
        
        /// <summary>
        /// Opens the same dialog as ShowError; only the log prefix differs.
        /// </summary>
        private void ShowNotification(string message)
        {
            var parameters = new DialogParameters($"Message={Uri.EscapeDataString(message)}");
            _dialogService.ShowDialog("NotificationDialog", parameters, null);
            LogToFile("INFO: " + message);
        }
        
        /// <summary>
        /// Disables the automatic authentication attempt on startup.
        /// This should be called when we want to control when authentication occurs.
        /// </summary>
        public void DisableInitialAuthentication()
        {
            // Using up the flag here makes any later call of the loader, including
            // InitiateAuthenticationAsync and the load command, return at once; MainWindow calls
            // this when it has shown the tenant wizard.
            _initialAuthenticationAttempted = true;
            LogToFile("Initial authentication disabled programmatically");
        }

        /// <summary>
        /// Explicitly initiates authentication after all dependencies are properly initialized.
        /// This is used by MainWindow to control authentication timing.
        /// </summary>
        public async Task InitiateAuthenticationAsync()
        {
            // Runs the one-shot loader, so it does nothing beyond logging if startup sign-in was
            // already attempted or disabled.
            LogToFile("Initiating authentication after tenant configuration check");
            
            // Call the internal method that loads the settings and authenticates
            await LoadFromEnvironmentAndAuthenticateInternal();
        }
        
        /// <summary>
        /// Appends one timestamped line to Fido2UI_log.txt in the application base directory,
        /// opening and closing the file on each call.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                using (StreamWriter sw = File.AppendText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fido2UI_log.txt")))
                {
                    sw.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - [Settings] {message}");
                }
            }
            catch (Exception ex)
            {
                // A logging failure is written to the console and never thrown, so logging cannot
                // break the calling flow.
                Console.WriteLine("Failed to log: " + ex.Message);
            }
        }
    }
} 
