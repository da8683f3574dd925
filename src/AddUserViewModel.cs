/*
 * Backs a form that creates a directory user. The name fields build a suggested username, which is
 * joined with the chosen tenant domain to form the full UPN. Each change of username or domain
 * starts an asynchronous uniqueness search through EntraIdClient. Domains load from the tenant at
 * construction, and again after sign-in with the two-argument constructor; a fixed list of three
 * entries is used when none come back or the call fails. The add command stays disabled until
 * every field is filled and a finished check reports the name as free; it then creates the user
 * with a generated 16-character password, raises UserCreated and clears the form. All progress and
 * errors go to the single StatusMessage property.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
using Prism.Commands;
using Prism.Mvvm;
using DSInternals.Win32.WebAuthn.Fido2UI;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// ViewModel for AddUser view
    /// </summary>
    public class AddUserViewModel : BindableBase
    {
        /// <summary>
        /// Injected, or built from the auth service in the one-argument constructor; used for the
        /// domain list, the username search and user creation.
        /// </summary>
        private readonly EntraIdClient _entraIdClient;
        /// <summary>
        /// Read for IsAuthenticated before each Graph call; the two-argument constructor also
        /// listens to its state changes.
        /// </summary>
        private readonly IEntraIdAuthenticationService _authService;
        private string _firstName;
        private string _lastName;
        private string _employeeId;
        private string _department;
        private string _jobTitle;
        private string _upnUsername;
        /// <summary>
        /// Derived by UpdateFullUpn from the username and domain, or empty when either is blank;
        /// this is the UPN sent on create.
        /// </summary>
        private string _fullUpn;
        private string _selectedDomain;
        private string _statusMessage;
        private bool _isOperationInProgress;
        /// <summary>
        /// Starts false so the add command is disabled until a uniqueness check succeeds.
        /// </summary>
        private bool _isUsernameValid = false;
        /// <summary>
        /// True while a search is outstanding; CanExecuteAddUserCommand refuses to run while it is
        /// set.
        /// </summary>
        private bool _isCheckingUsername = false;

        /// <summary>
        /// Filled only by LoadDomainsAsync, which clears it first; the first entry becomes
        /// SelectedDomain.
        /// </summary>
        public ObservableCollection<string> AvailableDomains { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Constructor with authentication service
        /// </summary>
        public AddUserViewModel(EntraIdClient entraIdClient, IEntraIdAuthenticationService authService)
        {
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
                _entraIdClient = entraIdClient ?? throw new ArgumentNullException(nameof(entraIdClient));

            // The command re-queries CanExecute when any of these properties changes. UpnUsername
            // is not observed; each change of it starts a check, which changes IsCheckingUsername.
            AddUserCommand = new DelegateCommand(ExecuteAddUserCommand, CanExecuteAddUserCommand)
                .ObservesProperty(() => FirstName)
                .ObservesProperty(() => LastName)
                .ObservesProperty(() => EmployeeId)
                .ObservesProperty(() => Department)
                .ObservesProperty(() => JobTitle)
                .ObservesProperty(() => SelectedDomain)
                .ObservesProperty(() => IsUsernameValid)
                .ObservesProperty(() => IsCheckingUsername);

            // Clear has no CanExecute, so it is always available, even while an operation runs.
            ClearCommand = new DelegateCommand(ExecuteClearCommand);

            // LoadDomainsAsync is async void, so the constructor returns before domains arrive;
            // its errors are handled inside it and never reach the caller.
            LoadDomainsAsync();

            // The tab is built before startup sign-in, so the domains load again once signed in.
            _authService.AuthenticationStateChanged += (s, e) =>
            {
                // The event may also signal a sign-out, so domains are reloaded only when the
                // service reports being signed in.
                if (_authService.IsAuthenticated)
                {
                    LoadDomainsAsync();
                }
            };
        }

        /// <summary>
        /// Constructor with authentication service (backward compatibility)
        /// </summary>
        public AddUserViewModel(IEntraIdAuthenticationService authService)
        {
                // No handler is attached to AuthenticationStateChanged here, so with this
                // constructor domains load once, at construction.
                _authService = authService ?? throw new ArgumentNullException(nameof(authService));
                _entraIdClient = new EntraIdClient(_authService);

                // Initialize commands
            AddUserCommand = new DelegateCommand(ExecuteAddUserCommand, CanExecuteAddUserCommand)
                .ObservesProperty(() => FirstName)
                .ObservesProperty(() => LastName)
                .ObservesProperty(() => EmployeeId)
                .ObservesProperty(() => Department)
                .ObservesProperty(() => JobTitle)
                .ObservesProperty(() => SelectedDomain)
                .ObservesProperty(() => IsUsernameValid)
                .ObservesProperty(() => IsCheckingUsername);
                ClearCommand = new DelegateCommand(ExecuteClearCommand);

                // Load available domains
                LoadDomainsAsync();
        }

        #region Properties

        public string FirstName
        {
            get => _firstName;
            set
            {
                // UpdateUpnSuggestion runs only when the value actually changed; it overwrites
                // UpnUsername, so a hand-edited username is replaced by the next edit of either
                // name.
                if (SetProperty(ref _firstName, value))
                {
                    UpdateUpnSuggestion();
                }
            }
        }

        public string LastName
        {
            get => _lastName;
            set
            {
                if (SetProperty(ref _lastName, value))
                {
                    UpdateUpnSuggestion();
                }
            }
        }

        public string EmployeeId
        {
            get => _employeeId;
            set => SetProperty(ref _employeeId, value);
        }

        public string Department
        {
            get => _department;
            set => SetProperty(ref _department, value);
        }

        public string JobTitle
        {
            get => _jobTitle;
            set => SetProperty(ref _jobTitle, value);
        }

        public string UpnUsername
        {
            get => _upnUsername;
            set
            {
                // SetProperty returns false for an equal value, so setting the same username again
                // starts no new check.
                if (SetProperty(ref _upnUsername, value))
                {
                    UpdateFullUpn();
                    // This is fire-and-forget. Checks started by quick edits can finish out of
                    // order; only a check whose UPN is still the current one sets IsUsernameValid.
                    ValidateUsernameAsync();
                }
            }
        }

        /// <summary>
        /// Normally set only through UpdateFullUpn; a value set directly is replaced on the next
        /// username or domain change.
        /// </summary>
        public string FullUpn
        {
            get => _fullUpn;
            set => SetProperty(ref _fullUpn, value);
        }

        public string SelectedDomain
        {
            get => _selectedDomain;
            set
            {
                // A new domain changes the full UPN, so the result for the old one no longer
                // applies and a new check starts; setting the same domain again does nothing.
                if (SetProperty(ref _selectedDomain, value))
                {
                    UpdateFullUpn();
                    ValidateUsernameAsync();
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Set for domain loading and user creation and cleared in their finally blocks;
        /// AddUserCommand does not observe it.
        /// </summary>
        public bool IsOperationInProgress
        {
            get => _isOperationInProgress;
            set => SetProperty(ref _isOperationInProgress, value);
        }

        public bool IsUsernameValid
        {
            get => _isUsernameValid;
            set => SetProperty(ref _isUsernameValid, value);
        }

        public bool IsCheckingUsername
        {
            get => _isCheckingUsername;
            set => SetProperty(ref _isCheckingUsername, value);
        }

        #endregion

        #region Commands

        public ICommand AddUserCommand { get; }
        public ICommand ClearCommand { get; }

        #endregion

        #region Events

        /// <summary>
        /// Raised after a successful create and before the form is cleared, with the names and UPN
        /// as they were sent.
        /// </summary>
        public event EventHandler<UserCreatedEventArgs> UserCreated;

        #endregion

        #region Methods

        /// <summary>
        /// Updates UPN suggestion based on first and last name
        /// </summary>
        private void UpdateUpnSuggestion()
        {
            // Both names must be non-blank; otherwise the current username is left as it is.
            // Example: "Mary Ann" and "Van Dyke" give "maryann.vandyke", since spaces are removed
            // before lowercasing.
            if (!string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName))
            {
                var suggestion = $"{FirstName}.{LastName}".Replace(" ", "").ToLower();
                // Going through the property setter updates FullUpn and starts a uniqueness check.
                UpnUsername = suggestion;
            }
        }

        /// <summary>
        /// Updates the full UPN
        /// </summary>
        private void UpdateFullUpn()
        {
            if (!string.IsNullOrWhiteSpace(UpnUsername) && !string.IsNullOrWhiteSpace(SelectedDomain))
            {
                FullUpn = $"{UpnUsername}@{SelectedDomain}";
            }
            else
            {
                FullUpn = string.Empty;
            }
        }

        /// <summary>
        /// Loads available domains from the tenant
        /// </summary>
        private async void LoadDomainsAsync()
        {
            // Callers cannot await this async void method, so every failure is handled here, and
            // the finally block always clears the busy flag.
            try
            {
                IsOperationInProgress = true;
                AddStatus(ResourceProvider.GetString("AddUserStatusLoadingDomains"));

                // Clear existing domains
                AvailableDomains.Clear();

                // Debug: Check authentication state
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusAuthState"), _authService.IsAuthenticated, _authService.AccessToken?.Length ?? 0));
                
                // If not authenticated, show helpful message
                if (!_authService.IsAuthenticated)
                {
                    // The call below is still made when not signed in; its result or error decides
                    // what gets listed.
                    AddStatus(ResourceProvider.GetString("AddUserStatusNotAuthenticated"));
                    AddStatus(ResourceProvider.GetString("AddUserStatusAuthenticateFirst"));
                    AddStatus(ResourceProvider.GetString("AddUserStatusContinueAnyway"));
                }

                // Load real domains from Graph API
                AddStatus(ResourceProvider.GetString("AddUserStatusCallingGetDomains"));
                // Failures from this call land in one of the catch blocks, which may fill the list
                // with the fixed entries.
                var domains = await _entraIdClient.GetTenantDomainsAsync();
                // A null result is reported as zero and then handled like an empty list.
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusReceivedDomains"), domains?.Count ?? 0));

                if (domains != null && domains.Count > 0)
                {
                    // Add real domains from tenant
                    foreach (var domain in domains)
                    {
                        AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusAddingDomain"), domain));
                        AvailableDomains.Add(domain);
                    }

                    // Default to first domain (which is the default domain)
                    if (AvailableDomains.Count > 0)
                    {
                        // Setting the domain runs UpdateFullUpn and a uniqueness check for any
                        // username already typed.
                        SelectedDomain = AvailableDomains[0];
                        AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusSelectedDomain"), SelectedDomain));
                    }

                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusLoadedDomains"), domains.Count));
                }
                else
                {
                    // If no domains found, use fallback domains
                    AddStatus(ResourceProvider.GetString("AddUserStatusNoDomainsFound"));
                    // Used when the call returns null or an empty list; the same three entries are
                    // added in the catch blocks.
                    AvailableDomains.Add("login.microsoftonline.com");
                    AvailableDomains.Add("login.windows.net");
                    AvailableDomains.Add("login.microsoft.com");
                    
                    // Select first domain
                    if (AvailableDomains.Count > 0)
                    {
                        SelectedDomain = AvailableDomains[0];
                    }
                    
                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusFallbackDomains"), AvailableDomains.Count));
                }
            }
            catch (UnauthorizedAccessException authEx)
            {
                // This catch must come before the general one. The message is searched
                // case-sensitively for status codes and keywords to choose between the fixed list
                // and a sign-in prompt.
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusAuthFailed"), authEx.Message));
                
                // Check if it's a permission error
                if (authEx.Message.Contains("401") || 
                    authEx.Message.Contains("403") ||
                    authEx.Message.Contains("token") ||
                    authEx.Message.Contains("permission"))
                {
                    AddStatus(ResourceProvider.GetString("AddUserStatusMissingPermissions"));
                    AddStatus(ResourceProvider.GetString("AddUserStatusNeedsOrgReadPermission"));
                    
                    // Try using fallback
                    AvailableDomains.Add("login.microsoftonline.com");
                    AvailableDomains.Add("login.windows.net");
                    AvailableDomains.Add("login.microsoft.com");
                    
                    if (AvailableDomains.Count > 0)
                    {
                        SelectedDomain = AvailableDomains[0];
                        AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusUsingFallbackDomains"), AvailableDomains.Count));
                    }
                }
                else
                {
                    // In this branch the list stays empty and SelectedDomain keeps its earlier
                    // value.
                    AddStatus(ResourceProvider.GetString("AddUserStatusAuthenticateFirst"));
                }
            }
            catch (Exception ex)
            {
                // Any other exception also ends with the three fixed entries listed and the first
                // one selected.
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusFailedLoadDomains"), ex.Message));
                
                // Fallback to hardcoded domains
                AvailableDomains.Add("login.microsoftonline.com");
                AvailableDomains.Add("login.windows.net");
                AvailableDomains.Add("login.microsoft.com");
                
                if (AvailableDomains.Count > 0)
                {
                    SelectedDomain = AvailableDomains[0];
                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusUsingFallbackDomains"), AvailableDomains.Count));
                }
            }
            finally
            {
                IsOperationInProgress = false;
            }
        }

        /// <summary>
        /// Adds a status message
        /// </summary>
        private void AddStatus(string message)
        {
            // StatusMessage holds one string, so each call replaces the previous message; in a run
            // of calls only the last stays visible.
            StatusMessage = message;
        }

        /// <summary>
        /// Determines if the add user command can execute
        /// </summary>
        private bool CanExecuteAddUserCommand()
        {
            // All five text fields, the domain and the username must be non-blank, and the latest
            // check must have finished with the name free. Example: while a search runs,
            // IsCheckingUsername is true, so the command is disabled even if an earlier check
            // passed.
            return !string.IsNullOrWhiteSpace(FirstName) &&
                   !string.IsNullOrWhiteSpace(LastName) &&
                   !string.IsNullOrWhiteSpace(EmployeeId) &&
                   !string.IsNullOrWhiteSpace(Department) &&
                   !string.IsNullOrWhiteSpace(JobTitle) &&
                   !string.IsNullOrWhiteSpace(SelectedDomain) &&
                   !string.IsNullOrWhiteSpace(UpnUsername) &&
                   IsUsernameValid &&
                   !IsCheckingUsername;
        }

        /// <summary>
        /// Executes the add user command
        /// </summary>
        private async void ExecuteAddUserCommand()
        {
            // Driven by the command as async void; exceptions are caught here because none can
            // reach the caller.
            try
            {
                IsOperationInProgress = true;
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusCreatingUser"), FullUpn));

                // This return leaves through the finally block, so the busy flag is still cleared.
                if (!_authService.IsAuthenticated)
                {
                    AddStatus(ResourceProvider.GetString("AddUserStatusNotAuthenticated"));
                    AddStatus(ResourceProvider.GetString("AddUserStatusAuthenticateFirst"));
                    return;
                }

                var displayName = $"{FirstName} {LastName}";
                // The password exists only in this local and the create call; it is not stored on
                // the view model or in the event args.
                var password = GenerateStrongPassword();

                AddStatus(ResourceProvider.GetString("AddUserStatusGeneratedPassword"));
                AddStatus(ResourceProvider.GetString("AddUserStatusCallingGraphAPI"));

                // Call Graph API to create user
                var userId = await _entraIdClient.CreateUserAsync(displayName, FullUpn, UpnUsername, password, FirstName, LastName, EmployeeId, Department, JobTitle);

                // A null or empty id counts as failure, and the form is then kept so the user can
                // try again.
                if (!string.IsNullOrEmpty(userId))
                {
                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusUserCreatedWithId"), userId));
                    UserCreated?.Invoke(this, new UserCreatedEventArgs(FirstName, LastName, FullUpn));
                    // FullUpn is captured before clearing, because ExecuteClearCommand empties the
                    // username and so FullUpn.
                    var createdUpn = FullUpn;
                    // Clearing also empties StatusMessage, which is why the success message is set
                    // afterwards.
                    ExecuteClearCommand();
                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusUserCreatedSuccessfully"), createdUpn));
                }
                else
                {
                    AddStatus(ResourceProvider.GetString("AddUserStatusUserCreationFailed"));
                }
            }
            catch (UnauthorizedAccessException authEx)
            {
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusAuthFailed"), authEx.Message));
                AddStatus(ResourceProvider.GetString("AddUserStatusAuthenticateFirst"));
            }
            catch (Exception ex)
            {
                // Substring tests on the message pick out forbidden responses and add hints about
                // the missing write permission.
                AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusFailedCreateUser"), ex.Message));
                
                // Check if it's a permission error
                if (ex.Message.Contains("403") || 
                    ex.Message.Contains("Forbidden") ||
                    ex.Message.Contains("permission"))
                {
                    AddStatus(ResourceProvider.GetString("AddUserStatusMissingPermissions"));
                    AddStatus(ResourceProvider.GetString("AddUserStatusNeedsUserWritePermission"));
                }
            }
            finally
            {
                IsOperationInProgress = false;
            }
        }

        /// <summary>
        /// Clears all form fields
        /// </summary>
        private void ExecuteClearCommand()
        {
            // Emptying the names runs UpdateUpnSuggestion, which does nothing for blank names.
            // Emptying UpnUsername clears FullUpn, and its check returns early with both flags
            // false. SelectedDomain and AvailableDomains are kept for the next user.
            FirstName = string.Empty;
            LastName = string.Empty;
            EmployeeId = string.Empty;
            Department = string.Empty;
            JobTitle = string.Empty;
            UpnUsername = string.Empty;
            IsUsernameValid = false;
            IsCheckingUsername = false;
            StatusMessage = string.Empty;
        }

        /// <summary>
        /// Validates username uniqueness by checking if it already exists
        /// </summary>
        private async void ValidateUsernameAsync()
        {
            // With a blank part there is nothing to search, so the name counts as not valid and no
            // check is pending.
            if (string.IsNullOrWhiteSpace(UpnUsername) || string.IsNullOrWhiteSpace(SelectedDomain))
            {
                IsUsernameValid = false;
                IsCheckingUsername = false;
                return;
            }

                try
                {
                    // Both flags are set before awaiting, so the add command is disabled until
                    // this result is known.
                    IsCheckingUsername = true;
                    IsUsernameValid = false;

                    // Captured before the await and compared after it, to tell whether the
                    // username or domain changed during the search.
                    var fullUpnToCheck = $"{UpnUsername}@{SelectedDomain}";

                    // Check authentication state
                    if (!_authService.IsAuthenticated)
                    {
                        // Without sign-in the name cannot be checked and stays not valid, so the
                        // add command stays disabled; finally still clears IsCheckingUsername.
                        AddStatus(ResourceProvider.GetString("AddUserStatusCannotValidateUsername"));
                        IsUsernameValid = false;
                        return;
                    }

                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusCheckingUsername"), UpnUsername));

                    // Search for users with this UPN to check if it already exists
                    var existingUsers = await _entraIdClient.SearchUsersAsync(fullUpnToCheck);
                    if (fullUpnToCheck != $"{UpnUsername}@{SelectedDomain}")
                    {
                        return;
                    }

                    // Check if any user has this exact UPN
                    if (existingUsers != null && existingUsers.Any(u => 
                        string.Equals(u.Upn, fullUpnToCheck, StringComparison.OrdinalIgnoreCase)))
                    {
                        IsUsernameValid = false;
                        AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusUsernameAlreadyTaken"), UpnUsername));
                    }
                    else
                    {
                        // A null result or no exact match means the name is free.
                        IsUsernameValid = true;
                        AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusUsernameAvailable"), UpnUsername));
                    }
                }
                catch (Exception ex)
                {
                    // On error, assume username is invalid to be safe
                    IsUsernameValid = false;
                    // Any failure leaves the name not valid, so the add command stays disabled
                    // until a later check succeeds.
                    AddStatus(string.Format(ResourceProvider.GetString("AddUserStatusCouldNotValidateUsername"), ex.Message));
                }
                finally
                {
                    IsCheckingUsername = false;
                }
        }

        /// <summary>
        /// Generates a strong password with letters, numbers, and symbols
        /// </summary>
        private string GenerateStrongPassword()
        {
            // Builds 16 characters: first one each from the upper, lower, digit and symbol sets so
            // all four classes appear, then 12 from the combined 88-character set, then a shuffle
            // so the guaranteed four are not always first.
            using (var random = RandomNumberGenerator.Create())
            {
                var passwordChars = new System.Collections.Generic.List<char>();

                // Add at least one uppercase letter
                passwordChars.Add("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[NextSecureInt(random, 26)]);
                
                // Add at least one lowercase letter  
                passwordChars.Add("abcdefghijklmnopqrstuvwxyz"[NextSecureInt(random, 26)]);
                
                // Add at least one number
                passwordChars.Add("0123456789"[NextSecureInt(random, 10)]);
                
                // Add at least one symbol
                passwordChars.Add("!@#$%^&*()_+-=[]{}|;:,.<>?"[NextSecureInt(random, 26)]);

                // Fill the rest with random characters
                var allChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()_+-=[]{}|;:,.<>?";
                // 16 minus the 4 guaranteed characters leaves 12 to draw.
                var remainingLength = 16 - passwordChars.Count;

                for (int i = 0; i < remainingLength; i++)
                {
                    passwordChars.Add(allChars[NextSecureInt(random, allChars.Length)]);
                }

                // Shuffle the password characters
                for (int i = passwordChars.Count - 1; i > 0; i--)
                {
                    // Fisher-Yates shuffle: j is drawn from [0, i], so each slot swaps with itself
                    // or an earlier one; at i = 15 any of the 16 slots can be chosen.
                    int j = NextSecureInt(random, i + 1);
                    var temp = passwordChars[i];
                    passwordChars[i] = passwordChars[j];
                    passwordChars[j] = temp;
                }

                return new string(passwordChars.ToArray());
            }
        }

        /// <summary>
        /// Returns a uniformly distributed random number in [0, maxExclusive)
        /// </summary>
        private static int NextSecureInt(RandomNumberGenerator rng, int maxExclusive)
        {
            // Rejection sampling: values at or above limit are drawn again so every remainder is
            // equally likely. For range 26, uint.MaxValue % 26 is 21 and limit is 4294967274,
            // which is 26 times 165191049; only the top 22 values are redrawn.
            var buffer = new byte[4];
            // maxExclusive must be positive, since zero would divide by zero on the next line;
            // callers here pass 10, 26, 88 or i + 1 with i at least 1.
            uint range = (uint)maxExclusive;
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            uint value;
            do
            {
                rng.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);
            return (int)(value % range);
        }

        #endregion
    }

    /// <summary>
    /// Event args for user creation
    /// </summary>
    public class UserCreatedEventArgs : EventArgs
    {
        public string FirstName { get; }
        public string LastName { get; }
        public string Upn { get; }

        /// <summary>
        /// Holds a copy of the values, so handlers see the created user's data even though the form
        /// is cleared right after the event.
        /// </summary>
        public UserCreatedEventArgs(string firstName, string lastName, string upn)
        {
            FirstName = firstName;
            LastName = lastName;
            Upn = upn;
        }
    }
}
