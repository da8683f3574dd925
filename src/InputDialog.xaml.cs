using Prism.Services.Dialogs;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    public partial class InputDialog : UserControl, IDialogAware
    {
        public InputDialog()
        {
            InitializeComponent();

            // Set focus to first text box when dialog is loaded
            this.Loaded += InputDialog_Loaded;
        }

        private void InputDialog_Loaded(object sender, RoutedEventArgs e)
        {
            FirstNameTextBox.Focus();
        }

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// The parameters reach the view model only when it is the DataContext. With any other
        /// DataContext they are dropped.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            if (DataContext is InputDialogViewModel viewModel)
            {
                viewModel.Initialize(parameters);
            }
        }

        public string Title
        {
            get
            {
                return (DataContext as InputDialogViewModel)?.Title ?? string.Empty;
            }
        }

        // Event to handle closing the dialog
        public event Action<IDialogResult> RequestClose;

        // Handle Enter key press in text boxes to move to next field or submit
        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter steps from first name to last name to user name. On the user name box it runs
            // OK only if CanExecute allows, so incomplete input leaves the dialog open.
            if (e.Key == Key.Return)
            {
                // Move to next field or submit if on last field
                if (sender == FirstNameTextBox)
                {
                    LastNameTextBox.Focus();
                }
                else if (sender == LastNameTextBox)
                {
                    UpnTextBox.Focus();
                }
                else if (sender == UpnTextBox)
                {
                    // Trigger the OK command if all fields are valid
                    if (DataContext is InputDialogViewModel viewModel && viewModel.OkCommand.CanExecute(null))
                    {
                        viewModel.OkCommand.Execute(null);
                    }
                }

                // Handled for all three boxes, so Enter does not bubble further from here.
                e.Handled = true;
            }
        }
    }
}
