using System.Windows.Controls;
using System.Windows;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Interaction logic for EntraIdSettingsView.xaml
    /// </summary>
    public partial class EntraIdSettingsView : UserControl
    {
        public EntraIdSettingsView()
        {
            InitializeComponent();
            // The container's singleton, the same view model MainWindow drives at startup.
            DataContext = ((App)Application.Current).Container.Resolve(typeof(IEntraIdSettingsViewModel));
            this.Loaded += EntraIdSettingsView_Loaded;
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property and cannot be bound, so the secret is
        /// copied both ways by hand. This only happens when the DataContext is already the settings
        /// view model at load time, and only at the first load, so the handlers are added once.
        /// </summary>
        private void EntraIdSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial sync of the PasswordBox content with the ViewModel
            if (this.DataContext is EntraIdSettingsViewModel viewModel)
            {
                this.Loaded -= EntraIdSettingsView_Loaded;
                // Set the initial password
                ClientSecretBox.Password = viewModel.ClientSecret;
                
                // When password changes, update the ViewModel
                ClientSecretBox.PasswordChanged += (s, args) =>
                {
                    viewModel.ClientSecret = ClientSecretBox.Password;
                };
                
                // When ViewModel changes, update the password box
                viewModel.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(EntraIdSettingsViewModel.ClientSecret))
                    {
                        // Setting Password raises PasswordChanged, which writes back to the view
                        // model. The equality check in the ClientSecret setter stops that from
                        // looping.
                        ClientSecretBox.Password = viewModel.ClientSecret;
                    }
                };
            }
        }
    }
} 
