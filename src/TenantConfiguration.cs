using System;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// One Entra tenant the program can sign in to, as TenantConfigurationManager stores it.
    /// </summary>
    public class TenantConfiguration
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string TenantId { get; set; }

        public string ClientId { get; set; }

        /// <summary>
        /// Plain text in memory; encrypted in the saved file.
        /// </summary>
        public string ClientSecret { get; set; }

        public bool IsDefault { get; set; }

        public DateTime LastUsed { get; set; }
    }
}
