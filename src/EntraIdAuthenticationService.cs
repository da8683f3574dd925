using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// The Entra ID settings and access token that the settings tab, the Graph client and passkey
    /// sign-in share.
    /// </summary>
    public interface IEntraIdAuthenticationService
    {
        string TenantName { get; set; }

        string ClientId { get; set; }

        string ClientSecret { get; set; }

        string AccessToken { get; set; }

        /// <summary>
        /// True while an access token is held.
        /// </summary>
        bool IsAuthenticated { get; }

        /// <summary>
        /// Raised when the access token changes.
        /// </summary>
        event EventHandler AuthenticationStateChanged;

        /// <summary>
        /// Requests a token with the client secret; false when the request is refused.
        /// </summary>
        Task<bool> AuthenticateAsync();

        void ClearSettings();
    }

    /// <summary>
    /// Signs in with the client-credentials flow. The default tenant configuration is applied when
    /// the service is created and again whenever the configurations change.
    /// </summary>
    public class EntraIdAuthenticationService : IEntraIdAuthenticationService
    {
        /// <summary>
        /// ENTRA_LOGIN_ENDPOINT points sign-in at another login host, such as the Entra stand-in.
        /// </summary>
        private static string LoginEndpoint => (Environment.GetEnvironmentVariable("ENTRA_LOGIN_ENDPOINT") ?? "https://login.microsoftonline.com").TrimEnd('/');

        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly ITenantConfigurationManager _tenantManager;
        private string _accessToken;
        private Guid? _configurationId;

        public EntraIdAuthenticationService(ITenantConfigurationManager tenantManager)
        {
            _tenantManager = tenantManager;
            _tenantManager.ConfigurationsChanged += async (s, e) => await ApplyDefaultConfigurationAsync();
            _ = ApplyDefaultConfigurationAsync();
        }

        public event EventHandler AuthenticationStateChanged;

        public string TenantName { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string AccessToken
        {
            get => _accessToken;
            set
            {
                if (_accessToken != value)
                {
                    _accessToken = value;
                    AuthenticationStateChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public bool IsAuthenticated => !string.IsNullOrEmpty(AccessToken);

        public async Task<bool> AuthenticateAsync()
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = ClientId ?? string.Empty,
                ["client_secret"] = ClientSecret ?? string.Empty,
                ["scope"] = "https://graph.microsoft.com/.default"
            });

            using var response = await _httpClient.PostAsync($"{LoginEndpoint}/{Uri.EscapeDataString(TenantName ?? string.Empty)}/oauth2/v2.0/token", form);
            string body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                LogToFile($"Token request refused with {(int)response.StatusCode}: {body}");
                return false;
            }

            AccessToken = JsonDocument.Parse(body).RootElement.GetProperty("access_token").GetString();
            LogToFile($"Token received, length {AccessToken?.Length ?? 0}");
            if (_configurationId.HasValue)
            {
                await _tenantManager.UpdateLastUsedAsync(_configurationId.Value);
            }

            return IsAuthenticated;
        }

        public void ClearSettings()
        {
            TenantName = null;
            ClientId = null;
            ClientSecret = null;
            AccessToken = null;
        }

        /// <summary>
        /// Takes the default tenant's ID, client ID and secret; with no default the settings stay.
        /// </summary>
        private async Task ApplyDefaultConfigurationAsync()
        {
            try
            {
                var configuration = await _tenantManager.GetDefaultConfigurationAsync();
                if (configuration != null)
                {
                    _configurationId = configuration.Id;
                    TenantName = configuration.TenantId;
                    ClientId = configuration.ClientId;
                    ClientSecret = configuration.ClientSecret;
                    LogToFile($"Applied tenant configuration '{configuration.Name}'");
                }
            }
            catch (Exception ex)
            {
                LogToFile($"Error applying the default tenant configuration: {ex.Message}");
            }
        }

        private void LogToFile(string message)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fido2UI_log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - [Auth] {message}{Environment.NewLine}");
            }
            catch
            {
                // If we can't log, just continue
            }
        }
    }
}
