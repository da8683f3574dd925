// Stand-in for Prism's dialog service: shows a registered dialog view in a modal window owned by
// the main window. Only the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Prism.Ioc;

namespace Prism.Services.Dialogs
{
    public enum ButtonResult
    {
        None,
        OK,
        Cancel
    }

    public interface IDialogParameters
    {
        void Add(string key, object value);

        T GetValue<T>(string key);
    }

    public interface IDialogResult
    {
        ButtonResult Result { get; }

        IDialogParameters Parameters { get; }
    }

    /// <summary>
    /// Implemented by a dialog view or its DataContext.
    /// </summary>
    public interface IDialogAware
    {
        string Title { get; }

        event Action<IDialogResult> RequestClose;

        /// <summary>
        /// This interface has no CanCloseDialog or OnDialogClosed, unlike Prism's, so the service
        /// here never asks whether a dialog may close and never reports the close to it.
        /// </summary>
        void OnDialogOpened(IDialogParameters parameters);
    }

    public interface IDialogService
    {
        void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback);
    }

    /// <summary>
    /// Named values handed to a dialog; also built from a query such as "Message=Hello&amp;Title=Hi".
    /// </summary>
    public class DialogParameters : IDialogParameters
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public DialogParameters()
        {
        }

        public DialogParameters(string query)
        {
            foreach (string pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = pair.IndexOf('=');
                if (separator > 0)
                {
                    _values[Uri.UnescapeDataString(pair.Substring(0, separator))] = Uri.UnescapeDataString(pair.Substring(separator + 1));
                }
            }
        }

        public void Add(string key, object value)
        {
            _values[key] = value;
        }

        public T GetValue<T>(string key)
        {
            return _values.TryGetValue(key, out object value) && value is T typed ? typed : default;
        }
    }

    public class DialogResult : IDialogResult
    {
        public DialogResult(ButtonResult result)
            : this(result, new DialogParameters())
        {
        }

        public DialogResult(ButtonResult result, IDialogParameters parameters)
        {
            Result = result;
            Parameters = parameters;
        }

        public ButtonResult Result { get; }

        public IDialogParameters Parameters { get; }
    }

    /// <summary>
    /// Opens the view registered under a dialog name in a modal window.
    /// </summary>
    public class DialogService : IDialogService
    {
        private readonly IContainerProvider _container;

        public DialogService(IContainerProvider container)
        {
            _container = container;
        }

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            var view = (FrameworkElement)_container.Resolve(typeof(object), name);
            // Either the view itself or its DataContext may take part, and a view with neither
            // still opens; Prism instead requires the DataContext to implement IDialogAware and
            // throws otherwise.
            var awareParts = new[] { view as IDialogAware, view.DataContext as IDialogAware }
                .Where(part => part != null).Distinct().ToList();
            var window = new Window
            {
                Content = view,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            var mainWindow = Application.Current?.MainWindow;
            if (mainWindow != null && mainWindow != window && mainWindow.IsLoaded)
            {
                window.Owner = mainWindow;
            }

            IDialogResult result = null;
            Action<IDialogResult> requestClose = dialogResult =>
            {
                result = dialogResult;
                window.Close();
            };

            foreach (var part in awareParts)
            {
                part.RequestClose += requestClose;
                part.OnDialogOpened(parameters ?? new DialogParameters());
            }

            window.Title = awareParts.Select(part => part.Title).FirstOrDefault(title => !string.IsNullOrEmpty(title)) ?? string.Empty;
            window.Closed += (sender, e) =>
            {
                foreach (var part in awareParts)
                {
                    part.RequestClose -= requestClose;
                }

                callback?.Invoke(result ?? new DialogResult(ButtonResult.None));
            };
            window.ShowDialog();
        }
    }
}
