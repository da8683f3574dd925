using System;
using System.Windows;
using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Interaction logic for AddUserView.xaml
    /// </summary>
    public partial class AddUserView : UserControl
    {
        /// <summary>
        /// Builds its own view model from the App container. Construction throws when the service
        /// cannot be resolved as IEntraIdAuthenticationService.
        /// </summary>
        public AddUserView()
        {
            InitializeComponent();

            // Get authentication service from the container
            var authService = ((App)Application.Current).Container.Resolve(typeof(IEntraIdAuthenticationService)) as IEntraIdAuthenticationService;

            if (authService == null)
            {
                throw new InvalidOperationException("Failed to resolve authentication service");
            }

            // The same service instance backs both the client and the view model.
            var viewModel = new AddUserViewModel(new EntraIdClient(authService), authService);

            // Create and set the ViewModel with the resolved service
            viewModel.UserCreated += ViewModel_UserCreated;
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Finds a visual child of the specified type in the visual tree.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null)
                return null;

            if (parent is T typedParent)
                return typedParent;

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                var result = FindVisualChild<T>(child);
                if (result != null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Event that fires when a user has been successfully created.
        /// </summary>
        public event EventHandler<UserCreatedEventArgs> UserCreated;

        /// <summary>
        /// MessageBox.Show blocks, so subscribers are notified only after the user dismisses the
        /// confirmation.
        /// </summary>
        private void ViewModel_UserCreated(object sender, UserCreatedEventArgs e)
        {
            MessageBox.Show($"User {e.Upn} created successfully.", "User Created", MessageBoxButton.OK, MessageBoxImage.Information);

            // Forward the event to our subscribers
            UserCreated?.Invoke(this, e);
        }
    }
}
