using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DSInternals.Win32.WebAuthn.Fido2UI;
using Prism.Services.Dialogs;
using Xunit;

// The tests share process-wide environment variables (endpoints, data folder, ENTRA_*).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CredentialManager.Tests
{
    /// <summary>
    /// Starts the Entra stand-in once on a loopback port and points the program's two endpoint
    /// settings at it; keeps the tenant data folder out of the real profile.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly JsonElement Seed = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))).RootElement;
        public static readonly string TenantId = Seed.GetProperty("tenantId").GetString();
        public static readonly string ClientId = Seed.GetProperty("clientId").GetString();
        public static readonly string ClientSecret = Seed.GetProperty("clientSecret").GetString();

        static TestSupport()
        {
            NewDataFolder();
            var app = EntraIdStandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
            app.StartAsync().GetAwaiter().GetResult();
            string url = app.Urls.First();
            Environment.SetEnvironmentVariable("ENTRA_LOGIN_ENDPOINT", url);
            Environment.SetEnvironmentVariable("ENTRA_GRAPH_ENDPOINT", url);
        }

        /// <summary>
        /// An empty folder for TenantConfigurationManager (LocalApplicationData follows XDG_DATA_HOME
        /// where that folder exists).
        /// </summary>
        public static string NewDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            return folder;
        }

        /// <summary>
        /// The program's authentication service over an empty tenant store, with the seeded settings.
        /// </summary>
        public static EntraIdAuthenticationService NewAuthService(string secret)
        {
            NewDataFolder();
            return new EntraIdAuthenticationService(new TenantConfigurationManager())
            {
                TenantName = TenantId,
                ClientId = ClientId,
                ClientSecret = secret
            };
        }

        public static async Task<EntraIdAuthenticationService> SignedInAsync()
        {
            var service = NewAuthService(ClientSecret);
            Assert.True(await service.AuthenticateAsync());
            return service;
        }

        /// <summary>
        /// Waits for work that async void handlers started.
        /// </summary>
        public static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                await Task.Delay(20);
            }

            Assert.True(condition(), "The condition was not reached in time.");
        }
    }

    /// <summary>
    /// Records the dialogs a view model asks for instead of showing them.
    /// </summary>
    internal class RecordingDialogService : IDialogService
    {
        public List<(string Name, string Message)> Shown { get; } = new List<(string, string)>();

        public void ShowDialog(string name, IDialogParameters parameters, Action<IDialogResult> callback)
        {
            lock (Shown)
            {
                Shown.Add((name, parameters.GetValue<string>("Message")));
            }
        }
    }
}
