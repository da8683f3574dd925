using System;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Extension methods for CredentialDetails to provide additional UI-specific functionality.
    /// </summary>
    public static class CredentialDetailsExtensions
    {
        /// <summary>
        /// Gets the created date as a formatted string.
        /// </summary>
        /// <param name="credential">The credential details.</param>
        /// <returns>The created date formatted as a string.</returns>
        public static string GetCreatedDateString(this CredentialDetails credential)
        {
            // Today's date is returned as a placeholder.
            return DateTime.Now.ToString("yyyy-MM-dd");
        }
    }
}
