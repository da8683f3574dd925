using System;
using System.Threading.Tasks;
using Prism.Mvvm;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Backs the passkey sign-in window; the token lands in the shared authentication service.
    /// </summary>
    public class PasskeyAuthenticationViewModel : BindableBase
    {
        private readonly PasskeyAuthenticationService _passkeyService;
        private string _statusMessage = "Sign in with a passkey to Entra ID.";

        public PasskeyAuthenticationViewModel(IEntraIdAuthenticationService authService)
        {
            _passkeyService = new PasskeyAuthenticationService(authService);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Runs passkey sign-in parented to the given window; a failure is said in StatusMessage.
        /// </summary>
        public async Task<bool> SignInAsync(IntPtr windowHandle)
        {
            StatusMessage = "Waiting for the passkey sign-in...";
            bool success = await _passkeyService.AuthenticateWithPasskeyAsync(windowHandle);
            StatusMessage = success
                ? "Signed in."
                : "Passkey sign-in failed. The reason is written to passkey_auth.log.";
            return success;
        }
    }
}
