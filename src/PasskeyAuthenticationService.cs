using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Service for authenticating with passkeys in Entra ID
    /// </summary>
    public class PasskeyAuthenticationService
    {
        /// <summary>
        /// The directory tenant name doubles as the authority segment; it is read at each sign-in,
        /// so changes made elsewhere apply to the next call.
        /// </summary>
        private readonly IEntraIdAuthenticationService _entraIdAuthService;
        /// <summary>
        /// The log sits beside the executable, so writes fail wherever that folder is read-only;
        /// LogToFile swallows such failures and sign-in goes on without a log.
        /// </summary>
        private readonly string _logFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "passkey_auth.log");
        /// <summary>
        /// This instance is never read by the shown members; it is created with every service
        /// instance.
        /// </summary>
        private readonly WebAuthnApi _webAuthnApi = new WebAuthnApi();
        /// <summary>
        /// Authority segment used when the service has no tenant name, so the sign-in is not tied
        /// to one directory.
        /// </summary>
        private const string DefaultTenantId = "common";
        
        // Use Microsoft Graph scopes that support passkey authentication
        private readonly string[] _defaultScopes = new[]
        {
            "https://graph.microsoft.com/User.Read",
            "https://graph.microsoft.com/User.ReadBasic.All",
            "https://graph.microsoft.com/Directory.Read.All",
            "https://graph.microsoft.com/UserAuthenticationMethod.ReadWrite.All"
        };

        /// <summary>
        /// Initializes a new instance of the PasskeyAuthenticationService
        /// </summary>
        /// <param name="entraIdAuthService">The Entra ID authentication service</param>
        public PasskeyAuthenticationService(IEntraIdAuthenticationService entraIdAuthService)
        {
            // The auth service is read and written throughout sign-in, so a null is rejected at
            // construction rather than failing later on first use.
            _entraIdAuthService = entraIdAuthService ?? throw new ArgumentNullException(nameof(entraIdAuthService));
        }

        /// <summary>
        /// Authenticates with a passkey using Windows broker and Microsoft Entra ID
        /// </summary>
        /// <param name="windowHandle">The window handle to parent the authentication dialog</param>
        /// <returns>True if authentication was successful, false otherwise</returns>
        public async Task<bool> AuthenticateWithPasskeyAsync(IntPtr windowHandle = default)
        {
                // Every failure path ends in false, never an exception, so callers can only tell
                // success from failure and must look in the log for the reason.
                try
                {
                    LogToFile("Starting passkey authentication flow");
                    
                    // Get tenant ID and ensure it's not null
                    string tenantId = !string.IsNullOrEmpty(_entraIdAuthService.TenantName) ? 
                        _entraIdAuthService.TenantName : DefaultTenantId;
                    
                    // The tenant is resolved before the client is built because the authority URL
                    // embeds it; a tenant name with characters invalid in a URL fails inside Build
                    // and lands in the general catch.
                    LogToFile($"Using tenant ID: {tenantId}");
                    
                    // Create MSAL client with broker support
                    var app = PublicClientApplicationBuilder
                        .Create(GetClientId())
                        .WithAuthority($"https://login.microsoftonline.com/{tenantId}", true)
                        .WithRedirectUri("msal00000000-0000-0000-0000-000000000000://auth")
                        .WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows))
                        .WithLogging((level, message, pii) => 
                        {
                            // The pii flag is ignored, so whatever MSAL passes in its messages,
                            // including personal data, is written to the log file.
                            LogToFile($"MSAL: {level} - {message}");
                        })
                        .Build();

                    LogToFile("Acquiring token interactively with passkey support");
                    
                    // The inner try handles the two MSAL exception kinds raised by the interactive
                    // call; other MsalException types from it, and errors from building the
                    // client, reach the outer catches.
                    try
                    {
                        // Get window handle - if the provided one is invalid, try to get the main window handle
                        var validWindowHandle = windowHandle != IntPtr.Zero ? 
                            windowHandle : GetMainWindowHandle();
                        
                        // Zero here means neither the caller nor the window lookup produced a
                        // handle.
                        LogToFile($"Using window handle: {validWindowHandle}");
                        
                        // Use AcquireTokenInteractive for broker authentication with passkey support
                        // This should trigger the WAM account picker and passkey authentication
                        LogToFile("Using AcquireTokenInteractive with broker for authentication");
                        
                        // Create the parameter builder
                        var tokenRequest = app.AcquireTokenInteractive(_defaultScopes)
                            .WithPrompt(Prompt.Consent) // Force consent to ensure we get the right permissions
                            .WithExtraScopesToConsent(_defaultScopes) // Ensure all needed scopes are requested
                            .WithUseEmbeddedWebView(true); // Enable embedded web view as fallback
                        
                        // Add window handle if we have a valid one
                        if (validWindowHandle != IntPtr.Zero)
                        {
                            LogToFile("Adding window handle to authentication request");
                            // A parent window lets the broker dialog open over this application
                            // instead of as a separate top-level window.
                            tokenRequest = tokenRequest.WithParentActivityOrWindow(validWindowHandle);
                        }
                        else
                        {
                            LogToFile("No valid window handle available, proceeding without it");
                        }
                        
                        // This waits until the user completes or cancels the broker dialog.
                        var result = await tokenRequest.ExecuteAsync();

                        if (result != null && !string.IsNullOrEmpty(result.AccessToken))
                        {
                            // Only the token length is logged, never the token itself.
                            LogToFile($"Authentication successful. Token acquired (length: {result.AccessToken.Length})");
                            
                            // Store the token and tenant name in the authentication service
                            _entraIdAuthService.AccessToken = result.AccessToken;
                            
                            // Ensure tenant name is set correctly
                            if (string.IsNullOrEmpty(_entraIdAuthService.TenantName))
                            {
                                // On the default path this stores the default authority segment as
                                // the tenant name, so later sign-ins reuse it.
                                _entraIdAuthService.TenantName = tenantId;
                            }
                            
                            // True only when a non-empty access token was stored; an empty token
                            // counts as failure.
                            return true;
                        }
                        else
                        {
                            LogToFile("Authentication failed. No token received.");
                            return false;
                        }
                    }
                    catch (MsalUiRequiredException ex)
                    {
                        // Returns false without trying any other sign-in method.
                        LogToFile($"UI required exception: {ex.Message}");
                        // No fallback to non-passkey authentication as per requirements
                        return false;
                    }
                    catch (MsalClientException ex)
                    {
                        LogToFile($"MSAL Client Exception: {ex.Message}");
                        LogToFile($"MSAL Error Code: {ex.ErrorCode}");
                        // The full exception text includes the stack trace, so the log can grow
                        // quickly on repeated failures.
                        LogToFile($"Exception Details: {ex}");
                        
                        if (ex.InnerException != null)
                        {
                            LogToFile($"Inner Exception: {ex.InnerException.Message}");
                            LogToFile($"Inner Exception Details: {ex.InnerException}");
                        }
                        
                        // No fallback to non-passkey authentication as per requirements
                        
                        // Handle specific MSAL client exceptions
                        if (ex.ErrorCode == "authentication_canceled")
                        {
                            // Cancelling is logged but still returns false, so callers cannot tell
                            // a cancel from an error.
                            LogToFile("User canceled the authentication flow. This is expected if the user clicked Cancel.");
                        }
                        else if (ex.ErrorCode == "broker_account_not_found" || ex.Message.Contains("account") || ex.Message.Contains("Account"))
                        {
                            // The text checks are case-sensitive, which is why both spellings of
                            // the word are tested; any message with that word matches, not only
                            // broker account errors.
                            LogToFile("This may be an issue with account selection or the account not being found in the broker.");
                            LogToFile("Try clearing the browser cache or using a different account.");
                        }
                        // Add specific diagnostics for the Entra ID error we're seeing
                        else if (ex.Message.Contains("sign you in") || ex.Message.Contains("couldn't sign"))
                        {
                            // Checked after the account branch, so a message containing both texts
                            // gets only the account hints.
                            LogToFile("Entra ID error: 'We couldn't sign you in'");
                            LogToFile("This may occur due to a Relying Party (RP) mismatch.");
                            LogToFile("Passkeys are bound to specific Relying Parties - a passkey created for Windows login may not work for web applications.");
                            LogToFile("The passkey being used may have been created for a different authentication context.");
                        }
                        
                        // Diagnostics only; every branch returns false.
                        return false;
                    }
                }
                catch (MsalException msalEx)
                {
                    // Reached by MSAL exceptions other than the two kinds caught above, and by
                    // those thrown while building the client.
                    LogToFile($"MSAL Exception during authentication: {msalEx.Message}");
                    LogToFile($"MSAL Error Code: {msalEx.ErrorCode}");
                    LogToFile($"Exception Type: {msalEx.GetType().FullName}");
                    LogToFile($"Exception Details: {msalEx}");
                    
                    if (msalEx.InnerException != null)
                    {
                        LogToFile($"Inner Exception: {msalEx.InnerException.Message}");
                        LogToFile($"Inner Exception Type: {msalEx.InnerException.GetType().FullName}");
                        LogToFile($"Inner Exception Details: {msalEx.InnerException}");
                    }
                    
                    // No fallback to non-passkey authentication as per requirements
                    
                    // Handle specific MSAL exceptions
                    if (msalEx.ErrorCode == "authentication_canceled")
                    {
                        // Same classification as the inner catch, plus a broker_error branch for
                        // exception kinds that reach only this level.
                        LogToFile("User canceled the authentication flow. This is expected if the user clicked Cancel.");
                    }
                    else if (msalEx.ErrorCode == "broker_account_not_found" || msalEx.Message.Contains("account") || msalEx.Message.Contains("Account"))
                    {
                        LogToFile("This may be an issue with account selection or the account not being found in the broker.");
                        LogToFile("Try clearing the browser cache or using a different account.");
                    }
                    else if (msalEx.ErrorCode == "broker_error")
                    {
                        // Checked after the account text test, so a broker error whose message
                        // mentions an account is logged as an account issue.
                        LogToFile("There was an error with the Windows Authentication Manager (WAM) broker.");
                        LogToFile("This might be due to a configuration issue or a problem with the broker itself.");
                    }
                    // Add specific diagnostics for the Entra ID error we're seeing
                    else if (msalEx.Message.Contains("sign you in") || msalEx.Message.Contains("couldn't sign"))
                    {
                        LogToFile("Entra ID error: 'We couldn't sign you in'");
                        LogToFile("This may occur due to a Relying Party (RP) mismatch.");
                        LogToFile("Passkeys are bound to specific Relying Parties - a passkey created for Windows login may not work for web applications.");
                        LogToFile("The passkey being used may have been created for a different authentication context.");
                    }
                    
                    return false;
                }
                catch (Exception ex)
                {
                    // Any non-MSAL failure, such as a bad authority URL or a window lookup error,
                    // ends here.
                    LogToFile($"Unexpected error during authentication: {ex.Message}");
                    LogToFile($"Exception Type: {ex.GetType().FullName}");
                    LogToFile($"Stack Trace: {ex.StackTrace}");
                    LogToFile($"Exception Details: {ex}");
                    
                    if (ex.InnerException != null)
                    {
                        LogToFile($"Inner Exception: {ex.InnerException.Message}");
                        LogToFile($"Inner Exception Type: {ex.InnerException.GetType().FullName}");
                        LogToFile($"Inner Exception Stack Trace: {ex.InnerException.StackTrace}");
                        LogToFile($"Inner Exception Details: {ex.InnerException}");
                    }
                    
                    // No fallback to non-passkey authentication as per requirements
                    
                    // Add more specific diagnostics for common WAM issues
                    if (ex.Message.Contains("broker") || ex.Message.Contains("Broker") || 
                        (ex.InnerException != null && (ex.InnerException.Message.Contains("broker") || ex.InnerException.Message.Contains("Broker"))))
                    {
                        // Broker hints are given only when the outer or inner message mentions the
                        // broker in either case.
                        LogToFile("This appears to be an issue with the Windows Authentication Manager (WAM) broker.");
                        LogToFile("Try clearing the browser cache or using a different account.");
                    }
                    
                    return false;
                }
        }

        /// <summary>
        /// Gets the client ID for passkey authentication
        /// </summary>
        /// <returns>The client ID</returns>
        private string GetClientId()
        {
            // A client ID configured on the auth service takes priority over the built-in default.
            if (!string.IsNullOrEmpty(_entraIdAuthService.ClientId))
            {
                return _entraIdAuthService.ClientId;
            }

            // Use the known client ID from Secrets file
            LogToFile("Using client ID from Secrets file: 00000000-0000-0000-0000-000000000000");
            // Fallback when no client ID is configured; it must match the app registration the
            // redirect URI belongs to.
            return "00000000-0000-0000-0000-000000000000";
        }

        /// <summary>
        /// Gets the main window handle for authentication
        /// </summary>
        /// <returns>Window handle</returns>
        private IntPtr GetMainWindowHandle()
        {
            // Must run on the UI thread because it reads WPF window state; any error yields zero,
            // so sign-in goes on with no parent window.
            try
            {
                // Try to get the main application window handle
                var mainWindow = Application.Current.MainWindow;
                // MainWindow can be null before startup ends or after it closes, so the first
                // visible window from the collection is used instead.
                if (mainWindow == null)
                {
                    LogToFile("Main window is null");
                    // Try to find any visible window
                    foreach (Window window in Application.Current.Windows)
                    {
                        if (window.IsVisible)
                        {
                            LogToFile($"Found visible window: {window.GetType().Name}");
                            mainWindow = window;
                            break;
                        }
                    }
                    
                    if (mainWindow == null)
                    {
                        LogToFile("No visible windows found");
                        // Zero makes the caller skip adding a parent window.
                        return IntPtr.Zero;
                    }
                }

                // Try to get the window handle using WindowInteropHelper
                IntPtr handle = new WindowInteropHelper(mainWindow).Handle;
                
                // If that fails, try to get it using HwndSource
                if (handle == IntPtr.Zero)
                {
                    // WindowInteropHelper gives zero until the window's native handle exists, so
                    // the presentation source is tried next.
                    LogToFile("Window handle is zero, trying to get handle from HWND source");
                    var hwndSource = PresentationSource.FromVisual(mainWindow) as HwndSource;
                    if (hwndSource != null)
                    {
                        handle = hwndSource.Handle;
                        LogToFile($"Got handle from HWND source: {handle}");
                    }
                    else
                    {
                        LogToFile("Failed to get handle from HWND source");
                    }
                }
                else
                {
                    LogToFile($"Got handle from WindowInteropHelper: {handle}");
                }
                
                // May still be zero when neither source has a native window yet.
                return handle;
            }
            catch (Exception ex)
            {
                LogToFile($"Error getting window handle: {ex.Message}");
                if (ex.InnerException != null)
                {
                    LogToFile($"Inner exception: {ex.InnerException.Message}");
                }
                // Return zero if we can't get a proper window handle
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Logs a message to the passkey authentication log file
        /// </summary>
        /// <param name="message">The message to log</param>
        private void LogToFile(string message)
        {
            try
            {
                // Local time with milliseconds, so entries inside one sign-in can be ordered.
                string logMessage = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} - {message}";
                // Each call opens and closes the file, which keeps no handle open but is slow for
                // the many lines logged per failure.
                System.IO.File.AppendAllText(_logFilePath, logMessage + Environment.NewLine);
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }
}
