using System;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System.Windows;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Backs the add-user dialog. UpnUsername and TenantDomain together compose Upn. _isUpdatingUpn
    /// stops the setters from writing each other back in a loop.
    /// </summary>
    public class InputDialogViewModel : BindableBase, IDialogAware
    {
        private string _title;
        private string _message;
        private string _buttonText;
        private string _firstName;
        private string _lastName;
        private string _upn;
        private string _upnUsername;
        private string _tenantDomain;
        private bool _isUpdatingUpn;
        private System.Collections.ObjectModel.ObservableCollection<string> _availableDomains = new System.Collections.ObjectModel.ObservableCollection<string>();

        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public string Message
        {
            get { return _message; }
            set { SetProperty(ref _message, value); }
        }

        public string ButtonText
        {
            get { return _buttonText; }
            set { SetProperty(ref _buttonText, value); }
        }

        public string FirstName
        {
            get { return _firstName; }
            set
            {
                // Any name change replaces the user name with a fresh suggestion once both names
                // are non-blank, discarding anything typed there.
                if (SetProperty(ref _firstName, value))
                {
                    // Auto-suggest UPN based on first name and last name
                    UpdateUpnSuggestion();
                }
            }
        }

        public string LastName
        {
            get { return _lastName; }
            set
            {
                if (SetProperty(ref _lastName, value))
                {
                    // Auto-suggest UPN based on first name and last name
                    UpdateUpnSuggestion();
                }
            }
        }

        public string Upn
        {
            get { return _upn; }
            set
            {
                if (SetProperty(ref _upn, value))
                {
                    // Only update username and domain if this wasn't triggered by either
                    if (!_isUpdatingUpn && !string.IsNullOrEmpty(value) && value.IndexOf('@') > 0)
                    {
                        _isUpdatingUpn = true;
                        // Extract just the username part
                        UpnUsername = value.Split('@')[0];
                        _isUpdatingUpn = false;
                    }
                }
            }
        }

        public string UpnUsername
        {
            get { return _upnUsername; }
            set
            {
                if (SetProperty(ref _upnUsername, value))
                {
                    // Combine username and domain to update the full UPN
                    if (!_isUpdatingUpn)
                    {
                        _isUpdatingUpn = true;
                        Upn = string.IsNullOrEmpty(value) ? string.Empty : $"{value}@{_tenantDomain}";
                        _isUpdatingUpn = false;
                    }
                }
            }
        }

        public string TenantDomain
        {
            get { return _tenantDomain; }
            set
            {
                if (SetProperty(ref _tenantDomain, value))
                {
                    // Update UPN with new domain if we have a username
                    if (!_isUpdatingUpn && !string.IsNullOrEmpty(UpnUsername))
                    {
                        _isUpdatingUpn = true;
                        Upn = $"{UpnUsername}@{value}";
                        _isUpdatingUpn = false;
                    }
                }
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<string> AvailableDomains
        {
            get { return _availableDomains; }
            private set { SetProperty(ref _availableDomains, value); }
        }

        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        public InputDialogViewModel()
        {
            // UpnUsername and TenantDomain are not observed. Their changes reach CanExecute
            // through the Upn they rewrite.
            OkCommand = new DelegateCommand(ExecuteOkCommand, CanExecuteOkCommand)
                .ObservesProperty(() => FirstName)
                .ObservesProperty(() => LastName)
                .ObservesProperty(() => Upn);

            CancelCommand = new DelegateCommand(ExecuteCancelCommand);
        }

        /// <summary>
        /// Updates the UPN suggestion based on first and last name
        /// </summary>
        private void UpdateUpnSuggestion()
        {
            // Returns early inside another UPN update, so a suggestion never runs while one of
            // those setters is active.
            if (_isUpdatingUpn)
                return;

            _isUpdatingUpn = true;
            try
            {
                // Generate a UPN from first name and last name
                if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName))
                {
                    // Create a suggestion by combining first and last name
                    string suggestion = $"{FirstName}.{LastName}";

                    // Remove spaces and convert to lowercase for UPN format
                    suggestion = suggestion.Replace(" ", "").ToLower();

                    // Set the UPN prefix; the flag stops its setter, so the UPN is rebuilt here
                    UpnUsername = suggestion;
                    Upn = $"{suggestion}@{_tenantDomain}";
                }
            }
            finally
            {
                _isUpdatingUpn = false;
            }
        }

        private bool CanExecuteOkCommand()
        {
            // TenantDomain is not checked on its own; only the composed Upn is.
            return !string.IsNullOrWhiteSpace(FirstName) &&
                   !string.IsNullOrWhiteSpace(LastName) &&
                   !string.IsNullOrWhiteSpace(Upn);
        }

        private void ExecuteOkCommand()
        {
            DialogParameters parameters = new DialogParameters();
            parameters.Add("FirstName", FirstName);
            parameters.Add("LastName", LastName);
            parameters.Add("Upn", Upn);

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        private void ExecuteCancelCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        // IDialogAware implementation
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
        }

        /// <summary>
        /// Being async void, this returns at the first await. The dialog can show and take input
        /// before domains arrive, and the caller cannot catch its exceptions.
        /// </summary>
        public async void Initialize(IDialogParameters parameters)
        {
            // Get parameters from dialog
            Title = parameters.GetValue<string>("Title") ?? ResourceProvider.GetString("AddUserDialogTitle");
            Message = parameters.GetValue<string>("Message") ?? ResourceProvider.GetString("AddUserDialogInstructions");
            ButtonText = parameters.GetValue<string>("ButtonText") ?? ResourceProvider.GetString("AddUserDialogAddButton");

            // Default values
            FirstName = parameters.GetValue<string>("FirstName") ?? string.Empty;
            // Setting both names suggests a user name before any domain is set, so Upn briefly
            // reads like "ann.lee@". The TenantDomain assignment below rebuilds it.
            LastName = parameters.GetValue<string>("LastName") ?? string.Empty;

            // Get tenant domain and available domains from parameters
            string tenantDomain = parameters.GetValue<string>("TenantDomain");
            string[] availableDomains = parameters.GetValue<string[]>("AvailableDomains");

            // Domains passed in win; the client is queried only when none are given.
            if (availableDomains != null && availableDomains.Length > 0)
            {
                AvailableDomains.Clear();
                foreach (var domain in availableDomains)
                {
                    AvailableDomains.Add(domain);
                }
            }
            else
            {
                // Get available domains from the parameters (try to get as a service class)
                AvailableDomains.Clear();

                var entraIdClient = parameters.GetValue<EntraIdClient>("EntraIdClient");
                bool domainsLoaded = false;

                if (entraIdClient != null)
                {
                    try
                    {
                        // The continuation resumes on the UI context, so the collection is filled
                        // on the dispatcher thread.
                        var domains = await entraIdClient.GetTenantDomainsAsync();
                        if (domains != null && domains.Count > 0)
                        {
                            foreach (var domain in domains)
                            {
                                AvailableDomains.Add(domain);
                            }
                            domainsLoaded = true;
                        }
                    }
                    catch (Exception)
                    {
                        // Silently fail and use default domains
                    }
                }

                // Fallback: add default domains if none were found
                if (!domainsLoaded)
                {
                    // Reached when there is no client, the lookup threw, or it returned no
                    // domains.
                    AddDefaultDomains();
                }
            }

            if (string.IsNullOrEmpty(tenantDomain))
            {
                if (AvailableDomains.Count > 0)
                {
                    tenantDomain = AvailableDomains[0]; // Use first available domain
                }
                else
                {
                    tenantDomain = "contoso.com"; // Last resort fallback
                    if (!AvailableDomains.Contains(tenantDomain))
                    {
                        AvailableDomains.Add(tenantDomain);
                    }
                }
            }
            else
            {
                // Make sure our selected tenant domain is in the available domains list
                if (!AvailableDomains.Contains(tenantDomain))
                {
                    AvailableDomains.Add(tenantDomain);
                }
            }

            // Rebuilds Upn with this domain when a user name was already suggested.
            TenantDomain = tenantDomain;

            // If a UPN is provided in parameters, analyze it to extract username and domain
            string upn = parameters.GetValue<string>("Upn") ?? string.Empty;
            // A supplied UPN is used only with exactly one '@' that is not at the start. Any other
            // non-empty value is ignored and also blocks the suggestion.
            if (!string.IsNullOrEmpty(upn) && upn.IndexOf('@') > 0)
            {
                string[] parts = upn.Split('@');
                if (parts.Length == 2)
                {
                    // The flag stops UpnUsername from rebuilding Upn with TenantDomain. The given
                    // Upn is then set as is, even if its domain differs from the selected one.
                    _isUpdatingUpn = true;
                    UpnUsername = parts[0];
                    _isUpdatingUpn = false;

                    // Just set the UPN directly
                    Upn = upn;
                }
            }
            else if (string.IsNullOrEmpty(upn))
            {
                // Only auto-suggest if no UPN was provided
                UpdateUpnSuggestion();
            }
        }

        /// <summary>
        /// Adds default domains to the available domains collection as a fallback
        /// </summary>
        private void AddDefaultDomains()
        {
            AvailableDomains.Add("contoso.com");
            AvailableDomains.Add("microsoft.com");
            AvailableDomains.Add("outlook.com");
            AvailableDomains.Add("galvedor.com");
        }
    }
}
