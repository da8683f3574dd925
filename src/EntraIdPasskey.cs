using System;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Represents an Entra ID passkey retrieved from Microsoft Graph API
    /// </summary>
    public class EntraIdPasskey
    {
        /// <summary>
        /// Backing field so the formatted date string can be recomputed whenever the date is set.
        /// </summary>
        private DateTime _createdDateTime;

        /// <summary>
        /// Gets or sets the unique identifier of the passkey
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the display name of the passkey
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the passkey was created
        /// </summary>
        public DateTime CreatedDateTime
        {
            // Returns the stored value as is, with no time zone conversion; the formatted string
            // uses the same value.
            get => _createdDateTime;
            set
            {
                _createdDateTime = value;
                // The string is only refreshed through this setter; until the date is first
                // assigned, CreatedDateString stays null.
                CreatedDateString = _createdDateTime.ToString("yyyy-MM-dd");
            }
        }

        /// <summary>
        /// Gets the formatted created date string
        /// </summary>
        public string CreatedDateString { get; private set; }

        /// <summary>
        /// Gets or sets the model information of the passkey
        /// </summary>
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the Authenticator Attestation GUID
        /// </summary>
        public string Aaguid { get; set; }

        /// <summary>
        /// Returns a string representation of the passkey for display purposes
        /// </summary>
        /// <returns>The display name of the passkey</returns>
        public override string ToString()
        {
            // Falls back to a fixed label so list controls never show an empty entry when no
            // display name is set.
            return DisplayName ?? "Unknown";
        }
    }
}
