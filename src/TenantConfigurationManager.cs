using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Interface for tenant configuration management
    /// </summary>
    public interface ITenantConfigurationManager
    {
        /// <summary>
        /// Gets all configured Entra tenants
        /// </summary>
        /// <returns>A list of tenant configurations</returns>
        Task<List<TenantConfiguration>> GetAllConfigurationsAsync();

        /// <summary>
        /// Gets the default tenant configuration
        /// </summary>
        /// <returns>The default tenant configuration or null if none exists</returns>
        Task<TenantConfiguration> GetDefaultConfigurationAsync();

        /// <summary>
        /// Gets a tenant configuration by ID
        /// </summary>
        /// <param name="id">The tenant configuration ID</param>
        /// <returns>The tenant configuration or null if not found</returns>
        Task<TenantConfiguration> GetConfigurationByIdAsync(Guid id);

        /// <summary>
        /// Gets a tenant configuration by name
        /// </summary>
        /// <param name="name">The tenant configuration name</param>
        /// <returns>The tenant configuration or null if not found</returns>
        Task<TenantConfiguration> GetConfigurationByNameAsync(string name);

        /// <summary>
        /// Adds a new tenant configuration
        /// </summary>
        /// <param name="configuration">The tenant configuration to add</param>
        /// <returns>True if added successfully, false otherwise</returns>
        Task<bool> AddConfigurationAsync(TenantConfiguration configuration);

        /// <summary>
        /// Updates an existing tenant configuration
        /// </summary>
        /// <param name="configuration">The tenant configuration to update</param>
        /// <returns>True if updated successfully, false otherwise</returns>
        Task<bool> UpdateConfigurationAsync(TenantConfiguration configuration);

        /// <summary>
        /// Deletes a tenant configuration
        /// </summary>
        /// <param name="id">The tenant configuration ID to delete</param>
        /// <returns>True if deleted successfully, false otherwise</returns>
        Task<bool> DeleteConfigurationAsync(Guid id);

        /// <summary>
        /// Sets a tenant configuration as the default
        /// </summary>
        /// <param name="id">The tenant configuration ID to set as default</param>
        /// <returns>True if set successfully, false otherwise</returns>
        Task<bool> SetDefaultConfigurationAsync(Guid id);

        /// <summary>
        /// Updates the last used timestamp of a tenant configuration
        /// </summary>
        /// <param name="id">The tenant configuration ID</param>
        /// <returns>True if updated successfully, false otherwise</returns>
        Task<bool> UpdateLastUsedAsync(Guid id);
        
        /// <summary>
        /// Event that is raised when tenant configurations have changed
        /// </summary>
        event EventHandler ConfigurationsChanged;
    }
    /// <summary>
    /// Manages tenant configurations
    /// </summary>
    public class TenantConfigurationManager : ITenantConfigurationManager
    {
        /// <summary>
        /// The file lives under the per-user local app data folder, matching the per-user
        /// encryption of the secrets.
        /// </summary>
        private readonly string _configFilePath;
        /// <summary>
        /// In memory the secrets are plain text; they are encrypted only in the saved file and
        /// decrypted on load.
        /// </summary>
        private List<TenantConfiguration> _configurations;
        /// <summary>
        /// One semaphore guards both the first load and every change; it does not reenter, so code
        /// holding it must not call EnsureInitializedAsync.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Set only once loading has succeeded; a failed load is tried again by the next call.
        /// </summary>
        private bool _isInitialized;
        
        /// <summary>
        /// Event that is raised when tenant configurations have changed
        /// </summary>
        public event EventHandler ConfigurationsChanged;

        /// <summary>
        /// Initializes a new instance of the TenantConfigurationManager
        /// </summary>
        public TenantConfigurationManager()
        {
            // Get the AppData directory for storing the configuration
            string appDataDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Galvedor",
                "CredentialManager");
            
            if (!Directory.Exists(appDataDir))
                Directory.CreateDirectory(appDataDir);
            
            _configFilePath = Path.Combine(appDataDir, "tenant_configurations.json");
            _configurations = new List<TenantConfiguration>();
        }

        /// <summary>
        /// Gets all configured Entra tenants
        /// </summary>
        /// <returns>A list of tenant configurations</returns>
        public async Task<List<TenantConfiguration>> GetAllConfigurationsAsync()
        {
            await EnsureInitializedAsync();
            // Returns a new list but the same configuration objects, so changes made through it
            // reach the stored state without going through the semaphore.
            return _configurations.ToList();
        }

        /// <summary>
        /// Gets the default tenant configuration
        /// </summary>
        /// <returns>The default tenant configuration or null if none exists</returns>
        public async Task<TenantConfiguration> GetDefaultConfigurationAsync()
        {
            await EnsureInitializedAsync();
            // Reads happen without the semaphore and can see a list that a concurrent write is
            // changing.
            return _configurations.FirstOrDefault(c => c.IsDefault);
        }

        /// <summary>
        /// Gets a tenant configuration by ID
        /// </summary>
        /// <param name="id">The tenant configuration ID</param>
        /// <returns>The tenant configuration or null if not found</returns>
        public async Task<TenantConfiguration> GetConfigurationByIdAsync(Guid id)
        {
            await EnsureInitializedAsync();
            return _configurations.FirstOrDefault(c => c.Id == id);
        }

        /// <summary>
        /// Gets a tenant configuration by name
        /// </summary>
        /// <param name="name">The tenant configuration name</param>
        /// <returns>The tenant configuration or null if not found</returns>
        public async Task<TenantConfiguration> GetConfigurationByNameAsync(string name)
        {
            await EnsureInitializedAsync();
            // A stored entry with a null name would throw here.
            return _configurations.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a new tenant configuration
        /// </summary>
        /// <param name="configuration">The tenant configuration to add</param>
        /// <returns>True if added successfully, false otherwise</returns>
        public async Task<bool> AddConfigurationAsync(TenantConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            await EnsureInitializedAsync();

            await _semaphore.WaitAsync();
            try
            {
                // Check if a configuration with the same name already exists
                if (_configurations.Any(c => c.Name.Equals(configuration.Name, StringComparison.OrdinalIgnoreCase)))
                    return false;

                // If this is the first configuration, make it the default
                if (_configurations.Count == 0)
                    configuration.IsDefault = true;
                // If the new configuration is set as default, unset default for all others
                else if (configuration.IsDefault)
                {
                    // Only one default is allowed, so a new default clears every other flag.
                    foreach (var config in _configurations)
                        config.IsDefault = false;
                }

                // The object is stored by reference, so later changes the caller makes to it
                // change the list too.
                _configurations.Add(configuration);
                // If saving throws, the entry stays in memory while the file lacks it, and the
                // exception reaches the caller.
                await SaveConfigurationsAsync();
                // Raised while the semaphore is held, so a handler that calls a writing method of
                // this manager would wait forever.
                ConfigurationsChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }
            finally
            {
                _semaphore.Release();
            }
        }
                
        /// <summary>
        /// Updates an existing tenant configuration
        /// </summary>
        /// <param name="configuration">The tenant configuration to update</param>
        /// <returns>True if updated successfully, false otherwise</returns>
        public async Task<bool> UpdateConfigurationAsync(TenantConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            await EnsureInitializedAsync();

            await _semaphore.WaitAsync();
            try
            {
                // Matched by Id; name and other fields are all taken from the argument.
                var existingConfig = _configurations.FirstOrDefault(c => c.Id == configuration.Id);
                if (existingConfig == null)
                    return false;

                // Check if the name is being changed and if the new name already exists
                if (!existingConfig.Name.Equals(configuration.Name, StringComparison.OrdinalIgnoreCase) &&
                    _configurations.Any(c => c.Id != configuration.Id && c.Name.Equals(configuration.Name, StringComparison.OrdinalIgnoreCase)))
                    return false;

                // If the updated configuration is set as default, unset default for all others
                if (configuration.IsDefault && !existingConfig.IsDefault)
                {
                    // Clears the others only when this entry is newly made default; clearing an
                    // existing default leaves no default at all.
                    foreach (var config in _configurations)
                        config.IsDefault = false;
                }

                // Update the properties
                existingConfig.Name = configuration.Name;
                existingConfig.TenantId = configuration.TenantId;
                existingConfig.ClientId = configuration.ClientId;
                // A new secret replaces the stored one; it is encrypted when saved
                if (!string.IsNullOrEmpty(configuration.ClientSecret))
                {
                    // An empty secret in the update keeps the stored one, so an update cannot
                    // clear a secret.
                    existingConfig.ClientSecret = configuration.ClientSecret;
                }
                existingConfig.IsDefault = configuration.IsDefault;
                // Every update also counts as use.
                existingConfig.LastUsed = DateTime.Now;

                await SaveConfigurationsAsync();
                
                // Notify subscribers that configurations have changed
                ConfigurationsChanged?.Invoke(this, EventArgs.Empty);
                
                return true;
            }
            finally
            {
                // Released in finally so a failed save does not block later calls.
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Deletes a tenant configuration
        /// </summary>
        /// <param name="id">The tenant configuration ID to delete</param>
        /// <returns>True if deleted successfully, false otherwise</returns>
        public async Task<bool> DeleteConfigurationAsync(Guid id)
        {
            await EnsureInitializedAsync();

            await _semaphore.WaitAsync();
            try
            {
                var configToRemove = _configurations.FirstOrDefault(c => c.Id == id);
                if (configToRemove == null)
                    return false;

                // Removed before the default check so the new default is picked among the
                // remaining entries.
                _configurations.Remove(configToRemove);

                // If the removed configuration was the default and there are other configurations,
                // make the first one the default
                if (configToRemove.IsDefault && _configurations.Count > 0)
                    _configurations[0].IsDefault = true;

                await SaveConfigurationsAsync();
                
                // Notify subscribers that configurations have changed
                ConfigurationsChanged?.Invoke(this, EventArgs.Empty);
                
                return true;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Sets a tenant configuration as the default
        /// </summary>
        /// <param name="id">The tenant configuration ID to set as default</param>
        /// <returns>True if set successfully, false otherwise</returns>
        public async Task<bool> SetDefaultConfigurationAsync(Guid id)
        {
            await EnsureInitializedAsync();

            await _semaphore.WaitAsync();
            try
            {
                var configToSetDefault = _configurations.FirstOrDefault(c => c.Id == id);
                if (configToSetDefault == null)
                    return false;

                // Unset default for all configurations
                foreach (var config in _configurations)
                    config.IsDefault = false;

                // Set the specified configuration as default
                configToSetDefault.IsDefault = true;

                await SaveConfigurationsAsync();
                
                // Notify subscribers that configurations have changed
                ConfigurationsChanged?.Invoke(this, EventArgs.Empty);
                
                return true;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Updates the last used timestamp of a tenant configuration
        /// </summary>
        /// <param name="id">The tenant configuration ID</param>
        /// <returns>True if updated successfully, false otherwise</returns>
        public async Task<bool> UpdateLastUsedAsync(Guid id)
        {
            await EnsureInitializedAsync();

            await _semaphore.WaitAsync();
            try
            {
                var config = _configurations.FirstOrDefault(c => c.Id == id);
                if (config == null)
                    return false;

                // Local time; no change event is raised, so listeners do not see last-used
                // changes.
                config.LastUsed = DateTime.Now;
                await SaveConfigurationsAsync();
                return true;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Ensures that the manager is initialized
        /// </summary>
        private async Task EnsureInitializedAsync()
        {
            // Checked first without the lock so calls after the first load skip the semaphore; the
            // second check inside guards against two first calls at once.
            if (_isInitialized)
                return;

            await _semaphore.WaitAsync();
            try
            {
                if (_isInitialized)
                    return;

                // A file that cannot be read or parsed throws here, so the manager stays
                // uninitialized and no save can overwrite the stored tenants.
                await LoadConfigurationsAsync();
                _isInitialized = true;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Loads the tenant configurations from disk
        /// </summary>
        private async Task LoadConfigurationsAsync()
        {
            try
            {
                if (!File.Exists(_configFilePath))
                {
                    // A missing file is a normal first run and gives an empty list.
                    _configurations = new List<TenantConfiguration>();
                    return;
                }

                // This read is synchronous despite the async method, so it blocks the caller's
                // thread.
                string json = File.ReadAllText(_configFilePath);
                // Case-insensitive names let the loader read files whose property casing differs
                // from the class.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A file holding JSON null deserializes to null, which is replaced by an empty
                // list.
                _configurations = JsonSerializer.Deserialize<List<TenantConfiguration>>(json, options) ?? new List<TenantConfiguration>();
                
                // Decrypt client secrets after loading
                foreach (var config in _configurations)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(config.ClientSecret))
                        {
                            // Secrets are held decrypted in memory after load.
                            config.ClientSecret = SecureStorage.DecryptString(config.ClientSecret);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad secret clears only that entry; the other tenants still load.
                        LogToFile($"Error decrypting client secret for tenant '{config.Name}': {ex.Message}");
                        // If decryption fails, set to empty to avoid security issues
                        config.ClientSecret = string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // If there's an error loading the configurations, nothing of the file is kept in memory
                LogToFile($"Error loading tenant configurations: {ex.Message}");
                // Rethrown so the caller sees the failure and the file is kept as it is.
                _configurations = new List<TenantConfiguration>();
                throw;
            }
        }

        /// <summary>
        /// Saves the tenant configurations to disk
        /// </summary>
        private async Task SaveConfigurationsAsync()
        {
            try
            {
                // Copies with the secrets encrypted; the list in memory keeps them plain
                var encryptedConfigs = _configurations.Select(c => new TenantConfiguration
                {
                    Id = c.Id,
                    Name = c.Name,
                    TenantId = c.TenantId,
                    ClientId = c.ClientId,
                    ClientSecret = SecureStorage.EncryptString(c.ClientSecret),
                    IsDefault = c.IsDefault,
                    LastUsed = c.LastUsed
                }).ToList();
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(encryptedConfigs, options);
                // The whole file is rewritten each time; a crash mid-write can leave it truncated,
                // which the next load refuses.
                File.WriteAllText(_configFilePath, json);
            }
            catch (Exception ex)
            {
                LogToFile($"Error saving tenant configurations: {ex.Message}");
                // Rethrown so callers see the failure, while the in-memory list keeps the change.
                throw;
            }
        }

        /// <summary>
        /// Logs a message to the tenant configuration log file
        /// </summary>
        /// <param name="message">The message to log</param>
        private void LogToFile(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tenant_config.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }
}
