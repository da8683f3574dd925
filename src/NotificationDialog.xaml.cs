/*
 * A Prism dialog that shows one message. The opener passes it as the "Message" parameter, and OK
 * raises RequestClose with an OK result so the dialog service closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Prism.Services.Dialogs;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// The "NotificationDialog": shows the Message parameter until OK is pressed.
    /// </summary>
    public partial class NotificationDialog : UserControl, IDialogAware
    {
        public NotificationDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prism's dialog window takes its caption from Title.
        /// </summary>
        public string Title => "Galvedor Credential Manager";

        public event Action<IDialogResult> RequestClose;

        public void OnDialogOpened(IDialogParameters parameters)
        {
            MessageText.Text = parameters.GetValue<string>("Message");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }
    }
}
