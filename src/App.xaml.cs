using System;
using System.IO;
using System.Linq;
using System.Windows;
using Prism;
using Prism.Ioc;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// The program's start. "--admin" on the command line shows every tab; without it the main
    /// window runs in simple user mode.
    /// </summary>
    public partial class App : PrismApplication
    {
        /// <summary>
        /// Read by MainWindow when it loads.
        /// </summary>
        public bool IsAdminMode { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            IsAdminMode = e.Args.Any(arg => string.Equals(arg, "--admin", StringComparison.OrdinalIgnoreCase));
            LogToFile($"Starting, admin mode: {IsAdminMode}");
            LanguageManager.Initialize();
            base.OnStartup(e);
        }

        /// <summary>
        /// The settings view model is a singleton, so MainWindow and the settings tab share it.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterSingleton<ITenantConfigurationManager, TenantConfigurationManager>();
            containerRegistry.RegisterSingleton<IEntraIdAuthenticationService, EntraIdAuthenticationService>();
            containerRegistry.RegisterSingleton<IEntraIdSettingsViewModel, EntraIdSettingsViewModel>();
            containerRegistry.RegisterDialog<NotificationDialog>("NotificationDialog");
        }

        protected override Window CreateShell()
        {
            return Container.Resolve<MainWindow>();
        }

        private void LogToFile(string message)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}\n");
            }
            catch
            {
                // If we can't log, just continue
            }
        }
    }
}
