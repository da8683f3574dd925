/*
 * Wraps the Microsoft Graph calls the program makes: listing domains, finding and creating users,
 * and adding, listing and deleting a user's FIDO2 passkeys. Every public method goes through
 * SendAsync. SendAsync checks that the shared authentication service holds a token, sends it as a
 * bearer header, parses the JSON answer and turns failures into exceptions. Callers read fields
 * out of the returned JsonElement, and GetProperty throws when a field the call expects is absent.
 * Failed requests are also appended to Fido2UI_log.txt, which the authentication service writes
 * too, under the [Graph] tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Microsoft Graph calls made with the authentication service's access token. With no token, or
    /// when Graph answers 401 or 403, a call throws UnauthorizedAccessException.
    /// </summary>
    public class EntraIdClient
    {
        /// <summary>
        /// ENTRA_GRAPH_ENDPOINT points the client at another Graph host, such as the Entra stand-in.
        /// </summary>
        private static string GraphEndpoint => (Environment.GetEnvironmentVariable("ENTRA_GRAPH_ENDPOINT") ?? "https://graph.microsoft.com").TrimEnd('/');

        /// <summary>
        /// One HttpClient serves all instances. The token goes on each request rather than on the
        /// client, so a new token in the authentication service is used at once.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();
        private readonly IEntraIdAuthenticationService _authService;

        public EntraIdClient(IEntraIdAuthenticationService authService)
        {
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        }

        /// <summary>
        /// Names of the tenant's verified domains, the default one first.
        /// </summary>
        public async Task<List<string>> GetTenantDomainsAsync()
        {
            var domains = await SendAsync(HttpMethod.Get, "v1.0/domains");
            // Unverified domains are dropped. Sorting descending on isDefault puts the default
            // (true) first, and the other domains keep Graph's order because the sort is stable.
            return domains.GetProperty("value").EnumerateArray()
                .Where(d => d.GetProperty("isVerified").GetBoolean())
                .OrderByDescending(d => d.GetProperty("isDefault").GetBoolean())
                .Select(d => d.GetProperty("id").GetString())
                .ToList();
        }

        /// <summary>
        /// Users whose display name or user principal name starts with the query.
        /// </summary>
        public async Task<List<EntraIdUserSearchResult>> SearchUsersAsync(string query)
        {
            // Inside an OData string literal a single quote is written as two, so a query of
            // O'Neil becomes O''Neil and cannot end the literal early.
            string value = (query ?? string.Empty).Replace("'", "''");
            // The whole filter is then percent-escaped because it goes into the query string.
            string filter = Uri.EscapeDataString($"startswith(displayName,'{value}') or startswith(userPrincipalName,'{value}')");
            var users = await SendAsync(HttpMethod.Get, $"v1.0/users?$filter={filter}&$select=id,displayName,userPrincipalName");
            return users.GetProperty("value").EnumerateArray()
                .Select(u => new EntraIdUserSearchResult
                {
                    ObjectId = u.GetProperty("id").GetString(),
                    DisplayName = u.GetProperty("displayName").GetString(),
                    Upn = u.GetProperty("userPrincipalName").GetString()
                })
                .ToList();
        }

        /// <summary>
        /// Creates an enabled user, who must change the password at first sign-in; returns its ID.
        /// </summary>
        public async Task<string> CreateUserAsync(string displayName, string upn, string mailNickname, string password,
            string firstName, string lastName, string employeeId, string department, string jobTitle)
        {
            // JsonContent serializes the anonymous object with its member names, which match
            // Graph's user property names.
            var user = await SendAsync(HttpMethod.Post, "v1.0/users", new
            {
                accountEnabled = true,
                displayName,
                userPrincipalName = upn,
                mailNickname,
                passwordProfile = new { forceChangePasswordNextSignIn = true, password },
                givenName = firstName,
                surname = lastName,
                employeeId,
                department,
                jobTitle
            });
            return user.GetProperty("id").GetString();
        }

        /// <summary>
        /// Adds the credential to the user's FIDO2 authentication methods; false when Graph refuses
        /// it for a reason other than the sign-in.
        /// </summary>
        public async Task<bool> RegisterCredentialWithEntraIdAsync(string upn, CredentialDetails credential, string friendlyName)
        {
            try
            {
                // The credential ID is sent base64url-encoded: padding is trimmed, + becomes - and
                // / becomes _. For example, the bytes FB FF encode to "+/8=" and are sent as
                // "-_8".
                await SendAsync(HttpMethod.Post, $"beta/users/{Uri.EscapeDataString(upn)}/authentication/fido2Methods", new
                {
                    displayName = friendlyName,
                    publicKeyCredential = new
                    {
                        id = Convert.ToBase64String(credential.CredentialId).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                    }
                });
                return true;
            }
            catch (HttpRequestException ex)
            {
                LogToFile($"Registering the passkey of {upn} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The user's passkeys in Entra ID.
        /// </summary>
        public async Task<List<EntraIdPasskey>> GetUserPasskeysAsync(string upn)
        {
            var methods = await SendAsync(HttpMethod.Get, $"v1.0/users/{Uri.EscapeDataString(upn)}/authentication/fido2Methods");
            // model and aaGuid may be absent and then become null. The other fields must be
            // present.
            return methods.GetProperty("value").EnumerateArray()
                .Select(m => new EntraIdPasskey
                {
                    Id = m.GetProperty("id").GetString(),
                    DisplayName = m.GetProperty("displayName").GetString(),
                    CreatedDateTime = m.GetProperty("createdDateTime").GetDateTime(),
                    Model = m.TryGetProperty("model", out var model) ? model.GetString() : null,
                    Aaguid = m.TryGetProperty("aaGuid", out var aaguid) ? aaguid.GetString() : null
                })
                .ToList();
        }

        public async Task DeleteUserPasskeyAsync(string upn, string passkeyId)
        {
            // A delete answer with no body comes back from SendAsync as an empty object, which is
            // ignored.
            await SendAsync(HttpMethod.Delete, $"v1.0/users/{Uri.EscapeDataString(upn)}/authentication/fido2Methods/{Uri.EscapeDataString(passkeyId)}");
        }

        /// <summary>
        /// Sends one Graph request and returns the JSON answer (an empty object for 204).
        /// </summary>
        private async Task<JsonElement> SendAsync(HttpMethod method, string path, object body = null)
        {
            // Checked before building the request, so no call goes out without a token.
            if (!_authService.IsAuthenticated)
            {
                throw new UnauthorizedAccessException("No access token: sign in on the Entra ID Settings tab first.");
            }

            using var request = new HttpRequestMessage(method, $"{GraphEndpoint}/{path}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _authService.AccessToken);
            if (body != null)
            {
                request.Content = JsonContent.Create(body);
            }

            using var response = await _httpClient.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // A successful answer with no body, as for 204, parses as "{}", so callers still
                // get an object.
                return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement;
            }

            string message = text;
            try
            {
                // Graph error bodies have the form {"error":{"message":...}}. When the body is not
                // JSON or lacks these fields, the raw text stays the message.
                message = JsonDocument.Parse(text).RootElement.GetProperty("error").GetProperty("message").GetString();
            }
            catch (Exception)
            {
                // Not a Graph error body: the raw text is reported
            }

            int status = (int)response.StatusCode;
            LogToFile($"{method} {path} failed with {status}: {message}");
            // 401 and 403 become UnauthorizedAccessException, so views can tell a sign-in problem
            // from other failures.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedAccessException($"Graph refused the request ({status} {response.StatusCode}): {message}");
            }

            // The status code is kept on the exception's StatusCode.
            throw new HttpRequestException($"Graph request failed ({status} {response.StatusCode}): {message}", null, response.StatusCode);
        }

        private void LogToFile(string message)
        {
            try
            {
                File.AppendAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fido2UI_log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - [Graph] {message}{Environment.NewLine}");
            }
            catch
            {
                // If we can't log, just continue
            }
        }
    }
}
