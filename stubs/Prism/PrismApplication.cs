// Stand-in for Prism's application base class: creates the container, lets the application
// register its types and shows the shell.
using System.Windows;
using Prism.Ioc;
using Prism.Services.Dialogs;

namespace Prism
{
    public abstract class PrismApplication : Application
    {
        /// <summary>
        /// The container, available from the start of OnStartup's base call.
        /// </summary>
        public IContainerProvider Container { get; private set; }

        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected abstract Window CreateShell();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var container = new Container();
            container.RegisterSingleton<IDialogService, DialogService>();
            Container = container;
            RegisterTypes(container);

            var shell = CreateShell();
            MainWindow = shell;
            shell.Show();
        }
    }
}
