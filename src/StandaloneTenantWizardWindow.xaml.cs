/*
 * Collects a name, tenant ID, client ID and client secret, and saves them as a new tenant
 * configuration through the container's ITenantConfigurationManager.
 */
using System;
using System.Windows;
using Prism.Ioc;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// First-run wizard: saves one tenant configuration, which becomes the default. Closes with true
    /// once saved; Cancel closes it with false.
    /// </summary>
    public partial class StandaloneTenantWizardWindow : Window
    {
        public StandaloneTenantWizardWindow()
        {
            InitializeComponent();
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // The client secret is not required. The other three fields must hold more than white
            // space.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text) || string.IsNullOrWhiteSpace(TenantIdTextBox.Text) || string.IsNullOrWhiteSpace(ClientIdTextBox.Text))
            {
                StatusText.Text = TryFindResource("TenantRequiredFieldsMessage") as string;
                return;
            }

            var configuration = new TenantConfiguration
            {
                Id = Guid.NewGuid(),
                Name = NameTextBox.Text.Trim(),
                TenantId = TenantIdTextBox.Text.Trim(),
                ClientId = ClientIdTextBox.Text.Trim(),
                ClientSecret = ClientSecretBox.Password
            };

            try
            {
                // The window's constructor takes no parameters, so the manager is fetched from the
                // container. The instance is the singleton the rest of the program uses.
                var tenantManager = ((App)Application.Current).Container.Resolve<ITenantConfigurationManager>();
                // On false, the TenantNameInUseMessage text is shown and the window stays open for
                // another try.
                if (await tenantManager.AddConfigurationAsync(configuration))
                {
                    DialogResult = true;
                }
                else
                {
                    StatusText.Text = TryFindResource("TenantNameInUseMessage") as string;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the manager is shown in the window instead of closing it.
                StatusText.Text = ex.Message;
            }
        }
    }
}
