/*
 * A window that runs passkey sign-in through its view model when Sign In is pressed and closes
 * itself once that succeeds.
 */
using System.Windows;
using System.Windows.Interop;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Passkey sign-in window: closes with true once signed in; Cancel closes it with false.
    /// </summary>
    public partial class PasskeyAuthenticationView : Window
    {
        private readonly PasskeyAuthenticationViewModel _viewModel;

        public PasskeyAuthenticationView(PasskeyAuthenticationViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        private async void SignInButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while sign-in runs so a second press cannot start another
            // attempt. It is enabled again afterwards so a failed attempt can be retried.
            SignInButton.IsEnabled = false;
            // The handle lets the sign-in prompt open over this window.
            bool success = await _viewModel.SignInAsync(new WindowInteropHelper(this).Handle);
            SignInButton.IsEnabled = true;
            if (success)
            {
                DialogResult = true;
            }
        }
    }
}
