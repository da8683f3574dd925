/*
 * Loads the passkeys Entra ID holds for a typed user principal name and deletes the one selected
 * in the list. Both actions go through an EntraIdClient built on the container's shared
 * authentication service. Each outcome is appended with a timestamp to the status box.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Lists a user's passkeys in Entra ID and deletes them; the only tab in simple user mode.
    /// </summary>
    public partial class EntraPasskeyView : UserControl
    {
        private readonly EntraIdClient _entraIdClient;

        public EntraPasskeyView()
        {
            InitializeComponent();
            // Resolving the singleton service means the token obtained on the settings tab or by
            // passkey sign-in is the one used here.
            _entraIdClient = new EntraIdClient(((App)Application.Current).Container.Resolve<IEntraIdAuthenticationService>());
        }

        private async void btnLoadPasskeys_Click(object sender, RoutedEventArgs e)
        {
            await LoadPasskeysAsync();
        }

        private async void btnDeletePasskey_Click(object sender, RoutedEventArgs e)
        {
            if (lvPasskeys.SelectedItem is not EntraIdPasskey passkey)
            {
                LogMessage("No passkey selected. Please select a passkey to delete.");
                return;
            }

            // The name is read from the box again at delete time, not kept from the last load.
            string upn = txtUpn.Text.Trim();
            try
            {
                LogMessage($"Deleting passkey {passkey.DisplayName} of {upn}...");
                await _entraIdClient.DeleteUserPasskeyAsync(upn, passkey.Id);
                LogMessage("Passkey deleted");
                // Reloading after the delete shows the list as Graph now holds it.
                await LoadPasskeysAsync();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private async Task LoadPasskeysAsync()
        {
            string upn = txtUpn.Text.Trim();
            if (string.IsNullOrEmpty(upn))
            {
                LogMessage("Please enter the user principal name");
                return;
            }

            try
            {
                LogMessage($"Loading passkeys of {upn}...");
                var passkeys = await _entraIdClient.GetUserPasskeysAsync(upn);
                lvPasskeys.ItemsSource = passkeys;
                LogMessage($"Found {passkeys.Count} passkey(s)");
            }
            catch (Exception ex)
            {
                // Clearing the list after a failure stops an earlier user's entries from staying
                // on screen.
                lvPasskeys.ItemsSource = null;
                LogError(ex);
            }
        }

        private void LogError(Exception ex)
        {
            LogMessage($"ERROR: {ex.Message}");
            // A missing token, or a 401 or 403 from Graph, arrives as UnauthorizedAccessException,
            // so the sign-in hint is added only then.
            if (ex is UnauthorizedAccessException)
            {
                LogMessage("Please authenticate in the Entra ID Settings tab first.");
            }
        }

        private void LogMessage(string message)
        {
            txtStatus.AppendText($"[{DateTime.Now:HH:mm:ss.fff}] {message}\n");
            txtStatus.ScrollToEnd();
        }
    }
}
