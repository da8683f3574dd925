/*
 * Resolves the shared tenant manager in its constructor and fills the list on Loaded. Each button
 * handler first checks the selection or the fields, then passes one manager call to ChangeAsync,
 * which reports the outcome in the status text. Status texts come from resources looked up by key.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Lists the tenant configurations and adds, updates, deletes them or sets the default through
    /// the container's ITenantConfigurationManager. The list reloads whenever the manager reports a
    /// change.
    /// </summary>
    public partial class TenantManagementView : UserControl
    {
        private readonly ITenantConfigurationManager _tenantManager;

        public TenantManagementView()
        {
            InitializeComponent();
            _tenantManager = ((App)Application.Current).Container.Resolve<ITenantConfigurationManager>();
            // ChangeAsync does not reload anything, so this handler is what puts an add, update,
            // delete or new default into the list.
            _tenantManager.ConfigurationsChanged += async (s, e) => await LoadConfigurationsAsync();
            Loaded += async (s, e) => await LoadConfigurationsAsync();
        }

        private async Task LoadConfigurationsAsync()
        {
            try
            {
                TenantList.ItemsSource = await _tenantManager.GetAllConfigurationsAsync();
            }
            catch (Exception ex)
            {
                // A failed load leaves the earlier list in place and shows the error.
                StatusText.Text = ex.Message;
            }
        }

        private void TenantList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TenantList.SelectedItem is TenantConfiguration configuration)
            {
                NameTextBox.Text = configuration.Name;
                TenantIdTextBox.Text = configuration.TenantId;
                ClientIdTextBox.Text = configuration.ClientId;
                // The stored secret is never shown. The box is cleared, so an Update without
                // typing a new secret sends an empty one.
                ClientSecretBox.Clear();
            }
        }

        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // A fresh ID is made here and the entry starts as not default. Making it the default
            // is a separate step.
            var configuration = ReadFields(Guid.NewGuid(), false);
            if (configuration != null)
            {
                await ChangeAsync(() => _tenantManager.AddConfigurationAsync(configuration));
            }
        }

        /// <summary>
        /// An empty secret keeps the stored one; the default flag stays as it is.
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // The selected entry's ID is reused, so the manager updates that entry instead of
            // adding one.
            if (SelectedConfiguration() is TenantConfiguration selected && ReadFields(selected.Id, selected.IsDefault) is TenantConfiguration configuration)
            {
                await ChangeAsync(() => _tenantManager.UpdateConfigurationAsync(configuration));
            }
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConfiguration() is TenantConfiguration selected)
            {
                // The delete goes through without asking for confirmation.
                await ChangeAsync(() => _tenantManager.DeleteConfigurationAsync(selected.Id));
            }
        }

        private async void SetDefaultButton_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedConfiguration() is TenantConfiguration selected)
            {
                await ChangeAsync(() => _tenantManager.SetDefaultConfigurationAsync(selected.Id));
            }
        }

        private TenantConfiguration SelectedConfiguration()
        {
            if (TenantList.SelectedItem is TenantConfiguration selected)
            {
                return selected;
            }

            // With nothing selected, a prompt is shown and null makes the calling handler do
            // nothing.
            StatusText.Text = TryFindResource("TenantSelectMessage") as string;
            return null;
        }

        /// <summary>
        /// A new configuration from the fields, or null (said in the tab) when one is missing.
        /// </summary>
        private TenantConfiguration ReadFields(Guid id, bool isDefault)
        {
            // Name, tenant ID and client ID are required, as in the first-run wizard. The secret
            // may be empty.
            if (string.IsNullOrWhiteSpace(NameTextBox.Text) || string.IsNullOrWhiteSpace(TenantIdTextBox.Text) || string.IsNullOrWhiteSpace(ClientIdTextBox.Text))
            {
                StatusText.Text = TryFindResource("TenantRequiredFieldsMessage") as string;
                return null;
            }

            return new TenantConfiguration
            {
                Id = id,
                Name = NameTextBox.Text.Trim(),
                TenantId = TenantIdTextBox.Text.Trim(),
                ClientId = ClientIdTextBox.Text.Trim(),
                ClientSecret = ClientSecretBox.Password,
                IsDefault = isDefault
            };
        }

        private async Task ChangeAsync(Func<Task<bool>> change)
        {
            try
            {
                // The manager's bool picks the message: true for saved, false for refused.
                // TryFindResource returns null for a missing key, which leaves the status text
                // empty.
                StatusText.Text = TryFindResource(await change() ? "TenantSavedMessage" : "TenantRefusedMessage") as string;
            }
            catch (Exception ex)
            {
                // Exceptions from the manager end here, so they do not escape the async void
                // button handlers.
                StatusText.Text = ex.Message;
            }
        }
    }
}
