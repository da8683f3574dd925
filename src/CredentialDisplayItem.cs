/*
 * Holds one credential's list-view row: the source CredentialDetails plus display strings and
 * flags, all plain settable properties.
 */
namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Display item for credentials in the list view
    /// </summary>
    public class CredentialDisplayItem
    {
        /// <summary>
        /// Nothing here keeps the other properties in sync with this credential.
        /// </summary>
        public CredentialDetails Credential { get; set; }
        public string DisplayId { get; set; }
        public string RelyingParty { get; set; }
        public string User { get; set; }
        public string Manufacturer { get; set; }
        public bool IsAttached { get; set; }
        public bool Removable { get; set; }
        public bool IsPlatformCredential { get; set; }
    }
}
