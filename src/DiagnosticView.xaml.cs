/*
 * Shows the program's log files in a tab. A combo box offers those of the known names that exist
 * in the program's folder, and the chosen file is read into a text box. RefreshLogs rebuilds the
 * list on load and on Refresh, and ShowLog reads the chosen file on every selection change.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Reads the log files the program writes beside itself.
    /// </summary>
    public partial class DiagnosticView : UserControl
    {
        private static readonly string[] LogFileNames =
        {
            "Fido2UI_log.txt", "MainWindow_log.txt", "App_log.txt", "passkey_auth.log", "tenant_config.log", "secure_storage.log"
        };

        public DiagnosticView()
        {
            InitializeComponent();
            // Loaded can fire more than once in WPF, so the list is rebuilt each time the control
            // is loaded again.
            Loaded += (s, e) => RefreshLogs();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshLogs();
        }

        private void cboLogFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ShowLog();
        }

        /// <summary>
        /// Lists the log files present and shows the chosen one again.
        /// </summary>
        private void RefreshLogs()
        {
            var selected = cboLogFiles.SelectedItem as string;
            // Only files that exist are offered, so a log written after this runs appears on the
            // next refresh.
            cboLogFiles.ItemsSource = LogFileNames.Where(name => File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name))).ToList();
            // This puts back the earlier choice. If that file is no longer listed, the selection
            // stays empty and the first file is chosen below.
            cboLogFiles.SelectedItem = selected;
            if (cboLogFiles.SelectedItem == null && cboLogFiles.Items.Count > 0)
            {
                cboLogFiles.SelectedIndex = 0;
            }

            ShowLog();
        }

        private void ShowLog()
        {
            if (cboLogFiles.SelectedItem is not string name)
            {
                txtLog.Text = "No log file has been written yet.";
                return;
            }

            try
            {
                // ReadWrite sharing lets the file be opened while a logger may still hold it open
                // for writing.
                using var stream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(stream);
                txtLog.Text = reader.ReadToEnd();
                // Scrolls to the end so the newest lines are in view.
                txtLog.ScrollToEnd();
            }
            catch (Exception ex)
            {
                txtLog.Text = $"Error reading {name}: {ex.Message}";
            }
        }
    }
}
