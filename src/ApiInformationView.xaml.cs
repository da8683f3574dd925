using System;
using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Shows the WebAuthn API version and whether a user-verifying platform authenticator exists.
    /// </summary>
    public partial class ApiInformationView : UserControl
    {
        public ApiInformationView()
        {
            InitializeComponent();
            try
            {
                ApiVersionText.Text = WebAuthnApi.ApiVersion.ToString();
                PlatformAuthenticatorText.Text = WebAuthnApi.IsUserVerifyingPlatformAuthenticatorAvailable ? "Yes" : "No";
            }
            catch (Exception ex)
            {
                ApiVersionText.Text = $"Error: {ex.Message}";
            }
        }
    }
}
