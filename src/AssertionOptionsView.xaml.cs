using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Authentication options that MainWindow reads when Authenticate is pressed.
    /// </summary>
    public partial class AssertionOptionsView : UserControl
    {
        public AssertionOptionsView()
        {
            InitializeComponent();
        }
    }
}
