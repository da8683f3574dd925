using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// The relying party filter that MainWindow reads when List Credentials is pressed.
    /// </summary>
    public partial class CredentialManagementView : UserControl
    {
        public CredentialManagementView()
        {
            InitializeComponent();
        }
    }
}
