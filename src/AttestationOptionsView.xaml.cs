using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Registration options that MainWindow reads when Register is pressed.
    /// </summary>
    public partial class AttestationOptionsView : UserControl
    {
        public AttestationOptionsView()
        {
            InitializeComponent();
        }
    }
}
