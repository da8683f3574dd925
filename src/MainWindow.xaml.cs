using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Prism.Ioc;
using Prism.Mvvm;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
        public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            
            // Handle window loaded event
            this.Loaded += MainWindow_Loaded;
        }
        
        /// <summary>
        /// Order matters. The wizard check runs before any sign-in, so a first run with no tenants
        /// never tries to authenticate with missing settings.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Check if we're in admin mode
            App app = Application.Current as App;
            // When the running application is not App, admin mode is assumed and the full tab set
            // stays visible.
            bool isAdminMode = app == null || app.IsAdminMode;
            
            // If not in admin mode, hide navigation elements to only show the Entra Passkey Manager
            if (!isAdminMode)
            {
                ConfigureSimpleUserMode();
            }
            
            // Get the EntraIdSettingsViewModel from the container
            var settingsViewModel = ((App)Application.Current).Container.Resolve<IEntraIdSettingsViewModel>();
            
            // Check tenant configurations first
            if (await CheckAndLaunchTenantWizardIfNeededAsync())
            {
                // If tenant wizard was launched, we need to reset the authentication state
                // and make sure the authentication doesn't proceed automatically
                if (settingsViewModel != null)
                {
                    // Make this authentication silent (not automatic) to avoid race conditions
                    settingsViewModel.DisableInitialAuthentication();
                    // With the flag set, later InitiateAuthenticationAsync calls return
                    // immediately, so this session never signs in automatically.
                    LogToFile("Disabled automatic authentication because tenant wizard was launched");
                }
            }
            else
            {
                // If no wizard was needed, now it's safe to initiate authentication
                LogToFile("No tenant wizard needed, initiating authentication process");
                
                // Use a delayed call to ensure UI is fully loaded
                await Task.Delay(500);
                
                // If the view model does not resolve, no sign-in is attempted and no error is
                // shown.
                if (settingsViewModel != null)
                {
                    // Explicitly trigger the authentication process
                    await settingsViewModel.InitiateAuthenticationAsync();
                }
            }
        }
        
        /// <summary>
        /// Checks if there are any tenant configurations and launches the wizard if none exist
        /// </summary>
        private async Task<bool> CheckAndLaunchTenantWizardIfNeededAsync()
        {
            // Returns true whenever the wizard was due, whether it was completed, cancelled or
            // failed to open. Returns false when the lookup itself throws, so a lookup error still
            // lets sign-in go ahead.
            try
            {
                // Get the tenant configuration manager from the container
                var tenantManager = ((App)Application.Current).Container.Resolve<ITenantConfigurationManager>();
                
                // Check if any tenant configurations exist
                var configurations = await tenantManager.GetAllConfigurationsAsync();
                // A null result is treated the same as an empty list.
                if (configurations == null || configurations.Count == 0)
                {
                    LogToFile("No tenant configurations found. Launching the configuration wizard.");
                    
                    try 
                    {
                        LogToFile("Showing tenant configuration wizard dialog");
                        
                        // Directly instantiate the standalone wizard window
                        var wizardWindow = new StandaloneTenantWizardWindow();
                        
                        // Show as dialog and capture the result
                        var result = wizardWindow.ShowDialog();
                        // The wizard result is only logged; it does not change what happens next.
                        LogToFile($"Tenant configuration wizard closed with result: {result}");
                    }
                    catch (Exception dialogEx)
                    {
                        LogToFile($"Error showing tenant configuration wizard: {dialogEx.Message}");
                        MessageBox.Show($"Error showing tenant configuration wizard: {dialogEx.Message}", 
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    
                    return true;
                }
                
                return false;
            }
            catch (Exception ex)
            {
                LogToFile($"Error checking tenant configurations: {ex.Message}");
                return false;
            }
        }
        
        /// <summary>
        /// Writes to its own log file, separate from the settings view model's log. Logging
        /// failures are swallowed.
        /// </summary>
        private void LogToFile(string message)
        {
            try
            {
                File.AppendAllText(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MainWindow_log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - [MainWindow] {message}{Environment.NewLine}"
                );
            }
            catch
            {
                // If we can't log, just continue
            }
        }
        
        /// <summary>
        /// Clears every tab and puts back only the Entra Passkey Manager tab itself, then hides the
        /// menu.
        /// </summary>
        private void ConfigureSimpleUserMode()
        {
            try
            {
                TabItem? entraPasskeyTab = null;
                
                // Find the Entra Passkey Manager tab and hide all other tabs
                foreach (TabItem tab in MainTabControl.Items)
                {
                    // Matched by header text, so this string must stay identical to the header in
                    // MainWindow.xaml. If nothing matches, all tabs are kept.
                    if (tab.Header.ToString() == "Entra Passkey Manager")
                    {
                        entraPasskeyTab = tab;
                        break;
                    }
                }
                
                // If we found the tab, show only it
                if (entraPasskeyTab != null)
                {
                    MainTabControl.Items.Clear();
                    MainTabControl.Items.Add(entraPasskeyTab);
                    MainTabControl.SelectedItem = entraPasskeyTab;
                }
                
                // Hide the menu completely
                MainMenu.Visibility = Visibility.Collapsed;
                
                // Set a more appropriate window title
                this.Title = "Galvedor Credential Manager - Entra Passkey Mode";
            }
            catch (Exception ex)
            {
                // An error here leaves the window in whatever state it reached before the failure.
                MessageBox.Show($"Error configuring simple user mode: {ex.Message}");
            }
        }

        // Helper method to find child controls in the visual tree
        private static T? FindChild<T>(DependencyObject? parent) where T : DependencyObject
        {
            if (parent == null) return null;
            
            if (parent is T result) return result;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                var foundChild = FindChild<T>(child);
                if (foundChild != null) return foundChild;
            }
            return null;
        }

        private static readonly JsonSerializerOptions ResponseJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Makes a credential for the relying party and user of the Registration tab, in the call
        /// form LocalPasskeyManagerView uses, and shows it as JSON.
        /// </summary>
        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string relyingPartyId = AttestationOptionsEditor.RelyingPartyIdTextBox.Text.Trim();
                string userName = AttestationOptionsEditor.UserNameTextBox.Text.Trim();
                if (relyingPartyId.Length == 0 || userName.Length == 0)
                {
                    AttestationResponseTextBox.Text = "Enter the relying party ID and the user name.";
                    return;
                }

                var credential = new WebAuthnApi().AuthenticatorMakeCredential(
                    new RelyingPartyInformation { Id = relyingPartyId, Name = relyingPartyId },
                    new UserInformation { Id = Encoding.UTF8.GetBytes(userName), Name = userName, DisplayName = userName },
                    RandomNumberGenerator.GetBytes(32),
                    UserVerificationRequirement.Preferred,
                    AttestationOptionsEditor.PlatformRadioButton.IsChecked == true ?
                        AuthenticatorAttachment.Platform :
                        AuthenticatorAttachment.CrossPlatform,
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
                    default(WindowHandle));
                AttestationResponseTextBox.Text = JsonSerializer.Serialize(credential, ResponseJsonOptions);
            }
            catch (Exception ex)
            {
                AttestationResponseTextBox.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Gets an assertion for the relying party of the Authentication tab and shows it as JSON.
        /// </summary>
        private void AuthenticateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string relyingPartyId = AssertionOptionsEditor.RelyingPartyIdTextBox.Text.Trim();
                if (relyingPartyId.Length == 0)
                {
                    AssertionResponseTextBox.Text = "Enter the relying party ID.";
                    return;
                }

                var assertion = new WebAuthnApi().AuthenticatorGetAssertion(
                    relyingPartyId, RandomNumberGenerator.GetBytes(32), UserVerificationRequirement.Preferred, default(WindowHandle));
                AssertionResponseTextBox.Text = JsonSerializer.Serialize(assertion, ResponseJsonOptions);
            }
            catch (Exception ex)
            {
                AssertionResponseTextBox.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Lists the platform credentials, of one relying party when the filter is filled in.
        /// </summary>
        private void ListCredentialsButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var credentials = WebAuthnApi.GetPlatformCredentialList(CredentialManager.RelyingPartyFilterTextBox.Text.Trim());
                CredentialManagerResponseTextBox.Text = JsonSerializer.Serialize(credentials, ResponseJsonOptions);
            }
            catch (Exception ex)
            {
                CredentialManagerResponseTextBox.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Calls Shutdown so the process ends when this window closes, whatever other windows are
        /// still open.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            LogToFile("Application is closing");
            
            // Shut down the application
            Application.Current.Shutdown();
        }
    }
} 
